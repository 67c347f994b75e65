/*
 * What a fix acts on: files, registry entries or spyware.
 */
namespace Services.Definitions
{
    public enum FixTypes
    {
        File = 0,
        Registry = 1,
        Spyware = 2
    }
}
