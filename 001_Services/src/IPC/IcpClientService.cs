/*
 * The sending side of the local pipe: a second start of the main program hands its request to the
 * running copy, and the updater asks whether that copy is idle before it starts an update.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;

namespace Services.IPC
{
    public class IcpClientService
    {
        /// <summary>How long a connect waits for the running copy's pipe.</summary>
        public int ConnectTimeoutMs { get; set; } = 2000;

        /// <summary>True when the running copy received the message and accepted it; false when
        /// no copy listens or the exchange failed.</summary>
        public bool SendIpcEvent(IpcMessageData data)
        {
            try
            {
                return Exchange(new IpcEndpoint.Request { Kind = IpcEndpoint.EventKind, Data = data }).Ok;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Whether the running copy is idle. Throws when it cannot be reached.</summary>
        public bool GetIdleState()
        {
            return Exchange(new IpcEndpoint.Request { Kind = IpcEndpoint.IdleKind }).Ok;
        }

        IpcEndpoint.Reply Exchange(IpcEndpoint.Request request)
        {
            using (var pipe = new NamedPipeClientStream(".", IpcEndpoint.Name, PipeDirection.InOut))
            {
                pipe.Connect(ConnectTimeoutMs);
                var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                writer.WriteLine(JsonConvert.SerializeObject(request));
                var line = new StreamReader(pipe, new UTF8Encoding(false)).ReadLine();
                if (line == null) throw new IOException("The pipe closed without an answer.");
                return JsonConvert.DeserializeObject<IpcEndpoint.Reply>(line);
            }
        }
    }
}
