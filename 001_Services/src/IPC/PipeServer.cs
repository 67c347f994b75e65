/*
 * What the two local pipe servers share (the main program's IPC receiver and the service's admin
 * contract): the pipe, open to signed-in users with full control for its owner, and the accept
 * loop. The next pipe instance listens before a connection is answered, so a caller that arrives
 * meanwhile is not turned away; a broken exchange ends only that connection, and a pipe that cannot
 * be made or waited on is made again after a pause.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Services.IPC
{
    internal static class PipeServer
    {
        internal static NamedPipeServerStream Create(string name, Func<SecurityIdentifier> owner)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return new NamedPipeServerStream(name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte);
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(owner(), PipeAccessRights.FullControl, AccessControlType.Allow));
            return new NamedPipeServerStream(name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.None, 4096, 4096, security);
        }

        /// <summary>Answers one connection at a time until stopping() turns true; failed hears every exception.</summary>
        internal static void Serve(Func<bool> stopping, Func<NamedPipeServerStream> create, Action<Stream> answer, Action<Exception> failed)
        {
            NamedPipeServerStream pipe = null;
            while (!stopping())
            {
                NamedPipeServerStream current = null;
                try
                {
                    if (pipe == null) pipe = create();
                    pipe.WaitForConnection();
                    current = pipe;
                    pipe = null;
                    pipe = create();
                    if (!stopping()) answer(current);
                }
                catch (Exception e)
                {
                    failed(e);
                    if (current == null)
                    {
                        pipe?.Dispose();
                        pipe = null;
                        if (!stopping()) Thread.Sleep(200);
                    }
                }
                finally { current?.Dispose(); }
            }
            pipe?.Dispose();
        }
    }
}
