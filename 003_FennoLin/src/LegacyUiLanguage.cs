/*
 * Captions of the classic screens' message boxes, in the app language.
 */
using Services.Localization;

namespace FennoLin
{
    public static class LegacyUiLanguage
    {
        public static string Scan_MsgCaption => Loc.T("Legacy.Scan.MsgCaption");
    }
}
