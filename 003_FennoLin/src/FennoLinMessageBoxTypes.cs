/* Buttons a FennolinMessageBox offers, and how it was closed. */
namespace FennoLin
{
    public enum FennoLinMessageBoxType
    {
        OK,
        OKCancel
    }

    public enum FennoLinMessageBoxResult
    {
        OK,
        Cancel,
        Closed
    }
}
