/* Whether files the program could not rate are sent to the lab: ask each time, always or never. */
namespace Services.FileSubmission
{
    public enum AutoSendChoice
    {
        Ask,
        Always,
        Never
    }
}
