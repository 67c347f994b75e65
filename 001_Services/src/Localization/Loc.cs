/*
 * The app's text catalogue. Screens ask for text by key (T), with arguments (F) or by count (P);
 * numbers, sizes, dates and times are formatted in the app language's culture. The language is the
 * one stored through RegistryLanguageSetting, else the Windows display language; a language without
 * a table of its own, and any key its table lacks, falls back to English, and a key missing there
 * too shows as the key itself. Tables are JSON resources in this assembly (Localization/<code>.json):
 * a key maps to its text, or for counted texts to an object with "one" and "other" forms.
 * Placeholders are {0}, {1}, ... as in string.Format; in P texts {0} is the count.
 * The keys asked for since a screen opened are noted (StartNote, Noted) for the translation report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace Services.Localization
{
    public static class Loc
    {
        private static readonly object Sync = new object();
        private static readonly HashSet<string> ReportedMissing = new HashSet<string>();
        private static RegistryLanguageSetting _setting;
        private static Action<string> _log;
        private static JObject _english;
        private static JObject _table;
        private static LanguageInfo _language;
        private static CultureInfo _culture;
        // The keys asked for since StartNote, each once, in the order first asked; bounded.
        private const int NoteLimit = 500;
        private static readonly List<string> Asked = new List<string>();
        private static readonly HashSet<string> AskedSet = new HashSet<string>();

        /// <summary>Raised after the language is switched, so open screens can swap their labels.</summary>
        public static event Action LanguageChanged;

        /// <summary>The language in use; its Code is "en" when nothing else applies.</summary>
        public static LanguageInfo Language { get { EnsureLoaded(); return _language; } }

        /// <summary>The culture of the app language, for numbers, dates and casing.</summary>
        public static CultureInfo Culture { get { EnsureLoaded(); return _culture; } }

        public static bool IsRtl => Culture.TextInfo.IsRightToLeft;

        /// <summary>The stored language choice; null when the app follows Windows.</summary>
        public static string OverrideCode { get; private set; }

        /// <summary>The note shown under the language picker.</summary>
        public static string FontNote => T("Common.Language.FontNote");

        /// <summary>Reads the stored choice and loads its table; log receives load messages.</summary>
        public static void Init(RegistryLanguageSetting setting, Action<string> log)
        {
            string before;
            lock (Sync)
            {
                before = _language?.Code;
                _setting = setting;
                _log = log;
                OverrideCode = setting?.Read();
                Load();
            }
            if (before != null && before != _language.Code) LanguageChanged?.Invoke();
        }

        /// <summary>Stores a new choice (null: follow Windows), loads it and raises LanguageChanged.</summary>
        public static void Choose(string code)
        {
            lock (Sync)
            {
                if (_setting == null) _setting = new RegistryLanguageSetting();
                _setting.Write(code);
                OverrideCode = string.IsNullOrWhiteSpace(code) ? null : code.Trim();
                Load();
            }
            LanguageChanged?.Invoke();
        }

        /// <summary>
        /// Switches to the language at once on the calling (UI) thread, mirrors the given element when
        /// it is one, then runs the optional callback.
        /// </summary>
        public static void ApplyWithoutWorkerThreadOnThread(string @in, object forElement, Action onWorkerThreadJustStarted)
        {
            Choose(@in);
            if (forElement is FrameworkElement element) Rtl.Apply(element);
            onWorkerThreadJustStarted?.Invoke();
        }

        /// <summary>The text for key in the app language; the key itself when no table has it.</summary>
        public static string T(string key)
        {
            var entry = Entry(key);
            if (entry == null) return key;
            return entry.Type == JTokenType.Object ? (string)entry["other"] : (string)entry;
        }

        /// <summary>The text for key with its {0}, {1}, ... placeholders filled from args.</summary>
        public static string F(string key, params object[] args) => Format(T(key), args);

        /// <summary>
        /// The singular or plural text for key, chosen by count; {0} is the count, {1} on are args.
        /// </summary>
        public static string P(string key, object count, params object[] args)
        {
            var entry = Entry(key);
            if (entry == null) return key;
            string text = entry.Type != JTokenType.Object ? (string)entry
                : (string)(Convert.ToDouble(count, CultureInfo.InvariantCulture) == 1 ? entry["one"] ?? entry["other"] : entry["other"]);
            var all = new object[(args?.Length ?? 0) + 1];
            all[0] = count is IFormattable f ? f.ToString("#,0.##", Culture) : count;
            args?.CopyTo(all, 1);
            return Format(text, all);
        }

        /// <summary>A number with the culture's group separator and the given decimals.</summary>
        public static string N(object value, int decimals = 0) =>
            value is IFormattable f ? f.ToString("N" + decimals, Culture) : value?.ToString();

        /// <summary>True when the app language's own table has the key.</summary>
        public static bool HasKey(string key)
        {
            EnsureLoaded();
            return key != null && _table.ContainsKey(key);
        }

        /// <summary>The English text for key, or null when English has none.</summary>
        public static string EnglishText(string key)
        {
            EnsureLoaded();
            var entry = key == null ? null : _english[key];
            if (entry == null) return null;
            return entry.Type == JTokenType.Object ? (string)entry["other"] : (string)entry;
        }

        /// <summary>Starts a new note of the keys asked for, as a screen opens.</summary>
        public static void StartNote()
        {
            lock (Asked) { Asked.Clear(); AskedSet.Clear(); }
        }

        /// <summary>The keys with a text asked for since StartNote, in the order first asked.</summary>
        public static List<string> Noted()
        {
            lock (Asked) return new List<string>(Asked);
        }

        /// <summary>A size in bytes in the largest unit that keeps the number at 1 or more.</summary>
        public static string Bytes(long bytes)
        {
            if (Math.Abs(bytes) < 1024) return F("Common.Units.Bytes", N(bytes));
            string[] units = { "Common.Units.KB", "Common.Units.MB", "Common.Units.GB", "Common.Units.TB" };
            double value = bytes / 1024.0;
            int i = 0;
            while (Math.Abs(value) >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
            return F(units[i], value.ToString(i == 0 ? "#,0" : "#,0.#", Culture));
        }

        public static string Date(DateTime d) => d.ToString("d", Culture);

        /// <summary>Month and day with the month abbreviated, e.g. "Mar 12".</summary>
        public static string MonthDay(DateTime d) =>
            d.ToString(Culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM"), Culture);

        public static string Time(DateTime d) => d.ToString("t", Culture);

        public static string DateTimeShort(DateTime d) => F("Options.Format.MonthDayTime", MonthDay(d), Time(d));

        private static JToken Entry(string key)
        {
            if (key == null) return null;
            EnsureLoaded();
            var entry = _table[key] ?? _english[key];
            if (entry == null)
            {
                bool first;
                lock (ReportedMissing) first = ReportedMissing.Add(key);
                if (first) Log("[Loc] missing key: " + key);
            }
            else lock (Asked) { if (Asked.Count < NoteLimit && AskedSet.Add(key)) Asked.Add(key); }
            return entry;
        }

        private static string Format(string text, object[] args)
        {
            try { return string.Format(Culture, text, args ?? new object[0]); }
            catch (FormatException e)
            {
                Log("[Loc] bad format for \"" + text + "\": " + e.Message);
                return text;
            }
        }

        private static void EnsureLoaded()
        {
            if (_language != null) return;
            lock (Sync) { if (_language == null) Load(); }
        }

        // Resolves the language from the stored choice or the Windows display language and loads
        // its table; must run under Sync.
        private static void Load()
        {
            if (_english == null) _english = ReadTable(Languages.English.Code) ?? new JObject();
            string wanted = OverrideCode ?? CultureInfo.CurrentUICulture.Name;
            var lang = Languages.Find(wanted) ?? Languages.English;
            if (!string.Equals(lang.Code, wanted, StringComparison.OrdinalIgnoreCase) && OverrideCode != null)
                Log("[Loc] no table for " + wanted + ", using " + lang.Code);
            _table = lang == Languages.English ? _english : ReadTable(lang.Code) ?? _english;
            _culture = lang.Culture;
            _language = lang;
            Log("[Loc] language " + lang.Code + (OverrideCode == null ? " (Windows)" : " (chosen)"));
        }

        private static JObject ReadTable(string code)
        {
            var name = "Services.Localization." + code + ".json";
            using (var stream = typeof(Loc).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) { Log("[Loc] no string table " + name); return null; }
                using (var reader = new StreamReader(stream))
                    return JObject.Parse(reader.ReadToEnd());
            }
        }

        private static void Log(string message)
        {
            try { _log?.Invoke(message); } catch (Exception) { }
        }
    }
}
