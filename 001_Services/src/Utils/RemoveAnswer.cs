/*
 * The server's answer to removing one computer from a Pro licence.
 */
namespace Services.Utils
{
    public enum RemoveAnswer
    {
        Failed,
        Removed,
        NotFound,
        Forbidden,
        UnknownCode,
        Problem,
        Busy
    }
}
