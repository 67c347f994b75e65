/* Window-message ids a NativeMethods.MessageHandler receives. */
namespace Microsoft.Shell
{
    internal enum WM
    {
        NULL = 0x0000,
        CREATE = 0x0001,
        DESTROY = 0x0002,
        ACTIVATE = 0x0006,
        CLOSE = 0x0010,
        SHOWWINDOW = 0x0018,
        ACTIVATEAPP = 0x001C,
        COPYDATA = 0x004A,
        SYSCOMMAND = 0x0112,
    }
}
