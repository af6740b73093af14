using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Models;
using WindowCapture.UI;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// The editor through its own window and canvas under Xvfb: a file opened as `Autoformat file`
    /// opens it and goes into Word with Ctrl+Space, the canvas's gestures and the marks they leave in the
    /// picture, zoom and maximise, save with Ctrl+S and copy with Space. In the settings collection: the marks take their looks from Settings.
    /// </summary>
    [Collection("settings")]
    public class EditorTests
    {
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic, Static = BindingFlags.Static | BindingFlags.NonPublic;
        static readonly Type Program = typeof(EditorForm).Assembly.GetType("WindowCapture.Program");

        /// <summary>Calls a hidden or protected method, picked by name and argument types.</summary>
        static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethods(Hidden | BindingFlags.Public).First(m => m.Name == name && m.GetParameters().Length == args.Length
                && m.GetParameters().Zip(args, (p, a) => (p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType).IsInstanceOfType(a)).All(ok => ok))
                .Invoke(target, args);
        }

        static void Pump(int ms, Func<bool> done = null)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.UtcNow < end && (done == null || !done()));
        }

        static void Key(Form form, Keys keys) { Call(form, "OnKeyDown", new KeyEventArgs(keys)); Call(form, "OnKeyUp", new KeyEventArgs(keys)); }
        static void Undo(Form form, int times) { for (int i = 0; i < times; i++) Key(form, Keys.Control | Keys.Z); }

        /// <summary>
        /// Press at the first point, move through the others, release at the last: image points into the
        /// canvas's own gesture code (Down/MoveTo/Up), with modifier keys a test cannot hold down.
        /// </summary>
        static void Press(AnnotationCanvas canvas, MouseButtons button, Keys keys, params Point[] path)
        {
            Func<Point, Point> client = p => (Point)Call(canvas, "ImageToClient", (PointF)p);
            Call(canvas, "Down", button, (PointF)path[0], client(path[0]), keys, false);
            foreach (Point p in path.Skip(1)) Call(canvas, "MoveTo", (PointF)p, client(p), false);
            Call(canvas, "Up", button, (PointF)path.Last(), client(path.Last()));
        }

        static void Drag(AnnotationCanvas canvas, MouseButtons button, Point a, Point b)
        {
            Press(canvas, button, Keys.None, Enumerable.Range(0, 7).Select(i => new Point(a.X + (b.X - a.X) * i / 6, a.Y + (b.Y - a.Y) * i / 6)).ToArray());
        }

        static void Type(AnnotationCanvas canvas, string text)
        {
            foreach (char c in text) Call(canvas, "OnKeyPress", new KeyPressEventArgs(c));
            Call(canvas, "ProcessCmdKey", new Message(), Keys.Enter);
        }

        /// <summary>A PNG of black and white stripes 8 px wide: upright in the top half, lying in the bottom half.</summary>
        static string Stripes(int w, int h)
        {
            string path = Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N") + ".png");
            using (var b = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++) b.SetPixel(x, y, ((y < h / 2 ? x : y) / 8) % 2 == 0 ? Color.Black : Color.White);
                b.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>The editor on a striped file, opened as Program opens it; marks sized for its width, in colours apart from the stripes.</summary>
        static EditorForm Open(int w = 480, int h = 320)
        {
            Settings.ResetDefaults();
            Settings.ReferenceResolution = w;
            Settings.MarkerColor = Color.FromArgb(255, 40, 90, 230);
            Settings.TextBlockColor = Color.FromArgb(255, 0, 200, 0);
            Settings.BubbleFillColor = Color.FromArgb(255, 255, 230, 120);
            var editor = new EditorForm(Stripes(w, h));
            editor.Show();
            Pump(150);
            return editor;
        }

        static bool Near(Color a, Color b) { return Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) <= 40; }
        static bool Grey(Color c) { return c.R > 40 && c.R < 215; }

        static int Count(Bitmap b, Rectangle area, Color c)
        {
            area.Intersect(new Rectangle(Point.Empty, b.Size));
            return Enumerable.Range(area.Top, area.Height).Sum(y => Enumerable.Range(area.Left, area.Width).Count(x => Near(b.GetPixel(x, y), c)));
        }

        /// <summary>
        /// Runs the program's Main as `Autoformat file`. Each window it opens goes to <paramref name="seen"/>
        /// and is closed; a message box comes with its text (Mono's message box keeps it in msgbox_text).
        /// </summary>
        static void RunProgram(string file, Action<Form, string> seen)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) { seen(f, f.GetType().GetField("msgbox_text", Hidden)?.GetValue(f) as string); f.Close(); }
            };
            timer.Start();
            try { Program.GetMethod("Main", Static).Invoke(null, new object[] { new[] { file } }); }
            finally
            {
                timer.Dispose();
                // Main hooks the process's exception and exit events; the test process drops them again.
                AppDomain.CurrentDomain.UnhandledException -= (UnhandledExceptionEventHandler)Program.GetField("unhandledException", Static).GetValue(null);
                Application.ThreadException -= (ThreadExceptionEventHandler)Program.GetField("threadException", Static).GetValue(null);
                Application.ApplicationExit -= (EventHandler)Program.GetField("applicationExited", Static).GetValue(null);
            }
        }

        /// <summary>
        /// `Autoformat picture.png` as its own process, since Main ends it: the editor opens on the file, Ctrl+Space
        /// (xdotool, at the window named after the file, a second after it shows, when the editor takes keys) sends the picture into the document open in Word, and the
        /// program ends by itself once the Word thread has inserted it. The AI is the developer-key mode's, on the stand-in.
        /// </summary>
        [Fact]
        public void ImageFileFromTheCommandLineGoesIntoTheDocumentWithCtrlSpaceBeforeTheProgramEnds()
        {
            string file = Stripes(300, 200), home = Path.Combine(TestEnvironment.Root, "viewer"), server = "http://127.0.0.1:" + TestEnvironment.ServerPort;
            StandIn.Reset();
            Directory.CreateDirectory(Path.Combine(home, "config", "WindowCapture"));
            File.WriteAllText(Path.Combine(home, "config", "WindowCapture", "titlepage.json"), "{\"Gemini\":{\"ApiKey\":\"dev-key\",\"Endpoint\":\"" + server + "\"}}");
            var start = new ProcessStartInfo("mono", "\"" + typeof(EditorForm).Assembly.Location + "\" \"" + file + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
            start.EnvironmentVariables["AUTOFORMAT_SERVER"] = server;
            start.EnvironmentVariables["WINDOWCAPTURE_DEV_KEY_MODE"] = "1";
            start.EnvironmentVariables["WORD_STANDIN_OPEN"] = TestDocs.MakeDocx(Path.Combine(home, "Курсовая.docx"),
                "Введение", "1 Анализ предметной области", "Заявки поступают по почте и по телефону. Ниже показано окно программы.", "Заключение");
            using (Process program = Process.Start(start))
            {
                try
                {
                    using (Process keys = Process.Start(new ProcessStartInfo("xdotool", "search --sync --name " + Path.GetFileName(file) + " sleep 1 windowfocus --sync key ctrl+space") { UseShellExecute = false }))
                        Assert.True(keys.WaitForExit(60000), "the editor's window did not come");
                    Assert.True(program.WaitForExit(60000), "the program did not end");
                }
                finally { if (!program.HasExited) program.Kill(); }
            }
            string log = File.ReadAllText(Path.Combine(home, "data", "WindowCapture", "performance.log"));
            Assert.Contains("режим просмотра: " + file, log);
            int inserted = log.IndexOf("фон №1: ГОТОВО"), closed = log.IndexOf("журнал закрыт");
            Assert.True(inserted > 0 && inserted < closed, log);
        }

        [Fact]
        public void MissingFileUnsupportedFormatAndDamagedImageGetTheirMessages()
        {
            string text = Path.Combine(TestEnvironment.Root, "notes.txt"), broken = Path.Combine(TestEnvironment.Root, "broken.png");
            File.WriteAllText(text, "not a picture");
            File.WriteAllText(broken, "not a picture either");
            var messages = new List<string>();
            foreach (string file in new[] { Path.Combine(TestEnvironment.Root, "gone.png"), text, broken })
                RunProgram(file, (f, message) => messages.Add(f.Text + ": " + message));
            Assert.Equal(new[]
            {
                "Autoformat: Файл не найден или недоступен. Проверьте, что он не был перемещён или удалён, и откройте его снова.",
                "Autoformat: Этот формат не поддерживается. Откройте PNG, JPEG, BMP, GIF, TIFF или ICO.",
                "Autoformat: Не удалось открыть изображение. Файл может быть повреждён или иметь неверное расширение."
            }, messages);
        }

        [Fact]
        public void GesturesMakeEachMarkAndThePictureShowsThem()
        {
            EditorForm editor = Open();
            try
            {
                AnnotationCanvas canvas = editor.DiagnosticsCanvas;
                Press(canvas, MouseButtons.Left, Keys.None, new Point(400, 250));
                Press(canvas, MouseButtons.Left, Keys.None, new Point(440, 290));
                Drag(canvas, MouseButtons.Left, new Point(40, 40), new Point(200, 140));
                // The right hand swings up over the line from start to end: a curve.
                Press(canvas, MouseButtons.Right, Keys.None, Enumerable.Range(0, 13).Select(i => new Point(250 + i * 10, 220 - (int)(60 * Math.Sin(Math.PI * i / 12)))).ToArray());
                Press(canvas, MouseButtons.Left, Keys.None, new Point(60, 260));
                Press(canvas, MouseButtons.Left, Keys.None, new Point(60, 260));
                Type(canvas, "Метка");
                Press(canvas, MouseButtons.Right, Keys.None, new Point(300, 300));
                Press(canvas, MouseButtons.Right, Keys.None, new Point(300, 300));
                Type(canvas, "Реплика");

                // The first click of the double click numbered its spot; the text took it back.
                Assert.Equal(new[] { "1 {X=400,Y=250}", "2 {X=440,Y=290}" }, canvas.Markers.Select(m => m.Number + " " + m.Location));
                Assert.Equal(new Rectangle(40, 40, 160, 100), Assert.Single(canvas.Highlights).Rect);
                ArrowAnnotation arrow = Assert.Single(canvas.Arrows);
                Assert.True(arrow.HasCurve && arrow.Start == new Point(250, 220) && arrow.End == new Point(370, 220), arrow.Start + " → " + arrow.End);
                Assert.InRange(arrow.GetBezierPoint(0.5f).Y, 150f, 170f);
                TextBlock label = Assert.Single(canvas.TextBlocks);
                Assert.Equal("Метка", label.Text);
                CommentBubble bubble = Assert.Single(canvas.CommentBubbles);
                Assert.Equal("Реплика @ {X=300,Y=300}", bubble.Text + " @ " + bubble.TailPoint);

                using (Bitmap full = canvas.GetFullCompositeImage())
                using (Graphics g = Graphics.FromImage(full))
                {
                    Bitmap source = editor.CapturedImage;
                    Point mid = Point.Round(arrow.GetBezierPoint(0.5f));
                    Assert.True(Count(full, new Rectangle(385, 235, 30, 30), Settings.MarkerColor) > 200, "marker");
                    Assert.True(Near(full.GetPixel(120, 40), Settings.HighlightBorderColor), "frame border " + full.GetPixel(120, 40));
                    Assert.True(Count(full, new Rectangle(mid.X - 2, mid.Y - 2, 5, 5), Settings.ArrowColor) > 5, "arrow at " + mid);
                    Assert.True(Count(full, label.GetBounds(g), Settings.TextBlockColor) > 20, "text");
                    Assert.True(Count(full, new Rectangle(bubble.Location, new Size(40, 20)), Settings.BubbleFillColor) > 100, "bubble");
                    // Inside the frame the shot stays clear; around it a white stripe is dimmed.
                    Assert.Equal(source.GetPixel(120, 90), full.GetPixel(120, 90));
                    Assert.True(source.GetPixel(220, 60).R == 255 && full.GetPixel(220, 60).R < 200, "dimmed " + full.GetPixel(220, 60));
                }

                // Ctrl+Z takes the marks back, the last first.
                Undo(editor, 3);
                Assert.Equal("2 1 0 0 0", canvas.Markers.Count + " " + canvas.Highlights.Count + " " + canvas.Arrows.Count + " " + canvas.TextBlocks.Count + " " + canvas.CommentBubbles.Count);
            }
            finally { editor.Dispose(); Settings.ResetDefaults(); }
        }

        [Fact]
        public void ShiftClicksBlurInsideOrAroundAFrameAndShiftDoubleClicksSmear()
        {
            EditorForm editor = Open();
            try
            {
                AnnotationCanvas canvas = editor.DiagnosticsCanvas;
                Bitmap source = editor.CapturedImage;
                // Frame a spans upright and lying stripes; frame b stands in the upright ones.
                Drag(canvas, MouseButtons.Left, new Point(40, 100), new Point(200, 220));
                Drag(canvas, MouseButtons.Left, new Point(300, 40), new Point(440, 140));
                HighlightRect a = canvas.Highlights[0], b = canvas.Highlights[1];
                Func<int, int, Color> shown = (x, y) => { using (Bitmap c = canvas.GetCompositeImage()) return c.GetPixel(x, y); };

                Press(canvas, MouseButtons.Left, Keys.Shift, new Point(120, 130));
                Assert.Equal(BlurState.BlurInside, a.CurrentBlurState);
                Assert.True(Grey(shown(124, 130)) && Grey(shown(124, 196)), "blur inside mixes both kinds of stripes");
                Assert.Equal(source.GetPixel(372, 90), shown(372, 90));
                // Shift+double click smears sideways: upright stripes mix, lying ones stay sharp.
                Press(canvas, MouseButtons.Left, Keys.Shift, new Point(150, 180));
                Press(canvas, MouseButtons.Left, Keys.Shift, new Point(150, 180));
                Assert.Equal(BlurState.MotionInside, a.CurrentBlurState);
                Assert.True(Grey(shown(124, 130)), "smear across upright stripes");
                Assert.Equal(source.GetPixel(124, 196), shown(124, 196));

                Press(canvas, MouseButtons.Right, Keys.Shift, new Point(370, 90));
                Assert.Equal(BlurState.BlurOutside, b.CurrentBlurState);
                Assert.Equal(source.GetPixel(372, 90), shown(372, 90));
                Assert.True(Grey(shown(252, 60)) && !Grey(source.GetPixel(252, 60)), "blur around frame b");
                Press(canvas, MouseButtons.Right, Keys.Shift, new Point(400, 120));
                Press(canvas, MouseButtons.Right, Keys.Shift, new Point(400, 120));
                Assert.Equal(BlurState.MotionOutside, b.CurrentBlurState);

                // The smear is one step: undo goes back to the blur before it, then to none.
                Undo(editor, 1);
                Assert.Equal(BlurState.BlurOutside, b.CurrentBlurState);
                Undo(editor, 2);
                Assert.Equal(BlurState.None + " " + BlurState.BlurInside, b.CurrentBlurState + " " + a.CurrentBlurState);
            }
            finally { editor.Dispose(); Settings.ResetDefaults(); }
        }

        [Fact]
        public void DragsMoveAndResizeMarksAndUndoPutsThemBack()
        {
            EditorForm editor = Open();
            try
            {
                AnnotationCanvas canvas = editor.DiagnosticsCanvas;
                Drag(canvas, MouseButtons.Left, new Point(40, 40), new Point(200, 140));
                Press(canvas, MouseButtons.Left, Keys.None, new Point(400, 250));
                Drag(canvas, MouseButtons.Right, new Point(250, 280), new Point(350, 280));
                HighlightRect frame = canvas.Highlights[0];
                Func<string> marks = () => canvas.Highlights.Count + " " + frame.Rect + " " + canvas.Markers.Count + " " + canvas.Markers[0].Location
                    + " " + canvas.Arrows.Count + " " + canvas.Arrows[0].Start + canvas.Arrows[0].End;

                Drag(canvas, MouseButtons.Left, new Point(120, 90), new Point(170, 120));      // the frame's body
                Drag(canvas, MouseButtons.Left, new Point(250, 170), new Point(290, 200));     // its bottom right corner
                Drag(canvas, MouseButtons.Left, new Point(400, 250), new Point(420, 230));     // the marker
                Drag(canvas, MouseButtons.Left, new Point(350, 280), new Point(380, 300));     // the arrow's tip
                Assert.Equal("1 {X=90,Y=70,Width=200,Height=130} 1 {X=420,Y=230} 1 {X=250,Y=280}{X=380,Y=300}", marks());
                Undo(editor, 3);
                Assert.Equal("1 {X=90,Y=70,Width=160,Height=100} 1 {X=400,Y=250} 1 {X=250,Y=280}{X=350,Y=280}", marks());
                Undo(editor, 1);
                Assert.Equal("1 {X=40,Y=40,Width=160,Height=100} 1 {X=400,Y=250} 1 {X=250,Y=280}{X=350,Y=280}", marks());
            }
            finally { editor.Dispose(); Settings.ResetDefaults(); }
        }

        [Fact]
        public void ZoomInOutFitAndMaximiseRestore()
        {
            EditorForm editor = Open(900, 600);
            try
            {
                AnnotationCanvas canvas = editor.DiagnosticsCanvas;
                Assert.Equal(1f, editor.ZoomLevel);
                // A smaller window keeps the picture fitted: (640 - 2 * 32) / 900.
                editor.Bounds = new Rectangle(100, 100, 640, 480);
                Pump(100);
                Assert.Equal(0.64f, editor.ZoomLevel, 3);
                // Ctrl+wheel steps of 1.25, animated.
                editor.ApplyZoom(120, new Point(320, 240));
                Pump(2000, () => Math.Abs(editor.ZoomLevel - 0.8f) < 0.001f);
                Assert.Equal(0.8f, editor.ZoomLevel, 3);
                Assert.Equal(editor.ZoomLevel, canvas.DrawScale);
                editor.ApplyZoom(-120, new Point(320, 240));
                editor.ApplyZoom(-120, new Point(320, 240));
                Pump(2000, () => Math.Abs(editor.ZoomLevel - 0.512f) < 0.001f);
                Assert.Equal(0.512f, editor.ZoomLevel, 3);
                editor.FitToWindow();
                Assert.Equal(0.64f, editor.ZoomLevel, 3);
                Assert.Equal(Math.Round((canvas.Width - 900 * editor.ZoomLevel) / 2), canvas.DrawX, 0);

                // The fourth glass button, lit by the cursor and clicked, maximises and then restores.
                Action click = () =>
                {
                    Rectangle r = (Rectangle)Call(editor, "GetGlassBtnRect", 3);
                    int x = r.X + r.Width / 2, y = r.Y + r.Height / 2;
                    Call(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
                    Call(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
                    Call(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
                    Pump(200);
                };
                click();
                Assert.Equal(Screen.FromControl(editor).WorkingArea, editor.Bounds);
                Assert.Equal(1f, editor.ZoomLevel);
                click();
                Assert.Equal(new Rectangle(100, 100, 640, 480), editor.Bounds);
                Assert.Equal(0.64f, editor.ZoomLevel, 3);
                Assert.Empty(canvas.Markers);   // the clicks went to the button, not to the picture
            }
            finally { editor.Dispose(); Settings.ResetDefaults(); }
        }

        [Fact]
        public void HintsKeyInASmallWindowOpensTheEditorCommandsAtOnce()
        {
            EditorForm editor = Open(300, 200);
            string opened = null;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate { foreach (GuideForm g in Application.OpenForms.OfType<GuideForm>().ToArray()) { opened = g.Text; g.Close(); } };
            try { timer.Start(); Key(editor, KeyBindings.HintsKey); }
            finally { timer.Dispose(); editor.Close(); }
            Assert.Equal("Autoformat — команды редактора", opened);
        }

        [Fact]
        public void CtrlSSavesThePictureWithItsMarksAndSpaceCopiesItAndCloses()
        {
            EditorForm editor = Open();
            string target = Path.Combine(TestEnvironment.Root, "saved.png"), offered = null;
            // Mono's own save dialog gets the name typed in and Save pressed; any other window (a failure note) is closed, so nothing hangs.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => !(f is EditorForm)).ToArray())
                {
                    ComboBox name = All(dialog).OfType<ComboBox>().FirstOrDefault(c => c.Text.StartsWith("capture_"));
                    if (name == null || offered != null) { dialog.Close(); continue; }
                    offered = name.Text;
                    name.Text = target;
                    All(dialog).OfType<Button>().First(c => c.Text == "Save").PerformClick();
                }
            };
            try
            {
                AnnotationCanvas canvas = editor.DiagnosticsCanvas;
                Press(canvas, MouseButtons.Left, Keys.None, new Point(400, 250));
                Drag(canvas, MouseButtons.Left, new Point(0, 0), new Point(40, 30));     // a drag from the corner crops
                Assert.Equal(new Rectangle(40, 30, 440, 290), editor.CropRect);
                timer.Start();
                Key(editor, Keys.Control | Keys.S);
                Assert.StartsWith("capture_" + DateTime.Now.ToString("yyyyMMdd"), offered);
                using (var saved = new Bitmap(target))
                {
                    Assert.Equal(new Size(440, 290), saved.Size);
                    Assert.True(Count(saved, new Rectangle(345, 205, 30, 30), Settings.MarkerColor) > 200, "marker in the file");
                    Assert.Equal(Color.White.ToArgb(), saved.GetPixel(16, 10).ToArgb());   // the shot's (56, 40)
                }

                Key(editor, Keys.Space);
                Assert.True(editor.IsDisposed, "the editor closes after the copy");
                // Mono's X11 clipboard carries no Bitmap format; the PNG that ClipboardImageWriter adds is there.
                // Mono reads the clipboard through the X server; with the program's other UI threads pumping X events
                // the first read can come back empty, so it is asked again.
                MemoryStream png = null;
                for (int i = 0; i < 50 && png == null; i++)
                    if ((png = Clipboard.GetDataObject().GetData("PNG") as MemoryStream) == null) { Application.DoEvents(); Thread.Sleep(40); }
                using (var copied = new Bitmap(png))
                {
                    Assert.Equal(new Size(440, 290), copied.Size);
                    Assert.True(Count(copied, new Rectangle(345, 205, 30, 30), Settings.MarkerColor) > 200, "marker in the copy");
                    Assert.Equal(Color.White.ToArgb(), copied.GetPixel(16, 10).ToArgb());
                }
            }
            finally { timer.Dispose(); editor.Dispose(); Settings.ResetDefaults(); }
        }

        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
    }
}
