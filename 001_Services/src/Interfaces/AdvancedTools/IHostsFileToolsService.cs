/* The hosts file tool: where the file is, its lines, and commenting out or deleting a run of
   lines; each change returns the file's lines as they now stand. */
using System.Collections.Generic;

namespace Services.Interfaces.AdvancedTools
{
    public interface IHostsFileToolsService
    {
        string GetHostsFileLocation();
        bool HostsFileExists();
        IEnumerable<string> GetLines();
        IEnumerable<string> ToggleLines(int firstIndex, int count);
        IEnumerable<string> DeleteLines(int firstIndex, int count);
        void OpenHostsFileInNotePad();
    }
}
