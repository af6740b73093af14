/*
 * Runs a dialog that sets up a new piece of work: it picks a course, a kind of work, a number and
 * a topic, then creates a folder and a Word document for them. The constructor loads the course
 * book once, fills both combo boxes, lays the fields out top to bottom and then sizes the window
 * to fit them. Any edit calls Preview, which shows the target folder built from ParentFolder and
 * WorkName. Accept checks the input and creates the folder and a minimal .docx with custom
 * properties, unless that document already exists. It then hands the Word opening to WordWorker
 * and passes the outcome back to the form thread with BeginInvoke: the form closes with OK on
 * success, and otherwise re-enables its buttons and shows the reason.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Security;
using System.Text;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>
    /// Мастер «Новая работа»: дисциплина, вид, номер и тема. Работа получает свою папку
    /// (в папке дисциплины или в той, где его вызвали из Проводника) и документ Word, в свойствах
    /// которого записаны вид, номер, тема и дисциплина — по ним потом подставляются методичка
    /// дисциплины, титул и имя файла при сдаче. Документ открывается в Word.
    /// </summary>
    public sealed class NewWorkForm : Form
    {
        /// <summary>
        /// Horizontal margin, used to the left of the scroll body and to the right of the Create
        /// button.
        /// </summary>
        private static int Pad { get { return Dpi.Px(22); } }
        /// <summary>
        /// Footer height: a 38px button with an 18px gap above and below it.
        /// </summary>
        private static int FooterHeight { get { return Dpi.Px(38) + Dpi.Px(18) * 2; } }

        /// <summary>Виды в списке: лабораторная и практическая — один вид с разным словом.</summary>
        private static readonly WorkKind[] Kinds = { WorkKind.Lab, WorkKind.Lab, WorkKind.Course, WorkKind.Essay, WorkKind.Practice, WorkKind.Thesis };
        /// <summary>
        /// Parallel to Kinds, and both arrays are read at kind.SelectedIndex, so they must keep the
        /// same length and order; only index 1, the second Lab entry, is the practical variant.
        /// </summary>
        private static readonly bool[] Practical = { false, true, false, false, false, false };

        /// <summary>
        /// Loaded once in the constructor, and later passed to CourseStore to resolve a course's
        /// folder.
        /// </summary>
        private readonly CourseBook book;
        /// <summary>
        /// When set, this folder replaces the course folder as the parent of the new work,
        /// whichever course is selected.
        /// </summary>
        private readonly string baseFolder;
        /// <summary>
        /// Holds the courses in combo order, so combo index i maps to courses[i]; the extra last
        /// item at index courses.Count maps to no course.
        /// </summary>
        private readonly List<Course> courses = new List<Course>();
        private readonly DarkComboBox course;
        private readonly DarkComboBox kind;
        private readonly DarkTextField number;
        private readonly DarkTextField topic;
        private readonly SmoothLabel numberCaption;
        private readonly SmoothLabel where;
        private readonly SmoothLabel error;
        private readonly GlassScrollPanel body = new GlassScrollPanel { Ground = Theme.Panel };
        private readonly RoundedActionButton create = new RoundedActionButton(true) { Text = "Создать" };
        private readonly RoundedActionButton cancel = new RoundedActionButton(false) { Text = "Отмена" };

        /// <summary>Окно мастера; <paramref name="newWorkBase"/> — папка из Проводника или null.</summary>
        public static Form Open(string newWorkBase)
        {
            // Each call builds a fresh wizard, which the caller shows.
            return new NewWorkForm(newWorkBase);
        }

        /// <summary>Ширина кнопки по её тексту, не уже <paramref name="min"/>.</summary>
        public static int ButtonWidth(Button button, int min)
        {
            // A Graphics for the desktop lets text be measured even before the button has a
            // handle.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Measured text width is rounded up and given 34px of padding, but the result
                // never goes below min. For example, 80.3px of text gives 81 + 34 = 115, and with
                // min 120 the width is 120.
                return Math.Max(min, (int)Math.Ceiling(g.MeasureString(button.Text ?? "", button.Font).Width) + Dpi.Px(34));
            }
        }

        /// <summary>Высота текста, перенесённого по словам в ширину <paramref name="width"/>.</summary>
        public static int TextHeight(string text, Font font, int width)
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Width is clamped to at least 1 so a zero or negative width still gives a
                // positive wrap width, and 4px of slack is added below the text.
                return (int)Math.Ceiling(g.MeasureString(text ?? "", font, Math.Max(1, width)).Height) + Dpi.Px(4);
            }
        }

        /// <summary>Название дисциплины для списков: полное и, если оно другое, краткое в скобках.</summary>
        public static string CourseTitle(Course current)
        {
            // A null course is the "no course" entry at the end of the course list.
            if (current == null) return "Без дисциплины";
            string name = (current.Name ?? "").Trim(), shortName = (current.Short ?? "").Trim();
            if (name.Length == 0) return shortName.Length > 0 ? shortName : "Дисциплина без названия";
            // For example, a name with a different short form gives "Name (Short)". A short form
            // equal to the name, ignoring case, gives the name alone, and an empty name falls back
            // to the short form or a placeholder.
            return shortName.Length > 0 && !string.Equals(shortName, name, StringComparison.OrdinalIgnoreCase)
                ? name + " (" + shortName + ")" : name;
        }

        private NewWorkForm(string newWorkBase)
        {
            AppIcon.Apply(this);
            book = CourseStore.Load();
            // A blank or whitespace-only folder counts as none.
            baseFolder = string.IsNullOrWhiteSpace(newWorkBase) ? null : newWorkBase;
            Text = "Новая работа";
            FormBorderStyle = FormBorderStyle.None; AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Panel; ForeColor = Theme.Text; Font = AppFonts.UiPx(12);
            KeyPreview = true; MinimizeBox = MaximizeBox = false;
            // inner is the width of the fields inside the scroll content: the form width minus Pad
            // on both sides and 10px more.
            int width = Dpi.Px(520), inner = width - Pad * 2 - Dpi.Px(10);
            // This height is provisional; it is set again below once y holds the full content
            // height.
            ClientSize = new Size(width, Dpi.Px(520));
            DarkTitleBar.Apply(this, "Новая работа", false);
            Controls.Add(body);
            Panel content = body.Content;

            int y = Dpi.Px(4);
            course = Combo(content, ref y, "ДИСЦИПЛИНА", inner);
            courses.AddRange(book.Courses);
            // The "no course" item goes last, so its index equals courses.Count and SelectedCourse
            // reads it as null.
            foreach (Course c in courses) course.AddItem(CourseTitle(c));
            course.AddItem(CourseTitle(null));
            Course found = baseFolder != null ? CourseStore.FindByFolder(book, baseFolder) : null;
            // A course found for the Explorer folder is preselected by its index in courses. With
            // no courses, index 0 is the "no course" item; otherwise the first course is chosen.
            course.SelectedIndex = found != null ? courses.IndexOf(found) : courses.Count == 0 ? courses.Count : 0;
            // With no courses, a hint is shown that is pulled 6px up into the gap Combo left, and
            // y then moves below it.
            if (courses.Count == 0)
            {
                var note = new SmoothLabel
                {
                    Text = "Дисциплины заводятся в настройках, вкладка «Учёба»: тогда работа сама получит методичку и титул дисциплины.",
                    ForeColor = Theme.Muted2, BackColor = Theme.Panel, Font = AppFonts.UiPx(11)
                };
                note.SetBounds(0, y - Dpi.Px(6), inner, TextHeight(note.Text, note.Font, inner));
                content.Controls.Add(note);
                y = note.Bottom + Dpi.Px(10);
            }

            kind = Combo(content, ref y, "ВИД РАБОТЫ", inner);
            // KindLabel gets the practical flag, so the two Lab entries get different labels.
            for (int i = 0; i < Kinds.Length; i++) kind.AddItem(CourseStore.KindLabel(Kinds[i], Practical[i]));
            kind.SelectedIndex = 0;

            // row keeps the y of this line so that Number and Topic sit side by side; y is reset
            // to it before the topic column is placed.
            int row = y;
            numberCaption = AddCaption(content, "НОМЕР", 0, y, Dpi.Px(90));
            y += Dpi.Px(20);
            number = new DarkTextField { Font = AppFonts.UiPx(13), MaxLength = 10, AccessibleName = "Номер работы" };
            number.SetBounds(0, y, Dpi.Px(90), Dpi.Px(30)); content.Controls.Add(number);
            y = row;
            int topicX = Dpi.Px(102);
            AddCaption(content, "ТЕМА", topicX, y, inner - topicX);
            y += Dpi.Px(20);
            topic = new DarkTextField { Font = AppFonts.UiPx(13), MaxLength = 300, AccessibleName = "Тема работы" };
            topic.SetBounds(topicX, y, inner - topicX, Dpi.Px(30)); content.Controls.Add(topic);
            // After the shared row, y moves past the 30px fields plus a 14px gap.
            y += Dpi.Px(30) + Dpi.Px(14);

            where = new SmoothLabel { ForeColor = Theme.Muted, BackColor = Theme.Panel, Font = AppFonts.UiPx(11.5f) };
            where.SetBounds(0, y, inner, Dpi.Px(54)); content.Controls.Add(where);
            y = where.Bottom + Dpi.Px(6);
            error = new SmoothLabel { ForeColor = Theme.Danger, BackColor = Theme.Panel, Font = AppFonts.UiPx(12) };
            error.SetBounds(0, y, inner, Dpi.Px(40)); content.Controls.Add(error);
            y = error.Bottom;

            // Enter and Esc reach these buttons through AcceptButton and CancelButton.
            create.Click += delegate { Accept(); };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(create); Controls.Add(cancel);
            AcceptButton = create; CancelButton = cancel;
            // The final height is title bar + 14px + content height y + 16px + footer, so every
            // field fits before the form is fitted to the work area.
            ClientSize = new Size(width, DarkTitleBar.Height + Dpi.Px(14) + y + Dpi.Px(16) + FooterHeight);
            ScreenGeometry.FitToWorkArea(this);
            Resize += delegate { LayoutFrame(); };
            // Called once here as well as on Resize, because the buttons and body need bounds
            // before the first resize.
            LayoutFrame();
            body.HookChildWheelEvents(content);

            // These handlers are attached after the initial selections, so those selections don't
            // trigger Preview; the explicit call below fills the preview once.
            course.SelectedIndexChanged += delegate { Preview(); };
            kind.SelectedIndexChanged += delegate { Preview(); };
            number.TextChanged += delegate { Preview(); };
            topic.TextChanged += delegate { Preview(); };
            Shown += delegate { topic.Focus(); };
            Preview();
            PerformanceLogger.Event("новая работа", "мастер открыт: дисциплин {0}, папка {1}", courses.Count, baseFolder ?? "(дисциплины)");
        }

        /// <summary>
        /// The body fills the space from under the title bar to the footer, at least 40px high. The
        /// buttons are right-aligned, with Cancel 10px to the left of Create, and the scroll is set
        /// up only after the bounds are known.
        /// </summary>
        private void LayoutFrame()
        {
            int top = DarkTitleBar.Height + Dpi.Px(14);
            int scrollHeight = ClientSize.Height - FooterHeight;
            body.SetBounds(Pad, top, ClientSize.Width - Pad - Dpi.Px(12), Math.Max(Dpi.Px(40), scrollHeight - top));
            int buttonY = scrollHeight + Dpi.Px(18);
            int createWidth = ButtonWidth(create, Dpi.Px(120)), cancelWidth = ButtonWidth(cancel, Dpi.Px(100));
            create.SetBounds(ClientSize.Width - Pad - createWidth, buttonY, createWidth, Dpi.Px(38));
            cancel.SetBounds(create.Left - Dpi.Px(10) - cancelWidth, buttonY, cancelWidth, Dpi.Px(38));
            body.SetupScroll();
        }

        private static SmoothLabel AddCaption(Control parent, string text, int x, int y, int width)
        {
            var label = new SmoothLabel { Text = text, ForeColor = Theme.Muted, BackColor = Theme.Panel, Font = AppFonts.UiPx(10.5f, FontStyle.Bold) };
            label.SetBounds(x, y, width, Dpi.Px(18)); parent.Controls.Add(label);
            return label;
        }

        private static DarkComboBox Combo(Control parent, ref int y, string caption, int width)
        {
            AddCaption(parent, caption, 0, y, width); y += Dpi.Px(20);
            // The accessible name keeps the first letter of the caption and lowercases the rest,
            // e.g. "ВИД РАБОТЫ" becomes "Вид работы".
            var box = new DarkComboBox { Font = AppFonts.UiPx(13), AccessibleName = caption.Substring(0, 1) + caption.Substring(1).ToLowerInvariant() };
            box.SetBounds(0, y, width, Dpi.Px(30)); parent.Controls.Add(box);
            // Advances the caller's y past the caption, the 30px box and a 12px gap.
            y += Dpi.Px(30) + Dpi.Px(12); return box;
        }

        private Course SelectedCourse
        {
            // Any index outside courses, either the "no course" item or -1, gives null.
            get { int i = course.SelectedIndex; return i >= 0 && i < courses.Count ? courses[i] : null; }
        }

        /// <summary>
        /// Math.Max maps "no selection" (-1) to the first entry in both arrays.
        /// </summary>
        private WorkKind SelectedKind { get { return Kinds[Math.Max(0, kind.SelectedIndex)]; } }
        private bool SelectedPractical { get { return Practical[Math.Max(0, kind.SelectedIndex)]; } }

        /// <summary>Папка, куда ляжет работа: из Проводника или папка дисциплины.</summary>
        private string ParentFolder
        {
            get { return baseFolder ?? CourseStore.CourseFolder(book, SelectedCourse); }
        }

        private string WorkName()
        {
            // Builds the name from the raw field text; Accept cleans the same text separately for
            // the document properties.
            return CourseStore.WorkName(SelectedKind, number.Text, topic.Text, SelectedPractical);
        }

        private void Preview()
        {
            // Only Lab works use a number, so the field is disabled and its caption dimmed for the
            // other kinds.
            bool numbered = SelectedKind == WorkKind.Lab;
            number.Enabled = numbered;
            numberCaption.ForeColor = numbered ? Theme.Muted : Theme.Muted2;
            where.Text = "Папка работы:\n" + Path.Combine(ParentFolder, WorkName());
            // Any edit clears the previous validation message.
            error.Text = "";
        }

        private void Accept()
        {
            WorkKind workKind = SelectedKind;
            // Runs of whitespace in the topic collapse to a single space before trimming.
            string topicText = System.Text.RegularExpressions.Regex.Replace(topic.Text ?? "", @"\s+", " ").Trim();
            // The number is trimmed and stripped of leading "№", "N" and spaces, e.g. "№ 3"
            // becomes "3"; kinds other than Lab get an empty number.
            string numberText = workKind == WorkKind.Lab ? (number.Text ?? "").Trim().TrimStart('№', 'N', ' ').Trim() : "";
            // A Lab needs a number or a topic; every other kind needs a topic.
            if (workKind == WorkKind.Lab && numberText.Length == 0 && topicText.Length == 0)
            {
                error.Text = "Впишите номер или тему работы.";
                number.Focus();
                return;
            }
            if (workKind != WorkKind.Lab && topicText.Length == 0)
            {
                error.Text = "Впишите тему работы.";
                topic.Focus();
                return;
            }
            Course chosen = SelectedCourse;
            string name = WorkName();
            string folder = Path.Combine(ParentFolder, name);
            // Folder and document share the name: a work named X becomes ParentFolder\X\X.docx.
            string document = Path.Combine(folder, name + ".docx");
            try
            {
                // An existing document is left untouched and only logged, and it is still opened
                // in Word below.
                if (File.Exists(document))
                    PerformanceLogger.Event("новая работа", "работа уже заведена: {0}", document);
                else
                {
                    Directory.CreateDirectory(folder);
                    var properties = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("AutoformatWorkKind", WorkKinds.Code(workKind)),
                        new KeyValuePair<string, string>("AutoformatNumber", numberText),
                        new KeyValuePair<string, string>("AutoformatTopic", topicText),
                    };
                    // Falls back to the short form only when Name is null, not when it is empty.
                    if (chosen != null) properties.Add(new KeyValuePair<string, string>("AutoformatCourseName", chosen.Name ?? chosen.Short ?? ""));
                    WriteDocument(document, properties);
                    PerformanceLogger.Event("новая работа", "заведена: {0} ({1}, дисциплина {2})", document, WorkKinds.Code(workKind), chosen == null ? "нет" : chosen.Short);
                }
            }
            catch (Exception ex)
            {
                // A failure in creating the folder or the package is shown in the form, which
                // stays open for another try.
                PerformanceLogger.Error("новая работа", "папка и документ", ex);
                error.Text = "Не удалось завести работу: " + ex.Message;
                return;
            }
            // The window waits for Word's answer: started on its own, the program ends with it.
            create.Enabled = cancel.Enabled = false;
            where.Text = "Открываю в Word:\n" + document;
            // OpenDocument runs through WordWorker, and LastConnectError is read right after it so
            // the reason belongs to this attempt.
            WordWorker.Post(delegate
            {
                bool opened = WordIntegration.OpenDocument(document);
                string why = WordIntegration.LastConnectError;
                Action answer = delegate
                {
                    // The form may have been closed and disposed while Word was working, so the
                    // answer is dropped then.
                    if (IsDisposed) return;
                    if (opened)
                    {
                        ToastNotification.Show("Новая работа", "«" + name + "» открыта в Word. Папка: " + folder, false);
                        DialogResult = DialogResult.OK;
                        Close();
                        return;
                    }
                    PerformanceLogger.Event("новая работа", "Word не открыл документ: {0}", why ?? "без причины");
                    // On failure the buttons come back, so the user can retry or cancel while the
                    // created work stays on disk.
                    create.Enabled = cancel.Enabled = true;
                    where.Text = "Работа заведена:\n" + document;
                    error.Text = "Word не открыл документ" + (string.IsNullOrEmpty(why) ? "." : ": " + why);
                };
                // BeginInvoke throws InvalidOperationException once the form's handle is gone; the
                // answer is then discarded.
                try { BeginInvoke(answer); } catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Пустой документ Word (A4) со свойствами работы: главная часть и собственные свойства —
        /// всё, что нужно, чтобы Word открыл его, а программа узнала работу.
        /// </summary>
        private static void WriteDocument(string path, List<KeyValuePair<string, string>> properties)
        {
            const string officeDocument = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
            const string customProperties = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/custom-properties";
            // CreateNew throws if the file already exists, so an existing document is never
            // overwritten here.
            using (Package package = Package.Open(path, FileMode.CreateNew, FileAccess.ReadWrite))
            {
                PackagePart main = package.CreatePart(new Uri("/word/document.xml", UriKind.Relative),
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml", CompressionOption.Normal);
                // The minimal body is one empty paragraph and a section whose page size is A4 in
                // twentieths of a point (11906 × 16838).
                Write(main, "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p/>"
                    + "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/></w:sectPr></w:body></w:document>");
                package.CreateRelationship(main.Uri, TargetMode.Internal, officeDocument);

                var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/custom-properties\""
                    + " xmlns:vt=\"http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes\">");
                // Custom property ids start at 2, as the custom-properties part requires, and rise
                // by one for each written property.
                int pid = 2;
                foreach (var property in properties)
                {
                    // Empty values are skipped, e.g. a non-Lab work writes no number property, and
                    // the pids still stay consecutive.
                    if (string.IsNullOrEmpty(property.Value)) continue;
                    xml.Append("<property fmtid=\"{D5CDD505-2E9C-101B-9397-08002B2CF9AE}\" pid=\"").Append(pid++)
                       .Append("\" name=\"").Append(SecurityElement.Escape(property.Key)).Append("\"><vt:lpwstr>")
                       .Append(SecurityElement.Escape(property.Value)).Append("</vt:lpwstr></property>");
                }
                xml.Append("</Properties>");
                PackagePart custom = package.CreatePart(new Uri("/docProps/custom.xml", UriKind.Relative),
                    "application/vnd.openxmlformats-officedocument.custom-properties+xml", CompressionOption.Normal);
                Write(custom, xml.ToString());
                package.CreateRelationship(custom.Uri, TargetMode.Internal, customProperties);
            }
        }

        private static void Write(PackagePart part, string xml)
        {
            // UTF-8 without a byte-order mark, matching the encoding declared in each XML header.
            byte[] bytes = new UTF8Encoding(false).GetBytes(xml);
            using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write)) stream.Write(bytes, 0, bytes.Length);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The border rectangle is inset by one line width so the right and bottom edges stay
            // inside the window.
            using (var path = Draw.RoundedRect(new Rectangle(0, 0, Width - Dpi.Line, Height - Dpi.Line), Theme.RadiusPx))
            using (var pen = new Pen(Theme.Border, Dpi.Line)) e.Graphics.DrawPath(pen, path);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Done here because it needs the window handle, which exists only from this point.
            Native.WinApi.TryEnableRoundedCorners(Handle, 2);
        }
    }
}
