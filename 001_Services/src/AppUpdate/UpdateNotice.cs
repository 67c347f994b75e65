/*
 * The one notice owed after the program was updated: the installed version is compared with the
 * version last noticed (kept under the product's registry key). A first install only records its
 * version, so no notice follows it. The built-in notes describe this build.
 */
using System.Collections.Generic;
using System.Linq;
using Services.Definitions;
using Services.Localization;
using Services.Settings;

namespace Services.AppUpdate
{
    public static class UpdateNotice
    {
        internal const string NoticedVersionValue = "UpdateNoticeVersion";

        static readonly string[] NoteKeys =
        {
            "Options.UpdateOverlay.WhatsNew.Design",
            "Options.UpdateOverlay.WhatsNew.Results",
            "Options.UpdateOverlay.WhatsNew.Definitions",
        };

        public static IEnumerable<string> BuiltInWhatsNew
        {
            get { return NoteKeys.Select(Loc.T); }
        }

        /// <summary>The installed version when a notice is owed for it; null when none is.</summary>
        public static string Pending()
        {
            var current = Constants.AppVersion;
            var noticed = ProductKey.Read(NoticedVersionValue);
            if (string.IsNullOrEmpty(noticed))
            {
                ProductKey.Write(NoticedVersionValue, current);
                return null;
            }
            return noticed == current ? null : current;
        }

        public static void MarkShown()
        {
            ProductKey.Write(NoticedVersionValue, Constants.AppVersion);
        }

        /// <summary>The notes for a version: the built-in ones for this build (null means this build),
        /// none for another.</summary>
        public static List<string> WhatsNew(string version)
        {
            return version == null || version == Constants.AppVersion ? BuiltInWhatsNew.ToList() : new List<string>();
        }
    }
}
