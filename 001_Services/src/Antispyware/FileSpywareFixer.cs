/*
 * Removes spyware files by moving them to the quarantine.
 */
using Services.Interfaces;
using Services.Interfaces.Antispyware;

namespace Services.Antispyware
{
    public class FileSpywareFixer : IFileSpywareFixer
    {
        private readonly ILog _logger;
        private readonly QuarantineService _quarantine;

        public FileSpywareFixer(ILog logger, QuarantineService quarantine)
        {
            _logger = logger;
            _quarantine = quarantine;
        }

        public bool Fix(FileSpyware spyware)
        {
            var done = _quarantine.Quarantine(spyware.Path, spyware.Name);
            _logger?.Info("[Spyware] " + spyware.Path + (done ? " quarantined" : " left in place"));
            return done;
        }
    }
}
