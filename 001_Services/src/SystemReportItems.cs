/*
 * The system report's entries for the report screen: read part by part (what starts with
 * Windows, the run-once values, the services, then the scheduled tasks) so the screen can show
 * each part as it comes; each entry's place, data, program file, trust and a key that stays the
 * same between two reads.
 */
using System;
using System.Collections.Generic;
using Services.Definitions;
using Services.Interfaces;
using Services.Localization;
using Services.TrustRating;

namespace Services
{
    public static class SystemReportItems
    {
        /// <summary>
        /// Hands each part to onPart as soon as it is read; the scheduled tasks, the slowest part,
        /// are read last and only with withTasks. A part that cannot be read is logged and left out.
        /// </summary>
        public static void ReadStreaming(ILog logger, bool withTasks, Action<IEnumerable<SystemItem>> onPart)
        {
            var utils = new AdvancedSystemReportServiceUtils();
            var parts = new List<Func<List<SystemItem>>> { utils.StartupItems, utils.RunOnceItems, utils.ServiceItems };
            if (withTasks) parts.Add(utils.TaskItems);
            foreach (var read in parts)
            {
                List<SystemItem> part;
                try { part = read(); }
                catch (Exception e)
                {
                    logger?.Error("[System report] reading a part", e);
                    continue;
                }
                if (part.Count > 0) onPart(part);
            }
        }

        /// <summary>Kind, place and name: the same entry gives the same key in every read.</summary>
        public static string KeyOf(SystemItem i)
        {
            return i.Type + "|" + i.Key + "|" + (i.DisplayName ?? i.Value);
        }

        /// <summary>Where the entry is kept: its registry key or folder, the services, or the task's folder.</summary>
        public static string LocationOf(SystemItem i)
        {
            switch (i.Type)
            {
                case SystemItemType.Service:
                    return Loc.T("Tools.SysReport.Location.Services");
                case SystemItemType.ScheduledTask:
                    var path = i.Key ?? "";
                    int cut = path.LastIndexOf('\\');
                    return Loc.F("Tools.SysReport.Location.Tasks", cut > 0 ? path.Substring(0, cut) : "\\");
                default:
                    return i.Key;
            }
        }

        /// <summary>The command or value the entry holds; null for a service (its value is its own name) or when empty.</summary>
        public static string DataOf(SystemItem i)
        {
            if (i.Type == SystemItemType.Service || string.IsNullOrWhiteSpace(i.Value)) return null;
            return i.Value.Trim();
        }

        /// <summary>The program file the entry starts, environment variables expanded; null when it names none.</summary>
        public static string TargetFileOf(SystemItem i)
        {
            if (string.IsNullOrWhiteSpace(i.ExePath)) return null;
            return Environment.ExpandEnvironmentVariables(i.ExePath.Trim().Trim('"'));
        }

        /// <summary>The trust of the entry's program; null when it names none.</summary>
        public static TrustResult Rate(SystemItem i)
        {
            var file = TargetFileOf(i);
            return file == null ? null : TrustRatingService.GetTrustRating(file);
        }
    }
}
