/*
 * A modal dialog that creates or edits a course and returns a new Course built from its fields,
 * together with a text-field control that paints its own rounded frame. Edit constructs the
 * dialog, shows it, and returns the result only when the dialog closes with OK. The constructor
 * stacks controls into a scrolling panel using a running y offset and then sizes the window to the
 * measured content. The short-name field follows the name automatically until the user types a
 * different value, which shortEdited and lastAuto track between two TextChanged handlers. Accept
 * validates the fields, builds result and closes the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>Карточка дисциплины: название, сокращение, преподаватель, методичка, титул и папка.</summary>
    internal sealed class CourseEditor : Form
    {
        /// <summary>
        /// Static hook called with the dialog each time one is shown, before focus moves to the
        /// name field; when it is null nothing is called.
        /// </summary>
        internal static Action<CourseEditor> Opened;

        private static int Pad { get { return Dpi.Px(22); } }

        private readonly CourseBook book;
        private readonly Course source;
        private Course result;
        private readonly DarkTextField name;
        private readonly DarkTextField shortName;
        private readonly DarkTextField teacher;
        private readonly DarkTextField folderField;
        private readonly DarkComboBox method;
        private readonly DarkComboBox title;
        private readonly SmoothLabel error;
        /// <summary>
        /// Parallel to the method combo's items: combo index i maps to methodIds[i], and index 0
        /// holds null for the default entry.
        /// </summary>
        private readonly System.Collections.Generic.List<string> methodIds =
            new System.Collections.Generic.List<string>();
        /// <summary>
        /// Parallel to the title combo's items in the same way, with a null path at index 0 for the
        /// shared title page.
        /// </summary>
        private readonly System.Collections.Generic.List<string> titlePaths =
            new System.Collections.Generic.List<string>();
        /// <summary>
        /// True once the user has typed a non-empty short name that differs from the last automatic
        /// value; while it is true, name edits no longer touch the short name or the teacher.
        /// </summary>
        private bool shortEdited;
        /// <summary>
        /// Last abbreviation written automatically, so the short-name handler can tell its own echo
        /// apart from a user edit.
        /// </summary>
        private string lastAuto = "";

        private readonly GlassScrollPanel body = new GlassScrollPanel { Ground = Theme.Panel };
        private readonly RoundedActionButton save = new RoundedActionButton(true) { Text = "Сохранить" };
        private readonly RoundedActionButton cancel = new RoundedActionButton(false) { Text = "Отмена" };

        /// <summary>
        /// Any exception while building or showing the dialog is logged and reported in a message
        /// box, and null is returned, exactly as for Cancel; result is read before the using block
        /// disposes the dialog.
        /// </summary>
        internal static Course Edit(IWin32Window owner, CourseBook book, Course course)
        {
            try
            {
                using (var dialog = new CourseEditor(book, course))
                {
                    return Dialogs.Show(dialog, owner) == DialogResult.OK ? dialog.result : null;
                }
            }
            catch (Exception ex)
            {
                App.PerformanceLogger.Error("дисциплины", "карточка дисциплины", ex);
                DarkDialog.Say(owner, "Дисциплина", "Не удалось открыть карточку дисциплины: " + ex.Message, null);
                return null;
            }
        }

        private CourseEditor(CourseBook book, Course course)
        {
            this.book = book; source = course;
            AppIcon.Apply(this);
            Text = course == null ? "Новая дисциплина" : "Дисциплина";
            FormBorderStyle = FormBorderStyle.None; AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Panel; ForeColor = Theme.Text; Font = AppFonts.UiPx(12);
            KeyPreview = true; ShowInTaskbar = false; MinimizeBox = MaximizeBox = false;
            // The handler copies Opened into a local before the null check so the checked value is
            // the one that gets called.
            Shown += delegate { var action = Opened; if (action != null) action(this); name.Focus(); };

            // inner is the usable content width: the form width minus Pad on both sides and 10
            // more units, so 500 − 44 − 10 = 446 in unscaled units.
            int width = Dpi.Px(500), inner = width - Pad * 2 - Dpi.Px(10);
            // Provisional height only; the real height is set further down once the total content
            // height y is known.
            ClientSize = new Size(width, Dpi.Px(560));
            DarkTitleBar.Apply(this, course == null ? "Новая дисциплина" : "Дисциплина", false);

            body.Ground = Theme.Panel;
            Controls.Add(body);
            Panel content = body.Content;

            int y = Dpi.Px(4);
            name = Field(content, ref y, "НАЗВАНИЕ", 0, inner, 150);
            // Short name and teacher share one row: y is saved before the short field and restored
            // afterwards, so the teacher field starts at the same top, and its own Field call then
            // advances y past the row.
            int row = y; int half = Dpi.Px(150);
            shortName = Field(content, ref y, "СОКРАЩЕНИЕ", 0, half, 30);
            y = row;
            // The teacher field takes the rest of the row after a 12-unit gap, for example 446 −
            // 150 − 12 = 284 unscaled units wide.
            teacher = Field(content, ref y, "ПРЕПОДАВАТЕЛЬ", half + Dpi.Px(12), inner - half - Dpi.Px(12), 100);
            method = Combo(content, ref y, "МЕТОДИЧКА — ПОЛЯ, ШРИФТ, ЗАГОЛОВКИ", inner);
            title = Combo(content, ref y, "ТИТУЛЬНЫЙ ЛИСТ", inner);

            AddCaption(content, "ПАПКА С РАБОТАМИ", 0, y, inner);
            y += Dpi.Px(20);
            var pick = new RoundedActionButton(false) { Text = "Выбрать…" };
            int pickWidth = NewWorkForm.ButtonWidth(pick, Dpi.Px(96));
            folderField = new DarkTextField
            {
                Font = AppFonts.UiPx(13),
                AccessibleName = "Папка с работами",
                MaxLength = 200
            };
            // The folder field fills the row up to an 8-unit gap before the right-aligned pick
            // button.
            folderField.SetBounds(0, y, inner - pickWidth - Dpi.Px(8), Dpi.Px(30));
            pick.SetBounds(inner - pickWidth, y, pickWidth, Dpi.Px(30));
            pick.Click += delegate { Browse(); };
            content.Controls.Add(folderField); content.Controls.Add(pick);
            y += Dpi.Px(30) + Dpi.Px(6);

            // The hint shows book.Root, the base folder used when the folder field is left empty.
            var tip = new SmoothLabel
            {
                Text = "Пусто — папка с названием дисциплины в папке учёбы: " + book.Root,
                ForeColor = Theme.Muted2, BackColor = Theme.Panel, Font = AppFonts.UiPx(11)
            };
            // The hint's height is measured for wrapped text at the inner width, and y continues
            // from its bottom edge.
            tip.SetBounds(0, y, inner, NewWorkForm.TextHeight(tip.Text, tip.Font, inner));
            content.Controls.Add(tip);
            y = tip.Bottom + Dpi.Px(8);

            error = new SmoothLabel { ForeColor = Theme.Danger, BackColor = Theme.Panel, Font = AppFonts.UiPx(12) };
            error.SetBounds(0, y, inner, Dpi.Px(20)); content.Controls.Add(error); y += Dpi.Px(20);
            save.Click += delegate { Accept(); }; cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(save); Controls.Add(cancel);
            AcceptButton = save; CancelButton = cancel;
            // Final height is the title bar, a 14-unit top gap, content height y, a 16-unit margin
            // and the footer; LayoutFrame keeps the scroll panel at least 40 units tall, and the
            // panel scrolls whatever does not fit.
            ClientSize = new Size(width, DarkTitleBar.Height + Dpi.Px(14) + y + Dpi.Px(16) + FooterHeight);
            ScreenGeometry.FitToWorkArea(this);
            Resize += delegate { LayoutFrame(); };
            LayoutFrame();
            body.HookChildWheelEvents(content);
            // While the short name is automatic, each name change stores the new abbreviation in
            // lastAuto before assigning it, so the short-name handler sees its own text and leaves
            // shortEdited alone; the teacher is filled from TitlePageData only when the teacher
            // field is blank, and an existing teacher is never overwritten.
            name.TextChanged += delegate
            {
                if (shortEdited) return;
                lastAuto = CourseStore.Abbreviate(name.Text); shortName.Text = lastAuto;
                string teacherValue = TitlePageData.Instance.TeacherFor(name.Text.Trim());
                if (!string.IsNullOrEmpty(teacherValue) && teacher.Text.Trim().Length == 0) teacher.Text = teacherValue;
            };
            // Text equal to lastAuto is treated as an automatic echo and ignored; any other text
            // sets shortEdited to whether it is non-empty, so clearing the field returns it to
            // automatic mode.
            shortName.TextChanged += delegate { if (shortName.Text != lastAuto) shortEdited = shortName.Text.Trim().Length > 0; };

            FillMethods(course == null ? null : course.TemplateId);
            FillTitles(course == null ? null : course.TitleTemplatePath);
            // The handlers above are already attached, so setting name.Text fires the automatic
            // fill; the stored short name, shortEdited and the teacher are then assigned
            // explicitly afterwards, and these overwrite whatever that fill produced.
            if (course != null)
            {
                name.Text = course.Name ?? "";
                shortName.Text = course.Short ?? "";
                // A stored short name counts as hand-made only if it is non-empty and differs from
                // the abbreviation of the stored name; if it equals that abbreviation, renaming
                // the course keeps updating it.
                shortEdited = !string.IsNullOrEmpty(course.Short) && course.Short != CourseStore.Abbreviate(course.Name);
                lastAuto = CourseStore.Abbreviate(course.Name);
                teacher.Text = course.Teacher ?? "";
                folderField.Text = course.Folder ?? "";
            }
        }

        /// <summary>
        /// Footer height is a 38-unit button with 18 units above and below it, 74 units in total.
        /// </summary>
        private static int FooterHeight { get { return Dpi.Px(38) + Dpi.Px(18) * 2; } }

        private void LayoutFrame()
        {
            int top = DarkTitleBar.Height + Dpi.Px(14);
            int scrollHeight = ClientSize.Height - FooterHeight;
            // The scroll body runs from below the title bar to the top of the footer, with a
            // 12-unit right margin instead of Pad and a minimum height of 40 units.
            body.SetBounds(Pad, top, ClientSize.Width - Pad - Dpi.Px(12), Math.Max(Dpi.Px(40), scrollHeight - top));
            int buttonY = scrollHeight + Dpi.Px(18);
            int saveWidth = NewWorkForm.ButtonWidth(save, Dpi.Px(120));
            int cancelWidth = NewWorkForm.ButtonWidth(cancel, Dpi.Px(100));
            save.SetBounds(ClientSize.Width - Pad - saveWidth, buttonY, saveWidth, Dpi.Px(38));
            cancel.SetBounds(save.Left - Dpi.Px(10) - cancelWidth, buttonY, cancelWidth, Dpi.Px(38));
            // Scrolling is set up again after every layout pass because the body's size has just
            // changed.
            body.SetupScroll();
        }

        private static void AddCaption(Control parent, string text, int x, int y, int width)
        {
            var label = new SmoothLabel { Text = text, ForeColor = Theme.Muted, BackColor = Theme.Panel,
                Font = AppFonts.UiPx(10.5f, FontStyle.Bold) };
            label.SetBounds(x, y, width, Dpi.Px(18)); parent.Controls.Add(label);
        }

        /// <summary>
        /// Places a caption, then a 30-unit box 20 units below it, and advances y by 62 units in
        /// total; max becomes the box's MaxLength.
        /// </summary>
        private static DarkTextField Field(Control parent, ref int y, string caption, int x, int width, int max)
        {
            AddCaption(parent, caption, x, y, width); y += Dpi.Px(20);
            // The accessible name is the upper-case caption put into sentence case ("НАЗВАНИЕ"
            // becomes "Название"); an empty caption makes Substring throw.
            var box = new DarkTextField { Font = AppFonts.UiPx(13), MaxLength = max, AccessibleName = caption.Substring(0,1) + caption.Substring(1).ToLowerInvariant() };
            box.SetBounds(x, y, width, Dpi.Px(30)); parent.Controls.Add(box);
            y += Dpi.Px(30) + Dpi.Px(12); return box;
        }
        private static DarkComboBox Combo(Control parent, ref int y, string caption, int width)
        {
            AddCaption(parent, caption, 0, y, width); y += Dpi.Px(20);
            var box = new DarkComboBox { Font = AppFonts.UiPx(13), AccessibleName = caption };
            box.SetBounds(0, y, width, Dpi.Px(30)); parent.Controls.Add(box);
            y += Dpi.Px(30) + Dpi.Px(12); return box;
        }

        /// <summary>
        /// The first entry is the default GOST layout with a null id, and the templates from
        /// TemplateStore.All follow it. An id that is non-empty but not found leaves index at 0, so
        /// saving then stores null.
        /// </summary>
        private void FillMethods(string selected)
        {
            method.Items.Clear(); methodIds.Clear();
            method.Items.Add("По ГОСТ 7.32-2017"); methodIds.Add(null);
            int index = 0;
            foreach (var item in TemplateStore.All())
            {
                method.Items.Add(TemplateStore.Title(item)); methodIds.Add(item.Id);
                if (!string.IsNullOrEmpty(selected) && item.Id == selected) index = methodIds.Count - 1;
            }
            if (!string.IsNullOrEmpty(selected) && index == 0)
                App.PerformanceLogger.Event("дисциплины", "методичка {0} больше не найдена — в карточке «по ГОСТ»", selected);
            method.SelectedIndex = index;
        }
        /// <summary>
        /// The first entry is the shared title page with a null path, followed by the .docx files
        /// in the storage directory. A listing error is logged and the list keeps whatever was
        /// gathered.
        /// </summary>
        private void FillTitles(string selected)
        {
            title.Items.Clear(); titlePaths.Clear();
            title.Items.Add("Общий — как в окне титульного листа"); titlePaths.Add(null);
            var paths = new System.Collections.Generic.List<string>();
            try
            {
                string directory = Integration.TitlePageTemplateBuilder.StorageDirectory;
                if (System.IO.Directory.Exists(directory))
                {
                    var files = new System.IO.DirectoryInfo(directory).GetFiles("*.docx");
                    // Comparing b against a sorts the files newest first by last write time.
                    Array.Sort(files, delegate(System.IO.FileInfo a, System.IO.FileInfo b) { return b.LastWriteTime.CompareTo(a.LastWriteTime); });
                    // Files whose names start with "~$" are Office owner/lock files and are
                    // skipped.
                    foreach (var file in files) if (!file.Name.StartsWith("~$")) paths.Add(file.FullName);
                }
            }
            catch (Exception ex) { App.PerformanceLogger.Error("дисциплины", "список титулов", ex); }
            // A selected file that still exists outside the directory is put at the top so it
            // stays selectable; a selected file that no longer exists falls back to entry 0.
            if (!string.IsNullOrEmpty(selected) && System.IO.File.Exists(selected) && !paths.Exists(p =>
                string.Equals(p, selected, StringComparison.OrdinalIgnoreCase))) paths.Insert(0, selected);
            int index = 0;
            foreach (string path in paths)
            {
                // The display name drops a trailing suffix of underscore, 8 digits, underscore, 6
                // digits, underscore and 6 lowercase hex characters, so
                // "Title_11111111_222222_abc123" shows as "Title".
                title.Items.Add(System.Text.RegularExpressions.Regex.Replace(System.IO.Path.GetFileNameWithoutExtension(path), @"_\d{8}_\d{6}_[a-f0-9]{6}$", ""));
                titlePaths.Add(path);
                if (string.Equals(path, selected, StringComparison.OrdinalIgnoreCase)) index = titlePaths.Count - 1;
            }
            title.SelectedIndex = index;
        }

        private void Browse()
        {
            try
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Папка, где лежат работы по этой дисциплине";
                    dialog.ShowNewFolderButton = true;
                    string current = folderField.Text.Trim();
                    // The browser starts at the typed folder if it exists, otherwise at book.Root,
                    // otherwise at the user's documents folder; only an OK result writes back to
                    // the field.
                    dialog.SelectedPath = System.IO.Directory.Exists(current) ? current
                        : System.IO.Directory.Exists(book.Root) ? book.Root
                        : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    if (dialog.ShowDialog(this) == DialogResult.OK) folderField.Text = dialog.SelectedPath;
                }
            }
            catch (Exception ex) { App.PerformanceLogger.Error("дисциплины", "выбор папки", ex); }
        }

        private void Accept()
        {
            // Whitespace runs collapse to single spaces and the ends are trimmed, so "  Data
            // Structures " becomes "Data Structures"; an empty result shows an error and leaves
            // the dialog open.
            string cleanName = System.Text.RegularExpressions.Regex.Replace(name.Text ?? "", @"\s+", " ").Trim();
            if (cleanName.Length == 0)
            {
                App.PerformanceLogger.Event("дисциплины", "карточка: пустое название");
                error.Text = "Впишите название дисциплины."; name.Focus(); return;
            }
            string folder = (folderField.Text ?? "").Trim();
            if (folder.Length > 0)
            {
                bool ok;
                // A folder must be rooted and expand to more than 3 characters, which rejects
                // relative paths and a bare drive root such as "D:\"; an exception from
                // GetFullPath counts as invalid.
                try { ok = System.IO.Path.IsPathRooted(folder) && System.IO.Path.GetFullPath(folder).Length > 3; }
                catch (Exception) { ok = false; }
                if (!ok)
                {
                    App.PerformanceLogger.Event("дисциплины", "карточка: неверная папка «{0}»", folder);
                    error.Text = "Папка — полный путь, например D:\\Учёба\\ОАиП. Или оставьте пустым."; return;
                }
            }
            // An existing course keeps its Id, NamingRule and Created value, while a new one gets
            // CourseStore.NewId and the current local time in sortable "s" format; an out-of-range
            // combo index gives null.
            result = new Course
            {
                Id = source != null ? source.Id : CourseStore.NewId(),
                Name = cleanName,
                Short = System.Text.RegularExpressions.Regex.Replace(shortName.Text ?? "", @"\s+", " ").Trim(),
                Teacher = System.Text.RegularExpressions.Regex.Replace(teacher.Text ?? "", @"\s+", " ").Trim(),
                TemplateId = method.SelectedIndex < 0 || method.SelectedIndex >= methodIds.Count ? null : methodIds[method.SelectedIndex],
                TitleTemplatePath = title.SelectedIndex < 0 || title.SelectedIndex >= titlePaths.Count ? null : titlePaths[title.SelectedIndex],
                Folder = folder.Length > 0 ? folder : null,
                NamingRule = source == null ? null : source.NamingRule,
                Created = source != null && !string.IsNullOrEmpty(source.Created) ? source.Created : DateTime.Now.ToString("s")
            };
            // A blank short name is replaced with the abbreviation of the cleaned name.
            if (result.Short.Length == 0) result.Short = CourseStore.Abbreviate(cleanName);
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>Для автоматического прогона: заполняет название и преподавателя и вызывает Accept.</summary>
        internal void FillForTest(string courseName, string teacherName)
        {
            // Assigning the name first runs the automatic fill, and then the given teacher (or ""
            // for null) overwrites any teacher it looked up.
            name.Text = courseName; teacher.Text = teacherName ?? ""; Accept();
        }

        /// <summary>
        /// Current text of the short-name field, including an automatically filled abbreviation.
        /// </summary>
        internal string ShortText { get { return shortName.Text; } }

        /// <summary>
        /// The border rectangle is inset by half a line width so the whole pen stroke falls inside
        /// the form.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); var graphics = e.Graphics; graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int inset = Dpi.Line / 2;
            using (var path = Draw.RoundedRect(new Rectangle(inset, inset, Width - Dpi.Line, Height - Dpi.Line), Theme.RadiusPx))
            using (var pen = new Pen(Theme.Border, Dpi.Line)) graphics.DrawPath(pen, path);
        }
        /// <summary>
        /// Asks the native layer for rounded window corners; any failure is ignored and the window
        /// keeps its default corners.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        { base.OnHandleCreated(e); try { Native.WinApi.TryEnableRoundedCorners(Handle, 2); } catch { } }
    }

    /// <summary>Однострочное поле в своей скруглённой рамке.</summary>
    internal sealed class DarkTextField : Control
    {
        /// <summary>
        /// Borderless TextBox hosted inside a rounded frame that this control paints. Text,
        /// MaxLength and Focus all forward to the box, and the control itself is not a tab stop, so
        /// keyboard focus lands on the box.
        /// </summary>
        private readonly TextBox box;
        public DarkTextField()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            box = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Field, ForeColor = Theme.Text };
            // The box's TextChanged is re-raised as this control's own event, which is what the
            // editor's handlers subscribe to.
            box.TextChanged += delegate { OnTextChanged(EventArgs.Empty); };
            // Focus changes trigger a repaint so the frame switches between the accent colour and
            // the normal border colour.
            box.GotFocus += delegate { Invalidate(); }; box.LostFocus += delegate { Invalidate(); };
            Controls.Add(box); Size = Dpi.Px(new Size(160, 30)); Cursor = Cursors.IBeam; TabStop = false;
        }
        public override string Text
        {
            get { return box.Text; }
            set { box.Text = value ?? ""; }
        }
        public int MaxLength { get { return box.MaxLength; } set { box.MaxLength = value; } }
        internal TextBox Box { get { return box; } }
        public new bool Focus() { return box.Focus(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); box.Focus(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); box.Focus(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); box.Font = Font; LayoutBox(); }
        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutBox(); }
        private void LayoutBox()
        {
            box.AutoSize = false;
            // The box height is the larger of its preferred height and a sample string's measured
            // height plus 2, capped at the control height minus 4 (but never below 10). It is then
            // centred vertically with 10 units of side padding, so a 30-unit control with a
            // 20-unit box puts the box at top 5.
            int height = Math.Max(box.PreferredHeight,
                TextRenderer.MeasureText("Ёдрщу", box.Font).Height + Dpi.Px(2));
            height = Math.Min(height, Math.Max(Dpi.Px(10), Height - Dpi.Px(4)));
            box.SetBounds(Dpi.Px(10), Math.Max(1, (Height - height) / 2), Math.Max(Dpi.Px(10), Width - Dpi.Px(20)), height);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            // The control is cleared with the parent's colour when that colour is opaque,
            // otherwise with Theme.Panel, so the corners outside the rounded path blend with what
            // lies around them.
            graphics.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Panel);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = Draw.RoundedRect(rect, Theme.RadiusPx))
            {
                using (var back = new SolidBrush(Theme.Field)) graphics.FillPath(back, path);
                using (var pen = new Pen(box.Focused ? Theme.Accent : Theme.Border, Dpi.Line)) graphics.DrawPath(pen, path);
            }
        }
    }
}
