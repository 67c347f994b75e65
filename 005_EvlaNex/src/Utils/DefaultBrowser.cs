/*
 * Finds the program that opens a protocol's links by reading the shell open command for it under
 * HKEY_CLASSES_ROOT.
 */
using Microsoft.Win32;
using System;

namespace EvlaNex.Utils
{
    class DefaultBrowser
    {
        public static string GetDefaultBrowser(string protocol = "http")
        {
            string value = string.Empty;
            RegistryKey key = null;

            try
            {
                key = Registry.ClassesRoot.OpenSubKey(protocol + @"\shell\open\command", false);
                if (key != null)
                {
                    // Example: the command "C:\Apps\Web.exe" -url "%1" becomes c:\apps\web.exe
                    // -url %1 after lowercasing and removing quotes. It is then cut just after the
                    // last .exe, leaving c:\apps\web.exe.
                    value = Convert.ToString(key.GetValue(null)).ToLower().Replace("\"", "");
                    int exeIndex = value.LastIndexOf(".exe");
                    if (!value.EndsWith("exe") && exeIndex >= 0)
                        value = value.Substring(0, exeIndex + 4);
                }

                // A missing key returns the empty string, and the finally closes any key that was
                // opened.
                return value;
            }
            finally
            {
                if (key != null)
                    key.Close();
            }
        }
    }
}
