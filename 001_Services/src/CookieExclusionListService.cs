/*
 * The cookie exclusion list: sites whose cookies the cleaner keeps, one per line in
 * excludedcookies.dat in the product's data folder. The file is rewritten on every change.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Services.Definitions;
using Services.Interfaces;

namespace Services
{
    public class CookieExclusionListService : ICookieExclusionListService
    {
        private readonly ILog _logger;

        public CookieExclusionListService(ILog logger)
        {
            _logger = logger;
            ExcludedCookies = new ObservableCollection<string>(Load());
            ExcludedCookies.CollectionChanged += (s, e) => Save();
        }

        public static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, Constants.COOKIE_EXCLUSION_LIST); }
        }

        public ObservableCollection<string> ExcludedCookies { get; private set; }

        static string[] Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return File.ReadAllLines(FilePath).Select(l => l.Trim()).Where(l => l.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch (Exception) { }
            return new string[0];
        }

        void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, ExcludedCookies.ToArray());
            }
            catch (Exception e)
            {
                _logger?.Error("[Cookies] the exclusion list could not be saved", e);
            }
        }
    }
}
