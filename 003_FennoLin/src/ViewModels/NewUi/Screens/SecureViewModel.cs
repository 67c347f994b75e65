/*
 * Fills the Secure hub with two groups of tool cards: real-time protections in RealTime and
 * on-demand tools in Tools, all of them ToolCard. Each card carries a Key string, a localized name
 * and description, an icon path, and a colour pair built by Palette.Hex. Only the real-time cards
 * set IsPro, from the pro flag; the on-demand tools keep ToolCard's default. The section titles
 * are read from localization once, when the model is built.
 */
using System.Collections.Generic;
using Prism.Mvvm;
using Services.Localization;
using FennoLin.ViewModels.NewUi.Live;
using FennoLin.Views.NewUi;

namespace FennoLin.ViewModels.NewUi.Screens
{
    // The Secure hub: two card sections (Design Secure.html). Each card is a
    // Key the original menu knows how to open.
    public class SecureViewModel : TuneupViewModel
    {
        /// <summary>
        /// These initializers call Loc.T at construction, so a later language change doesn't reach
        /// these titles unless they are set again.
        /// </summary>
        public string RealTimeTitle { set; get; } = Loc.T("Secure.Hub.RealTimeTitle");
        public string RealTimeSubtitle { set; get; } = Loc.T("Secure.Hub.RealTimeSubtitle");
        public string ToolsTitle { set; get; } = Loc.T("Secure.Hub.ToolsTitle");
        /// <summary>
        /// Starts as an empty list, so CreateSample's RealTime = { ... } adds to it instead of
        /// replacing it.
        /// </summary>
        public List<ToolCard> RealTime { set; get; } = new List<ToolCard>();

