/*
 * Turns a scan result's ErrorTypes value into the fixed English category label shown in the
 * results list. The static constructor builds a dictionary once, before the first conversion, that
 * maps each registry, file, browser, spyware and application category to its text. Convert is a
 * plain lookup into that dictionary, and conversion runs one way only.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using Services.Definitions;

namespace FennoLin.Converters
{
    /// <summary>
    /// Converter which converts ErrorItem ErrorType to proper display names.
    /// </summary>
    internal class ErrorItemInfoErrorTypeConverter : IValueConverter
    {
        //////store the Error type and names in dictionary
        private static readonly Dictionary<ErrorTypes, string> ErrorTypeDescriptionMap;

        //////Static Constructor is used to initialize the static member
        static ErrorItemInfoErrorTypeConverter()
        {
            // Dictionary.Add throws on a repeated key. Listing an ErrorTypes value twice makes the
            // type initializer fail, and every later use of the converter then throws
            // TypeInitializationException.
            ErrorTypeDescriptionMap = new Dictionary<ErrorTypes, string>();
            // Registry scan categories run from here to ActiveXOther. The labels are literal
            // strings, not resources, so they do not follow the UI culture.
            ErrorTypeDescriptionMap.Add(ErrorTypes.MissingLib, "Missing TypeLib Reference");
            ErrorTypeDescriptionMap.Add(ErrorTypes.InvalidLib, "Invalid TypeLib Reference");
            ErrorTypeDescriptionMap.Add(ErrorTypes.ProgID, "ActiveX / COM ProgID Issue");
            ErrorTypeDescriptionMap.Add(ErrorTypes.Interface, "ActiveX / COM Interface Issue");
            ErrorTypeDescriptionMap.Add(ErrorTypes.InprocServer, "ActiveX / COM InprocServer Issue");
            ErrorTypeDescriptionMap.Add(ErrorTypes.LocalServer, "ActiveX / COM LocalServer Issue");
            ErrorTypeDescriptionMap.Add(ErrorTypes.ProxyStub, "ActiveX / COM ProxyStub Issue");
            ErrorTypeDescriptionMap.Add(ErrorTypes.AppID, "ActiveX / COM AppID Issue");
            ErrorTypeDescriptionMap.Add(ErrorTypes.Control, "ActiveX / COM DLL Issue");
            ErrorTypeDescriptionMap.Add(ErrorTypes.Font, "Font Entry Issue");
            ErrorTypeDescriptionMap.Add(ErrorTypes.Uninstall, "Uninstall Entry Issue");
            ErrorTypeDescriptionMap.Add(ErrorTypes.SharedDll, "Missing Shared DLL");
            ErrorTypeDescriptionMap.Add(ErrorTypes.AppPath, "Missing Application Path");
            ErrorTypeDescriptionMap.Add(ErrorTypes.SoundEvent, "Missing Sound Reference");
            ErrorTypeDescriptionMap.Add(ErrorTypes.Help, "Missing Help Reference");
            ErrorTypeDescriptionMap.Add(ErrorTypes.Startup, "Missing Startup Entry");
            ErrorTypeDescriptionMap.Add(ErrorTypes.File, "Missing File Entry");
            ErrorTypeDescriptionMap.Add(ErrorTypes.EmptyKey, "Empty Key Reference");
            ErrorTypeDescriptionMap.Add(ErrorTypes.FileExtension, "Invalid File Extension");
            ErrorTypeDescriptionMap.Add(ErrorTypes.Shortcut, "Invalid Shortcut Reference");
            ErrorTypeDescriptionMap.Add(ErrorTypes.DesktopShortcut, "Desktop Shortcuts");
            ErrorTypeDescriptionMap.Add(ErrorTypes.StartMenuShortcut, "Start Menu Shortcuts");
            ErrorTypeDescriptionMap.Add(ErrorTypes.ActiveXOther, "ActiveX / COM Issues");

            //////FIle ErrorType             
            ErrorTypeDescriptionMap.Add(ErrorTypes.RecycleBinFiles, "Recycle Bin Files");
            // Windows file-cleanup categories start here, together with the Recycle Bin entry just
            // above.
            ErrorTypeDescriptionMap.Add(ErrorTypes.TemporaryFiles, "Temporary Files");
            ErrorTypeDescriptionMap.Add(ErrorTypes.LogFiles, "Windows Log Files");
            ErrorTypeDescriptionMap.Add(ErrorTypes.MemoryFiles, "Windows Memory Dump Files");
            ErrorTypeDescriptionMap.Add(ErrorTypes.ChkDiskFiles, "Windows Check Disk Files");
            ErrorTypeDescriptionMap.Add(ErrorTypes.ClipboardFiles, "Windows Clipboard Files");
            ErrorTypeDescriptionMap.Add(ErrorTypes.OtherMRU, "Other Explorer MRUs");
            ErrorTypeDescriptionMap.Add(ErrorTypes.ThumbnailCache, "Thumbnail Cache");
            ErrorTypeDescriptionMap.Add(ErrorTypes.RecentDocs, "Recent Documents");
            //////Firefox
            ErrorTypeDescriptionMap.Add(ErrorTypes.FXCacheFiles, "Firefox Internet Cache");
            // Labels may repeat across keys. FXCookieFiles and FXCookieSQLiteFiles both show
            // "Firefox Tracking Cookies", so rows from either cookie store read the same in the
            // list.
            ErrorTypeDescriptionMap.Add(ErrorTypes.FXCookieFiles, "Firefox Tracking Cookies");
            ErrorTypeDescriptionMap.Add(ErrorTypes.FXCookieSQLiteFiles, "Firefox Tracking Cookies");
            ErrorTypeDescriptionMap.Add(ErrorTypes.FXDownloadHistoryFiles, "Firefox Download History");
            ErrorTypeDescriptionMap.Add(ErrorTypes.FXURLHistoryFiles, "Firefox URL History");
            ErrorTypeDescriptionMap.Add(ErrorTypes.FXSavedPasswordFiles, "Firefox Saved Passwords");
            //////Internet Explorer
            ErrorTypeDescriptionMap.Add(ErrorTypes.IECacheFiles, "Internet Explorer Temporary Files");
            // Internet Explorer has one cookie key and two separate history keys, one for typed
            // URLs and one for visited pages.
            ErrorTypeDescriptionMap.Add(ErrorTypes.IECookieFiles, "Internet Explorer Tracking Cookies");
            ErrorTypeDescriptionMap.Add(ErrorTypes.IEURLHistoryFiles, "Internet Explorer Recently typed URLs");
            ErrorTypeDescriptionMap.Add(ErrorTypes.IEVisitedURLHistoryFiles, "Internet Explorer History");

            //////Chrome
            ErrorTypeDescriptionMap.Add(ErrorTypes.CHRCacheFiles, "Chrome Internet Cache");
            ErrorTypeDescriptionMap.Add(ErrorTypes.CHRCookieFiles, "Chrome Tracking Cookies");
            ErrorTypeDescriptionMap.Add(ErrorTypes.CHRCookieSQLiteFiles, "Crome Tracking Cookies");
            ErrorTypeDescriptionMap.Add(ErrorTypes.CHRDownloadHistoryFiles, "Chrome Download History");
            ErrorTypeDescriptionMap.Add(ErrorTypes.CHRURLHistoryFiles, "Chrome URL History");
            // CHRURLHistoryFiles and CHRURLHistorySQLiteFiles share one label, so both history
            // sources appear as "Chrome URL History".
            ErrorTypeDescriptionMap.Add(ErrorTypes.CHRURLHistorySQLiteFiles, "Chrome URL History");
            ErrorTypeDescriptionMap.Add(ErrorTypes.CHRSavedPasswordFiles, "Chrome Saved Passwords");

            //////Opera
            ErrorTypeDescriptionMap.Add(ErrorTypes.OPCacheFiles, "Opera Internet Cache");
            ErrorTypeDescriptionMap.Add(ErrorTypes.OPCookieFiles, "Opera Tracking Cookies");
            ErrorTypeDescriptionMap.Add(ErrorTypes.OPCookieSQLiteFiles, "Opera Tracking Cookies");
            ErrorTypeDescriptionMap.Add(ErrorTypes.OPDownloadHistoryFiles, "Opera Download History");
            ErrorTypeDescriptionMap.Add(ErrorTypes.OPURLHistoryFiles, "Opera URL History");
            // The Opera keys mirror the Chrome set, with the SQLite and non-SQLite variants of
            // cookies and URL history sharing labels.
            ErrorTypeDescriptionMap.Add(ErrorTypes.OPURLHistorySQLiteFiles, "Opera URL History");
            ErrorTypeDescriptionMap.Add(ErrorTypes.OPSavedPasswordFiles, "Opera Saved Passwords");

            //////Edge
            ErrorTypeDescriptionMap.Add(ErrorTypes.EDGECacheFiles, "Edge Internet Cache");
            // Edge has no SQLite variants. Its five keys each have their own label.
            ErrorTypeDescriptionMap.Add(ErrorTypes.EDGEHistoryFiles, "Edge Internet History");
            ErrorTypeDescriptionMap.Add(ErrorTypes.EDGECookieFiles, "Edge Tracking Cookies");
            ErrorTypeDescriptionMap.Add(ErrorTypes.EDGEDownloadHistoryFiles, "Edge Download History");
            ErrorTypeDescriptionMap.Add(ErrorTypes.EDGESessionFiles, "Edge Session Data");

            // Spyware and the application and custom-folder categories close the map. Any
            // ErrorTypes value not added anywhere above has no label.
            ErrorTypeDescriptionMap.Add(ErrorTypes.Spyware, "Spyware");
            ErrorTypeDescriptionMap.Add(ErrorTypes.ApplicationJunkFiles, "Application Junk Files");
            ErrorTypeDescriptionMap.Add(ErrorTypes.ApplicationRecentFiles, "Application Recent Files");
            ErrorTypeDescriptionMap.Add(ErrorTypes.CustomFolders, "Custom Files & Folders");
        }

        /// <summary>
        /// value is unboxed directly to ErrorTypes. A null value throws NullReferenceException, and
        /// a boxed value of an unrelated type throws InvalidCastException. A value missing from the
        /// map throws KeyNotFoundException instead of falling back to a default label.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ErrorTypeDescriptionMap[(ErrorTypes)value];
        }

        //////we dont need two way binding
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A TwoWay binding that pushes a value back from the target would reach this and throw
            // NotImplementedException.
            throw new NotImplementedException();
        }
    }
}
