using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ServerStandIn;
using WindowCapture.App;
using WindowCapture.Integration;
using WindowCapture.Models;
using WindowCapture.Native;
using WindowCapture.UI;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// The picture and the document actions as the user reaches them: the editor's Space hold, W button and
    /// Ctrl+Space, the insert panel's «Вставить» (waiting for the description, or through the tray's background
    /// queue), and the Word panel's actions, against the Word stand-in and the server stand-in set paid. In the
    /// settings collection, like ServerTests: the licence and the journal are shared.
    /// </summary>
    [Collection("settings")]
    public class InsertPanelTests : IDisposable
    {
        /// <summary>
        /// Lets reflection reach private fields and non-public methods such as OnKeyDown and
        /// GetGlassBtnRect.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>Captions of the program's notes and questions, each closed at once so no test can hang on one.</summary>
        readonly List<string> notes = new List<string>();

        public InsertPanelTests()
        {
            StandIn.Reset();
            // Each note or question is recorded by its caption and closed at once, so a modal
            // dialog cannot stall a pump loop. The tests then assert that notes is empty, or that
            // it holds exactly «Обработка».
            DarkDialog.Opened = d => { notes.Add(d.Text); d.Close(); };
        }

        /// <summary>
        /// Drops the dialog hook that the constructor set.
        /// </summary>
        public void Dispose() { DarkDialog.Opened = null; }

        static void Link()
        {
            ServerBackend.Result start = ServerBackend.LinkStart();
            Assert.True(start.Ok, start.Message);
            StandInServer.SetPaid(true);
            Assert.Equal("approved", ServerBackend.LinkPoll(start.LinkDeviceCode).LinkState);
        }

        /// <summary>
        /// Pumps messages every 10 ms until done() is true or ms have passed. A timeout does not
        /// fail here; the caller's next assert does. With () =&gt; false it is a plain wait of ms,
        /// as Editor uses it for 150 ms. The extra DoEvents after the loop handles what the last
        /// step posted.
        /// </summary>
        static void PumpUntil(Func<bool> done, int ms = 20000)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            Application.DoEvents();
        }

        /// <summary>
        /// Matches only on name and argument count, not on types, so the first overload of that
        /// arity that is found gets called.
        /// </summary>
        static object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethods(Hidden | BindingFlags.Public).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);

        /// <summary>Word with only this work open, as the student left it; the program has chosen nothing yet.</summary>
        static object Work(params string[] paragraphs)
        {
            // Closes every open document with 0 (Word's do-not-save), always taking item 1 until
            // Count reaches 0.
            object docs = Com.Get(TestDocs.Word, "Documents");
            while (Com.GetInt(docs, "Count") > 0) Com.Call(Com.Call(docs, "Item", 1), "Close", 0);
            // Clears the program's chosen document, so the next action has to pick one itself.
            WordIntegration.SelectedDocument = null;
            // With no paragraphs Word is left with nothing open; the W-button test relies on this
            // for its "open a document" status.
            if (paragraphs.Length == 0) return null;
            // A fresh folder on each call lets every test open a document with the same name,
            // Отчёт.docx.
            string dir = Path.Combine(TestEnvironment.Root, "insert-panel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return TestDocs.Open(TestDocs.MakeDocx(Path.Combine(dir, "Отчёт.docx"), paragraphs));
        }

        static int Pictures(object doc) => Com.GetInt(Com.Get(doc, "InlineShapes"), "Count");

        /// <summary>A shot in the editor, shown, as a capture opens it.</summary>
        static EditorForm Editor()
        {
            // The shot is a 480×300 white picture with a steel-blue block from (40,40) to
            // (240,160). The outline is the whole frame.
            using (var screen = new Bitmap(480, 300))
            using (var outline = new GraphicsPath())
            {
                using (Graphics g = Graphics.FromImage(screen)) { g.Clear(Color.White); g.FillRectangle(Brushes.SteelBlue, 40, 40, 200, 120); }
                outline.AddRectangle(new Rectangle(0, 0, 480, 300));
                var editor = new EditorForm(screen, outline);
                editor.Show();
                PumpUntil(() => false, 150);
                return editor;
            }
        }

        /// <summary>
        /// Guards the close because the insert paths dispose the editor themselves.
        /// </summary>
        static void Close(EditorForm editor) { if (!editor.IsDisposed) { editor.Close(); editor.Dispose(); } }

        /// <summary>
        /// Ends the insert indicator the background insert shows on its own UI thread (the next insert starts it
        /// again): under Mono a window left on a second UI thread makes a later toast of another test hang.
        /// </summary>
        static void EndIndicator()
        {
            // Works on the indicator's private statics instance, uiThread and ready. If no
            // indicator is up, nothing is done.
            const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
            Func<string, FieldInfo> field = name => typeof(InsertIndicator).GetField(name, Static);
            var indicator = (Form)field("instance").GetValue(null);
            var thread = (Thread)field("uiThread").GetValue(null);
            if (indicator == null || thread == null) return;
            // Runs on the indicator's own thread: it disposes the window and ends that thread's
            // message loop, so Join can return. The wait is at most 3 s.
            indicator.Invoke((Action)delegate { indicator.Dispose(); Application.ExitThread(); });
            thread.Join(3000);
            // Clears both statics and resets ready, so the next background insert starts a new
            // indicator.
            field("instance").SetValue(null, null);
            field("uiThread").SetValue(null, null);
            ((ManualResetEvent)field("ready").GetValue(null)).Reset();
        }

        /// <summary>The paragraph texts of the document; a picture's own paragraph reads "[рисунок width/height]".</summary>
        static string[] Lines(object doc)
        {
            // The document text is split on paragraph marks, with the final mark trimmed so no
            // empty last line is left.
            string[] lines = Com.GetString(Com.Get(doc, "Content"), "Text").TrimEnd('\r').Split('\r');
            object shapes = Com.Get(doc, "InlineShapes");
            for (int i = 1; i <= Com.GetInt(shapes, "Count"); i++)
            {
                object shape = Com.Call(shapes, "Item", i);
                int at = Com.GetInt(Com.Get(shape, "Range"), "Start");
                // The number of paragraph marks before a shape gives the index of its paragraph. A
                // shape after three marks, for example, replaces lines[3].
                int n = Com.GetString(Com.Call(doc, "Range", 0, at), "Text").Count(c => c == '\r');
                // The line records the width/height ratio rounded to 2 places: a 480×300 shot
                // reads as 1.6.
                lines[n] = "[рисунок " + Math.Round(Com.GetFloat(shape, "Width") / Com.GetFloat(shape, "Height"), 2) + "]";
            }
            return lines;
        }

        /// <summary>
        /// Reads the Text of a private InsertPanel control, looked up by field name.
        /// </summary>
        static string Text(Control panel, string field) => ((Control)typeof(InsertPanel).GetField(field, Hidden).GetValue(panel)).Text;

        /// <summary>Font, size, alignment, first-line indent (cm), line spacing (pt) and outline level of each paragraph.</summary>
        static string[] Looks(object doc) =>
            Enumerable.Range(1, Com.GetInt(Com.Get(doc, "Paragraphs"), "Count")).Select(i =>
            {
                object p = Com.Call(Com.Get(doc, "Paragraphs"), "Item", i), font = Com.Get(Com.Get(p, "Range"), "Font"), f = Com.Get(p, "Format");
                // The indent in points is divided by 28.3465 points per cm, so 35.43 pt reads as
                // 1.25. Alignment and OutlineLevel are Word's numbers: 0 left and 3 justified; 1
                // is level one and 10 is body text.
                return string.Join(" ", Com.GetString(font, "Name"), Com.GetFloat(font, "Size"), Com.GetInt(f, "Alignment"),
                    Math.Round(Com.GetFloat(f, "FirstLineIndent") / 28.3465f, 2), Com.GetFloat(f, "LineSpacing"), Com.GetInt(f, "OutlineLevel"));
            }).ToArray();

        /// <summary>
        /// The two paragraphs of the work in the insert tests; Inserted expects both unchanged
        /// ahead of the description.
        /// </summary>
        const string Heading = "1 ОСНОВНАЯ ЧАСТЬ", Body = "Стенд собран из трёх модулей.";

        /// <summary>
        /// The work after the insert: the server stand-in's description of the editor's 480×300 shot (its marks,
        /// the section, the text before it), the picture in proportion, and the GOST caption with the given name.
        /// </summary>
        static string[] Inserted(string marks, string caption) => new[] { Heading, Body,
            "На рисунке показан горизонтальный снимок экрана размером 480×300 пикселей в светлом оформлении, с насыщенным содержимым. "
            + "Он относится к разделу «Основная часть»." + marks + " Снимок продолжает текст: «Стенд собран из трёх модулей».",
            "[рисунок " + Math.Round(480f / 300f, 2) + "]", "Рисунок 1 – " + caption };

        [Fact]
        public void HeldSpaceOpensThePanelAndInsertPutsDescriptionPictureAndGostCaptionIntoTheWork()
        {
            Link();
            object doc = Work(Heading, Body);
            EditorForm editor = Editor();
            try
            {
                // Space stays down until the panel shows, for up to 2 s, and only then is
                // released. The test checks that this long hold does not act as the copy key.
                Call(editor, "OnKeyDown", new KeyEventArgs(Keys.Space));
                InsertPanel panel = editor.DiagnosticsInsertPanel;
                PumpUntil(() => panel.Visible, 2000);
                Call(editor, "OnKeyUp", new KeyEventArgs(Keys.Space));
                Assert.True(panel.Visible, "held Space opens the insert panel");
                Assert.False(editor.IsDisposed, "a held Space is not the copy key");
                Assert.StartsWith("Рисунок 1 – ", Text(panel, "captionPreview"));

                // «Вставить» before the description is back: the panel waits for it, then inserts.
                panel.btnInsert.PerformClick();
                PumpUntil(() => editor.IsDisposed);
                Assert.True(editor.IsDisposed, "the editor flies away once the picture is in Word");
                // No marks are on the shot, so the marks part of the description is empty.
                Assert.Equal(Inserted("", "Снимок экрана к разделу «Основная часть»"), Lines(doc));
                Assert.Empty(notes);
            }
            finally { Close(editor); }
        }

        [Fact]
        public void WButtonAsksForAnOpenWorkThenTheTrayQueueInsertsInTheBackground()
        {
            Link();
            Work();
            using (new TrayApp())
            {
                EditorForm editor = Editor();
                try
                {
                    // Glass button 1 is taken as the W button. Its centre goes first to
                    // UpdateGlassButtons, as a cursor move would, and TryClickGlassButton then
                    // clicks there.
                    var button = (Rectangle)Call(editor, "GetGlassBtnRect", 1);
                    var at = new Point(button.X + button.Width / 2, button.Y + button.Height / 2);
                    editor.UpdateGlassButtons(at);
                    Assert.True(editor.TryClickGlassButton(at));
                    InsertPanel panel = editor.DiagnosticsInsertPanel;
                    PumpUntil(() => panel.Visible, 2000);
                    Assert.True(panel.Visible, "the W button opens the insert panel");
                    Assert.Equal("Откройте документ в Word — рисунок вставляется в уже открытый документ.", Text(panel, "status"));
                    // With no document open, the click leaves the editor up and the status line
                    // changes to the actions wording.
                    panel.btnInsert.PerformClick();
                    Assert.False(editor.IsDisposed);
                    Assert.Equal("Откройте документ в Word — действия работают с уже открытым документом.", Text(panel, "status"));

                    object doc = Work(Heading, Body);
                    panel.btnInsert.PerformClick();
                    // Inside TrayApp the click only queues the insert, so the editor may already
                    // be disposed or only marked Dead.
                    Assert.True(editor.IsDisposed || editor.Dead, "with the tray's queue the editor leaves at once");
                    // Waits until both queues are empty and the picture is in the document.
                    PumpUntil(() => BackgroundInsert.Pending == 0 && WordWorker.Queued == 0 && Pictures(doc) == 1);
                    Assert.Equal(Inserted("", "Снимок экрана к разделу «Основная часть»"), Lines(doc));
                    Assert.Empty(notes);
                }
                finally
                {
                    Close(editor);
                    EndIndicator();
                    // Closes any toasts the background insert left open.
                    foreach (Form f in Application.OpenForms.OfType<ToastNotification>().ToArray()) f.Close();
                }
            }
        }

        [Fact]
        public void CtrlSpaceOpensThePanelWithoutSubscriptionAndOtherwiseTheQuickInsertPutsTheMarkedShotIn()
        {
            // No licence: Ctrl+Space opens the panel instead of doing the quick insert.
            LicenseInfo.Instance.Clear();
            object doc = Work(Heading, Body);
            EditorForm editor = Editor();
            try
            {
                // A click at (120,90) falls inside the blue block, toward its upper left. This is
                // the marker that the expected description calls «цифровая метка 1 слева вверху».
                editor.DiagnosticsCanvas.DiagnosticsClick(MouseButtons.Left, new Point(120, 90));
                Call(editor, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Space));
                InsertPanel panel = editor.DiagnosticsInsertPanel;
                Assert.True(panel.Visible, "without a subscription Ctrl+Space opens the insert panel");
                Assert.Equal(AiService.NotReadyMessage + " Рисунок вставится с номером, без описания.", Text(panel, "aiLine"));

                // Linked: the model describes the shot with its marker and the Word thread inserts it. Without the tray
                // (an image opened as `Autoformat <file>`) the editor first says so in a note.
                Link();
                Call(editor, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Space));
                // After Link, the same keys insert straight away. The wait covers the editor
                // closing, both queues emptying and the picture arriving.
                PumpUntil(() => editor.IsDisposed && BackgroundInsert.Pending == 0 && WordWorker.Queued == 0 && Pictures(doc) == 1);
                Assert.True(editor.IsDisposed);
                Assert.Equal(new[] { "Обработка" }, notes);
                Assert.Equal(Inserted(" Отмечены: цифровая метка 1 слева вверху.", "Цифровая метка 1 слева вверху на снимке экрана"), Lines(doc));
            }
            finally { Close(editor); EndIndicator(); }
        }

        /// <summary>
        /// Tray «Работа с документом…» on a Word with two works open: the panel's first look takes the one active in
        /// Word (the last activated), with nothing picked before it.
        /// </summary>
        [Fact]
        public void WordPanelFirstOpenedTakesTheDocumentActiveInWord()
        {
            object report = Work(Heading, Body);
            string dir = Path.GetDirectoryName(Com.GetString(report, "FullName"));
            TestDocs.Open(TestDocs.MakeDocx(Path.Combine(dir, "Черновик.docx"), "Черновик."));
            // Activating the report last makes it Word's active document while Черновик.docx stays
            // open.
            Com.Call(report, "Activate");
            WordPanel panel = null;
            try
            {
                WordPanel.Open(null);
                panel = WordPanel.Current;
                Assert.Equal("Документ: «Отчёт.docx»", ((Control)typeof(WordPanel).GetField("homeDocument", Hidden).GetValue(panel)).Text);
                // The panel's first open has to pick the active document, since Work cleared the
                // choice.
                Assert.Same(report, WordIntegration.SelectedDocument.DocumentObject);
            }
            finally { if (panel != null && !panel.IsDisposed) panel.DiagClose(); }
        }

        [Fact]
        public void WordPanelFormatsTheWorkToGostAndPutsTheIntroductionFromTheServer()
        {
            LicenseInfo.Instance.Clear();
            string[] work = { "1 Анализ предметной области",
                "Заявки поступают в сервисную фирму по почте и по телефону. Сейчас их учёт ведётся вручную в общей таблице, и часть заявок теряется. Сроки выполнения никто не отслеживает, клиенты звонят повторно.",
                "Руководитель не видит загрузку мастеров и не может распределить работу. Отчёты за месяц собираются вручную и занимают два дня.",
                "2 Проектирование базы данных",
                "База данных хранит заявки, клиентов и мастеров. Для неё выбрана реляционная модель, так как связи между сущностями постоянны и хорошо известны заранее.",
                "Каждая заявка проходит статусы от приёма до закрытия, а история статусов хранится отдельно, чтобы строить отчёты о сроках и загрузке." };
            object doc = Work(work);
            WordPanel.DiagNoWord = true;
            WordPanel panel = null;
            // Starts a panel action and pumps until the panel either asks for confirmation or
            // finishes.
            Action<string> run = action =>
            {
                panel.DiagRun(action);
                PumpUntil(() => panel.DiagAsking || panel.DiagFinished);
            };
            try
            {
                WordPanel.Open(null);
                panel = WordPanel.Current;
                run("format");
                Assert.True(panel.DiagAsking, "formatting is confirmed first");
                panel.DiagAnswer(true);
                PumpUntil(() => panel.DiagFinished);
                Assert.Equal("Оформлено абзацев: 6", panel.DiagResult);
                // Headings are expected left-aligned at outline level 1 and body text justified at
                // body level. Both use Times New Roman 14 with a 1.25 cm indent and 18 pt spacing.
                const string Text = "Times New Roman 14 3 1.25 18 10", Head = "Times New Roman 14 0 1.25 18 1";
                Assert.Equal(new[] { Head, Text, Text, Head, Text, Text }, Looks(doc));

                panel.DiagHome();
                run("intro");
                // The licence was cleared at the start of the test, so the introduction stops at
                // the not-ready message until Link.
                Assert.Equal(AiService.NotReadyMessage, panel.DiagResult);
                Link();
                panel.DiagHome();
                run("intro");
                Assert.True(panel.DiagAsking, "the introduction is shown before it goes in");
                panel.DiagAnswer(true);
                PumpUntil(() => panel.DiagFinished);
                Assert.Equal("Введение размещено после содержания", panel.DiagResult);
                // The introduction is read back through the AF_Intro bookmark's range.
                object intro = Com.Get(Com.Call(Com.Get(doc, "Bookmarks"), "Item", "AF_Intro"), "Range");
                Assert.Equal(new[] { "ВВЕДЕНИЕ", "Тема работы — «Анализ предметной области». Заявки поступают в сервисную фирму по почте и по телефону.",
                    "Цель работы — рассмотреть «Анализ предметной области» и «Проектирование базы данных».", "Для достижения цели решаются задачи:",
                    "— анализ предметной области;", "— проектирование базы данных.", "Работа состоит из введения, 2 разделов, заключения и списка источников." },
                    Com.GetString(intro, "Text").TrimEnd('\r').Split('\r'));
                string[] lines = Lines(doc);
                // The first four paragraphs are now the contents: each entry is followed by a tab
                // and its page number.
                Assert.Equal(new[] { "СОДЕРЖАНИЕ", "ВВЕДЕНИЕ\t2", work[0] + "\t3", work[3] + "\t3" }, lines.Take(4));
                // The original paragraphs close the document with their text unchanged.
                Assert.Equal(work, lines.Skip(lines.Length - work.Length));
            }
            finally
            {
                if (panel != null && !panel.IsDisposed) panel.DiagClose();
                WordPanel.DiagNoWord = false;
                Clipboard.Clear();   // the later tests read the clipboard that the editor fills
            }
        }
    }
}
