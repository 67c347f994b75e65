/* What kind of program a mode looks at: the modes' rules decide by kind which programs to put to sleep. */
namespace Services
{
    public enum AppKind
    {
        Other,
        Background,
        Browser,
        Chat,
        Media,
        Launcher,
        Sync,
        Work
    }
}
