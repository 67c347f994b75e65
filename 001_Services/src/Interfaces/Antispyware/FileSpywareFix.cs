/*
 * A spyware finding as a fix: fixing it moves the file to the quarantine.
 */
using Services.Definitions;

namespace Services.Interfaces.Antispyware
{
    public class FileSpywareFix : IFix
    {
        public FileSpywareFix(FileSpyware fileSpyware)
        {
            FileSpyware = fileSpyware;
        }

        public FileSpyware FileSpyware { get; }
        public ErrorTypes ErrorType => ErrorTypes.FileSpyware;
        public FixTypes FixType => FixTypes.Spyware;
    }
}
