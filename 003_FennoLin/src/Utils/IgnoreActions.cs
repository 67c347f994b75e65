/*
 * Turns Ignore clicks into entries in the ignore list held by the settings view model. Programs go
 * through IgnoreUpdate, which offers the installed program names, lets the user pick one, then
 * asks for the protection-change approval. Other findings are mapped by Describe to a type and a
 * value and are added after approval. ParseUpdateIssue takes the program name and the available
 * version out of an update card's issue text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using FennoLin.Interfaces.ViewModels;
using Services.Models;
using Services.Utils;

namespace FennoLin.Utils
{
    /// <summary>
    /// The "Ignore" actions on scan findings and update cards. Programs are named by the user first; every other kind
    /// of finding is added as it is, after the protection-change approval.
    /// </summary>
    public static class IgnoreActions
    {
        /// <summary>
        /// Resolved on each call from the container behind the service locator.
        /// </summary>
        static ISettingsViewModel Settings()
            => ServiceLocator.Current.GetInstance<IContainer>().Resolve<ISettingsViewModel>();

        /// <summary>The update card's button: name what to stop checking, first. False = asked and the user kept it back.</summary>
        public static bool IgnoreUpdate(string id, string name, string availableVersion)
        {
            // The list is read on each click, within 5 seconds. The card's own name is appended,
            // so it can be chosen even when reading the installed programs fails.
            var machine = InstalledProgramNames();
            if (!string.IsNullOrWhiteSpace(name)) machine.Add(name);
            var said = Views.NewUi.IgnoreAddWindow.Ask(Views.NewUi.IgnoreAddWindow.Kind.Program, machine, name);
            // A closed dialog or an empty choice returns false before approval is asked.
            if (said == null || said.Count == 0) return false;
            if (!Approved()) return false;
            // Only the first chosen name is used, trimmed.
            var t = said[0].Trim();

            // Only the card's own name keeps the card's id.
            var own = string.Equals(t, name, StringComparison.OrdinalIgnoreCase);
            // The entry is stored as permanent, with no version. A different name chosen by the
            // user is stored without the card's id, and false then tells the caller that the card
            // itself was not ignored.
            Settings().AddToIgnoreList("Program", t, true, null, own ? id : null);
            return own;
        }

        /// <summary>The display names of the installed programs; empty when they cannot be read within 5 seconds.</summary>
        public static List<string> InstalledProgramNames()
        {
            try
            {
                // A null result from Bounded.Run, including the given default, becomes an empty
                // list through ??.
                return Bounded.Run(() => new Services.SoftwareUpdater.WindowsInstalledPrograms().List().Select(p => p.DisplayName).ToList(),
                                   TimeSpan.FromSeconds(5), System.Threading.CancellationToken.None, (List<string>)null, "installed programs")
                       ?? new List<string>();
            }
            catch (Exception) { return new List<string>(); }
        }

        /// <summary>Asks for the protection-change approval; when it is refused the notice is shown.</summary>
        static bool Approved()
        {
            if (Services.Admin.ProtectionChanges.Approve("adding to the Ignore List")) return true;
            Services.Admin.ProtectionChanges.NotApprovedNotice?.Invoke();
            return false;
        }

        /// <summary>An update banner's choice, stored without asking.</summary>
        public static void IgnoreUpdateDirect(string id, string name, string availableVersion, bool neverUpdate)
            => Settings().AddToIgnoreList("Program", name, neverUpdate, neverUpdate ? null : availableVersion, id);

        /// <summary>
        /// A finding's Ignore button: programs go through <see cref="IgnoreUpdate"/>, everything else is added after approval.
        /// </summary>
        public static bool IgnoreResult(IErrorItem item)
        {
            string type, path;
            if (!Describe(item, out type, out path)) return false;
            // Programs skip approval here because IgnoreUpdate asks for it after the user names
            // one, so approval is asked only once.
            if (type != "Program" && !Approved()) return false;

            if (type == "Program")
            {
                // Describe maps only UpdateItem to "Program", so this cast holds.
                var u = (UpdateItem)item;
                string name, ver;
                ParseUpdateIssue(u.Issue, out name, out ver);
                // The card's Description serves as its id, and the parsed name is offered as the
                // default choice.
                return IgnoreUpdate((u.Description ?? "").Trim(), name, ver);
            }
            Settings().AddToIgnoreList(type, path, true, null, null);
            return true;
        }

        /// <summary>Which 'type' the ignore list files this row under, and the value to file under it.</summary>
        public static bool Describe(IErrorItem item, out string type, out string path)
        {
            type = null; path = null;
            // Types are tested in this order, and the first match wins.
            if (item is RegistryErrorItem r) { type = "Registry Key"; path = r.Key; }
            else if (item is FileSpywareErrorItem f) { type = "File"; path = f.Path; }
            else if (item is UpdateItem) { type = "Program"; path = ((UpdateItem)item).Issue; }
            else if (item is FileErrorItem fe)
            {
                var cat = fe.Category ?? "";
                // Cookie and tracking categories take the first of FileName or FolderName that
                // looks like a host. If neither does, path stays null and Describe returns false.
                if (cat.IndexOf("cookie", StringComparison.OrdinalIgnoreCase) >= 0 || cat.IndexOf("tracking", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    type = "Cookie"; path = new[] { fe.FileName, fe.FolderName }.FirstOrDefault(LooksLikeHost);
                }
                else if (!string.IsNullOrEmpty(fe.FileName) && fe.FileName.IndexOfAny(new[] { '*', '?' }) < 0)
                {
                    // A file name without wildcards becomes a full path. A name with * or ? falls
                    // through to its folder.
                    type = "File"; path = string.IsNullOrEmpty(fe.FolderName) ? fe.FileName : System.IO.Path.Combine(fe.FolderName, fe.FileName);
                }
                else
                {
                    type = "Folder"; path = fe.FolderName;
                }
            }
            return type != null && !string.IsNullOrWhiteSpace(path);
        }

        /// <summary>
        /// "ads.example.com" passes; "C:\x.txt" and "a b.c" do not.
        /// </summary>
        static bool LooksLikeHost(string s) => !string.IsNullOrWhiteSpace(s) && s.Contains(".") && !s.Contains("\\") && !s.Contains("/") && !s.Contains(" ");

        /// <summary>An update card's issue: 'Name - Installed version:X Available version:Y'.</summary>
        public static void ParseUpdateIssue(string issue, out string name, out string availableVersion)
        {
            // Example: "Foo - Installed version:1.0 Available version:2.0" gives the name "Foo"
            // and the version "2.0". Text without the markers stays the whole name, with no
            // version.
            name = issue ?? ""; availableVersion = null;
            var i = name.IndexOf(" - Installed version:", StringComparison.Ordinal);
            var a = name.IndexOf("Available version:", StringComparison.Ordinal);
            if (a >= 0) availableVersion = name.Substring(a + "Available version:".Length).Trim();
            if (i >= 0) name = name.Substring(0, i).Trim();
        }
    }
}
