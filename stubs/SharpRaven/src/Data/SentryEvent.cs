/*
 * Stand-in for the SharpRaven package (SharpRaven.Data ErrorLevel, SentryMessage and
 * SentryEvent), written from the crash reporter's callers: an event carries the exception or
 * message being reported, the level the caller chose (error or warning), and tags and extra data.
 */
using System;
using System.Collections.Generic;

namespace SharpRaven.Data
{
    public enum ErrorLevel
    {
        Fatal,
        Error,
        Warning,
        Info,
        Debug
    }

    public class SentryMessage
    {
        private readonly string _format;
        private readonly object[] _parameters;

        public SentryMessage(string format, params object[] parameters)
        {
            _format = format;
            _parameters = parameters;
        }

        public override string ToString()
        {
            return _parameters == null || _parameters.Length == 0 ? _format : string.Format(_format, _parameters);
        }

        public static implicit operator SentryMessage(string message)
        {
            return message == null ? null : new SentryMessage(message);
        }
    }

    public class SentryEvent
    {
        public SentryEvent(Exception exception)
        {
            Exception = exception;
            Level = ErrorLevel.Error;
            Tags = new Dictionary<string, string>();
        }

        public SentryEvent(SentryMessage message)
            : this((Exception)null)
        {
            Message = message;
        }

        public Exception Exception { get; private set; }

        public SentryMessage Message { get; set; }

        public ErrorLevel Level { get; set; }

        public IDictionary<string, string> Tags { get; set; }

        public object Extra { get; set; }
    }
}
