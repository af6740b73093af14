/*
 * Tests the capture path through Controller against a real screen. A borderless green panel is
 * shown at a fixed rectangle, Capture(true) freezes the screen into the overlay, and the test
 * drives the overlay's protected mouse and key handlers by reflection before checking the editor
 * and the controller's state. The key test feeds Controller's private OnKey with virtual-key codes
 * and pumps messages, so the delayed opening after a combination can run. Other tests cover the
 * series manager's ordering, removal and insert plan, the history window after an editor closes,
 * and toasts from a tray, both on the test thread and on a tray thread of its own.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Models;
using WindowCapture.UI;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// The capture through Controller (the entry point of the tray's «Сделать снимок» and of the capture key) over a
    /// real Xvfb screen, the series it feeds, the history window and the toasts.
    /// In the settings collection, since the capture key lives in Settings.
    /// </summary>
    [Collection("settings")]
    public class CaptureTests
    {
        /// <summary>
        /// Private instance members, used to reach the overlay field and the forms' private
        /// controls.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// The panel's opaque colour. Every pixel captured inside the panel must equal it, so
        /// checks compare whole ARGB values.
        /// </summary>
        static readonly Color Tone = Color.FromArgb(255, 30, 140, 60);
        /// <summary>
        /// Screen coordinates of the panel. The tests pass the same coordinates as overlay mouse
        /// positions, which shows the overlay maps them one to one.
        /// </summary>
        static readonly Rectangle Target = new Rectangle(300, 200, 320, 180);

        /// <summary>
        /// Takes the first public or non-public instance method with that name and argument count,
        /// so overloads that differ only in parameter types are not told apart. Used for the
        /// protected On… handlers and the private OnKey.
        /// </summary>
        static object Call(object target, string name, params object[] args)
        {
            MethodInfo method = target.GetType().GetMethods(Hidden | BindingFlags.Public)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length);
            return method.Invoke(target, args);
        }

        /// <summary>
        /// Pumps messages for a fixed time rather than until a condition, giving timers and posted
        /// work a chance to run.
        /// </summary>
        static void Pump(int ms)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        }

        static FrozenOverlay Overlay(Controller c) => (FrozenOverlay)typeof(Controller).GetField("overlay", Hidden).GetValue(c);

        /// <summary>
        /// Forms still listed after disposal are left out.
        /// </summary>
        static T[] Open<T>() where T : Form => Application.OpenForms.OfType<T>().Where(f => !f.IsDisposed).ToArray();

        /// <summary>
        /// Open returns an array, so closing forms does not disturb the enumeration.
        /// </summary>
        static void CloseAll<T>() where T : Form { foreach (T f in Open<T>()) { f.Close(); f.Dispose(); } }

        /// <summary>
        /// A flat green panel on the screen, then the capture as the tray menu starts it (Controller.Capture(true));
        /// <paramref name="pick"/> drives the frozen overlay, <paramref name="check"/> looks at the outcome; the editors are closed after.
        /// </summary>
        static void Capture(Action<FrozenOverlay> pick, Action<Controller> check)
        {
            // The manual start position with Bounds places the borderless panel exactly on Target.
            using (var panel = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Target, BackColor = Tone, ShowInTaskbar = false })
            using (var controller = new Controller())
            {
                try
                {
                    panel.Show();
                    // The pause lets the panel show and paint before the screen is frozen.
                    Pump(300);
                    controller.Capture(true);
                    Assert.True(controller.IsCapturing);
                    FrozenOverlay overlay = Overlay(controller);
                    Assert.True(overlay.Visible);
                    pick(overlay);
                    // Gives the editor time to open before check looks for it.
                    Pump(100);
                    check(controller);
                }
                finally { CloseAll<EditorForm>(); }
            }
        }

        /// <summary>
        /// A right-button drag from the top-left to the bottom-right of r selects that rectangle by
        /// hand.
        /// </summary>
        static void RightDrag(FrozenOverlay overlay, Rectangle r)
        {
            Call(overlay, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, r.Left, r.Top, 0));
            Call(overlay, "OnMouseMove", new MouseEventArgs(MouseButtons.Right, 0, r.Right, r.Bottom, 0));
            Call(overlay, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, r.Right, r.Bottom, 0));
        }

        /// <summary>
        /// Exactly one editor must be open and visible.
        /// </summary>
        static EditorForm OnlyEditor()
        {
            EditorForm[] editors = Open<EditorForm>();
            Assert.Single(editors);
            Assert.True(editors[0].Visible);
            return editors[0];
        }

        [Fact]
        public void ManualRectangleOpensTheEditorWithThatPartOfTheFrozenScreen()
        {
            // A 140×90 part lying inside the panel, 20 px right of and 30 px below its corner.
            var part = new Rectangle(Target.X + 20, Target.Y + 30, 140, 90);
            Capture(o => RightDrag(o, part), c =>
            {
                Assert.False(c.IsCapturing);
                Assert.False(Overlay(c).Visible);
                Bitmap shot = OnlyEditor().CapturedImage;
                Assert.Equal(part.Size, shot.Size);
                Assert.Equal(Tone.ToArgb(), shot.GetPixel(5, 5).ToArgb());
                // Pixels near two opposite corners of the 140×90 image are both green, so the crop
                // lies wholly inside the panel.
                Assert.Equal(Tone.ToArgb(), shot.GetPixel(134, 84).ToArgb());
            });
        }

        [Fact]
        public void DetectedRegionUnderTheCursorOpensTheEditorWithThatRegion()
        {
            Capture(o =>
            {
                // Hovering, then a left release with no drag, takes the region detected under the
                // cursor.
                Call(o, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, Target.X + 100, Target.Y + 80, 0));
                Call(o, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, Target.X + 100, Target.Y + 80, 0));
            }, c =>
            {
                Assert.False(c.IsCapturing);
                Bitmap shot = OnlyEditor().CapturedImage;
                // The detected region is the whole 320×180 panel.
                Assert.Equal(Target.Size, shot.Size);
                Assert.Equal(Tone.ToArgb(), shot.GetPixel(Target.Width / 2, Target.Height / 2).ToArgb());
            });
        }

        [Fact]
        public void EscapeCancelsAndOpensNothing()
        {
            // ProcessCmdKey must report Escape as handled.
            Capture(o => Assert.Equal(true, Call(o, "ProcessCmdKey", new Message(), Keys.Escape)), c =>
            {
                Assert.False(c.IsCapturing);
                Assert.False(Overlay(c).Visible);
                Assert.Empty(Open<EditorForm>());
            });
        }

        [Fact]
        public void CaptureKeyTakesExactlyItsModifiersAndTogglesOrHolds()
        {
            Settings.ResetDefaults();
            Settings.ActivationKey = 0x7C;          // Ctrl+Shift+F13, as --diag combo checks it
            Settings.ActivationModifiers = 6;
            Settings.HoldToCapture = false;
            // Standard Windows virtual-key codes for left Ctrl, left Shift, left Alt and F13.
            const int Ctrl = 0xA2, Shift = 0xA0, Alt = 0xA4, F13 = 0x7C;
            using (var c = new Controller())
            {
                // OnKey's result tells whether the controller took the key.
                Func<int, bool, bool> key = (vk, down) => (bool)Call(c, "OnKey", vk, down);
                Action<int[]> press = keys => { foreach (int k in keys) key(k, true); };
                // Keys are released in the reverse order of pressing.
                Action<int[]> release = keys => { foreach (int k in keys.Reverse()) key(k, false); };
                try
                {
                    // A missing or an extra modifier: the key is not taken and nothing opens.
                    key(Ctrl, true); Assert.False(key(F13, true)); release(new[] { Ctrl, F13 });
                    press(new[] { Ctrl, Shift, Alt }); Assert.False(key(F13, true)); release(new[] { Ctrl, Shift, Alt, F13 });
                    // Waits past the opening pause to prove nothing opened later.
                    Pump(300);
                    Assert.False(c.IsCapturing);

                    // Toggle: opens after the pause, autorepeat and release keep it open, the next press closes it.
                    press(new[] { Ctrl, Shift }); Assert.True(key(F13, true));
                    // Opening is delayed, so the capture begins only after this pump.
                    Pump(300);
                    Assert.True(c.IsCapturing);
                    // An autorepeated press with its release leaves the capture open; the next
                    // full press closes it.
                    key(F13, true); key(F13, false); Pump(50);
                    Assert.True(c.IsCapturing);
                    key(F13, true); key(F13, false); Pump(50);
                    Assert.False(c.IsCapturing);
                    // Another key in the pause makes it someone else's combination.
                    key(F13, true); key(0x41, true); Pump(300);
                    Assert.False(c.IsCapturing);
                    release(new[] { Ctrl, Shift, F13, 0x41 });

                    // Hold: open while held, the release closes it.
                    Settings.HoldToCapture = true;
                    press(new[] { Ctrl, Shift, F13 }); Pump(300);
                    Assert.True(c.IsCapturing);
                    key(F13, false); Pump(50);
                    Assert.False(c.IsCapturing);
                }
                finally
                {
                    // Releasing every key used leaves no modifier held for the following tests.
                    foreach (int k in new[] { F13, Alt, Shift, Ctrl, 0x41 }) key(k, false);
                    Settings.ResetDefaults();
                }
            }
        }

        [Fact]
        public void SeriesTakesCapturesAsStepsThatCanBeReorderedRemovedAndCleared()
        {
            // Starts from an empty series.
            SeriesManager.Clear();
            var part = new Rectangle(Target.X + 10, Target.Y + 10, 100, 60);
            try
            {
                SeriesManager.Start();
                Assert.True(SeriesManager.Collecting);
                // A capture while collecting opens no editor; F9 (KeyBindings.SeriesFinish) ends the series.
                Capture(o => RightDrag(o, part), c =>
                {
                    Assert.Empty(Open<EditorForm>());
                    // F9 must be taken, and it ends the series.
                    Assert.True((bool)Call(c, "OnKey", (int)KeyBindings.SeriesFinish, true));
                    Call(c, "OnKey", (int)KeyBindings.SeriesFinish, false);
                    Pump(100);
                });
                Assert.False(SeriesManager.Collecting);
                // Finishing the series opens its window.
                Assert.Single(Open<SeriesForm>());
                foreach (Color tone in new[] { Color.Red, Color.Blue })
                    using (var screen = new Bitmap(400, 300))
                    using (var path = new GraphicsPath())
                    {
                        using (var g = Graphics.FromImage(screen)) g.Clear(tone);
                        path.AddRectangle(new Rectangle(50, 40, 200, 100));
                        // Two synthetic screens, red and blue, are added with a 200×100 region
                        // path directly, without the overlay.
                        SeriesManager.Add(screen, path);
                    }
                // Adding is finished in the background; the checks wait up to 5 s for it.
                SeriesManager.WaitIdle(5000);

                var steps = SeriesManager.Items();
                // Steps keep insertion order: the capture first, then red and blue, each checked
                // by the centre pixel of its result.
                Assert.Equal(new[] { Tone, Color.Red, Color.Blue }.Select(x => x.ToArgb()), steps.Select(Pixel));
                using (var first = SnapshotHistory.ReadPng(steps[0].SourcePath)) Assert.Equal(part.Size, first.Size);

                // Moves the last step to the front.
                SeriesManager.Move(2, 0);
                Assert.Equal(new[] { steps[2].Id, steps[0].Id, steps[1].Id }, SeriesManager.Items().Select(i => i.Id));
                Assert.True(SeriesManager.Remove(steps[0].Id));
                Assert.Equal(new[] { steps[2].Id, steps[1].Id }, SeriesManager.Items().Select(i => i.Id));

                // «Описать и вставить всё» takes the steps not yet in Word; inserted ones only on request.
                var now = SeriesManager.Items();
                // Marks the front step as already inserted into a document.
                now[0].Meta.Inserted = "Отчёт.docx";
                SeriesManager.InsertPlan plan = SeriesManager.Plan(now);
                Assert.Equal(new[] { steps[1].Id }, plan.Todo.Select(i => i.Id));
                Assert.Equal(new[] { steps[2].Id }, plan.Done.Select(i => i.Id));
                Assert.Equal("Отчёт.docx", plan.DoneIn);

                Assert.Equal(0, SeriesManager.Clear());
                Assert.Empty(SeriesManager.Items());
            }
            finally
            {
                // Ends collecting if a failed assertion left the series open.
                if (SeriesManager.Collecting) SeriesManager.Finish();
                Pump(100);     // the steps' toasts are posted
                CloseAll<SeriesForm>();
                CloseAll<ToastNotification>();
            }
        }

        static int Pixel(SeriesManager.Item item)
        {
            // ARGB of the result image's centre pixel.
            using (Bitmap b = SnapshotHistory.ReadPng(item.ResultPath)) return b.GetPixel(b.Width / 2, b.Height / 2).ToArgb();
        }

        [Fact]
        public void ClosedShotAppearsInTheHistoryWindow()
        {
            string old = SnapshotHistory.Dir;
            // A fresh history folder, so the list holds only this test's shot; the old folder is
            // restored in finally.
            SnapshotHistory.Dir = System.IO.Path.Combine(TestEnvironment.Root, "history-" + Guid.NewGuid().ToString("N"));
            var part = new Rectangle(Target.X, Target.Y, 120, 70);
            try
            {
                // Closing the editor is what records the shot in the history.
                Capture(o => RightDrag(o, part), c => OnlyEditor().Close());
                Assert.True(SnapshotHistory.WaitIdle(5000));
                using (var form = new HistoryForm())
                {
                    var list = (ListBox)typeof(HistoryForm).GetField("list", Hidden).GetValue(form);
                    SnapshotHistory.Entry entry = SnapshotHistory.List().Single();
                    // The list shows entry ids.
                    Assert.Equal(new object[] { entry.Id }, list.Items.Cast<object>());
                    Assert.Equal(part.Size, new Size(entry.Width, entry.Height));
                    var summary = (Control)typeof(HistoryForm).GetField("summary", Hidden).GetValue(form);
                    Assert.StartsWith("1 снимок · ", summary.Text);
                }
            }
            finally { SnapshotHistory.Dir = old; }
        }

        [Fact]
        public void TrayNotificationShowsAToastThatARepeatProlongsAndThatLeavesInTime()
        {
            CloseAll<ToastNotification>();
            using (var tray = new TrayApp())
            {
                try
                {
                    tray.ShowNotification("Рисунок вставлен", "Рисунок 3 — в «Отчёт.docx»", ToolTipIcon.Error, 1000);
                    ToastNotification toast = ToastNotification.DiagOpen.Single();
                    Assert.True(toast.Visible);
                    // The toast's caption is the title prefixed with "Autoformat — ".
                    Assert.Equal("Autoformat — Рисунок вставлен", toast.Text);
                    Assert.Equal("Рисунок 3 — в «Отчёт.docx»", typeof(ToastNotification).GetField("text", Hidden).GetValue(toast));
                    Assert.Equal(true, typeof(ToastNotification).GetField("warning", Hidden).GetValue(toast));   // an error is marked

                    // The same title and text reuse the open toast and give it the new 1500 ms
                    // life.
                    tray.ShowNotification("Рисунок вставлен", "Рисунок 3 — в «Отчёт.docx»", ToolTipIcon.Info, 1500);
                    Assert.Same(toast, ToastNotification.DiagOpen.Single());
                    Assert.Equal(1500, toast.DiagLifeMs);
                    // After 3 s, well past 1500 ms, the toast has closed by itself.
                    Pump(3000);
                    Assert.Empty(ToastNotification.DiagOpen);
                }
                finally { CloseAll<ToastNotification>(); }
            }
        }

        [Fact]
        public void ToastShownFromTheRunningTrayLeavesByItself()
        {
            CloseAll<ToastNotification>();
            int shown = -1, left = -1;
            // The tray's own UI thread, as Program's main thread runs it.
            var main = new Thread(delegate()
            {
                using (var tray = new TrayApp())
                {
                    // The toast is posted once the handle exists, so it is shown from inside the
                    // running message loop.
                    tray.HandleCreated += delegate
                    {
                        tray.BeginInvoke(new Action(delegate
                        {
                            tray.ShowNotification("Рисунок вставлен", "Рисунок 1", ToolTipIcon.Info, 800);
                            shown = ToastNotification.DiagOpen.Length;
                        }));
                    };
                    // The one-shot timer fires after 3 s on a pool thread. BeginInvoke moves the
                    // count and Close onto the tray's thread, which ends Application.Run.
                    using (new System.Threading.Timer(delegate
                    {
                        tray.BeginInvoke(new Action(delegate { left = ToastNotification.DiagOpen.Length; tray.Close(); }));
                    }, null, 3000, Timeout.Infinite))
                    {
                        Application.Run(tray);
                    }
                }
            });
            // WinForms needs a single-threaded apartment.
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            // Fails instead of hanging if the tray never closes within 15 s.
            Assert.True(main.Join(15000));
            Assert.Equal(1, shown);
            Assert.Equal(0, left);
        }
    }
}
