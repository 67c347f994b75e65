/* The request a second start hands to the running main program: the message and the start switches
   that go with it. */
namespace Services.IPC
{
    public class IpcMessageData
    {
        public IpcMessage IpcMessage { get; set; }
        public string FileToShred { get; set; }
        public bool IdleMode { get; set; }
        public bool IsLorvoDor { get; set; }
        public bool IsTelranix { get; set; }
        public bool ScanOnly { get; set; }
        public string SourcePopup { get; set; }
        public string SpywareFolder { get; set; }
        /// <summary>The new-UI screen key; set only for ShowScreen.</summary>
        public string Screen { get; set; }
        public string UninstallPath { get; set; }
        /// <summary>--servicename as the updater sent it (Base64).</summary>
        public string ServiceName { get; set; }
    }
}
