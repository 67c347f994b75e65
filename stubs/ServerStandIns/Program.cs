/*
 * Starts the server stand-in: ServerStandIns.exe [port] [folder]. The port defaults to 8790 and the
 * folder to "files" beside this program (the latest version, the definitions additions and removals,
 * updates.ini). It serves until the process is stopped.
 */
using System;
using System.IO;
using System.Threading;

namespace ServerStandIns
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8790;
            string folder = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "files");
            using (var server = new StandInServer(port, folder))
            {
                Console.WriteLine("Serving " + folder + " on " + server.BaseAddress);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
