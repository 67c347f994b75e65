/* The file shredder: its three steps (select, progress, results), which one shows, and the files it shreds. */
using System.Collections.Generic;
using FennoLin.ViewModels.FileShred;

namespace FennoLin.Interfaces.ViewModels
{
    public interface IFileShredderViewModel
    {
        IEnumerable<string> FilesToShred { get; set; }
        bool IsRecycleBinShred { get; set; }
        bool IsRightClickShred { get; set; }
        bool IsSelectVisible { get; set; }
        bool IsProgressVisible { get; set; }
        bool IsResultVisible { get; set; }
        bool ShouldShowUpdateAfterOperation { get; set; }
        FileShredSelectFilesViewModel SelectVM { get; set; }
        FileShredProgressViewModel ProgressVM { get; set; }
        void ResetSelection();
    }
}
