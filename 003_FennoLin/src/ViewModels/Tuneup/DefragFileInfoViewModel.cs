/*
 * Holds one analyzed registry file's path, fragment count, and defragmented flag.
 */
namespace FennoLin.ViewModels.Tuneup
{
    public class DefragFileInfoViewModel
    {
        public int Fragments { get; set; }
        public string FilePath { get; set; }
        public bool IsDefragmented { get; set; }
    }
}
