/* What happens when nobody answers a blocker alert: under Lock Mode the program stays stopped, otherwise it runs. */
namespace Services.Blocker
{
    public static class BlockerPolicy
    {
        public static readonly System.TimeSpan AnswerWait = System.TimeSpan.FromMinutes(10);

        public static bool NoAnswerAllows(BlockerAlertRequest request) => request.Reason != "Lock Mode";
    }
}
