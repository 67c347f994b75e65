/*
 * What a translation report uploads: the install, version, language and screen it was made on,
 * one item per shown string (flagged or not, with the suggested wording), the free-text better
 * wording and an optional screenshot.
 */
using System.Collections.Generic;

namespace FennoLin.ViewModels
{
    public class TranslationReportData
    {
        public string InstallId { get; set; }
        public string Version { get; set; }
        public string Lang { get; set; }
        public string Screen { get; set; }
        public List<TranslationReportItem> Items { get; set; } = new List<TranslationReportItem>();
        public string BetterWording { get; set; }
        public byte[] ScreenshotPng { get; set; }
    }

    public class TranslationReportItem
    {
        public string Key { get; set; }
        public string Text { get; set; }
        public string Source { get; set; }
        public bool Flagged { get; set; }
        public string Suggested { get; set; }
    }
}
