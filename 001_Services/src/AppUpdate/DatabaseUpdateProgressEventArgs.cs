/* Progress of a definitions update: percent done (0 to 100) and what it is doing. */
using System;

namespace Services.AppUpdate
{
    public class DatabaseUpdateProgressEventArgs : EventArgs
    {
        public DatabaseUpdateProgressEventArgs(double progress, string message)
        {
            Progress = progress;
            Message = message;
        }

        public double Progress { get; private set; }
        public string Message { get; private set; }
    }
}
