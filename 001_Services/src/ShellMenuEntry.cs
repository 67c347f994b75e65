/* One right-click menu handler as registered under a class's shellex\ContextMenuHandlers key. */
using Services.TrustRating;

namespace Services
{
    public class ShellMenuEntry
    {
        /// <summary>The handler key's name, or the COM class's name when the key is named by its id.</summary>
        public string Name { get; set; }
        public string Clsid { get; set; }
        /// <summary>"HKLM" (all users) or "HKCU" (this user).</summary>
        public string Root { get; set; }
        /// <summary>Registered for 32-bit programs (WOW6432Node).</summary>
        public bool Is32 { get; set; }
        /// <summary>The class the menu belongs to: "*", "Directory", "Directory\Background", "Folder", "Drive", "AllFilesystemObjects".</summary>
        public string Where { get; set; }
        /// <summary>The handler's key, below the hive.</summary>
        public string KeyPath { get; set; }
        /// <summary>The handler's DLL (InprocServer32), environment variables expanded.</summary>
        public string File { get; set; }
        public bool FileMissing { get; set; }
        public TrustResult Trust { get; set; }
        /// <summary>Blocked through the Shell Extensions\Blocked list.</summary>
        public bool Off { get; set; }
    }
}
