/*
 * Builds the title-page window and a windowless path that share one set of static helpers. Field
 * values come from Known, which layers given text over document properties, the student profile,
 * course data, remembered values and a guess from the document's first page; the window shows them
 * in text boxes, while InsertQuietly passes them on directly. Insert chooses between
 * template-based and standard insertion, fills a marker dictionary and, on success, writes topic,
 * number, course and kind back into the document. Remember then stores organisation and city in a
 * key=value file, plus the chosen template when the window was used, and saves a changed teacher
 * in the shared title-page data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>
    /// Титульный лист выбранного документа: поля титула (вид работы, учебное заведение,
    /// дисциплина, номер, тема, студент, группа, преподаватель, город, год) и шаблон —
    /// стандартный по ГОСТ или свой, снятый с образца титула (.docx). Вставляет в начало
    /// документа вместо прежнего титула; «ОК» — вставлен.
    /// Без окна то же делает <see cref="InsertQuietly"/> для «Оформить работу».
    /// </summary>
    public class TitlePageDialog : Form
    {
        /// <summary>Поля по порядку: ключ и подпись.</summary>
        private static readonly string[,] Fields =
        {
            { "organisation", "Учебное заведение" }, { "course", "Дисциплина" }, { "number", "Номер работы" },
            { "topic", "Тема" }, { "student", "Студент (Фамилия И. О.)" }, { "group", "Группа" },
            { "teacher", "Преподаватель" }, { "city", "Город" }, { "year", "Год" }
        };

        /// <summary>Последние значения окна, которые не живут в профиле: учебное заведение, город, шаблон.</summary>
        internal static string ValuesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowCapture", "title_values.txt");

        /// <summary>
        /// Display text of the first list item, whose entry in templatePaths is null, meaning the
        /// standard insertion.
        /// </summary>
        private const string StandardTemplate = "Стандартный по ГОСТ";
        /// <summary>
        /// Always the last list item; its templatePaths entry is also null, and TemplateChosen
        /// treats it as a command rather than a template.
        /// </summary>
        private const string AddTemplate = "Добавить образец титула (.docx)…";

        /// <summary>
        /// Text boxes keyed by the Fields keys; InsertNow reads them back in this form to build the
        /// values for insertion.
        /// </summary>
        private readonly Dictionary<string, TextBox> boxes = new Dictionary<string, TextBox>();
        private readonly DarkComboBox kindBox;
        private readonly DarkComboBox templateBox;
        /// <summary>
        /// Parallel to templateBox.Items: the entry at a list index is that item's file path, or
        /// null for the standard and "add" items.
        /// </summary>
        private readonly List<string> templatePaths = new List<string>();
        /// <summary>
        /// Parallel to kindBox.Items, so a combo index maps straight to a WorkKind.
        /// </summary>
        private readonly List<WorkKind> kinds = new List<WorkKind>();
        private readonly SmoothLabel status;
        private readonly RoundedActionButton insert;
        private readonly RoundedActionButton cancel;
        private readonly GlassScrollPanel scroll;
        /// <summary>
        /// Index of the last real template selection, restored when the "add" item is picked so the
        /// list never rests on it.
        /// </summary>
        private int lastTemplate;
        /// <summary>
        /// True while an AI request is pending; it blocks a second AddSample until the callback
        /// runs.
        /// </summary>
        private bool analysing;

        public TitlePageDialog()
        {
            Text = "Титульный лист";
            // Sizes below are already scaled through Dpi.Px, so automatic form scaling is turned
            // off.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = Dpi.Px(new Size(460, 640));
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; KeyPreview = true;
            AppIcon.Apply(this);
            DarkTitleBar.Apply(this, "Титульный лист", false);
            ScreenGeometry.FitToWorkArea(this, ScreenGeometry.ActiveWorkingArea);

            WordDocumentInfo doc = WordIntegration.SelectedDocument;
            WorkKind kind = WorkKind.Unknown;
            // A failed read is only logged and the kind stays Unknown.
            try { if (doc != null) kind = WordIntegration.ReadWorkKind(doc.DocumentObject); }
            catch (Exception ex) { PerformanceLogger.Error("титул", "вид работы документа", ex); }
            // With no given values, everything comes from the document, profile, courses and the
            // remembered file.
            Dictionary<string, string> values = Known(kind, null);

            // m is the side margin and w the width every row shares.
            int m = Dpi.Px(18), w = ClientSize.Width - 2 * m;
            // The scroll area stops 120 px above the bottom, which leaves room for the status line
            // and the two buttons.
            scroll = new GlassScrollPanel { Ground = Theme.Panel, Bounds = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height - Dpi.Px(120)) };
            Panel page = scroll.Content;
            int y = Dpi.Px(14);
            var intro = new SmoothLabel
            {
                Text = "Титул встанет в начало документа «" + (doc == null ? "—" : doc.Name) + "» вместо прежнего. "
                    + "Пустое поле на титул не попадёт.",
                Font = AppFonts.Ui(9f), ForeColor = Theme.Muted, BackColor = Theme.Panel, Bounds = new Rectangle(m, y, w, Dpi.Px(36))
            };
            page.Controls.Add(intro);
            y += Dpi.Px(42);

            page.Controls.Add(Caption("Вид работы", m, y, w));
            kindBox = new DarkComboBox { Bounds = new Rectangle(m, y + Dpi.Px(18), w, Dpi.Px(28)), AccessibleName = "Вид работы" };
            // Unknown is left out of the list, so kinds and kindBox.Items keep matching indices.
            foreach (WorkKind k in WorkKinds.All) { if (k == WorkKind.Unknown) continue; kinds.Add(k); kindBox.Items.Add(WorkKinds.Title(k)); }
            // When the document's kind is Unknown, or not in the list, IndexOf returns -1.
            kindBox.SelectedIndex = kinds.IndexOf(kind);
            page.Controls.Add(kindBox);
            y += Dpi.Px(54);

            // One caption and one text box per Fields row, stepping 52 px down; a box starts empty
            // when Known found nothing for its key.
            for (int i = 0; i < Fields.GetLength(0); i++)
            {
                string key = Fields[i, 0];
                page.Controls.Add(Caption(Fields[i, 1], m, y, w));
                var box = new TextBox
                {
                    Text = values.ContainsKey(key) ? values[key] : "", BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Theme.Field, ForeColor = Theme.Text, Font = AppFonts.Ui(10f),
                    Bounds = new Rectangle(m, y + Dpi.Px(18), w, Dpi.Px(26)), AccessibleName = Fields[i, 1]
                };
                boxes[key] = box;
                page.Controls.Add(box);
                y += Dpi.Px(52);
            }
            // Другая дисциплина — свой преподаватель, если он известен.
            boxes["course"].Leave += delegate
            {
                string teacher = TeacherFor(boxes["course"].Text);
                // Only an empty teacher box is filled; a typed name is never overwritten.
                if (teacher.Length > 0 && boxes["teacher"].Text.Trim().Length == 0) boxes["teacher"].Text = teacher;
            };

            page.Controls.Add(Caption("Шаблон титула", m, y, w));
            templateBox = new DarkComboBox { Bounds = new Rectangle(m, y + Dpi.Px(18), w, Dpi.Px(28)), AccessibleName = "Шаблон титула" };
            // Preselects the course's own template, then the last chosen one, then the standard.
            FillTemplates(TemplateFor(values.ContainsKey("course") ? values["course"] : null));
            // The handler is attached after the first fill, so filling the list initially does not
            // count as a choice.
            templateBox.SelectedIndexChanged += delegate { TemplateChosen(); };
            page.Controls.Add(templateBox);
            y += Dpi.Px(56);
            // Called once every row is in place, so the scroll range covers the full content.
            scroll.SetupScroll();
            scroll.HookChildWheelEvents(page);

            status = new SmoothLabel
            {
                Font = AppFonts.Ui(9f), ForeColor = Theme.Muted, BackColor = Theme.Panel,
                Bounds = new Rectangle(m, ClientSize.Height - Dpi.Px(114), w, Dpi.Px(50))
            };
            insert = new RoundedActionButton(true) { Text = "Вставить титульный лист", Bounds = new Rectangle(m, ClientSize.Height - m - Dpi.Px(40), w - Dpi.Px(130), Dpi.Px(40)) };
            cancel = new RoundedActionButton(false) { Text = "Отмена", Bounds = new Rectangle(m + w - Dpi.Px(120), ClientSize.Height - m - Dpi.Px(40), Dpi.Px(120), Dpi.Px(40)) };
            insert.Click += delegate { InsertNow(); };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            CancelButton = cancel;
            // KeyPreview lets the form see Esc before the focused control and close the window as
            // a cancel.
            KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { e.Handled = true; DialogResult = DialogResult.Cancel; } };
            Controls.AddRange(new Control[] { scroll, status, insert, cancel });
            // Without a selected document the window still opens, but insertion stays disabled and
            // the status line says why.
            if (doc == null) { insert.Enabled = false; Say("Документ Word не выбран — откройте документ и повторите", Theme.Warn); }
        }

        private static SmoothLabel Caption(string text, int x, int y, int w)
        {
            return new SmoothLabel { Text = text, Font = AppFonts.Ui(8.5f), ForeColor = Theme.Muted, BackColor = Theme.Panel, Bounds = new Rectangle(x, y, w, Dpi.Px(18)) };
        }

        private void Say(string text, Color tone)
        {
            status.Text = text ?? "";
            status.ForeColor = tone;
        }

        // ------------------------------------------------------------------ шаблоны

        /// <summary>Стандартный, сохранённые образцы и пункт «добавить»; выбран — preferred или запомненный.</summary>
        private void FillTemplates(string preferred)
        {
            // Both lists are rebuilt together so that item indices and path indices stay aligned.
            templateBox.Items.Clear();
            templatePaths.Clear();
            templateBox.Items.Add(StandardTemplate); templatePaths.Add(null);
            foreach (string path in SavedTemplates())
            {
                templateBox.Items.Add(TemplateTitle(path));
                templatePaths.Add(path);
            }
            templateBox.Items.Add(AddTemplate); templatePaths.Add(null);
            // Matching ignores case. A preferred path missing from the list gives -1, and Math.Max
            // turns that into 0, the standard item.
            int index = preferred == null ? 0 : templatePaths.FindIndex(p => p != null && string.Equals(p, preferred, StringComparison.OrdinalIgnoreCase));
            lastTemplate = Math.Max(0, index);
            templateBox.SelectedIndex = lastTemplate;
        }

        /// <summary>
        /// Lists the stored .docx templates with the most recently written first; a missing folder
        /// or any error leaves the list empty.
        /// </summary>
        private static List<string> SavedTemplates()
        {
            var paths = new List<string>();
            try
            {
                string folder = TitlePageTemplateBuilder.StorageDirectory;
                if (Directory.Exists(folder))
                {
                    var files = new DirectoryInfo(folder).GetFiles("*.docx");
                    // The comparison is reversed (b against a), which puts the newest files first.
                    Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                    foreach (FileInfo f in files) paths.Add(f.FullName);
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("титул", "сохранённые шаблоны", ex); }
            return paths;
        }

        /// <summary>Имя образца без метки времени, как в редакторе дисциплины.</summary>
        private static string TemplateTitle(string path)
        {
            // Strips a trailing "_8 digits_6 digits_6 hex" suffix, e.g.
            // "sample_12345678_123456_abc123" becomes "sample"; names without that suffix stay as
            // they are.
            return Regex.Replace(Path.GetFileNameWithoutExtension(path), @"_\d{8}_\d{6}_[a-f0-9]{6}$", "");
        }

        private void TemplateChosen()
        {
            int i = templateBox.SelectedIndex;
            // Any item except the last is an ordinary choice and is only remembered.
            if (i != templatePaths.Count - 1) { lastTemplate = i; return; }
            // «Добавить образец»: список возвращается к прежнему выбору, пока образец разбирается.
            templateBox.SelectedIndex = lastTemplate;
            AddSample();
        }

        /// <summary>
        /// Образец титула (.docx с заполненным титулом): нейросеть находит в нём изменяемые
        /// поля, копия с метками сохраняется шаблоном.
        /// </summary>
        private void AddSample()
        {
            // Ignores repeat requests while an analysis is already running.
            if (analysing) return;
            string file;
            using (var dialog = new OpenFileDialog { Title = "Образец титульного листа", Filter = "Документ Word (*.docx)|*.docx", CheckFileExists = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                file = dialog.FileName;
            }
            string reason;
            string text = DocxText.Read(file, out reason);
            // DocxText.Read returns null on failure, with the reason in the out parameter.
            if (text == null) { Say(reason ?? "Файл не прочитан", Theme.Danger); return; }
            // Only the first 6000 characters are sent for analysis.
            if (text.Length > 6000) text = text.Substring(0, 6000);
            analysing = true;
            // Insertion is blocked while the analysis runs and re-enabled in the callback.
            insert.Enabled = false;
            Say("Ищу изменяемые поля в образце «" + Path.GetFileName(file) + "»…", Theme.Muted);
            AiService.TitleTemplateAsync(text, r =>
            {
                analysing = false;
                // The window may have been closed before the reply arrives, so the callback stops
                // here and touches no controls.
                if (IsDisposed) return;
                // Re-enabled only if a document is still selected at the time of the reply.
                insert.Enabled = WordIntegration.SelectedDocument != null;
                if (!r.Ok || r.TitleTemplate == null) { Say(r.Message ?? "Поля образца не найдены", Theme.Danger); return; }
                string path, error;
                List<string> missed;
                // Creates the marked copy of the sample; missed lists the fields the reply named
                // that were not found in the text.
                if (!TitlePageTemplateBuilder.Create(file, r.TitleTemplate, out path, out missed, out error)) { Say(error, Theme.Danger); return; }
                PerformanceLogger.Event("титул", "образец «{0}»: шаблон {1}, не нашлись поля: {2}", Path.GetFileName(file), path,
                    missed.Count == 0 ? "нет" : string.Join(", ", missed.ToArray()));
                // Reloads the list and selects the new template; because the handler is attached,
                // this also updates lastTemplate.
                FillTemplates(path);
                Say("Шаблон сохранён" + (missed.Count > 0 ? ". Не нашлись в тексте: " + string.Join(", ", missed.ToArray()) : ""), missed.Count > 0 ? Theme.Warn : Theme.Good);
            });
        }

        // ------------------------------------------------------------------ вставка

        private void InsertNow()
        {
            // A -1 selection, possible when the document's kind was unknown, becomes
            // WorkKind.Unknown.
            WorkKind kind = kindBox.SelectedIndex >= 0 ? kinds[kindBox.SelectedIndex] : WorkKind.Unknown;
            var typed = new Dictionary<string, string>();
            // Takes every box, empty ones included; empty values become empty markers during
            // insertion.
            foreach (var pair in boxes) typed[pair.Key] = pair.Value.Text.Trim();
            // The "add" item never stays selected, so a null here means the standard template.
            string template = templatePaths[Math.Max(0, templateBox.SelectedIndex)];
            insert.Enabled = false;
            Say("Вставляю титульный лист…", Theme.Muted);
            // Lets the disabled button and the status text repaint before the insertion, which
            // runs on this thread.
            Application.DoEvents();
            string msg;
            bool ok = Insert(typed, kind, template, out msg);
            insert.Enabled = true;
            if (!ok) { Say(msg ?? "Не удалось вставить титульный лист", Theme.Danger); return; }
            // chosen is true, so the selected template, or the standard one, becomes the
            // remembered choice.
            Remember(typed, template, true);
            DialogResult = DialogResult.OK;
        }

        /// <summary>Подпись поля титула по ключу — для плана «Оформить работу».</summary>
        public static string FieldCaption(string key)
        {
            // These captions can differ from the ones in Fields, e.g. "student" gets a shorter
            // label here than in the window.
            switch (key)
            {
                case "student": return "ФИО студента";
                case "group": return "Группа";
                case "course": return "Дисциплина";
                case "number": return "Номер работы";
                case "topic": return "Тема";
                case "organisation": return "Учебное заведение";
                case "teacher": return "Преподаватель";
                case "city": return "Город";
                case "year": return "Год";
                default:
                    // Any other key falls back to its Fields caption, and then to the key itself.
                    for (int i = 0; i < Fields.GetLength(0); i++) if (Fields[i, 0] == key) return Fields[i, 1];
                    return key;
            }
        }

        /// <summary>
        /// Что спросило бы окно титула для этого вида работы: поля титула с тем, что о них уже
        /// известно (пусто — не известно). Вопросы о выбранном документе.
        /// </summary>
        public static Dictionary<string, string> QuietNeeds(WorkKind kind)
        {
            // Reads the same sources as the window, but returns only the keys this kind of work
            // needs.
            Dictionary<string, string> known = Known(kind, null);
            var needs = new Dictionary<string, string>();
            // An empty string marks a field that nothing supplied.
            foreach (string key in NeededKeys(kind)) needs[key] = known.ContainsKey(key) ? known[key] : "";
            return needs;
        }

        /// <summary>Поля титула, которые у этого вида работы на титуле есть.</summary>
        private static List<string> NeededKeys(WorkKind kind)
        {
            // Example: Lab gives organisation, course, number, topic, student, group and teacher
            // (seven keys); Thesis gives six, without course and number. City and year are never
            // among them.
            var keys = new List<string> { "organisation" };
            // У ВКР и отчёта по практике строки «по дисциплине» нет (у практики дисциплина — её вид).
            if (kind != WorkKind.Thesis) keys.Add("course");
            if (kind == WorkKind.Lab) keys.Add("number");
            keys.Add("topic");
            keys.Add("student");
            keys.Add("group");
            keys.Add("teacher");
            return keys;
        }

        /// <summary>
        /// Титул без окна: набранное на плане, дополненное известным (профиль, свойства
        /// документа, дисциплина, прошлые значения). template — чем вставлен.
        /// </summary>
        public static bool InsertQuietly(Dictionary<string, string> titleData, WorkKind kind, out string msg, out string template)
        {
            // Planned values win; Known fills only the gaps.
            Dictionary<string, string> values = Known(kind, titleData);
            // There is no list here: the course's own template is used, or else the last one
            // chosen in the window.
            string path = TemplateFor(values.ContainsKey("course") ? values["course"] : null);
            template = path == null ? "стандартный по ГОСТ" : "шаблон «" + TemplateTitle(path) + "»";
            bool ok = Insert(values, kind, path, out msg);
            // chosen is false, so the remembered template is left as it was.
            if (ok) Remember(values, null, false);
            return ok;
        }

        /// <summary>
        /// Значения полей: заданные (given) важнее всего, затем свойства документа, профиль,
        /// дисциплина и прошлые значения окна.
        /// </summary>
        private static Dictionary<string, string> Known(WorkKind kind, Dictionary<string, string> given)
        {
            var values = new Dictionary<string, string>();
            // Given values are trimmed, and blank ones are dropped so that other sources can still
            // fill those keys.
            if (given != null) foreach (var pair in given) if (!string.IsNullOrWhiteSpace(pair.Value)) values[pair.Key] = pair.Value.Trim();
            // fill writes a key only if it is still missing and the value is not blank, so the
            // first source to supply a key wins; the order of calls below is the order of
            // priority.
            Action<string, string> fill = (key, value) => { if (!values.ContainsKey(key) && !string.IsNullOrWhiteSpace(value)) values[key] = value.Trim(); };
            WordDocumentInfo doc = WordIntegration.SelectedDocument;
            object d = doc == null ? null : doc.DocumentObject;
            if (d != null)
            {
                try
                {
                    // Properties written by earlier insertions come before the profile and course
                    // data.
                    fill("topic", WordIntegration.ReadDocProperty(d, "AutoformatTopic"));
                    fill("number", WordIntegration.ReadDocProperty(d, "AutoformatNumber"));
                    fill("course", WordIntegration.ReadDocProperty(d, "AutoformatCourseName"));
                }
                catch (Exception ex) { PerformanceLogger.Error("титул", "свойства документа", ex); }
            }
            try
            {
                CourseBook book = CourseStore.Load();
                StudentProfile profile = book.Profile;
                // The student name is taken only from a non-empty profile; the group is taken
                // whenever a profile exists.
                if (profile != null && !profile.IsEmpty) fill("student", profile.ShortName);
                if (profile != null) fill("group", profile.Group);
                // Документ в папке дисциплины — она и есть дисциплина работы.
                if (doc != null && !string.IsNullOrEmpty(doc.FullPath) && Path.IsPathRooted(doc.FullPath))
                {
                    Course inFolder = CourseStore.FindByFolder(book, Path.GetDirectoryName(doc.FullPath));
                    // Used only when no course came from the given values or the document
                    // properties.
                    if (inFolder != null) fill("course", inFolder.Name);
                }
                string courseName;
                // The teacher lookup uses whichever course is known at this point.
                Course course = values.TryGetValue("course", out courseName) ? book.Find(courseName) : null;
                if (course != null) fill("teacher", course.Teacher);
            }
            catch (Exception ex) { PerformanceLogger.Error("титул", "профиль и дисциплины", ex); }
            string c;
            // Tries TeacherFor only if the course book gave no teacher, since fill skips keys that
            // are already set.
            if (values.TryGetValue("course", out c)) fill("teacher", TeacherFor(c));
            Dictionary<string, string> last = LoadValues();
            string v;
            if (last.TryGetValue("organisation", out v)) fill("organisation", v);
            if (last.TryGetValue("city", out v)) fill("city", v);
            // The current year is the last resort, so the year field is always filled.
            fill("year", DateTime.Now.Year.ToString());
            // Учебное заведение и город — ещё с первой страницы самого документа.
            if (d != null && (!values.ContainsKey("organisation") || !values.ContainsKey("city")))
            {
                try
                {
                    string organisation, city;
                    TitlePageTemplateBuilder.GuessPlace(WordIntegration.GetDocumentStart(d, 3000), out organisation, out city);
                    fill("organisation", organisation);
                    fill("city", city);
                }
                catch (Exception ex) { PerformanceLogger.Error("титул", "учебное заведение из документа", ex); }
            }
            return values;
        }

        /// <summary>
        /// The teacher saved with the course comes first, then the title-page data's record; any
        /// error gives "".
        /// </summary>
        private static string TeacherFor(string course)
        {
            try
            {
                // Takes the first non-blank teacher: the one saved with the course, then the
                // title-page data.
                Course known = CourseStore.Load().Find(course);
                if (known != null && !string.IsNullOrWhiteSpace(known.Teacher)) return known.Teacher.Trim();
                return TitlePageData.Instance.TeacherFor(course);
            }
            catch (Exception ex) { PerformanceLogger.Error("титул", "преподаватель дисциплины", ex); return ""; }
        }

        /// <summary>Шаблон титула: свой у дисциплины, иначе выбранный в окне последним; null — стандартный.</summary>
        private static string TemplateFor(string course)
        {
            try
            {
                Course known = string.IsNullOrWhiteSpace(course) ? null : CourseStore.Load().Find(course);
                // A course template is used only if its file still exists.
                if (known != null && !string.IsNullOrEmpty(known.TitleTemplatePath) && File.Exists(known.TitleTemplatePath)) return known.TitleTemplatePath;
            }
            catch (Exception ex) { PerformanceLogger.Error("титул", "шаблон дисциплины", ex); }
            string last;
            // The remembered template likewise has to exist, otherwise the result is null and the
            // standard one is used.
            return LoadValues().TryGetValue("template", out last) && File.Exists(last) ? last : null;
        }

        /// <summary>
        /// Вставка в выбранный документ: по шаблону с метками или стандартная. Тема, номер,
        /// дисциплина и вид работы записываются и в свойства документа.
        /// </summary>
        private static bool Insert(Dictionary<string, string> values, WorkKind kind, string templatePath, out string msg)
        {
            msg = null;
            WordDocumentInfo doc = WordIntegration.SelectedDocument;
            // Fails early, with a message, when no document is selected.
            if (doc == null || doc.DocumentObject == null) { msg = "Документ Word не выбран"; return false; }
            // Missing or null keys read as "", so every marker gets a string.
            Func<string, string> get = key => { string v; return values.TryGetValue(key, out v) && v != null ? v.Trim() : ""; };
            bool ok;
            using (PerformanceLogger.Time("титул", "вставка"))
            {
                if (templatePath != null)
                {
                    // Templates built from a sample get seven markers; organisation and city are
                    // not among them.
                    var replacements = new Dictionary<string, string>
                    {
                        { "%WORKNUMBER%", get("number") }, { "%DISCIPLINE%", get("course") }, { "%TOPIC%", get("topic") },
                        { "%STUDENT%", get("student") }, { "%GROUP%", get("group") }, { "%TEACHER%", get("teacher") },
                        { "%YEAR%", get("year").Length > 0 ? get("year") : DateTime.Now.Year.ToString() }
                    };
                    ok = WordIntegration.InsertTitlePage(templatePath, replacements);
                    if (!ok) msg = WordIntegration.LastConnectError ?? "Шаблон «" + TemplateTitle(templatePath) + "» не вставился — попробуйте стандартный";
                }
                else
                {
                    // The standard page also takes the work kind code, organisation and city.
                    var standard = new Dictionary<string, string>
                    {
                        { "%WORKKIND%", WorkKinds.Code(kind) }, { "%ORGANISATION%", get("organisation") }, { "%DISCIPLINE%", get("course") },
                        { "%WORKNUMBER%", get("number") }, { "%TOPIC%", get("topic") }, { "%STUDENT%", get("student") },
                        { "%GROUP%", get("group") }, { "%TEACHER%", get("teacher") }, { "%CITY%", get("city") }, { "%YEAR%", get("year") }
                    };
                    ok = WordIntegration.InsertStandardTitlePage(standard);
                    if (!ok) msg = WordIntegration.LastConnectError ?? "Не удалось вставить титульный лист";
                }
            }
            // On failure the document properties are left unchanged.
            if (!ok) { PerformanceLogger.Event("титул", "ОТКАЗ — {0}", msg); return false; }
            object d = doc.DocumentObject;
            // Only non-empty values are written, so a blank field keeps whatever property the
            // document already had.
            if (get("topic").Length > 0) WordIntegration.WriteDocProperty(d, "AutoformatTopic", get("topic"));
            if (get("number").Length > 0) WordIntegration.WriteDocProperty(d, "AutoformatNumber", get("number"));
            if (get("course").Length > 0) WordIntegration.WriteDocProperty(d, "AutoformatCourseName", get("course"));
            // Unknown is not written, so an existing kind is kept.
            if (kind != WorkKind.Unknown) WordIntegration.WriteWorkKind(d, kind);
            PerformanceLogger.Event("титул", "вставлен {0}: вид {1}, полей {2}", templatePath == null ? "стандартный" : "по шаблону " + TemplateTitle(templatePath),
                WorkKinds.Code(kind), values.Count);
            return true;
        }

        // ------------------------------------------------------------------ память окна

        private static Dictionary<string, string> LoadValues()
        {
            // Each line is "key=value"; lines without '=' or with an empty key are skipped, and a
            // repeated key keeps its last value. A missing file or an error gives an empty
            // dictionary.
            var values = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(ValuesPath)) return values;
                foreach (string line in File.ReadAllLines(ValuesPath, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    // Only the first '=' splits the line, so values may contain '='.
                    if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("титул", "прошлые значения", ex); }
            return values;
        }

        /// <summary>
        /// Учебное заведение, город и выбранный шаблон — в файл окна; преподаватель дисциплины —
        /// в titlepage.json, откуда его берёт и подпись следующего титула.
        /// </summary>
        private static void Remember(Dictionary<string, string> values, string templatePath, bool chosen)
        {
            try
            {
                // Starts from the stored entries, so keys not updated here are kept.
                Dictionary<string, string> last = LoadValues();
                string v;
                // Line breaks become spaces, keeping each entry on one line for LoadValues.
                if (values.TryGetValue("organisation", out v) && v.Length > 0) last["organisation"] = v.Replace('\r', ' ').Replace('\n', ' ');
                if (values.TryGetValue("city", out v) && v.Length > 0) last["city"] = v.Replace('\r', ' ').Replace('\n', ' ');
                // Шаблон запоминается только выбранный в окне: «Стандартный» снимает прежний.
                if (chosen && templatePath != null) last["template"] = templatePath;
                else if (chosen) last.Remove("template");
                var text = new StringBuilder();
                foreach (var pair in last) text.Append(pair.Key).Append('=').Append(pair.Value).Append("\r\n");
                Directory.CreateDirectory(Path.GetDirectoryName(ValuesPath));
                // The whole file is rewritten from the merged dictionary.
                AtomicFile.WriteText(ValuesPath, text.ToString(), Encoding.UTF8, false);

                string course, teacher;
                // Saves only when both course and teacher are non-empty and the teacher differs
                // from the one on record.
                if (values.TryGetValue("course", out course) && values.TryGetValue("teacher", out teacher)
                    && course.Length > 0 && teacher.Length > 0 && TitlePageData.Instance.TeacherFor(course) != teacher)
                {
                    TitlePageData data = TitlePageData.Instance;
                    // Updates the shared instance in place, so later TeacherFor calls see the new
                    // teacher right away, then writes the whole object as JSON.
                    data.Teachers[course] = teacher;
                    using (var stream = new MemoryStream())
                    {
                        new DataContractJsonSerializer(typeof(TitlePageData)).WriteObject(stream, data);
                        AtomicFile.WriteText(TitlePageData.FilePath, Encoding.UTF8.GetString(stream.ToArray()), Encoding.UTF8);
                    }
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("титул", "запомнить значения", ex); }
        }
    }
}
