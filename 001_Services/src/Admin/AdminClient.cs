/*
 * The app's side of the admin contract: sends one request to the Windows service over its pipe
 * and waits for the answer. Null when the service is not there, does not answer in time, or the
 * answer cannot be read.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services.Admin
{
    public static class AdminClient
    {
        public const int ConnectTimeoutMs = 1500;

        public static AdminEndpoint.Reply Ask(string verb, object args, int connectTimeoutMs = ConnectTimeoutMs)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", AdminEndpoint.Name, PipeDirection.InOut))
                {
                    pipe.Connect(connectTimeoutMs);
                    var request = new AdminEndpoint.Request { Verb = verb, Args = args == null ? null : JToken.FromObject(args) };
                    var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                    writer.WriteLine(JsonConvert.SerializeObject(request));
                    var line = new StreamReader(pipe, new UTF8Encoding(false)).ReadLine();
                    return line == null ? null : JsonConvert.DeserializeObject<AdminEndpoint.Reply>(line);
                }
            }
            catch (TimeoutException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (JsonException) { return null; }
        }

        /// <summary>The service is running and answers.</summary>
        public static bool Up()
        {
            return Ask(AdminEndpoint.Ping, null)?.Ok == true;
        }

        /// <summary>The service says it can do verb for this item.</summary>
        public static bool CanDo(string verb, object item)
        {
            return Ask(AdminEndpoint.CanDo, new { Verb = verb, Item = item })?.Ok == true;
        }
    }
}
