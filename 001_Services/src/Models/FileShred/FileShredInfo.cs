/*
 * A file the shredder could not remove, and why.
 */
namespace Services.Models.FileShred
{
    public class FileShredInfo
    {
        public FileShredInfo(string filepath, FileShredStatus status)
        {
            Filepath = filepath;
            Status = status;
        }

        public string Filepath { get; }
        public FileShredStatus Status { get; }
    }
}
