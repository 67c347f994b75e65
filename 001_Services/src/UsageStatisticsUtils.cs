/*
 * The usage statistics the popups show: what the last scan found (spyware, tracking cookies,
 * registry errors, bloatware size), what was cleaned, and the last scan and tune-up times. A scan
 * counts into the live counters and saves them when it ends. Kept under the product's registry
 * key for the current user.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using Services.Definitions;
using Services.Interfaces;

namespace Services
{
    public class UsageStatisticsUtils
    {
        public const string StatisticsKey = Constants.REGISTRY_MAIN_KEY + @"\Statistics";

        private readonly ILog _logger;
        private readonly string _keyPath;

        public int live_FileSpyware;
        public int live_TrackingCookies;
        public int live_RegistryErrors;
        public ulong live_WindowsBloatWareFileSize;

        public UsageStatisticsUtils(ILog logger) : this(logger, StatisticsKey)
        {
        }

        internal UsageStatisticsUtils(ILog logger, string keyPath)
        {
            _logger = logger;
            _keyPath = keyPath;
        }

        public void resetLiveCounters()
        {
            live_FileSpyware = 0;
            live_TrackingCookies = 0;
            live_RegistryErrors = 0;
            live_WindowsBloatWareFileSize = 0;
        }

        public int getLiveTrackingCookiesErrors()
        {
            return live_TrackingCookies;
        }

        /// <summary>Stores what this scan found as the last scan's figures, with the time.</summary>
        public void saveLiveDetectedErrors()
        {
            Write("Detected." + ErrorTypes.ThreatsFound, live_FileSpyware.ToString(CultureInfo.InvariantCulture));
            Write("Detected." + ErrorTypes.TrackingCookie, live_TrackingCookies.ToString(CultureInfo.InvariantCulture));
            Write("RegistryErrors", live_RegistryErrors.ToString(CultureInfo.InvariantCulture));
            Write("BloatwareBytes.Scanned", live_WindowsBloatWareFileSize.ToString(CultureInfo.InvariantCulture));
            Write("LastScanTime", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
        }

        public DateTime? getLastScanTime()
        {
            return ReadTime("LastScanTime");
        }

        public void SetLastTuneupTime(DateTime time)
        {
            Write("LastTuneupTime", time.ToString("o", CultureInfo.InvariantCulture));
        }

        public int GetErrorItemCounter(ErrorTypes type)
        {
            return (int)ReadNumber("Detected." + type);
        }

        public int getCleanedItemCounter(string name)
        {
            return (int)ReadNumber("Cleaned." + name);
        }

        public int GetTrackingCookiesErrors()
        {
            return GetErrorItemCounter(ErrorTypes.TrackingCookie);
        }

        public int GetTrackingCookiesErrorsCleaned()
        {
            return getCleanedItemCounter(ErrorTypes.TrackingCookie.ToString());
        }

        public int GetRegistryErrors()
        {
            return (int)ReadNumber("RegistryErrors");
        }

        public int GetRegistryErrorsCleaned()
        {
            return getCleanedItemCounter("RegistryErrors");
        }

        public ulong GetWindowsBloatWareFileSizeScanned()
        {
            return ReadNumber("BloatwareBytes.Scanned");
        }

        public ulong GetWindowsBloatWareFileSizeRepaired()
        {
            return ReadNumber("BloatwareBytes.Repaired");
        }

        private ulong ReadNumber(string name)
        {
            ulong n;
            return ulong.TryParse(Read(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        private DateTime? ReadTime(string name)
        {
            DateTime t;
            var text = Read(name);
            return text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t) ? t : (DateTime?)null;
        }

        private string Read(string name)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(_keyPath, false))
                    return key?.GetValue(name)?.ToString();
            }
            catch (Exception e)
            {
                _logger?.Error("Reading statistics value " + name, e);
                return null;
            }
        }

        private void Write(string name, string value)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(_keyPath))
                    key.SetValue(name, value, RegistryValueKind.String);
            }
            catch (Exception e)
            {
                _logger?.Error("Writing statistics value " + name, e);
            }
        }
    }
}
