/*
 * Stand-in for the SharpRaven package (SharpRaven.RavenClient), written from the crash reporter
 * that calls it: Capture turns an event into its JSON packet and posts it to the DSN's store
 * address with the Sentry authentication header, and returns the event id the server accepted. A
 * failed send is not the caller's problem: it returns null.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using SharpRaven.Data;
using SharpRaven.Utilities;

namespace SharpRaven
{
    public class RavenClient
    {
        public RavenClient(string dsn)
            : this(new Dsn(dsn))
        {
        }

        public RavenClient(Dsn dsn)
        {
            CurrentDsn = dsn ?? throw new ArgumentNullException(nameof(dsn));
            Logger = "root";
            Timeout = TimeSpan.FromSeconds(5);
        }

        public Dsn CurrentDsn { get; private set; }

        public string Logger { get; set; }

        public string Release { get; set; }

        public string Environment { get; set; }

        public TimeSpan Timeout { get; set; }

        public string Capture(SentryEvent @event)
        {
            if (@event == null)
                throw new ArgumentNullException(nameof(@event));

            var packet = new JsonPacket(CurrentDsn.ProjectID, @event)
            {
                Logger = Logger,
                Release = Release,
                Environment = Environment
            };
            return Send(packet);
        }

        private string Send(JsonPacket packet)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(CurrentDsn.SentryUri);
                request.Method = "POST";
                request.Timeout = (int)Timeout.TotalMilliseconds;
                request.ReadWriteTimeout = (int)Timeout.TotalMilliseconds;
                request.ContentType = "application/json";
                request.UserAgent = PacketBuilder.UserAgent;
                request.Headers["X-Sentry-Auth"] = PacketBuilder.CreateAuthenticationHeader(CurrentDsn);

                byte[] body = Encoding.UTF8.GetBytes(packet.ToString());
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var answer = JObject.Parse(reader.ReadToEnd());
                    return (string)answer["id"];
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
