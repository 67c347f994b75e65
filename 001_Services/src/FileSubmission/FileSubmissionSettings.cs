/* The stored file-submission choices: automatic sending of samples, and sending fingerprints of unknown files. */
namespace Services.FileSubmission
{
    public class FileSubmissionSettings
    {
        public AutoSendChoice Choice { get; set; } = AutoSendChoice.Ask;
        public bool SubmitUnknownFiles { get; set; }
    }
}
