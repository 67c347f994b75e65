/*
 * Camera and microphone protection. Windows (10 version 1903 on) records in the capability consent
 * store which apps used the camera and the microphone, when, and whether they may. Read lists those
 * records, UnknownInUse picks the live uses by apps that are not known to be safe, and Block denies
 * an app the device (the old consent is kept in the Rescue Center).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Rescue;
using Services.TrustRating;

namespace Services.SecurityExtras
{
    public class CameraMic
    {
        public const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";

        static readonly string[][] Devices = { new[] { "webcam", "Camera" }, new[] { "microphone", "Microphone" } };

        /// <summary>The consent store's key below the current user (tests point it elsewhere).</summary>
        public string Root { get; set; } = Store;

        /// <summary>Rates an app's file; null leaves it Unknown.</summary>
        public Func<string, TrustLevel?> Trust { get; set; } = path => TrustRatingService.GetTrustRating(path)?.Level;

        public static bool Supported
        {
            get
            {
                try { using (var k = Registry.CurrentUser.OpenSubKey(Store + @"\webcam")) return k != null; }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Every app's record for each device. names lists a key's sub-keys (key path below the
        /// current user, device); by default the registry is read.
        /// </summary>
        public List<DeviceUse> Read(Func<string, string, IEnumerable<string>> names = null)
        {
            names = names ?? ((path, device) => SubKeys(path));
            var uses = new List<DeviceUse>();
            foreach (var d in Devices)
            {
                string deviceKey = Root + "\\" + d[0];
                foreach (var package in names(deviceKey, d[1]).Where(n => !n.Equals("NonPackaged", StringComparison.OrdinalIgnoreCase)))
                    Add(uses, deviceKey + "\\" + package, package, d[1], true);
                foreach (var app in names(deviceKey + @"\NonPackaged", d[1]))
                    Add(uses, deviceKey + @"\NonPackaged\" + app, app.Replace('#', '\\'), d[1], false);
            }
            return uses;
        }

        void Add(List<DeviceUse> uses, string keyPath, string app, string device, bool packaged)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                if (key == null) return;
                long start = ToLong(key.GetValue("LastUsedTimeStart")), stop = ToLong(key.GetValue("LastUsedTimeStop"));
                var use = new DeviceUse
                {
                    App = app,
                    Device = device,
                    Packaged = packaged,
                    Consent = key.GetValue("Value") as string ?? "Allow",
                    LastStart = start > 0 ? DateTime.FromFileTimeUtc(start) : (DateTime?)null,
                    // A use that started and has not stopped is going on now.
                    InUse = start > 0 && stop == 0,
                    KeyPath = @"HKEY_CURRENT_USER\" + keyPath,
                    NoLongerInstalled = !packaged && !File.Exists(app)
                };
                use.Trust = packaged || use.NoLongerInstalled ? TrustLevel.Unknown : Trust?.Invoke(app) ?? TrustLevel.Unknown;
                uses.Add(use);
            }
        }

        /// <summary>The uses going on now by programs that are not known to be safe (Store apps are).</summary>
        public List<DeviceUse> UnknownInUse(List<DeviceUse> uses)
        {
            return uses.Where(u => u.InUse && !u.Packaged && !u.NoLongerInstalled && u.Consent != "Deny"
                && u.Trust != TrustLevel.Safe && u.Trust != TrustLevel.Signed && u.Trust != TrustLevel.Known).ToList();
        }

        /// <summary>Denies the app the device; the old consent goes into the Rescue Center first.</summary>
        public void Block(DeviceUse use, RescueCenter rescue)
        {
            var tx = rescue?.Begin("camera", RescueTitle.Of("Secure.Camera.RescueTitle"));
            tx?.How(Path.GetFileName(use.App) + " · " + use.Device);
            tx?.KeepRegistryValue(use.KeyPath, "Value");
            try
            {
                using (var key = RescueRegistry.Open(use.KeyPath, true)) key.SetValue("Value", "Deny", RegistryValueKind.String);
                use.Consent = "Deny";
                tx?.Commit();
            }
            catch (Exception)
            {
                tx?.Discard();
                throw;
            }
        }

        static IEnumerable<string> SubKeys(string path)
        {
            try { using (var k = Registry.CurrentUser.OpenSubKey(path)) return k?.GetSubKeyNames() ?? new string[0]; }
            catch (Exception) { return new string[0]; }
        }

        static long ToLong(object v) => v is long l ? l : v is int i ? i : 0;
    }
}
