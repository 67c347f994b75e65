/*
 * Describes the tune-up hub page as ToolCard objects. Each card carries its own text, icon
 * geometry, colours, badge and live status line. The cards are grouped into a check-and-repair row
 * and a free-up-space row. AllTiles joins those two rows whenever it is enumerated, so it always
 * reflects their current contents, while OpenCommand is supplied by the owner. Titles are read
 * through Loc.T once, when the view model is built.
 */
using Prism.Mvvm;
using Services.Localization;
using FennoLin.Views.NewUi;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace FennoLin.ViewModels.NewUi.Screens
{
    /// <summary>One tool card on the tune-up page.</summary>
    public class ToolCard : BindableBase
    {
        /// <summary>
        /// Key stays the same across languages, while Name holds localized text.
        /// </summary>
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Path geometry text that the view draws as the card's icon.
        /// </summary>
        public string Icon { get; set; }
        public string Color { get; set; }
        public string Tint { get; set; }
        public string Badge { get; set; }
        /// <summary>
        /// Both badge colours have defaults, so a card that sets only Badge still gets a colour
        /// pair.
        /// </summary>
        public string BadgeColor { get; set; } = Palette.Hex("#F59E0B");
        public string BadgeTint { get; set; } = Palette.Hex("#FEF9E7");
        public bool IsPro { get; set; }
        /// <summary>
        /// StatusWarn and StatusGood are independent flags; nothing here keeps them exclusive.
        /// They and Status notify, as background work sets them after the page is shown.
        /// </summary>
        string _status;
        bool _statusWarn, _statusGood;
        public string Status { get { return _status; } set { SetProperty(ref _status, value); } }      // live state line
        public bool StatusWarn { get { return _statusWarn; } set { SetProperty(ref _statusWarn, value); } }    // amber hint state
        public bool StatusGood { get { return _statusGood; } set { SetProperty(ref _statusGood, value); } }
    }

    public class TuneupViewModel : BindableBase
    {
        /// <summary>
        /// Initializers run at construction, so these strings hold whatever Loc.T returned at that
        /// moment. They are not re-read later.
        /// </summary>
        public string Title { get; set; } = Loc.T("Tuneup.Hub.Title");
        public string Subtitle { get; set; } = Loc.T("Tuneup.Hub.Subtitle");

        /// <summary><see cref="Featured"/> is the single featured slot;
        /// <see cref="FeaturedList"/> is the bound shape — at most one card.</summary>
        public List<ToolCard> FeaturedList { get; set; } = new List<ToolCard>();
        /// <summary>
        /// Reading returns the first card, or null on an empty list. Writing replaces slot 0, or
        /// adds the card when the list is empty, so this property never makes the list longer than
        /// one.
        /// </summary>
        public ToolCard Featured
        {
            get { return FeaturedList.Count > 0 ? FeaturedList[0] : null; }
            set { if (FeaturedList.Count > 0) FeaturedList[0] = value; else FeaturedList.Add(value); }
        }

        /// <summary>The flat tools list.</summary>
        public List<ToolCard> Tools { get; set; } = new List<ToolCard>();

        // The two groups: diagnose what's wrong, reclaim what's lost.
        public string CheckTitle { get; set; } = Loc.T("Tuneup.Hub.CheckTitle");
        public string SpaceTitle { get; set; } = Loc.T("Tuneup.Hub.SpaceTitle");
        /// <summary>
        /// Only these two lists feed AllTiles; Tools and FeaturedList are separate.
        /// </summary>
        public List<ToolCard> CheckRepair { get; set; } = new List<ToolCard>();
        public List<ToolCard> FreeUp { get; set; } = new List<ToolCard>();

        /// <summary>Sample cards for the designer. <paramref name="pro"/> is accepted for
        /// signature parity with the rest of the sample factories.</summary>
        public static TuneupViewModel CreateSample(bool pro)
        {
            // Seven cards in total; their positions decide which row each one joins.
            var allTiles = new[]
            {
                new ToolCard { Key = "mypc", Name = Loc.T("Tuneup.Hub.MyPc.Name"), Description = Loc.T("Tuneup.Hub.MyPc.Desc"),
                    Icon = "M2 3 h20 v14 H2 Z M8 21 h8 M12 17 v4", Color = Palette.Hex("#10B981"), Tint = Palette.Hex("#ECFDF5") },
                new ToolCard { Key = "diskhealth", Name = Loc.T("Tuneup.Hub.DiskHealth.Name"), Description = Loc.T("Tuneup.Hub.DiskHealth.Desc"),
                    Icon = "M22 12 H2 M5.45 5.11 L2 12 v6 a2 2 0 0 0 2 2 h16 a2 2 0 0 0 2 -2 v-6 l-3.45 -6.89 A2 2 0 0 0 16.76 4 H7.24 a2 2 0 0 0 -1.79 1.11 Z M6 16 h.01 M10 16 h.01",
                    Color = Palette.Hex("#F59E0B"), Tint = Palette.Hex("#FEF9E7") },
                new ToolCard { Key = "repair", Name = Loc.T("Tuneup.Hub.Repair.Name"), Description = Loc.T("Tuneup.Hub.Repair.Desc"),
                    Icon = "M14.7 6.3 a1 1 0 0 0 0 1.4 l1.6 1.6 a1 1 0 0 0 1.4 0 l3.77 -3.77 a6 6 0 0 1 -7.94 7.94 l-6.91 6.91 a2.12 2.12 0 0 1 -3 -3 l6.91 -6.91 a6 6 0 0 1 7.94 -7.94 l-3.76 3.76 Z",
                    Color = Palette.Hex("#2563EB"), Tint = Palette.Hex("#EFF6FF") },
                new ToolCard { Key = "filerecovery", Name = Loc.T("Tuneup.Hub.FileRecovery.Name"), Description = Loc.T("Tuneup.Hub.FileRecovery.Desc"),
                    Icon = "M3 12 a9 9 0 1 0 9 -9 a9.75 9.75 0 0 0 -6.74 2.74 L3 8 M3 3 v5 h5 M12 7 v5 l4 2",
                    Color = Palette.Hex("#F59E0B"), Tint = Palette.Hex("#FEF9E7") },
                // Order matters: CheckRepair takes the first four tiles, FreeUp the rest.
                new ToolCard { Key = "uninstaller", Name = Loc.T("Tuneup.Hub.Uninstaller.Name"), Description = Loc.T("Tuneup.Hub.Uninstaller.Desc"),
                    Icon = "M6 2 h9 l5 5 v15 H6 Z M9 9 h6 M9 13 h6 M9 17 h4", Color = Palette.Hex("#8B5CF6"), Tint = Palette.Hex("#F5F3FF") },
                new ToolCard { Key = "bloatware", Name = Loc.T("Tuneup.Hub.Bloatware.Name"), Description = Loc.T("Tuneup.Hub.Bloatware.Desc"),
                    Icon = "M3 3 h7 v7 H3 Z M14 3 h7 v7 h-7 Z M3 14 h7 v7 H3 Z M15 15 l5 5 M20 15 l-5 5",
                    Color = Palette.Hex("#EF4444"), Tint = Palette.Hex("#FEF2F2") },
                new ToolCard { Key = "dupfinder", Name = Loc.T("Tuneup.Hub.DupFinder.Name"), Description = Loc.T("Tuneup.Hub.DupFinder.Desc"),
                    Icon = "M3 5 h18 v14 H3 Z M3 12 h18 M12 5 v14", Color = Palette.Hex("#2563EB"), Tint = Palette.Hex("#EFF6FF") },
            };
            // Take(4) puts the first four cards in CheckRepair. Skip(4).Take(5) leaves only the
            // three that remain for FreeUp. Tools and the featured slot stay empty, and pro is
            // unused.
            return new TuneupViewModel
            {
                CheckRepair = allTiles.Take(4).ToList(),
                FreeUp = allTiles.Skip(4).Take(5).ToList(),
            };
        }

        /// <summary>Open this app's equivalent of the page's tile (hub → destination map).</summary>
        public ICommand OpenCommand { get; set; }

        /// <summary>Every tile on the page, both rows — <see cref="CheckRepair"/> followed by
        /// <see cref="FreeUp"/>.</summary>
        public IEnumerable<ToolCard> AllTiles { get { return CheckRepair.Concat(FreeUp); } }
    }
}
