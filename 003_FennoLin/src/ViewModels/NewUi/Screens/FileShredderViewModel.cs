/*
 * Holds the files chosen for shredding and the texts derived from that list. The model only holds
 * them: browsing, adding paths, removing and shredding are supplied from outside through the
 * commands and the AddPaths callback.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;
using Services.SecurityExtras;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class ShredFile
    {
        public string Path { get; set; }
        /// <summary>
        /// Size is already display text, as in the sample values.
        /// </summary>
        public string Size { get; set; }
    }

    public class FileShredderViewModel : BindableBase
    {
        public List<ShredFile> Files { get; set; } = new List<ShredFile>();
        public bool NoFiles { get { return Files.Count == 0; } }
        public bool HasFiles { get { return Files.Count > 0; } }
        /// <summary>
        /// With three files the label is the count-based text for 3; with none it falls back to the
        /// plain shred text.
        /// </summary>
        public string ShredText { get { return HasFiles ? Loc.P("Secure.FileShredder.ShredN", Files.Count) : Loc.T("Secure.FileShredder.ShredButton"); } }
        public int PassesIndex { get; set; }
        public ICommand BackCommand { get; set; }
        public ICommand BrowseCommand { get; set; }
        public Action<IList<string>> AddPaths { get; set; }
        public ICommand RemoveCommand { get; set; }
        public ICommand ShredCommand { get; set; }

        public static FileShredderViewModel CreateSample(bool pro)
        {
            var m = new FileShredderViewModel();
            m.Files.Add(new ShredFile { Path = @"C:\Users\Jordan\Desktop\old-passwords.txt", Size = "4 KB" });
            m.Files.Add(new ShredFile { Path = @"C:\Users\Jordan\Documents\tax-2023-draft.pdf", Size = "2.1 MB" });
            m.Files.Add(new ShredFile { Path = @"C:\Users\Jordan\Downloads\bank-statement-dec.pdf", Size = "890 KB" });
            return m;
        }
    }
}
