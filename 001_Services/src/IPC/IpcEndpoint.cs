/*
 * The one place the local pipe's name is built, for the client and the server alike: the path of
 * Constants.PIPE_NAME joined with its endpoint name. Name can be pointed elsewhere (tests, a
 * stand-in); the exchange is one JSON line each way.
 */
using System;
using Services.Definitions;

namespace Services.IPC
{
    public static class IpcEndpoint
    {
        public static string Name { get; set; } = Default();

        static string Default()
        {
            return new Uri(Constants.PIPE_NAME).AbsolutePath.Trim('/') + "." + Constants.PIPE_NAME_ENDPOINT;
        }

        internal class Request
        {
            public string Kind { get; set; }
            public IpcMessageData Data { get; set; }
        }

        internal class Reply
        {
            public bool Ok { get; set; }
        }

        internal const string EventKind = "event";
        internal const string IdleKind = "idle";
    }
}
