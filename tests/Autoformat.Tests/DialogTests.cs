/*
 * Drives the app's dark dialogs and controls inside real forms on the test thread. It calls their
 * protected input handlers by reflection, reads their private fields and checks what they report
 * back. Each test that shows a modal form starts a Watchdog first, and does its work in a Shown or
 * Opened callback, which runs inside the modal loop.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WindowCapture.Models;
using WindowCapture.UI;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// The dark dialogs driven through their own forms under Xvfb: a click, a key, a choice, a drag.
    /// In the settings collection, since the bibliography options and the overlay save Settings.
    /// </summary>
    [Collection("settings")]
    public class DialogTests
    {
        /// <summary>
        /// Instance non-public members, for reaching protected handlers and private fields; Call
        /// adds Public to this.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>Calls a protected handler such as OnKeyDown or OnMouseUp on a control.</summary>
        static object Call(Control control, string name, params object[] args)
        {
            // Takes the first method with this name and argument count, so overloads with the same
            // count are not told apart. If no method matches, First throws.
            MethodInfo method = control.GetType().GetMethods(Hidden | BindingFlags.Public)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length);
            return method.Invoke(control, args);
        }

        /// <summary>A timer on this thread that closes the test's forms still open after 10 s, so a broken test cannot hang.</summary>
        static Timer Watchdog(Func<Form, bool> ours)
        {
            // A Windows Forms timer, so Tick runs on this thread's message loop, which
            // ShowDialog's modal loop keeps pumping.
            var timer = new Timer { Interval = 10000 };
            timer.Tick += delegate
            {
                timer.Stop();
                // ToArray copies the matching forms before any is closed, since closing a form
                // changes Application.OpenForms while it is enumerated.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(ours).ToArray()) f.Close();
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Shows DarkDialog.Ask and lets the Opened hook press the button with this caption, then
        /// returns Ask's answer. If no such button exists, the hook closes the dialog and the
        /// assertion names the caption.
        /// </summary>
        static bool AskAndClick(string caption)
        {
            bool clicked = false;
            // Opened is a static hook, so finally clears it; otherwise later dialogs would still
            // be answered by this handler.
            DarkDialog.Opened = d =>
            {
                Button b = d.Controls.OfType<Button>().FirstOrDefault(x => x.Text == caption);
                if (b != null) { clicked = true; b.PerformClick(); }
                else d.Close();
            };
            try
            {
                using (Watchdog(f => f is DarkDialog))
                {
                    bool answer = DarkDialog.Ask(null, "Проверка", "Удалить снимок?", "Удалить", "Оставить");
                    Assert.True(clicked, "no button «" + caption + "»");
                    return answer;
                }
            }
            finally { DarkDialog.Opened = null; }
        }

        [Fact]
        public void DarkDialogAskReturnsTheClickedButton()
        {
            // Ask was given «Удалить» and then «Оставить» as its buttons: pressing the first
            // returns true, the second false.
            Assert.True(AskAndClick("Удалить"));
            Assert.False(AskAndClick("Оставить"));
        }

        [Fact]
        public void KeyCaptureTakesAComboAndRefusesShiftWithALetter()
        {
            bool openAfterShift = false;
            string refusal = null;
            using (var dialog = new KeyCaptureDialog("Снимок экрана", "Alt", true))
            using (Watchdog(f => f == dialog))
            {
                dialog.Shown += delegate
                {
                    // Shift+K is refused without closing the dialog. Its reason is read from the
                    // private status control before the valid Ctrl+Alt+K ends the dialog with OK.
                    Call(dialog, "OnKeyDown", new KeyEventArgs(Keys.K | Keys.Shift));
                    // The refusal's reason stays on the dialog when the key is let go.
                    Call(dialog, "OnKeyUp", new KeyEventArgs(Keys.K | Keys.Shift));
                    refusal = ((Control)typeof(KeyCaptureDialog).GetField("status", Hidden).GetValue(dialog)).Text;
                    openAfterShift = dialog.Visible && dialog.CapturedKey == Keys.None;
                    Call(dialog, "OnKeyDown", new KeyEventArgs(Keys.K | Keys.Control | Keys.Alt));
                };
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                Assert.True(openAfterShift, "Shift+K closed the dialog or was captured");
                Assert.StartsWith("Shift+клавиша набирает заглавные буквы.", refusal);
                Assert.Equal(Keys.K, dialog.CapturedKey);
                Assert.Equal(Keys.Control | Keys.Alt, dialog.CapturedModifiers);
                Assert.False(dialog.UseDefault);
            }
        }

        [Fact]
        public void BibliographyOptionsWriteTheChoiceIntoSettings()
        {
            // Starts from defaults, so the values checked below can only come from the choices
            // made in the view.
            Settings.ResetDefaults();
            bool? answered = null;
            try
            {
                using (var form = new Form { ClientSize = new Size(420, 640) })
                using (Watchdog(f => f == form))
                {
                    var view = new BibliographyOptionsView(WorkKind.Unknown) { Dock = DockStyle.Fill };
                    view.Answered += ok => answered = ok;
                    form.Controls.Add(view);
                    form.Shown += delegate
                    {
                        // The indices are looked up in the view's own Counts and Ages arrays, so
                        // the values 20 and 5 are chosen wherever they sit. Style and Order at
                        // index 1 come back as «7.1-2003» and alphabetical order.
                        view.Count.SelectedIndex = Array.IndexOf(BibliographyOptionsView.Counts, 20);
                        view.Age.SelectedIndex = Array.IndexOf(BibliographyOptionsView.Ages, 5);
                        view.Style.SelectedIndex = 1;
                        view.Order.SelectedIndex = 1;
                        view.Go.PerformClick();
                        form.Close();
                    };
                    form.ShowDialog();
                }
                Assert.True(answered);
                Assert.Equal(20, Settings.BibliographyCount);
                Assert.Equal(5, Settings.BibliographyYears);
                Assert.Equal("7.1-2003", Settings.BibliographyStyle);
                Assert.True(Settings.BibliographyAlphabetical);
                // The choice is written to settings.ini under the test AppData folder, not only
                // kept in memory.
                string ini = File.ReadAllText(Path.Combine(TestEnvironment.AppData, "settings.ini"));
                Assert.Contains("BibliographyCount=20", ini);
                Assert.Contains("BibliographyStyle=7.1-2003", ini);
            }
            finally { Settings.ResetDefaults(); }
        }

        [Fact]
        public void FrozenOverlayRaisesManualRectangleAndCancel()
        {
            var rects = new System.Collections.Generic.List<Rectangle>();
            int cancels = 0;
            using (var overlay = new FrozenOverlay())
            {
                overlay.ManualRectSelected += (s, r) => rects.Add(r);
                overlay.CancelRequested += () => cancels++;
                // A blank 640×480 bitmap stands behind the overlay; only the mouse and key
                // handling is checked.
                overlay.ShowWithScreenshot(new Bitmap(640, 480));

                // A plain right click selects nothing; a right drag gives its rectangle.
                Call(overlay, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 50, 50, 0));
                // A press at 50,50 released at 51,51 raises no rectangle. The drag from 100,120 to
                // 260,200 raises exactly one, 160 wide and 80 high.
                Call(overlay, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 51, 51, 0));
                Call(overlay, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 100, 120, 0));
                Call(overlay, "OnMouseMove", new MouseEventArgs(MouseButtons.Right, 0, 260, 200, 0));
                Call(overlay, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 260, 200, 0));
                Assert.Equal(new[] { new Rectangle(100, 120, 160, 80) }, rects);

                var msg = new Message();
                // Esc through ProcessCmdKey is reported as handled (true) and raises
                // CancelRequested once.
                Assert.Equal(true, Call(overlay, "ProcessCmdKey", msg, Keys.Escape));
                Assert.Equal(1, cancels);
            }
        }

        [Fact]
        public void ComboItemChosenWithTheMouseLeavesTheDialogRunningAndTheKeysToTheBox()
        {
            var box = new DarkComboBox { Bounds = new Rectangle(10, 10, 220, 28) };
            box.Items.AddRange(new[] { "Лабораторная работа", "Практическая работа", "Курсовая работа", "Реферат" });
            box.SelectedIndex = 0;
            using (var form = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 320, 200), ShowInTaskbar = false })
            using (Watchdog(f => f == form))
            {
                form.Controls.Add(box);
                form.Shown += delegate
                {
                    // The list opened by the press is kept in the private openList field, and its
                    // Row property is the row height. So y = row + row/2 is the middle of the
                    // second row; with a 30-pixel row that is 30 + 15 = 45.
                    Call(box, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));   // opens the list
                    var list = (Control)typeof(DarkComboBox).GetField("openList", Hidden).GetValue(box);
                    int row = (int)list.GetType().GetProperty("Row", Hidden).GetValue(list);
                    Call(list, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, row + row / 2, 0));   // the second item
                    // Down is posted to the box's window rather than called, so it passes through
                    // the modal loop like a real key. After the mouse picked index 1, it moves the
                    // selection to 2, which shows the box still had the keyboard.
                    PostedKey.Down(box.Handle, Keys.Down);   // the next key, through the dialog's own loop
                    // A 300 ms timer closes the form once the posted key has been handled.
                    var close = new Timer { Interval = 300, Enabled = true };
                    close.Tick += delegate { close.Dispose(); form.Close(); };
                };
                form.ShowDialog();
            }
            Assert.Equal(2, box.SelectedIndex);
        }
    }
}
