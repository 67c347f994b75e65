/*
 * What each mode does with a program. Protected programs, programs on a keep list and programs
 * already asleep are left alone; otherwise the mode's kinds are put to sleep, and a program with
 * extra copies gets a full close (extras closed, then asleep unless it has no window at all).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.BackgroundApps;

namespace Services.Modes
{
    public static class ModeRules
    {
        static readonly string[] Chat = { "discord", "slack", "teams", "ms-teams", "skype", "telegram", "whatsapp", "signal", "zoom" };
        static readonly string[] Media = { "spotify", "vlc", "itunes", "musicbee", "foobar2000", "wmplayer", "groove" };
        static readonly string[] Launchers = { "steam", "steamwebhelper", "epicgameslauncher", "battle.net", "origin", "eadesktop", "galaxyclient", "ubisoftconnect", "upc", "riotclientservices" };
        static readonly string[] Sync = { "onedrive", "dropbox", "googledrivefs", "googledrivesync", "box", "icloud", "megasync" };
        static readonly string[] Work = { "code", "devenv", "rider64", "idea64", "pycharm64", "winword", "excel", "powerpnt", "outlook", "onenote", "notepad++", "sublime_text", "acrobat", "wt", "windowsterminal", "cmd", "powershell" };
        static readonly string[] Stream = { "obs64", "obs32", "streamlabs", "xsplit.core" };

        public static AppKind KindOf(ModeCandidate c)
        {
            string name = (c.ProcessName ?? Path.GetFileNameWithoutExtension(c.ExePath ?? "") ?? "").ToLowerInvariant();
            if (name.EndsWith(".exe")) name = name.Substring(0, name.Length - 4);
            if (c.IsBrowser) return AppKind.Browser;
            if (Chat.Contains(name)) return AppKind.Chat;
            if (Media.Contains(name)) return AppKind.Media;
            if (Launchers.Contains(name)) return AppKind.Launcher;
            if (Sync.Contains(name)) return AppKind.Sync;
            if (Work.Contains(name) || Stream.Contains(name)) return AppKind.Work;
            return c.HasWindow ? AppKind.Other : AppKind.Background;
        }

        /// <summary>The kinds Focus leaves running because they are the work itself.</summary>
        public static bool FocusKeeps(AppKind kind)
        {
            return kind == AppKind.Work || kind == AppKind.Browser || kind == AppKind.Other;
        }

        /// <summary>The kinds a mode puts to sleep.</summary>
        static bool Acts(Mode mode, AppKind kind, ModeCandidate c)
        {
            switch (mode)
            {
                case Mode.Game:
                case Mode.Gamer:
                case Mode.SilentGame:
                    return kind != AppKind.Work && kind != AppKind.Other;
                case Mode.Streamer:
                    return kind == AppKind.Background || kind == AppKind.Sync || kind == AppKind.Launcher;
                case Mode.Focus:
                case Mode.Coder:
                case Mode.OfficeWork:
                    return !FocusKeeps(kind);
                case Mode.Battery:
                    // Besides the background kinds, anything busy on the processor drains the battery.
                    return kind == AppKind.Background || kind == AppKind.Sync || kind == AppKind.Launcher
                        || (kind != AppKind.Work && kind != AppKind.Browser && c.App != null && c.App.CpuPercent >= 1f);
                default:
                    return false;
            }
        }

        public static ModePlanItem Decide(Mode mode, ModeCandidate c, string[] keep)
        {
            var item = new ModePlanItem { Candidate = c, Kind = KindOf(c), Action = ModeAction.None };
            if (c.NeverTouch != null) item.Reason = "protected";
            else if (TouchRules.OnKeepList(keep?.ToList(), c.ExePath)) item.Reason = "kept";
            else if (c.Sleeping) item.Reason = "asleep";
            else if (!Acts(mode, item.Kind, c)) item.Reason = "kept";
            else
            {
                item.Reason = "rule";
                item.Action = c.Instances > 1 ? ModeAction.FullClose : ModeAction.Sleep;
            }
            return item;
        }

        public static List<ModePlanItem> Plan(Mode mode, IEnumerable<ModeCandidate> candidates, string[] keep)
        {
            return candidates.Select(c => Decide(mode, c, keep)).ToList();
        }
    }
}
