/* The blocker's settings, kept in the blocker store and read by the service on its next look. */
namespace Services.Blocker
{
    public class BlockerSettings
    {
        public bool Enabled { get; set; } = true;
        public bool AskAboutUnsigned { get; set; } = true;
    }
}
