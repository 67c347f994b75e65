/*
 * Writes registry keys and values to a .reg file (the format regedit and "reg import" read), so
 * that the registry entries a repair removes can be put back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Services.Utils;

namespace Services.Scanning
{
    public static class RegistryExport
    {
        /// <summary>The folder the repair's registry backups go to.</summary>
        public static string BackupFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "RegistryBackups");

        /// <summary>
        /// Exports each entry (a whole key when the value name is null or empty, else that one
        /// value) into one file; returns its path, or null when none of the entries exists.
        /// </summary>
        public static string Export(IEnumerable<KeyValuePair<string, string>> entries, string file)
        {
            var registry = new RegistryRepairUtils(null);
            var text = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
            bool any = false;
            foreach (var e in entries)
            {
                using (var key = registry.OpenSubKeyByString(e.Key, false))
                {
                    if (key == null) continue;
                    if (string.IsNullOrEmpty(e.Value)) WriteKey(text, key);
                    else if (key.GetValueNames().Contains(e.Value))
                    {
                        text.Append("\r\n[").Append(key.Name).Append("]\r\n");
                        WriteValue(text, key, e.Value);
                    }
                    else continue;
                    any = true;
                }
            }
            if (!any) return null;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text.ToString(), Encoding.Unicode);
            return file;
        }

        static void WriteKey(StringBuilder text, RegistryKey key)
        {
            text.Append("\r\n[").Append(key.Name).Append("]\r\n");
            foreach (var name in key.GetValueNames()) WriteValue(text, key, name);
            foreach (var subName in key.GetSubKeyNames())
                using (var sub = key.OpenSubKey(subName, false))
                    if (sub != null) WriteKey(text, sub);
        }

        static void WriteValue(StringBuilder text, RegistryKey key, string name)
        {
            text.Append(name.Length == 0 ? "@" : "\"" + Escape(name) + "\"").Append('=');
            var kind = key.GetValueKind(name);
            var raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            switch (kind)
            {
                case RegistryValueKind.String:
                    text.Append('"').Append(Escape((string)raw)).Append('"');
                    break;
                case RegistryValueKind.DWord:
                    text.Append("dword:").Append(((uint)(int)raw).ToString("x8"));
                    break;
                case RegistryValueKind.QWord:
                    text.Append(Hex("hex(b)", BitConverter.GetBytes((long)raw)));
                    break;
                case RegistryValueKind.ExpandString:
                    text.Append(Hex("hex(2)", Encoding.Unicode.GetBytes((string)raw + "\0")));
                    break;
                case RegistryValueKind.MultiString:
                    text.Append(Hex("hex(7)", Encoding.Unicode.GetBytes(string.Concat(((string[])raw).Select(s => s + "\0")) + "\0")));
                    break;
                default:
                    text.Append(Hex("hex", raw as byte[] ?? new byte[0]));
                    break;
            }
            text.Append("\r\n");
        }

        static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

        static string Hex(string prefix, byte[] bytes) => prefix + ":" + string.Join(",", bytes.Select(b => b.ToString("x2")));
    }
}
