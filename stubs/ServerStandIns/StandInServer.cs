/*
 * Stand-in for the servers the programs call (the registration/licence server, the update and
 * definitions server, the API and the report endpoints), for runs and tests on this machine. One
 * HTTP listener on 127.0.0.1:
 * - licence scripts (auth.php, authhddplus.php, lookup.php, computers.php, the subscription script)
 *   always refuse;
 * - any other GET is answered with the file of the same path under the stand-in's folder (with the
 *   X-Signature header from "<file>.sig" where that file exists), 404 when there is none;
 * - any other POST (system and uninstaller reports, statistics, analytics, crash envelopes) is
 *   accepted and stored under "received" in the folder.
 * The programs are pointed at it by the DRALEREL_SERVER setting (Services.Definitions.ServerSetting),
 * except for the registration and subscription addresses, which tests point at it themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ServerStandIns
{
    public sealed class StandInServer : IDisposable
    {
        static readonly string[] LicenceScripts = { "auth.php", "authhddplus.php", "lookup.php" };

        readonly HttpListener _listener = new HttpListener();

        public string Folder { get; }
        public string BaseAddress { get; }
        /// <summary>Each request's path and query, in the order received.</summary>
        public List<string> Requests { get; } = new List<string>();

        public StandInServer(int port, string folder)
        {
            Folder = folder;
            BaseAddress = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "stand-in server" }.Start();
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception e) { Console.Error.WriteLine(e.Message); }
                finally { try { context.Response.Close(); } catch (Exception) { } }
            }
        }

        void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimStart('/');
            lock (Requests) Requests.Add(request.Url.PathAndQuery);
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            var name = path.Substring(path.LastIndexOf('/') + 1);

            if (name == "computers.php")
                Write(context, 200, "{\"result\":\"not_found\"}");
            else if (path.EndsWith("getSubscription/fennolin.php", StringComparison.OrdinalIgnoreCase))
                Write(context, 403, "INVALID");
            else if (Array.IndexOf(LicenceScripts, name) >= 0)
                Write(context, 200, "INVALID");
            else if (request.HttpMethod == "POST")
                Write(context, 200, "{\"id\":\"" + Store(path, request) + "\"}");
            else
            {
                var file = Path.Combine(Folder, path.Replace('/', Path.DirectorySeparatorChar));
                if (path.Length == 0 || !File.Exists(file))
                {
                    Write(context, 404, "");
                    return;
                }
                if (File.Exists(file + ".sig"))
                    context.Response.Headers["X-Signature"] = File.ReadAllText(file + ".sig").Trim();
                var bytes = File.ReadAllBytes(file);
                context.Response.StatusCode = 200;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        // Keeps a posted body as received/<time>-<path>.txt; returns the id it is stored under.
        string Store(string path, HttpListenerRequest request)
        {
            var id = Guid.NewGuid().ToString("N");
            var received = Path.Combine(Folder, "received");
            Directory.CreateDirectory(received);
            var file = Path.Combine(received, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + path.Replace('/', '_') + "-" + id.Substring(0, 8) + ".txt");
            using (var output = File.Create(file))
                request.InputStream.CopyTo(output);
            return id;
        }

        static void Write(HttpListenerContext context, int status, string body)
        {
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        }
    }
}
