/*
 * The licence server's answer to a code lookup (by checkout token or by e-mail and PIN): the
 * activation code when there is one, otherwise the server's result word.
 */
namespace Services
{
    public class LookupAnswer
    {
        /// <summary>The answer when no server could be reached.</summary>
        public static LookupAnswer Offline => new LookupAnswer { Result = "offline" };

        /// <summary>"ok", or what went wrong: "not_paid", "wrong_pin", "no_license", "expired", "try_later", "server_busy", "offline".</summary>
        public string Result { get; set; }
        public string Code { get; set; }
        public bool HasCode => !string.IsNullOrEmpty(Code);
    }
}
