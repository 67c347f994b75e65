/*
 * Drives the home screen's looping scan-button animations and its optional chrome. Loaded builds
 * three clocks at 15 frames per second, for ring rotation, glow blur and glow opacity, and hooks
 * the host window and the Windows session events. Unloaded unhooks everything and drops the
 * clocks, so a later Loaded rebuilds them. Every hooked event leads to UpdateAnimations, which
 * pauses all clocks while the window is inactive or minimized or the session is locked or
 * disconnected, and resumes them otherwise.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace FennoLin.Views.NewUi
{
    public partial class HomeScreenView : UserControl
    {
        private AnimationClock _ring;
        private AnimationClock _blur;
        private AnimationClock _opacity;

        public HomeScreenView()
        {
            InitializeComponent();
            Loaded += (s, e) => StartAnimations();
            Unloaded += (s, e) => StopAnimations();
        }

        public bool AnimationsRunning { get; private set; }

        private void StartAnimations()
        {
            // A non-null ring clock means the animations already exist, so a repeated Loaded does
            // not stack a second set.
            if (_ring != null) return;

            // One full turn every 3 seconds, repeated forever and capped at 15 frames per second
            // to keep the endless animation cheap.
            var ring = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(3)) { RepeatBehavior = RepeatBehavior.Forever };
            Timeline.SetDesiredFrameRate(ring, 15);
            _ring = ring.CreateClock();
            RingRotation.ApplyAnimationClock(RotateTransform.AngleProperty, _ring);

            // Building the template now lets FindName reach GlowEllipse before the first render;
            // without that element only the ring animates and the glow clocks stay null.
            ScanButton.ApplyTemplate();
            if (ScanButton.Template?.FindName("GlowEllipse", ScanButton) is System.Windows.Shapes.Ellipse glow)
            {
                var glowEffect = new DropShadowEffect
                {
                    Color = Palette.Dark ? Colors.Black : Color.FromRgb(37, 99, 235),
                    Opacity = 0.15,
                    BlurRadius = 15,
                    ShadowDepth = 4,
                    Direction = 270,
                };
                glow.Effect = glowEffect;

                // Blur swings from 15 to 30 and opacity from 0.15 to 0.35 and back every 2
                // seconds, starting from the effect's own initial values so there is no jump.
                var blur = new DoubleAnimation(15, 30, TimeSpan.FromSeconds(1)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
                var opac = new DoubleAnimation(0.15, 0.35, TimeSpan.FromSeconds(1)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
                Timeline.SetDesiredFrameRate(blur, 15);
                Timeline.SetDesiredFrameRate(opac, 15);

                _blur = blur.CreateClock();
                _opacity = opac.CreateClock();
                glowEffect.ApplyAnimationClock(DropShadowEffect.BlurRadiusProperty, _blur);
                glowEffect.ApplyAnimationClock(DropShadowEffect.OpacityProperty, _opacity);
            }
            // Marked running before UpdateAnimations, so that call pauses the new clocks at once
            // if the window is already inactive or minimized.
            AnimationsRunning = true;

            _window = Window.GetWindow(this);
            if (_window != null)
            {
                _window.Activated += WindowChanged;
                _window.Deactivated += WindowChanged;
                _window.StateChanged += WindowChanged;
            }
            // SessionSwitch is a static event that keeps the handler, and with it this view,
            // referenced until StopAnimations removes it.
            try { SystemEvents.SessionSwitch += SessionSwitched; }
            catch (Exception ex) { Debug.WriteLine($"SessionSwitch subscription failed: {ex.Message}"); }
            UpdateAnimations();
        }

        private void StopAnimations()
        {
            if (_window != null)
            {
                _window.Activated -= WindowChanged;
                _window.Deactivated -= WindowChanged;
                _window.StateChanged -= WindowChanged;
                _window = null;
            }
            try { SystemEvents.SessionSwitch -= SessionSwitched; }
            catch (Exception ex) { Debug.WriteLine($"SessionSwitch unsubscription failed: {ex.Message}"); }

            foreach (var clock in new[] { _ring, _blur, _opacity })
            {
                if (clock != null) { try { clock.Controller.Stop(); } catch (Exception ex) { Debug.WriteLine($"animation controller stop failed: {ex.Message}"); } }
            }
            RingRotation.ApplyAnimationClock(RotateTransform.AngleProperty, null);
            _ring = _blur = _opacity = null;
            AnimationsRunning = false;
        }

        private Window _window;
        private bool _locked;

        private void WindowChanged(object sender, EventArgs e) => UpdateAnimations();

        private void SessionSwitched(object sender, SessionSwitchEventArgs e)
        {
            // Lock and disconnect set the locked flag, unlock and connect clear it, and any other
            // reason returns without touching the animations.
            if (e.Reason == SessionSwitchReason.SessionLock || e.Reason == SessionSwitchReason.ConsoleDisconnect || e.Reason == SessionSwitchReason.RemoteDisconnect)
                _locked = true;
            else if (e.Reason == SessionSwitchReason.SessionUnlock || e.Reason == SessionSwitchReason.ConsoleConnect || e.Reason == SessionSwitchReason.RemoteConnect)
                _locked = false;
            else return;
            // Session events can arrive off the UI thread, so the update is queued on the
            // dispatcher.
            Dispatcher.BeginInvoke((Action)UpdateAnimations);
        }

        /// <summary>
        /// For example, an active window in normal state with the session unlocked gives true; the
        /// same window minimized gives false.
        /// </summary>
        public static bool ShouldAnimate(bool windowActive, WindowState state, bool locked)
            => windowActive && state != WindowState.Minimized && !locked;

        private void UpdateAnimations()
        {
            if (_ring == null) return;
            // With no host window, the animations always run.
            bool want = _window == null || ShouldAnimate(_window.IsActive, _window.WindowState, _locked);
            // Toggling only on a change keeps repeated Activated or StateChanged events from
            // pausing or resuming the clocks twice.
            if (want == AnimationsRunning) return;
            foreach (var clock in new[] { _ring, _blur, _opacity })
            {
                if (clock != null) { try { if (want) clock.Controller.Resume(); else clock.Controller.Pause(); } catch (Exception ex) { Debug.WriteLine($"animation controller toggle failed: {ex.Message}"); } }
            }
            AnimationsRunning = want;
        }

        /// <summary>
        /// Setting true collapses the title bar and side bar, zeroes their 38-pixel row and
        /// 72-pixel column, drops the border and 16-pixel rounding, and resets Width and Height to
        /// auto. Setting false restores the chrome but leaves the size as it is.
        /// </summary>
        public bool ContentOnly
        {
            get { return TitleBar.Visibility != Visibility.Visible; }
            set
            {
                var vis = value ? Visibility.Collapsed : Visibility.Visible;
                TitleBar.Visibility = vis;
                SideBar.Visibility = vis;
                TitleRow.Height = value ? new GridLength(0) : new GridLength(38);
                SideCol.Width = value ? new GridLength(0) : new GridLength(72);
                Outer.BorderThickness = value ? new Thickness(0) : new Thickness(1);
                Outer.CornerRadius = value ? new CornerRadius(0) : new CornerRadius(16);
                if (value) { Width = double.NaN; Height = double.NaN; }
            }
        }
    }
}