        /// <summary>
        /// The pro argument only flips IsPro on the real-time cards: with pro true, every one of
        /// them reads IsPro false.
        /// </summary>
        public static SecureViewModel CreateSample(bool pro)
        {
            // Tools uses the same nested-collection form, which calls Add on whatever list Tools
            // already returns instead of assigning a new one; Title and Subtitle are set on the
            // base model.
            return new SecureViewModel
            {
                Title = Loc.T("Secure.Hub.Title"),
                Subtitle = Loc.T("Secure.Hub.Subtitle"),
                RealTime =
                {
                    new ToolCard { Key = "blocker", Name = Loc.T("Secure.Blocker.Title"), Description = Loc.T("Secure.Blocker.Subtitle"), IsPro = !pro,
                        Icon = "M12 22 s8 -4 8 -10 V5 l-8 -3 l-8 3 v7 c0 6 8 10 8 10 Z M9 12 l2 2 l4 -4", Color = Palette.Hex("#10B981"), Tint = Palette.Hex("#ECFDF5") },
                    new ToolCard { Key = "ransomware", Name = Loc.T("Secure.Ransomware.Title"), Description = Loc.T("Secure.Ransomware.Subtitle"), IsPro = !pro,
                        Icon = "M12 22 s8 -4 8 -10 V5 l-8 -3 l-8 3 v7 c0 6 8 10 8 10 Z M9 11 h6 v5 H9 Z M10 11 V9 a2 2 0 0 1 4 0 v2", Color = Palette.Hex("#8B5CF6"), Tint = Palette.Hex("#F5F3FF") },
                     new ToolCard { Key = "secrets", Name = Loc.T("Secure.Secrets.Title"), Description = Loc.T("Secure.Hub.SecretsDesc"), IsPro = !pro,
                         Icon = "M21 2 l-2 2 m-7.61 7.61 a5.5 5.5 0 1 1 -7.778 7.778 a5.5 5.5 0 0 1 7.777 -7.777 Z m0 0 L15.5 7.5 m0 0 l3 3 L22 7 l-3 -3 m-3.5 3.5 L19 4", Color = Palette.Hex("#8B5CF6"), Tint = Palette.Hex("#F5F3FF") },
                    new ToolCard { Key = "netmon", Name = Loc.T("Secure.NetMon.Title"), Description = Loc.T("Secure.Hub.NetMonDesc"), IsPro = !pro,
                        Icon = "M12 2 a10 10 0 1 0 0 20 a10 10 0 1 0 0 -20 M2 12 h20 M12 2 a15 15 0 0 1 4 10 a15 15 0 0 1 -4 10 a15 15 0 0 1 -4 -10 a15 15 0 0 1 4 -10", Color = Palette.Hex("#2563EB"), Tint = Palette.Hex("#EFF6FF") }
                },
                Tools =
                {
                    new ToolCard { Key = "antitrack", Name = Loc.T("Secure.AntiTrack.Title"), Description = Loc.T("Secure.Hub.AntiTrackDesc"),
                        Icon = "M9.88 9.88 a3 3 0 1 0 4.24 4.24 M10.73 5.08 A10.43 10.43 0 0 1 12 5 c7 0 10 7 10 7 a13.16 13.16 0 0 1 -1.67 2.68 M6.61 6.61 A13.526 13.526 0 0 0 2 12 s3 7 10 7 a9.74 9.74 0 0 0 5.39 -1.61 M2 2 L22 22", Color = Palette.Hex("#10B981"), Tint = Palette.Hex("#ECFDF5") },
                    new ToolCard { Key = "camera", Name = Loc.T("Secure.Camera.Title"), Description = Loc.T("Secure.Hub.CameraDesc"),
                        Icon = "M23 7 l-7 5 l7 5 V7 Z M1 5 h15 v14 H1 Z", Color = Palette.Hex("#10B981"), Tint = Palette.Hex("#ECFDF5") },
                    new ToolCard { Key = "notifications", Name = Loc.T("Secure.Notifications.Title"), Description = Loc.T("Secure.Hub.NotificationsDesc"),
                        Icon = "M6 8 a6 6 0 0 1 12 0 c0 7 3 9 3 9 H3 s3 -2 3 -9 M10.3 21 a1.94 1.94 0 0 0 3.4 0 M2 2 L22 22", Color = Palette.Hex("#EF4444"), Tint = Palette.Hex("#FEF2F2") },
                    new ToolCard { Key = "account", Name = Loc.T("Secure.Account.Title"), Description = Loc.T("Secure.Hub.AccountDesc"),
                        Icon = "M3 11 h18 v11 H3 Z M7 11 V7 a5 5 0 0 1 10 0 v4", Color = Palette.Hex("#2563EB"), Tint = Palette.Hex("#EFF6FF") },
                    new ToolCard { Key = "processmon", Name = Loc.T("Secure.ProcessMon.Title"), Description = Loc.T("Secure.Hub.ProcessMonDesc"),
                        Icon = "M18 20 V10 M12 20 V4 M6 20 v-6", Color = Palette.Hex("#8B5CF6"), Tint = Palette.Hex("#F5F3FF") },
                    new ToolCard { Key = "sysreport", Name = Loc.T("Secure.SysReport.Title"), Description = Loc.T("Secure.Hub.SysReportDesc"),
                        Icon = "M14 2 H6 a2 2 0 0 0 -2 2 v16 a2 2 0 0 0 2 2 h12 a2 2 0 0 0 2 -2 V8 Z M14 2 v6 h6 M8 13 h8 M8 17 h8 M8 9 h2", Color = Palette.Hex("#2563EB"), Tint = Palette.Hex("#EFF6FF") },
                    new ToolCard { Key = "fileshredder", Name = Loc.T("Secure.FileShredder.Title"), Description = Loc.T("Secure.FileShredder.Subtitle"),
                        Icon = "M14 2 H6 a2 2 0 0 0 -2 2 v16 a2 2 0 0 0 2 2 h12 a2 2 0 0 0 2 -2 V8 Z M14 2 v6 h6 M10 12 l4 4 M14 12 l-4 4", Color = Palette.Hex("#EF4444"), Tint = Palette.Hex("#FEF2F2") },
                    new ToolCard { Key = "driveshredder", Name = Loc.T("Secure.DriveShredder.Title"), Description = Loc.T("Secure.DriveShredder.Subtitle"),
                        Icon = "M12 2 L21 7 v10 l-9 5 l-9 -5 V7 Z M3 7 l9 5 l9 -5 M12 12 v10", Color = Palette.Hex("#F59E0B"), Tint = Palette.Hex("#FEF9E7") }
                }
            };
        }
    }
}
