/*
 * Stand-in for the SharpRaven package (SharpRaven.Data.JsonPacket), written from what a captured
 * event must tell the server: a new event id, the project, time, level, logger, platform, release,
 * environment and machine, the message, each exception in the chain (innermost first) with its
 * stack frames, and the event's tags and extra data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharpRaven.Data
{
    public class JsonPacket
    {
        private readonly SentryEvent _event;

        public JsonPacket(string project, SentryEvent @event)
        {
            _event = @event;
            Project = project;
            EventID = Guid.NewGuid().ToString("n");
            TimeStamp = DateTime.UtcNow;
            ServerName = System.Environment.MachineName;
        }

        public string EventID { get; private set; }

        public string Project { get; private set; }

        public DateTime TimeStamp { get; private set; }

        public string ServerName { get; private set; }

        public string Logger { get; set; }

        public string Release { get; set; }

        public string Environment { get; set; }

        public override string ToString()
        {
            var json = new JObject
            {
                ["event_id"] = EventID,
                ["project"] = Project,
                ["timestamp"] = TimeStamp.ToString("s"),
                ["level"] = _event.Level.ToString().ToLowerInvariant(),
                ["logger"] = Logger,
                ["platform"] = "csharp",
                ["server_name"] = ServerName
            };
            if (Release != null) json["release"] = Release;
            if (Environment != null) json["environment"] = Environment;

            string message = _event.Message?.ToString() ?? _event.Exception?.Message;
            if (message != null) json["message"] = message;

            if (_event.Exception != null)
            {
                json["culprit"] = _event.Exception.TargetSite == null
                    ? null
                    : _event.Exception.TargetSite.DeclaringType + " in " + _event.Exception.TargetSite.Name;
                json["exception"] = new JObject { ["values"] = new JArray(Chain(_event.Exception).Reverse().Select(ExceptionJson)) };
            }
            if (_event.Tags != null && _event.Tags.Count > 0)
                json["tags"] = JObject.FromObject(_event.Tags);
            if (_event.Extra != null)
                json["extra"] = JToken.FromObject(_event.Extra);

            return json.ToString(Formatting.None);
        }

        private static IEnumerable<Exception> Chain(Exception exception)
        {
            for (var e = exception; e != null; e = e.InnerException)
                yield return e;
        }

        private static JObject ExceptionJson(Exception exception)
        {
            var frames = new StackTrace(exception, true).GetFrames() ?? new StackFrame[0];
            var method = exception.TargetSite;
            return new JObject
            {
                ["type"] = exception.GetType().Name,
                ["value"] = exception.Message,
                ["module"] = exception.Source,
                ["stacktrace"] = new JObject
                {
                    // Sentry lists frames oldest call first.
                    ["frames"] = new JArray(frames.Reverse().Select(f => new JObject
                    {
                        ["function"] = f.GetMethod()?.Name,
                        ["module"] = f.GetMethod()?.DeclaringType?.FullName,
                        ["filename"] = f.GetFileName(),
                        ["lineno"] = f.GetFileLineNumber()
                    }))
                }
            };
        }
    }
}
