/*
 * Animates ToolStripDropDown menus: while opening, a clipping region grows from one edge and
 * opacity rises, and while closing the region shrinks back. Attach gives each menu its own State
 * and routes the menu's Opening, Opened, Closing, Closed and Disposed events to it. A close not
 * caused by clicking an item is first cancelled, then replayed as a timer-driven animation whose
 * last frame calls Close again. A close by clicking an item instead fades the menu in a blocking
 * loop and lets that close go through. When WindowReveal is disabled, the menu appears and closes
 * at once.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.UI;

namespace WindowCapture.Helpers
{
    // Появление и уход выпадающих меню (WindowReveal для окон, MenuReveal для меню).
    internal static class MenuReveal
    {
        /// <summary>
        /// Durations in milliseconds: opening, ordinary closing, and the quick fade used by Sweep
        /// and by Step when quick is set.
        /// </summary>
        private const double OpenMs = 180;
        private const double CloseMs = 140;
        private const double QuickCloseMs = 150;

        /// <summary>
        /// A null menu is ignored. The State is kept alive only by the closures on the menu's
        /// events, and its timer is disposed together with the menu.
        /// </summary>
        public static void Attach(ToolStripDropDown menu)
        {
            if (menu == null) return;
            var state = new State(menu);
            menu.Opening += delegate { state.BeforeShow(); };
            menu.Opened += delegate { state.Run(true); };
            menu.Closing += delegate(object s, ToolStripDropDownClosingEventArgs e) { state.OnClosing(e); };
            menu.Closed += delegate { state.AfterHide(); };
            menu.Disposed += delegate { state.Dispose(); };
        }

        // Если меню стоит выше курсора, обрезка раскрывается снизу вверх,
        // иначе — сверху вниз.
        private sealed class State
        {
            private readonly ToolStripDropDown menu;
            /// <summary>
            /// Decides both the direction of the shown fraction and the duration that Step uses.
            /// </summary>
            private bool opening;
            /// <summary>
            /// Set only while Finish calls menu.Close, so that OnClosing lets that call through
            /// instead of cancelling it again.
            /// </summary>
            private bool closingNow;
            private bool quick;
            /// <summary>
            /// The last fraction applied, from 0 to 1. It is kept so that a close can start from
            /// wherever an open animation stopped.
            /// </summary>
            private double shownAmount;
            /// <summary>
            /// Ticks on the UI thread about every 10 ms. Progress comes from clock rather than from
            /// the tick count, so a late tick skips ahead and does not slow the animation.
            /// </summary>
            private readonly Timer tick = new Timer { Interval = 10 };
            private readonly Stopwatch clock = new Stopwatch();
            /// <summary>
            /// Fixed for each run in Run. When true, Apply anchors the visible strip to the bottom
            /// edge of the menu.
            /// </summary>
            private bool fromBottom = true;
            private double closeFrom = 1;

            public State(ToolStripDropDown menu)
            {
                this.menu = menu;
                tick.Tick += delegate { Step(); };
            }

            /// <summary>
            /// Runs on Opening, before the menu is visible. It stops any animation still running,
            /// drops a leftover region and makes the menu transparent, so the first frame drawn in
            /// Run starts from nothing. With animation off, opacity is set to 1 instead.
            /// </summary>
            public void BeforeShow()
            {
                Stop();
                closingNow = false;
                quick = false;
                shownAmount = 0;
                ClearMask();
                // Прозрачным заранее — под проявление.
                try { menu.Opacity = Enabled ? 0 : 1; } catch { }
            }

            // open — раскрытие или закрытие.
            public void Run(bool open)
            {
                if (!Enabled) { Finish(open); return; }
                // Both values are screen coordinates, and the choice holds for the whole run.
                fromBottom = menu.Bounds.Top < Cursor.Position.Y;
                opening = open;
                // Only a close takes a start amount. For example, a close begun at shownAmount 0.4
                // animates from 0.4 down to 0.
                if (!open) closeFrom = shownAmount;
                clock.Restart();
                // Draws the first frame immediately instead of waiting up to 10 ms for the first
                // tick.
                Step();
                tick.Start();
            }

            public void OnClosing(ToolStripDropDownClosingEventArgs e)
            {
                // Lets the close proceed untouched when it comes from Finish itself, when
                // animation is off, or when the menu is already hidden.
                if (closingNow || !Enabled || !menu.Visible) return;
                if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                {
                    // Sweep blocks until the fade ends. Because e.Cancel stays false, the menu
                    // then closes normally.
                    Sweep();
                    return;
                }
                quick = false;
                // Cancelling keeps the menu on screen for the animation; Finish(false) closes it
                // for real at the end.
                e.Cancel = true;
                Run(false);
            }

            /// <summary>
            /// Fades opacity from its current value to 0 over QuickCloseMs in a loop on the calling
            /// thread, sleeping 6 ms between frames, so timer ticks and other messages wait until
            /// the loop is done. Only opacity changes; the region is left as it is. A failed Fade
            /// ends the loop early, and the Fade(0) after the log ensures the end state is reached.
            /// </summary>
            private void Sweep()
            {
                Stop();
                double from = menu.Opacity;
                // This local stopwatch is separate from the clock field, which Stop has just
                // reset.
                var clock = Stopwatch.StartNew();
                int frames = 0;
                while (true)
                {
                    frames++;
                    double p = Math.Min(1, clock.Elapsed.TotalMilliseconds / QuickCloseMs);
                    double eased = SettingsDialog.CubicBezier(0.33, 0, 0.2, 1, p);
                    if (!Fade(from * (1 - eased))) break;
                    if (p >= 1) break;
                    System.Threading.Thread.Sleep(6);
                }
                PerformanceLogger.Event("лоток", "уход меню по выбору пункта: {0} кадров за {1:F0} мс",
                    frames, clock.Elapsed.TotalMilliseconds);
                Fade(0);
            }

            /// <summary>
            /// Clamps the value to the range 0 to 1. It returns false instead of throwing when
            /// setting Opacity fails, and that ends Sweep's loop.
            /// </summary>
            private bool Fade(double shown)
            {
                try
                {
                    menu.Opacity = Math.Max(0, Math.Min(1, shown));
                    return true;
                }
                catch (Exception ex)
                {
                    PerformanceLogger.Error("лоток", "уход меню", ex);
                    return false;
                }
            }

            /// <summary>
            /// Draws one frame by keeping a strip that is rows pixels high and scaling opacity
            /// along with it. For example, with height 200 and shown 0.5, rows is 100; from the
            /// bottom the strip covers y 100 to 200, and opacity is 0.15 + 0.85 × 0.5 = 0.575. At
            /// least one row and 0.15 opacity always remain. Returns false before the menu has a
            /// size or when setting a property fails, and Step then jumps to the end state.
            /// </summary>
            private bool Apply(double shown)
            {
                shownAmount = shown;
                int width = menu.Width, height = menu.Height;
                if (width <= 0 || height <= 0) return false;
                int rows = Math.Max(1, (int)Math.Round(height * shown));
                try
                {
                    var area = fromBottom
                        ? new Rectangle(0, height - rows, width, rows)
                        : new Rectangle(0, 0, width, rows);
                    // The replaced region is disposed only after the new one is assigned, so the
                    // menu never holds a disposed region.
                    var old = menu.Region;
                    menu.Region = new Region(area);
                    if (old != null) old.Dispose();
                    menu.Opacity = Math.Max(0, Math.Min(1, 0.15 + 0.85 * shown));
                    return true;
                }
                catch (Exception ex)
                {
                    PerformanceLogger.Error("лоток", "анимация меню", ex);
                    return false;
                }
            }

            private void Step()
            {
                // Linear progress over the duration for the current direction, clamped at 1 so
                // that a late tick still finishes cleanly.
                double p = Math.Min(1, clock.Elapsed.TotalMilliseconds / (opening ? OpenMs : quick ? QuickCloseMs : CloseMs));
                double eased = SettingsDialog.CubicBezier(0.33, 0, 0.2, 1, p);
                // Opening goes from 0 to 1, and closing scales down from closeFrom, so at p = 1
                // the value ends exactly at 1 or 0.
                double shown = opening ? eased : closeFrom * (1 - eased);
                if (!Apply(shown)) { Finish(opening); return; }
                if (p >= 1) Finish(opening);
            }

            /// <summary>
            /// Puts the menu into its end state. A finished open drops the clipping and sets full
            /// opacity; a finished close hides the menu by opacity and then actually closes it.
            /// </summary>
            private void Finish(bool open)
            {
                Stop();
                if (open)
                {
                    shownAmount = 1;
                    ClearMask();
                    Fade(1);
                }
                else
                {
                    Fade(0);
                    closingNow = true;
                    // Close raises Closing again. closingNow makes OnClosing pass that call
                    // through, and finally resets the flag even if Close throws.
                    try { menu.Close(); } finally { closingNow = false; }
                }
            }

            /// <summary>
            /// Runs after the menu has closed. The region is dropped only when the menu is no
            /// longer visible, so the next open starts unclipped.
            /// </summary>
            public void AfterHide()
            {
                Stop();
                if (!menu.Visible) ClearMask();
            }

            private void ClearMask()
            {
                try
                {
                    var old = menu.Region;
                    menu.Region = null;
                    if (old != null) old.Dispose();
                }
                catch { }
            }

            public void Dispose()
            {
                Stop();
                tick.Dispose();
            }

            /// <summary>
            /// Resetting the clock leaves Elapsed at 0 until Run restarts it.
            /// </summary>
            private void Stop()
            {
                tick.Stop();
                clock.Reset();
            }

            /// <summary>
            /// Uses the same on/off switch as the window animations.
            /// </summary>
            private static bool Enabled
            {
                get { return WindowReveal.Enabled; }
            }
        }
    }
}
