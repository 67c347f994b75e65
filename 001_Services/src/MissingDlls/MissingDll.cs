/* A program that fails to start because a DLL it needs is missing. */
namespace Services.MissingDlls
{
    public class MissingDll
    {
        public string Dll { get; set; }
        public string Program { get; set; }
        public string ProgramPath { get; set; }
        public bool Fixable { get; set; }
    }
}
