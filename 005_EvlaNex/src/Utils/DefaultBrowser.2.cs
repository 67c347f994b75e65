/*
 * Finds the executable registered to open a URL protocol by reading the default value of
 * <protocol>\shell\open\command under HKEY_CLASSES_ROOT, returning an empty string when that key
 * is absent.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using FennoLin.ViewModels.AppUpdate;
using Services;

namespace EvlaNex.Utils
{
    class DefaultBrowser
    {
        public static string GetDefaultBrowser(string protocol = "http")
        {
            var browserPath = string.Empty;

            RegistryKey key = null;
            try
            {
                key = Registry.ClassesRoot.OpenSubKey(protocol + "\\shell\\open\\command", false);

                // trim off quotes
                if (key != null)
                {
                    browserPath = Convert.ToString(key.GetValue(null)).ToLower().Replace("\"", "");
                    // Example: "c:\b\x.exe" -- "%1" loses its quotes and is lowercased to
                    // c:\b\x.exe -- %1, then is cut after the last .exe to c:\b\x.exe.
                    if (!browserPath.EndsWith("exe") && browserPath.LastIndexOf(".exe") >= 0)
                    { 
                    	//get rid of everything after the ".exe"
	                    browserPath = browserPath.Substring(0, browserPath.LastIndexOf(".exe") + 4);
                    }
                }

            }
            finally
            {
                if (key != null) key.Close();
            }

            return browserPath;
        }

    }
}
