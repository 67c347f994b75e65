/* Remote access tools (programs that let someone control the PC from afar): which tool a program file is, and the texts of the alert when one starts. */
using System;
using System.IO;
using System.Linq;
using Services.Localization;

namespace Services.SecurityExtras
{
    public static class RemoteAccessWatch
    {
        public class Tool
        {
            public string Name { get; set; }
            /// <summary>Program file names (without .exe) that belong to the tool.</summary>
            public string[] Files { get; set; }
        }

        public static Tool[] Tools { get; } =
        {
            new Tool { Name = "AnyDesk", Files = new[] { "anydesk" } },
            new Tool { Name = "TeamViewer", Files = new[] { "teamviewer", "teamviewer_service", "tv_w32", "tv_x64", "teamviewerqs" } },
            new Tool { Name = "UltraViewer", Files = new[] { "ultraviewer", "ultraviewer_desktop", "ultraviewer_service" } },
            new Tool { Name = "RustDesk", Files = new[] { "rustdesk" } },
            new Tool { Name = "ScreenConnect", Files = new[] { "screenconnect.clientservice", "screenconnect.windowsclient", "connectwisecontrol.client" } },
            new Tool { Name = "Splashtop", Files = new[] { "srserver", "srmanager", "strwinclt" } },
            new Tool { Name = "LogMeIn", Files = new[] { "logmein", "lmiguardiansvc", "logmeinrescue" } },
            new Tool { Name = "Supremo", Files = new[] { "supremo", "supremoservice" } },
            new Tool { Name = "Ammyy Admin", Files = new[] { "aa_v3", "ammyy_admin" } },
            new Tool { Name = "Radmin", Files = new[] { "radmin", "rserver3" } },
            new Tool { Name = "RemotePC", Files = new[] { "remotepcservice", "remotepc" } },
            new Tool { Name = "Chrome Remote Desktop", Files = new[] { "remoting_host", "remoting_desktop" } },
            new Tool { Name = "Quick Assist", Files = new[] { "quickassist" } },
            new Tool { Name = "TightVNC", Files = new[] { "tvnserver" } },
            new Tool { Name = "UltraVNC", Files = new[] { "winvnc" } },
            new Tool { Name = "RealVNC", Files = new[] { "vncserver", "vncserverui" } },
        };

        public static string Title => Loc.T("Alerts.Remote.Title");
        public static string Question => Loc.T("Alerts.Remote.Question");
        public static string Warning => Loc.T("Alerts.Remote.Warning");

        /// <summary>The remote access tool a program file belongs to, by its file name; null when it is none.</summary>
        public static Tool Match(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string file = Path.GetFileNameWithoutExtension(path.Replace('\\', Path.DirectorySeparatorChar));
            return Tools.FirstOrDefault(t => t.Files.Any(f => string.Equals(f, file, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
