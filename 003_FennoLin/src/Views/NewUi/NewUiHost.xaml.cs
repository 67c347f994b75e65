/*
 * Hosts the sidebar frame and links each screen view model to its screen control. At construction
 * it adds a DataTemplate to its own resources for every screen view model that has a matching
 * screen type, so content set to a view model is drawn as that control. It also turns the top 40
 * pixels of Frame into a title bar: a single press drags the window and a double-click toggles
 * between maximized and normal.
 */
using System.Linq;
using System.Windows;

namespace FennoLin.Views.NewUi
{
    // The whole new design: a custom-chrome window hosting the sidebar frame.
    //
    // DataTemplates map each screen ViewModel to its screen UserControl.
    public partial class NewUiHost : System.Windows.Controls.UserControl
    {
        public NewUiHost()
        {
            InitializeComponent();
            AddScreenTemplates(Resources);

            // The design's own window has no system title bar; the top of the frame drags it.
            Frame.MouseLeftButtonDown += (s, e) =>
            {
                // Presses more than 40 pixels below the frame's top are left alone, so clicks on
                // the nav buttons and the screen are not taken as drags.
                if (e.GetPosition(Frame).Y > 40) return;          // below the top strip -> nav buttons get it
                var w = Window.GetWindow(this);
                if (w == null) return;
                // A double-click toggles maximized; a single press starts DragMove, which throws
                // InvalidOperationException if the button is already up, and that exception is
                // ignored.
                if (e.ClickCount == 2)
                    w.WindowState = w.WindowState == System.Windows.WindowState.Maximized
                        ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized;
                else
                    try { w.DragMove(); } catch (System.InvalidOperationException) { /* not pressed anymore */ }
            };
        }

        // Find-and-connect instead of a hand-kept list: every screen ViewModel gets its screen
        // (FennoLin.ViewModels.NewUi.Screens.XxxViewModel -> FennoLin.Views.NewUi.Screens.XxxScreen).
        // A screen without a View pair renders as its ViewModel's name.
        public static void AddScreenTemplates(System.Windows.ResourceDictionary into)
        {
            var asm = typeof(NewUiHost).Assembly;
            System.Type[] types;
            // If some types fail to load, the ones that did load are still used, so one broken
            // type does not stop the others from getting templates.
            try { types = asm.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

            foreach (var vmType in types.Where(t =>
                     t.Namespace == "FennoLin.ViewModels.NewUi.Screens" &&
                     t.Name.EndsWith("ViewModel") && !t.IsAbstract))
            {
                // The name is built by swapping the suffix: a type named XxxViewModel maps to
                // FennoLin.Views.NewUi.Screens.XxxScreen in the same assembly; GetType returns null
                // rather than throwing when there is no such type.
                var viewType = asm.GetType("FennoLin.Views.NewUi.Screens." +
                               vmType.Name.Substring(0, vmType.Name.Length - "ViewModel".Length) + "Screen");
                if (viewType == null) continue;                    // no view yet: rendered as text
                var key = new DataTemplateKey(vmType);
                // A template already under this key is kept, so calling the method twice adds
                // nothing.
                if (into.Contains(key)) continue;                  // an existing template wins
                // FrameworkElementFactory creates a new screen instance each time the template is
                // applied, which requires a public parameterless constructor on the screen type.
                into.Add(key, new DataTemplate(vmType) { VisualTree = new FrameworkElementFactory(viewType) });
            }
        }
    }
}
