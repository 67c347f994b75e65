/*
 * Prism notification that carries the path of a system report file.
 */
using Prism.Interactivity.InteractionRequest;

namespace FennoLin.Interactions
{
    public class SendSystemReportNotification : Notification
    {
        public string ReportFilePath
        {
            get;
            set;
        }
    }
}
