/*
 * The receiving side of the local pipe, run by the main program: each request from a second start
 * goes to the handler the program gives, and the updater's idle question is answered from
 * Constants.APP_IDLE unless another answer is given. One connection is served at a time.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Services.Definitions;

namespace Services.IPC
{
    public class IcpServerService : IDisposable
    {
        private readonly Func<IpcMessageData, bool> _onMessage;
        private readonly Func<bool> _isIdle;
        private readonly string _name;
        private Thread _thread;
        private volatile bool _stopping;

        public IcpServerService(Func<IpcMessageData, bool> onMessage, Func<bool> isIdle = null)
        {
            _onMessage = onMessage;
            _isIdle = isIdle ?? (() => Constants.APP_IDLE);
            _name = IpcEndpoint.Name;
        }

        public void Start()
        {
            if (_thread != null) return;
            _thread = new Thread(Serve) { IsBackground = true, Name = "IPC server" };
            _thread.Start();
        }

        void Serve()
        {
            // A broken exchange only ends that connection.
            PipeServer.Serve(() => _stopping, Create, Answer, e => { });
        }

        NamedPipeServerStream Create()
        {
            // An elevated copy must still hear an unelevated second start.
            return PipeServer.Create(_name, () => WindowsIdentity.GetCurrent().User);
        }

        void Answer(Stream pipe)
        {
            var line = new StreamReader(pipe, new UTF8Encoding(false)).ReadLine();
            if (line == null) return;
            var request = JsonConvert.DeserializeObject<IpcEndpoint.Request>(line);
            bool ok;
            try
            {
                ok = request.Kind == IpcEndpoint.IdleKind ? _isIdle()
                    : request.Kind == IpcEndpoint.EventKind && request.Data != null && _onMessage(request.Data);
            }
            catch (Exception)
            {
                ok = false;
            }
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            writer.WriteLine(JsonConvert.SerializeObject(new IpcEndpoint.Reply { Ok = ok }));
        }

        public void Dispose()
        {
            if (_thread == null || _stopping) return;
            _stopping = true;
            // WaitForConnection does not return on its own: a short connection wakes it.
            try
            {
                using (var wake = new NamedPipeClientStream(".", _name, PipeDirection.InOut))
                    wake.Connect(500);
            }
            catch (Exception) { }
            _thread.Join(2000);
        }
    }
}
