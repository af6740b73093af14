/*
 * Turns the open Word document into files for handing in. Facts are read over COM, and a file name
 * is proposed from document properties, the course book and the title text. A DOCX copy and a PDF
 * then go into a «Сдача» folder beside the work, or under Documents for a cloud document with no
 * local file. Submit wraps Run, which saves pending edits, picks a free name through a hidden
 * owners list, copies the file, shrinks oversized pictures in the copy on a worker thread and has
 * Word export the PDF. SubmitAuto does this without a window and rebuilds only an over-limit file
 * with stronger compression.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using WindowCapture.App;
using WindowCapture.Models;

namespace WindowCapture.Integration
{
    /// <summary>
    /// Готовит работу из Word к сдаче: имя файла, копия DOCX со сжатыми рисунками и PDF.
    ///
    /// Сжимается только копия рядом с работой, и в ней меняются лишь рисунки, стоящие
    /// крупнее, чем нужно на странице. PDF сохраняется из открытого документа.
    /// </summary>
    public static class WordSubmit
    {
        /// <summary>Папка для готовых к сдаче копий рядом с работой.</summary>
        public const string FolderName = "Сдача";

        /// <summary>Рисунок шире этого студент на печатном развороте не видит — лишние пиксели.</summary>
        public const int PrintWidth = 1600;

        /// <summary>Для файла «для портала» ещё тесно: там ценится размер, а не резкость рисунка.</summary>
        public const int StrongWidth = 1200;

        /// <summary>Запасной предел размера, если в учёте курса не настроен свой.</summary>
        public const int DefaultLimitMb = 20;

        /// <summary>Расширения, по которым имя в «Сдача» считается занятым.</summary>
        private static readonly string[] SlotExtensions = { ".docx", ".docm", ".doc", ".rtf", ".odt", ".pdf" };

        /// <summary>Подсказка для документа, открытого из облака без файла на этом компьютере.</summary>
        public const string CloudNotice = "Документ открыт из облака (SharePoint, Teams или OneDrive), файла на этом компьютере нет. PDF сохранится из открытого документа в папку «Сдача» в Документах. Для DOCX сохраните копию на компьютер: Файл → Сохранить как → Этот компьютер.";

        /// <summary>Какой экземпляр работы сделал каждый файл в «Сдача»: ключ работы и имя файла.</summary>
        public const string OwnersFile = ".autoformat-sources";

        /// <summary>Пространства имён разметки Word.</summary>
        private const string NsA = "http://schemas.openxmlformats.org/drawingml/2006/main";
        /// <summary>
        /// These namespaces are used when reading picture XML in NeededWidths and DisplayWidth. NsA
        /// covers blip, srcRect and ext. NsR covers the embed and id attributes that hold
        /// relationship ids. NsPic and NsWp cover the pic, inline and anchor containers, and NsVml
        /// covers legacy imagedata.
        /// </summary>
        private const string NsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string NsPic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        private const string NsWp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        private const string NsVml = "urn:schemas-microsoft-com:vml";

        /// <summary>Открывает проводник. Проверке отсечь — иначе поднимается настоящее окно.</summary>
        internal static Action<string> OpenFolderHook;

        /// <summary>
        /// Папка, в которой создаётся «Сдача» для документа из облака без файла на диске;
        /// пусто — «Документы».
        /// </summary>
        internal static string CloudRoot;

        /// <summary>Сколько раз прокрутился цикл сообщений, пока сжимались рисунки.</summary>
        internal static int LastPumps;

        /// <summary>Поток, в котором шло сжатие рисунков.</summary>
        internal static int LastWorkThread;

        /// <summary>Что нужно знать о документе.</summary>
        public sealed class Facts
        {
            public string Name;
            public string FullName;
            public string Folder;
            public string Extension;

            /// <summary>Документ уже сохранён в файл на диске.</summary>
            public bool HasPath;

            /// <summary>В документе нет несохранённых правок.</summary>
            public bool Saved;

            /// <summary>Открыт только для чтения.</summary>
            public bool ReadOnly;

            /// <summary>Документ из облака, найденный на диске в папке синхронизации.</summary>
            public bool Cloud;

            /// <summary>Адрес облака, если путь на диск вычислить не вышло; null, если документ просто не сохранён.</summary>
            public string CloudUrl;

            /// <summary>
            /// Read fills these from custom document properties. Each is an empty string when the
            /// property is missing or cannot be read. Suggest prefers them over what it detects in
            /// the title text.
            /// </summary>
            public string Kind;
            public string Course;
            public string Number;
            public string Topic;
            public string CourseName;

            /// <summary>Категория из встроенных свойств документа.</summary>
            public string Category;
        }

        /// <summary>Предложение имени: какие значения взяли из документа, курса и титула.</summary>
        public sealed class Suggestion
        {
            /// <summary>
            /// Values feeds NamingRule.Build. Course is the matched course book entry, or null when
            /// none matched. Rule is the naming rule the book chose for that course and work kind.
            /// </summary>
            public NamingRule.Values Values;
            public Course Course;
            public string Rule;
        }

        /// <summary>Чего хочет пользователь.</summary>
        public sealed class Plan
        {
            /// <summary>
            /// Run cleans BaseName with NamingRule.SafeName, and FreeSlot may hand it back with a
            /// «_N» suffix. Docx and Pdf select the outputs. Compress allows shrinking pictures,
            /// but only in the DOCX copy.
            /// </summary>
            public string BaseName;
            public bool Docx = true;
            public bool Pdf = true;
            public bool Compress = true;

            /// <summary>До какого размера сжимать, если сам файл слишком большой.</summary>
            public long LimitBytes = DefaultLimitMb * 1024L * 1024L;

            /// <summary>Сжимать рисунки сильнее.</summary>
            public bool Strong;

            /// <summary>"docx" или "pdf": пересобрать только его.</summary>
            public string Only;
        }

        /// <summary>Что сделал каждый файл.</summary>
        public sealed class Output
        {
            /// <summary>
            /// Before stays 0 unless pictures were actually changed. Replaced is true when a file
            /// with that path existed before this run. OverLimit compares Bytes with
            /// Plan.LimitBytes, and SubmitAuto checks it to start a stronger pass.
            /// </summary>
            public string Path;
            public string Format;
            public long Bytes;
            public long Before;
            public int ImagesChanged;
            public bool Replaced;
            public bool OverLimit;
        }

        /// <summary>
        /// Run fills this in and Submit returns it. A non-null Error means the run stopped, though
        /// Files may already hold a DOCX written before a PDF failure.
        /// </summary>
        public sealed class Outcome
        {
            /// <summary>
            /// This is the name actually used after FreeSlot, possibly with «_2…_99». It stays null
            /// when Run stops before a slot is chosen.
            /// </summary>
            public string BaseName;
            public string Error;
            public string Folder;
            public bool SavedDocument;
            public long ElapsedMs;

            /// <summary>
            /// An error always makes this false, even when some files were written; with no error
            /// it still needs at least one file.
            /// </summary>
            public bool Ok { get { return Error == null && Files.Count > 0; } }

            public readonly List<Output> Files = new List<Output>();
            public readonly List<string> Notes = new List<string>();

            /// <summary>Файлы уже сделаны, но с оговоркой: чужие файлы не тронуты.</summary>
            public readonly List<string> Warnings = new List<string>();
        }

        /// <summary>
        /// Collects facts from a Word document object. A cloud document is mapped to a local synced
        /// file when one exists; otherwise CloudUrl keeps the address and HasPath stays false.
        /// Saved defaults to true and ReadOnly to false when Word does not answer. The Saved flag
        /// is restored at the end if it was set on entry.
        /// </summary>
        public static Facts Read(object doc)
        {
            var f = new Facts();
            f.Name = Com.GetString(doc, "Name");
            f.FullName = Com.GetString(doc, "FullName");
            string raw = Com.GetString(doc, "Path");

            // Файл работы в облаке: FullName — адрес "https://…", а Path пуст.
            // Пробуем найти этот файл в папке синхронизации OneDrive — тогда сдача идёт как обычно.
            if (!string.IsNullOrEmpty(f.FullName) && f.FullName.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // On a hit, FullName becomes the synced path and raw becomes its folder, so
                // HasPath below can pass and the copy works as for a local file.
                string local = LocalCloudPath(f.FullName);
                PerformanceLogger.Event("сдача", "документ из облака: {0}", local != null ? "найден на диске" : "на диске не найден");
                if (local != null)
                {
                    f.FullName = local;
                    raw = Path.GetDirectoryName(local);
                    f.Cloud = true;
                }
                else
                {
                    // With no local copy the address is kept, so Run can still export a PDF into
                    // the Documents folder.
                    f.CloudUrl = f.FullName;
                }
            }

            // HasPath needs all three conditions: Word reported a folder, the full name is an
            // absolute path, and the file exists on disk. A never-saved document, or a cloud
            // address with no local copy, fails here.
            f.HasPath = !string.IsNullOrEmpty(raw) && Path.IsPathRooted(f.FullName) && File.Exists(f.FullName);
            f.Folder = f.HasPath ? Path.GetDirectoryName(f.FullName) : "";
            // With no file the extension defaults to .docx. FreeSlot and the PDF-only cloud path
            // see that default.
            f.Extension = f.HasPath ? Path.GetExtension(f.FullName).ToLowerInvariant() : ".docx";
            // If Word cannot report Saved, the document is treated as saved, so Run will not try
            // to save it.
            try { f.Saved = Convert.ToBoolean(Com.Get(doc, "Saved")); } catch { f.Saved = true; }
            try { f.ReadOnly = Convert.ToBoolean(Com.Get(doc, "ReadOnly")); } catch { }

            f.Kind = ReadProperty(doc, "AutoformatWorkKind");
            f.Course = ReadProperty(doc, "AutoformatCourseName");
            f.Number = ReadProperty(doc, "AutoformatNumber");
            f.Topic = ReadProperty(doc, "AutoformatTopic");
            f.CourseName = ReadProperty(doc, "AutoformatCourseName");

            try
            {
                object builtIn = Com.Get(doc, "BuiltInDocumentProperties");
                // Category is looked up by name in the built-in property collection. A null Value
                // becomes an empty string, and so does any failure in the catch below.
                f.Category = Convert.ToString(Com.Get(Com.Get(builtIn, "Item", new object[] { "Category" }), "Value")) ?? "";
            }
            catch (Exception ex)
            {
                f.Category = "";
                PerformanceLogger.Event("сдача", "категория документа не прочитана: {0}", ex.Message);
            }

            // Чтение свойств может снять признак «сохранён» — возвращаем его, если он был.
            if (f.Saved)
            {
                // This runs only when the document was clean on entry; a document that already had
                // unsaved edits is left as it was.
                try
                {
                    if (!Convert.ToBoolean(Com.Get(doc, "Saved"))) Com.Set(doc, "Saved", true);
                }
                catch (Exception ex)
                {
                    PerformanceLogger.Event("сдача", "признак «сохранён» после чтения категории не возвращён: {0}", ex.Message);
                }
            }
            return f;
        }

        /// <summary>
        /// Searches the custom properties by name, case-insensitively, walking indices 1..Count
        /// because the collection is addressed from 1. Returns the trimmed value of the first
        /// match. A null document, an empty name, no match or any COM error gives an empty string.
        /// </summary>
        public static string ReadProperty(object doc, string name)
        {
            if (doc == null || string.IsNullOrEmpty(name)) return "";
            try
            {
                object props = Com.Get(doc, "CustomDocumentProperties");
                int count = Com.GetInt(props, "Count");
                for (int i = 1; i <= count; i++)
                {
                    // The collection is an untyped object here, so Item is reached through
                    // reflection with the numeric index.
                    object p = props.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, props, new object[] { i });
                    if (string.Equals(Com.GetString(p, "Name"), name, StringComparison.OrdinalIgnoreCase))
                        return (Com.GetString(p, "Value") ?? "").Trim();
                }
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("сдача", "свойство документа " + name, ex);
            }
            return "";
        }

        /// <summary>
        /// Из адреса файла в облаке достаётся путь на диске, если программа синхронизации
        /// держит этот файл на компьютере. Для личного OneDrive (docs.live.net) путь идёт
        /// после номера учётки, для SharePoint — после части «Documents». Файл ищется
        /// под папками из переменных OneDrive, OneDriveConsumer и OneDriveCommercial.
        /// </summary>
        internal static string LocalCloudPath(string url)
        {
            string[] parts;
            try
            {
                // The path part is unescaped and split into segments. A string that is not an
                // absolute URI throws, and the method then returns null.
                parts = Uri.UnescapeDataString(new Uri(url).AbsolutePath).Trim('/').Split('/');
            }
            catch
            {
                return null;
            }
            string tail = null;

            // Личный OneDrive: первая часть пути — номер учётки, дальше — путь от корня папки OneDrive.
            if (url.IndexOf("docs.live.net", StringComparison.OrdinalIgnoreCase) >= 0 && parts.Length > 1)
            {
                // Example: the segments [account, Study, Lab1.docx] give Study\Lab1.docx.
                tail = string.Join("\\", parts, 1, parts.Length - 1);
            }
            else
            {
                // The tail starts after the first segment that equals Documents exactly. Example:
                // [personal, user, Documents, Lab, Lab1.docx] gives Lab\Lab1.docx. A path that
                // ends at Documents, or has no such segment, leaves tail null.
                int documentsAt = Array.FindIndex(parts, p => p.Equals("Documents", StringComparison.OrdinalIgnoreCase));
                if (documentsAt >= 0 && documentsAt + 1 < parts.Length) tail = string.Join("\\", parts, documentsAt + 1, parts.Length - documentsAt - 1);
            }
            if (string.IsNullOrEmpty(tail)) return null;

            // Пробуем все папки синхронизации, какие есть.
            string[] folders = { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" };
            // The variables are tried in this order and the first folder that holds the file wins.
            // Unset variables and invalid combined paths are skipped.
            for (int i = 0; i < folders.Length; i++)
            {
                string root = Environment.GetEnvironmentVariable(folders[i]);
                if (string.IsNullOrEmpty(root)) continue;
                try
                {
                    string candidate = Path.Combine(root, tail);
                    if (File.Exists(candidate)) return candidate;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>Папка рядом с работой, куда кладётся копия на сдачу.</summary>
        public static string SubmitFolder(string documentPath)
        {
            // The folder is a sibling of the document file: a work at D:\Studies\Lab1.docx gets
            // D:\Studies\Сдача.
            string folder = Path.GetDirectoryName(documentPath);
            return Path.Combine(folder, FolderName);
        }

        /// <summary>
        /// Имя файла из документа и титула: курс, номер и тема берутся из свойств документа,
        /// учёта курсов или текста титула.
        /// </summary>
        public static Suggestion Suggest(Facts facts, string titleText, WorkKind kind, CourseBook book)
        {
            // A missing book becomes an empty one, so the lookups below need no null checks.
            // Normalize runs on every call, including on a book the caller passed in.
            if (book == null) book = new CourseBook();
            book.Normalize();

            var suggestion = new Suggestion();
            // Starts from the profile and the work kind; course, number, topic and Practical are
            // set below.
            NamingRule.Values v = NamingRule.Values.From(book.Profile, kind);

            // Курс: из учётного свойства документа, из записи курса с таким же названием,
            // а если такого ещё нет в учёте — сокращается название.
            Course course = null;
            // The document's course property wins. Only when it names no known course is the title
            // text tried, then the document's course name property. When nothing matches the book,
            // the detected text is abbreviated instead, so a course not yet in the book still
            // gives a short name.
            if (facts != null) course = book.Find(facts.Course);
            string detected = "";
            if (course == null)
            {
                detected = NamingRule.DetectCourse(titleText);
                if (detected.Length == 0 && facts != null && !string.IsNullOrWhiteSpace(facts.CourseName))
                    detected = facts.CourseName.Trim();
                if (detected.Length > 0) course = CourseByName(book, detected);
            }
            // Example: a course found only on the title and absent from the book becomes
            // CourseStore.Abbreviate of that text. When nothing was detected, Course stays empty.
            v.Course = course != null ? course.ShortOrName : (detected.Length > 0 ? CourseStore.Abbreviate(detected) : "");

            string number = facts != null ? facts.Number : "";
            // A non-empty stored number is used as is; otherwise the number is detected in the
            // title text. The topic below follows the same rule.
            v.Number = !string.IsNullOrEmpty(number) ? number : WorkKinds.DetectNumber(titleText);

            string topic = facts != null ? facts.Topic : "";
            v.Topic = !string.IsNullOrEmpty(topic) ? topic : NamingRule.DetectTopic(titleText);

            // Лабораторная или практическая: сперва по категории документа, а если она
            // не называет вид — по титулу.
            bool categoryPractical = facts != null && Regex.IsMatch(facts.Category ?? "", "практическ", RegexOptions.IgnoreCase);
            bool categoryLab = facts != null && Regex.IsMatch(facts.Category ?? "", "лабораторн", RegexOptions.IgnoreCase);
            bool titlePractical = NamingRule.IsPractical(titleText);
            // Truth table: a category saying practical gives practical. A category saying lab
            // gives lab, whatever the title says. A category saying neither leaves the choice to
            // the title.
            v.Practical = categoryPractical || (!categoryLab && titlePractical);

            // These flags only feed the log line below and never change the chosen kind. titleLab
            // needs «лабораторн…» followed by работ or практикум, so a passing mention of a lab
            // does not count.
            bool titleLab = Regex.IsMatch(titleText ?? "", @"лабораторн\w*\s+(работ|практикум)", RegexOptions.IgnoreCase);
            bool wrongLab = categoryLab && titlePractical;
            bool wrongOwn = categoryPractical && !titlePractical && titleLab;
            if (wrongLab || wrongOwn)
                PerformanceLogger.Event("сдача", "вид работы: категория документа «{0}», а титул называет работу {1} — имя файла по категории; титул стоит перевставить", facts != null ? facts.Category ?? "" : "", titlePractical ? "практической" : "лабораторной");

            suggestion.Values = v;
            suggestion.Course = course;
            suggestion.Rule = book.EffectiveNamingRule(course, kind);
            return suggestion;
        }

        /// <summary>Курс по имени: то, что напечатано на титуле, сравнивается с учётом без учёта регистра.</summary>
        private static Course CourseByName(CourseBook book, string name)
        {
            // Runs of whitespace collapse to one space on both sides before a case-insensitive
            // compare. A title with a line break inside the course name therefore still matches
            // the book entry.
            string key = Regex.Replace(name ?? "", @"\s+", " ").Trim();
            if (key.Length == 0 || book == null || book.Courses == null) return null;
            return book.Courses.Find(c => c != null && string.Equals(
                Regex.Replace(c.Name ?? "", @"\s+", " ").Trim(), key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Курс по набранному названию: сокращение из учёта, а без записи — сокращённое название.</summary>
        internal static string CourseForName(CourseBook book, string typed)
        {
            // Empty or blank input gives an empty course rather than an abbreviation of nothing.
            string name = (typed ?? "").Trim();
            if (name.Length == 0) return "";
            var matched = CourseByName(book, name);
            return matched != null ? matched.ShortOrName : CourseStore.Abbreviate(name);
        }

        /// <summary>
        /// Takes the course book limit in megabytes, or 20 when it is missing, zero or negative,
        /// and turns it into bytes: 20 → 20 × 1024 × 1024 = 20 971 520.
        /// </summary>
        public static long LimitBytes(CourseBook book)
        {
            int mb = book != null && book.SubmitLimitMb > 0 ? book.SubmitLimitMb : DefaultLimitMb;
            return mb * 1024L * 1024L;
        }

        /// <summary>
        /// This entry point passes no facts, so Run reads them itself.
        /// </summary>
        public static Outcome Submit(object doc, Plan plan, Action<string> progress)
        {
            return Submit(doc, plan, progress, null);
        }

        /// <summary>Итог сдачи без окна.</summary>
        public sealed class AutoSubmit
        {
            public string BaseName;
            public string Rule;

            /// <summary>Поля правила, которых не хватило для имени файла.</summary>
            public readonly List<string> NeedFields = new List<string>();

            /// <summary>Итог самой сдачи.</summary>
            public Outcome Outcome = new Outcome();

            public bool Ok { get { return Outcome != null && Outcome.Ok; } }
        }

        /// <summary>
        /// Сдача без окна по тому же пути, что кнопка в панели. Фамилия нужна имени файла:
        /// без неё файлы не делаются.
        /// </summary>
        public static AutoSubmit SubmitAuto(object doc, WorkKind kind, string titleText, IDictionary<string, string> fields, Action<string> progress)
        {
            // Every step is inside one try, so any exception ends as an Error text on the returned
            // result instead of escaping to the caller.
            var result = new AutoSubmit();
            try
            {
                Facts facts = Read(doc);
                CourseBook book = CourseStore.Load();
                // Names typed on screen are stored into the profile before Suggest runs, so the
                // last-name check below sees them.
                if (fields != null && fields.Count > 0) RememberProfile(book, fields);
                Suggestion suggestion = Suggest(facts, titleText, kind, book);

                NamingRule.Values v = suggestion.Values;
                string typed;
                // Typed course, number and topic override what Suggest found; blank values keep
                // the suggestion.
                if (fields != null && fields.TryGetValue("Дисциплина", out typed) && !string.IsNullOrWhiteSpace(typed)) v.Course = CourseForName(book, typed);
                if (fields != null && fields.TryGetValue("Номер", out typed) && !string.IsNullOrWhiteSpace(typed)) v.Number = typed.Trim();
                if (fields != null && fields.TryGetValue("Тема", out typed) && !string.IsNullOrWhiteSpace(typed)) v.Topic = typed.Trim();

                result.Rule = suggestion.Rule;
                // Missing fields are collected even when the name can still be built, so the
                // caller can show them. Only a missing last name stops the run.
                result.NeedFields.AddRange(NamingRule.Missing(suggestion.Rule, v));
                // The last name is checked directly, so a name without it is refused even when the
                // rule does not list it.
                if (string.IsNullOrWhiteSpace(v.LastName))
                {
                    if (!result.NeedFields.Contains("Фамилия")) result.NeedFields.Insert(0, "Фамилия");
                    result.Outcome.Error = "Для имени файла нужна фамилия — впишите её, и файлы для сдачи появятся";
                    PerformanceLogger.Event("сдача", "отказ (без экрана): нет фамилии для имени файла");
                    return result;
                }

                result.BaseName = NamingRule.Build(suggestion.Rule, v, book.NamingLatin, book.NamingKeepSpaces);
                bool docx = book.SubmitDocx, pdf = book.SubmitPdf;
                // If the book turns both formats off, both are made rather than none.
                if (!docx && !pdf) docx = pdf = true;
                var plan = new Plan { BaseName = result.BaseName, Docx = docx, Pdf = pdf, Compress = true, LimitBytes = LimitBytes(book) };

                PerformanceLogger.Event("сдача", "сдача без экрана: «{0}» по правилу {1}", result.BaseName, suggestion.Rule);
                result.Outcome = Submit(doc, plan, progress, facts);
                // Outcome.BaseName carries the slot FreeSlot chose, such as «…_2», so the returned
                // name matches the files on disk.
                if (!string.IsNullOrEmpty(result.Outcome.BaseName)) result.BaseName = result.Outcome.BaseName; // «_2»
                if (!result.Outcome.Ok) return result;

                // Файл больше предела — пересобрать только его, сжимая рисунки сильнее.
                foreach (Output first in result.Outcome.Files.FindAll(f => f.OverLimit))
                {
                    // Each over-limit file gets its own pass with Only set, so the other format is
                    // not rebuilt. The first pass recorded this work as the owner, so FreeSlot
                    // gives the same name and the file is replaced in place.
                    string only = first.Format == "PDF" ? "pdf" : "docx";
                    Outcome stronger = Submit(doc, new Plan { BaseName = plan.BaseName, Docx = plan.Docx, Pdf = plan.Pdf, Compress = true, Strong = true, Only = only, LimitBytes = plan.LimitBytes }, progress, facts);
                    if (!stronger.Ok) continue;
                    // With Only set, the second outcome holds just that one file, so index 0 is
                    // it.
                    Output fresh = stronger.Files[0];
                    // The original size is kept as the "before" figure. If the stronger pass
                    // changed no pictures its Before is 0, so the first pass's Before is used, or
                    // failing that its final size.
                    if (fresh.Before == 0) fresh.Before = first.Before > 0 ? first.Before : first.Bytes;
                    int at = result.Outcome.Files.IndexOf(first);
                    result.Outcome.Files[at] = fresh;
                    result.Outcome.Notes.Add(first.Format + " был больше " + Size(plan.LimitBytes) + " — рисунки сжаты сильнее" + (fresh.OverLimit ? ", но файл всё ещё больше: рисунков слишком много" : ""));
                }
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("сдача", "сдача без экрана", ex);
                result.Outcome.Error = "Не удалось сделать файлы для сдачи: " + ex.Message;
            }
            return result;
        }

        /// <summary>То, что человек набрал на экране, дороже профиля в учёте.</summary>
        private static void RememberProfile(CourseBook book, IDictionary<string, string> fields)
        {
            // Only non-blank values overwrite profile fields, and the book is saved only when at
            // least one of them changed.
            string v;
            StudentProfile profile = book.Profile;
            bool changed = false;
            if (fields.TryGetValue("Фамилия", out v) && !string.IsNullOrWhiteSpace(v)) { profile.LastName = v.Trim(); changed = true; }
            if (fields.TryGetValue("Имя", out v) && !string.IsNullOrWhiteSpace(v)) { profile.FirstName = v.Trim(); changed = true; }
            if (fields.TryGetValue("Отчество", out v) && !string.IsNullOrWhiteSpace(v)) { profile.MiddleName = v.Trim(); changed = true; }
            if (fields.TryGetValue("Группа", out v) && !string.IsNullOrWhiteSpace(v)) { profile.Group = v.Trim(); changed = true; }
            if (changed && CourseStore.Save(book)) PerformanceLogger.Event("сдача", "профиль с экрана плана запомнен");
        }

        /// <summary>
        /// Папка «Сдача»: рядом с работой, а у работы в облаке без файла на диске — в
        /// «Документах». Недоступна — null: готовить копию не во что.
        /// </summary>
        public static string FolderFor(Facts facts)
        {
            // A document with a local file always wins; the Documents branch is used only when
            // there is no file but a cloud address.
            if (facts != null && facts.HasPath) return SubmitFolder(facts.FullName);
            if (facts != null && facts.CloudUrl != null) return Path.Combine(string.IsNullOrEmpty(CloudRoot) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : CloudRoot, FolderName);
            return null;
        }

        /// <summary>
        /// Times the whole run and turns any exception from Run into an Error text. The caller
        /// always gets an Outcome with ElapsedMs filled in.
        /// </summary>
        internal static Outcome Submit(object doc, Plan plan, Action<string> progress, Facts facts)
        {
            var outcome = new Outcome();
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                Run(doc, plan, progress, outcome, facts);
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("сдача", "сдача работы", ex);
                outcome.Error = "Не удалось сдать: " + ex.Message;
            }
            outcome.ElapsedMs = watch.ElapsedMilliseconds;
            PerformanceLogger.Event("сдача", "итог: {0}; файлов {1}; {2} мс", outcome.Error ?? "готово", outcome.Files.Count, outcome.ElapsedMs);
            return outcome;
        }

        /// <summary>Шаг сдачи — в строку состояния.</summary>
        private static void Say(Action<string> progress, string text)
        {
            if (progress != null) progress(text);
        }

        /// <summary>
        /// Always returns false, so Run can write return Fail(...) at each refusal.
        /// </summary>
        private static bool Fail(Outcome outcome, string why)
        {
            PerformanceLogger.Event("сдача", "отказ: {0}", why);
            outcome.Error = why;
            return false;
        }

        /// <summary>Чего не хватает правилу имени. Пусто — имя можно собрать.</summary>
        public static List<string> NeededFields(object doc, WorkKind kind, string titleText)
        {
            // Goes through the same Read and Suggest as a real submit, so the list matches what
            // SubmitAuto reports before its last-name check.
            Facts facts = Read(doc);
            CourseBook book = CourseStore.Load();
            Suggestion suggestion = Suggest(facts, titleText, kind, book);
            return NamingRule.Missing(suggestion.Rule, suggestion.Values);
        }

        /// <summary>
        /// The order of steps matters: argument checks, name cleaning, reading facts, the
        /// cloud-or-unsaved decision, folder and free name, then DOCX before PDF. Each refusal goes
        /// through Fail and returns false, and files already written stay in outcome.Files.
        /// </summary>
        private static bool Run(object doc, Plan plan, Action<string> progress, Outcome outcome, Facts facts)
        {
            if (doc == null) return Fail(outcome, "Документ Word не найден — откройте работу в Word");
            if (plan == null || string.IsNullOrWhiteSpace(plan.BaseName)) return Fail(outcome, "Имя файла пустое — заполните поля правила");
            if (!plan.Docx && !plan.Pdf) return Fail(outcome, "Не выбран ни DOCX, ни PDF");

            // SafeName may strip every character, for example in a name made only of characters
            // not allowed in file names; that case is refused here.
            string baseName = NamingRule.SafeName(plan.BaseName);
            if (baseName.Length == 0) return Fail(outcome, "В имени файла не осталось допустимых знаков");

            if (facts == null) facts = Read(doc);
            PerformanceLogger.Event("сдача", "сдаю «{0}» как «{1}»: docx {2}, pdf {3}, сжатие {4}{5}",
                facts.Name, baseName, plan.Docx, plan.Pdf, plan.Compress, plan.Strong ? " (сильнее)" : "");

            // Открыт из облака без файла на диске: PDF экспортируется из открытого документа (Word
            // берёт его из памяти вместе с последними правками) и идёт в «Сдача» в Документах;
            // DOCX-копию делать не из чего — её только просят сохранить на компьютер отдельно.
            bool cloud = !facts.HasPath && facts.CloudUrl != null;
            // Only two sources are accepted: a file on disk, or a cloud address whose content Word
            // still holds.
            if (!facts.HasPath && !cloud)
                return Fail(outcome, "Документ ещё не сохранён в файл. Сохраните его в Word (Ctrl+S) и нажмите «Сдать» снова");

            // Only narrows the outputs to one format. A format switched off in the plan stays off
            // even when Only names it.
            bool wantDocx = plan.Docx && (plan.Only == null || plan.Only == "docx");
            bool wantPdf = plan.Pdf && (plan.Only == null || plan.Only == "pdf");
            if (cloud)
            {
                // For a cloud document PDF is the only possible output, so a DOCX request is
                // dropped with a note rather than failing the run.
                if (!wantPdf) return Fail(outcome, "Документ открыт из облака, файла на этом компьютере нет — DOCX-копию сделать не из чего. Выберите PDF или сохраните копию на компьютер: Файл → Сохранить как → Этот компьютер");
                if (wantDocx)
                {
                    wantDocx = false;
                    outcome.Notes.Add("DOCX не сделан: документ открыт из облака, файла на этом компьютере нет. Для DOCX сохраните копию на компьютер (Файл → Сохранить как)");
                    PerformanceLogger.Event("сдача", "документ из облака без файла: DOCX пропущен, только PDF");
                }
                outcome.Notes.Add("PDF сделан из открытого документа со всеми правками; сам документ сохраняется в облако как обычно");
            }
            else if (!facts.Saved)
            {
                // Unsaved edits in a writable document are saved first, so the DOCX copy taken
                // from the file matches what is on screen. A read-only document cannot be saved
                // this way and is refused.
                if (facts.ReadOnly) return Fail(outcome, "Документ открыт только для чтения, а в нём есть несохранённые правки. Сохраните его под другим именем в Word");
                Say(progress, "Сохраняю документ…");
                Com.Call(doc, "Save");
                outcome.SavedDocument = true;
                outcome.Notes.Add("Документ был изменён — перед сдачей он сохранён");
                PerformanceLogger.Event("сдача", "документ сохранён перед сдачей");
            }

            // folder is never null here, because the checks above leave only the file and cloud
            // cases, and FolderFor handles both.
            string folder = FolderFor(facts);
            Directory.CreateDirectory(folder);
            outcome.Folder = folder;

            // Какая именно работа делала каждый файл: ключ по пути к работе, а не только имя файла.
            string source = SourceKey(facts);
            var owners = ReadOwners(folder);

            // A template's copy is named .docx because TemplateToDocument converts it below.
            string ext = facts.Extension == ".dotx" ? ".docx" : facts.Extension;
            // Files already made from this same work count as free and get replaced. Files made
            // from another work push the name to «_2» and up.
            string taken = FreeSlot(folder, baseName, ext, source, owners, outcome);
            if (taken == null) return Fail(outcome, "В папке «Сдача» заняты все имена «" + baseName + "_2…99» — разберите папку");
            baseName = taken; outcome.BaseName = taken;

            // Picture compression works only on Open XML packages; .doc, .rtf or .odt copies stay
            // exactly as copied.
            bool sourceOk = facts.Extension == ".docx" || facts.Extension == ".docm" || facts.Extension == ".dotx";

            if (wantDocx)
            {
                if (ext != ".docx" && ext != ".docm")
                    outcome.Notes.Add("Документ в формате " + ext + " — копия сохранена как есть. Многие вузы просят DOCX: сохраните работу как .docx");
                string target = Path.Combine(folder, baseName + ext);
                // Replaced is captured before the copy overwrites the file.
                var o = new Output { Path = target, Format = ext.TrimStart('.').ToUpperInvariant(), Replaced = File.Exists(target) };

                Say(progress, "Копирую документ…");
                CopyShared(facts.FullName, target);
                // Ownership is recorded right after the copy and before compression, so the owners
                // file names this work even if compression fails.
                Own(folder, owners, target, source);

                // The template's copy is turned into a document package before its size is read
                // and before pictures are touched.
                if (facts.Extension == ".dotx") TemplateToDocument(target);
                o.Bytes = new FileInfo(target).Length;

                if (plan.Compress && sourceOk)
                {
                    Say(progress, "Сжимаю рисунки в копии…");
                    // Compression runs off this thread through Pumped. CompressCopy returns null
                    // on any error and leaves the copy as it was; the file size is re-read either
                    // way.
                    var squeeze = Pumped(() => CompressCopy(target, plan.Strong));
                    if (squeeze != null && squeeze.Changed > 0)
                    {
                        o.Before = squeeze.Before;
                        o.ImagesChanged = squeeze.Changed;
                    }
                    o.Bytes = new FileInfo(target).Length;
                }
                // Being over the limit is only flagged here, not enforced; SubmitAuto uses the
                // flag to retry.
                o.OverLimit = o.Bytes > plan.LimitBytes;
                outcome.Files.Add(o);
                PerformanceLogger.Event("сдача", "{0}: {1} байт{2}", Path.GetFileName(target), o.Bytes,
                    o.Before > 0 ? " (было " + o.Before + ", рисунков сжато " + o.ImagesChanged + ")" : "");
            }

            if (wantPdf)
            {
                string target = Path.Combine(folder, baseName + ".pdf");
                var o = new Output { Path = target, Format = "PDF", Replaced = File.Exists(target) };
                Say(progress, "Сохраняю PDF — Word может думать до минуты…");
                // plan.Strong also asks Word to optimise the PDF for screen rather than print.
                string failed = ExportPdf(doc, target, plan.Strong);
                // A PDF failure fails the whole run, even when the DOCX copy above was already
                // written.
                if (failed != null) return Fail(outcome, failed);
                // The PDF is recorded as owned only after the export has succeeded.
                Own(folder, owners, target, source);
                o.Bytes = new FileInfo(target).Length;
                o.OverLimit = o.Bytes > plan.LimitBytes;
                outcome.Files.Add(o);
                PerformanceLogger.Event("сдача", "{0}: {1} байт", Path.GetFileName(target), o.Bytes);
            }

            if (outcome.Files.Exists(f => f.Replaced))
                outcome.Notes.Add("Прежние файлы с тем же именем заменены");
            return true;
        }

        /// <summary>Копия работы в «Сдача»: читается даже тогда, когда работа занята открытым Word.</summary>
        private static void CopyShared(string source, string target)
        {
            try
            {
                // Word держит открытую работу — File.Copy может её не прочитать;
                // тогда копируем потоком с FileShare.ReadWrite.
                File.Copy(source, target, true);
            }
            catch (IOException ex)
            {
                PerformanceLogger.Event("сдача", "File.Copy не прочитал файл ({0}) — копирую потоком", ex.Message);
                // FileShare.ReadWrite | Delete lets this read open alongside Word's own handle.
                // The target is created fresh, replacing any older file.
                using (var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                    src.CopyTo(dst);
            }
        }

        /// <summary>Ключ экземпляра работы: тот же исходник — тот же ключ, как бы его ни звали.</summary>
        internal static string SourceKey(Facts facts)
        {
            // The key comes from the local path when there is a file, otherwise from the cloud
            // address, and failing that from FullName. The path is made full, trimmed and
            // lower-cased, so differently spelled paths to the same file hash alike.
            string path = facts != null && facts.HasPath ? facts.FullName : (facts != null ? facts.CloudUrl ?? facts.FullName ?? "" : "");
            try { if (facts != null && facts.HasPath) path = Path.GetFullPath(path); } catch { }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(path.Trim().ToLowerInvariant()));
                // Only the first 16 of the 32 hash bytes are kept, giving a 32-character lowercase
                // hex key.
                return BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>Кто делал каждый файл в «Сдача»: ключ экземпляра по имени файла.</summary>
        internal static Dictionary<string, string> ReadOwners(string folder)
        {
            // Case-insensitive keys follow Windows file naming, so «Lab1.PDF» and «lab1.pdf» find
            // the same owner.
            var owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(folder, OwnersFile);
            try
            {
                if (!File.Exists(path)) return owners;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string line in lines)
                {
                    // Each line is key, tab, file name. Lines with no tab, a tab first or a tab
                    // last are skipped, and a later line for the same file replaces an earlier
                    // one.
                    int tab = line.IndexOf('\t');
                    if (tab <= 0 || tab == line.Length - 1) continue;
                    owners[line.Substring(tab + 1).Trim()] = line.Substring(0, tab).Trim();
                }
            }
            catch (Exception ex)
            {
                // A broken owners file gives an empty map. Every existing file then counts as
                // foreign, so nothing is overwritten.
                PerformanceLogger.Event("сдача", "список владельцев в «Сдача» не прочитан: {0}", ex.Message);
            }
            return owners;
        }

        /// <summary>
        /// Records the file under this work's key and rewrites the whole owners file. Entries whose
        /// file is gone from the folder are left out of the file, though they stay in the in-memory
        /// map.
        /// </summary>
        private static void Own(string folder, Dictionary<string, string> owners, string file, string source)
        {
            owners[Path.GetFileName(file)] = source;
            string path = Path.Combine(folder, OwnersFile);
            try
            {
                var lines = new List<string>();
                foreach (var pair in owners)
                    if (File.Exists(Path.Combine(folder, pair.Key))) lines.Add(pair.Value + "\t" + pair.Key);
                // FileMode.Create fails on a hidden file on Windows, so the existing file is
                // opened and truncated with SetLength(0) instead. The list is written as UTF-8
                // without a byte-order mark.
                using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    stream.SetLength(0);
                    foreach (string line in lines) writer.WriteLine(line);
                }
                // The Hidden attribute is added after every write. Errors here, like any above,
                // are only logged.
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
            }
            catch (Exception ex)
            {
                PerformanceLogger.Event("сдача", "список владельцев в «Сдача» не записан: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Свободное имя в «Сдача»: само имя или с «_2…_99». Файлы, сделанные этой же
        /// работой, заменяются; чужие файлы не трогаются.
        /// </summary>
        internal static string FreeSlot(string folder, string baseName, string ext, string source, Dictionary<string,string> owners, Outcome outcome)
        {
            // The document's own extension is added to the checked set when it is not already in
            // it, for example .dotm.
            var slotExtensions = new List<string>(SlotExtensions);
            if (!string.IsNullOrEmpty(ext) && !slotExtensions.Contains(ext.ToLowerInvariant())) slotExtensions.Add(ext.ToLowerInvariant());
            List<string> taken = null;
            // i = 1 is the plain name, then «_2» to «_99», so at most 99 candidates. A candidate
            // is free when none of its files exists or all existing ones belong to this work.
            // Example: Lab1.pdf made by another work makes «Lab1» busy; if nothing named Lab1_2
            // exists, «Lab1_2» is returned.
            for (int i = 1; i < 100; i++)
            {
                string name = i == 1 ? baseName : baseName + "_" + i;
                var busy = new List<string>();
                foreach (string e in slotExtensions)
                {
                    string file = name + e;
                    if (!File.Exists(Path.Combine(folder, file))) continue;
                    string who;
                    // Файл, сделанный этой же работой, — свой: его можно заменить.
                    if (!owners.TryGetValue(file, out who) || who != source) busy.Add(file);
                }
                if (busy.Count == 0)
                {
                    if (i > 1)
                    {
                        // taken is the busy list of the first candidate, the plain name, because
                        // it is assigned only once below. i > 1 guarantees it is not null.
                        bool several = taken.Count > 1;
                        // Files listed in the owners file are described as coming from another
                        // document; files with no entry are described as not made from this
                        // document.
                        string why = taken.Exists(f => owners.ContainsKey(f)) ? "от другого документа" : (several ? "сделанные не из этого документа" : "сделанный не из этого документа");
                        string note = "В «Сдача» уже есть «" + string.Join("», «", taken.ToArray()) + "» " + why + (several ? " — не тронуты" : " — не тронут") + ". Файлы этой работы названы «" + name + "». Две работы получили одно имя по правилу: проверьте номер и тему работы";
                        PerformanceLogger.Event("сдача", "имя «{0}» занято чужими файлами ({1}) — сохраняю как «{2}»", baseName, string.Join(", ", taken.ToArray()), name);
                        // The note goes to both lists, so it appears among the result notes and as
                        // a warning.
                        if (outcome != null) { outcome.Notes.Add(note); outcome.Warnings.Add(note); }
                    }
                    return name;
                }
                if (taken == null) taken = busy;
            }
            // Null is returned only after all 99 names hold foreign files, and Run turns that into
            // a refusal.
            PerformanceLogger.Event("сдача", "отказ: все имена «{0}_2…99» заняты чужими файлами", baseName);
            return null;
        }

        /// <summary>
        /// PDF из открытого документа, все страницы. Возвращает текст ошибки или null.
        /// </summary>
        public static string ExportPdf(object doc, string target, bool screen)
        {
            // Saved is read before the export and restored in finally, so exporting does not leave
            // a clean document marked as edited.
            bool wasSaved = true;
            try { wasSaved = Convert.ToBoolean(Com.Get(doc, "Saved")); } catch { }
            try
            {
                // An old PDF is deleted first, so the existence and header checks after the export
                // see only the new file. A locked file stops the run with a message.
                if (File.Exists(target))
                {
                    try { File.Delete(target); }
                    catch (IOException) { PerformanceLogger.Event("сдача", "отказ: PDF «{0}» занят другой программой", target); return "PDF с этим именем открыт в другой программе — закройте его и сдайте снова"; }
                }
                doc.GetType().InvokeMember(
                    "ExportAsFixedFormat",
                    BindingFlags.InvokeMethod,
                    null, doc,
                    new object[]
                    {
                        target, 17, // wdExportFormatPDF
                        false,      // открывать в просмотрщике — нет, просто сохранить
                        screen ? 1 : 0, // wdExportOptimizeForOnScreen : wdExportOptimizeForPrint
                        0,          // Range: весь документ
                        1,          // From
                        1,          // To
                        0,          // Item
                        true,       // свойства документа
                        true,       // сохранить IRM
                        1,          // wdExportCreateHeadingBookmarks
                        true,       // теги структуры документа
                        true,       // недостающие шрифты — растром
                        false,      // PDF/A
                    });
            }
            catch (Exception ex)
            {
                // InvokeMember wraps Word's exception in TargetInvocationException; the inner one
                // carries Word's own message.
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                PerformanceLogger.Error("сдача", "экспорт PDF", inner);
                return "Word не сохранил PDF: " + inner.Message;
            }
            finally
            {
                if (wasSaved) Com.TrySet(doc, "Saved", true);
            }

            if (!File.Exists(target))
            {
                PerformanceLogger.Event("сдача", "отказ: PDF не появился после экспорта");
                return "Word не сохранил PDF — файла нет";
            }
            // A file that exists but lacks the PDF header also counts as a failure.
            if (!IsPdf(target))
            {
                PerformanceLogger.Event("сдача", "отказ: файл после экспорта не PDF");
                return "Word сохранил что-то не то: файл не начинается с %PDF";
            }
            return null;
        }

        /// <summary>
        /// Returns true only when the first five bytes are «%PDF-». Short, unreadable or missing
        /// files give false.
        /// </summary>
        public static bool IsPdf(string path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] b = new byte[5];
                    return stream.Read(b, 0, 5) == 5 && b[0] == '%' && b[1] == 'P' && b[2] == 'D' && b[3] == 'F' && b[4] == '-';
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Работа идёт на отдельном потоке, а поток панели тем временем прокручивает
        /// сообщения, чтобы Word не замирал. Ошибка работы бросается здесь же.
        /// </summary>
        private static T Pumped<T>(Func<T> work)
        {
            // result and error are written by the worker and read here only after done is set,
            // which orders these reads after the worker's writes.
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEvent(false))
            {
                var thread = new Thread(() =>
                {
                    LastWorkThread = Thread.CurrentThread.ManagedThreadId;
                    try { result = work(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                }) { IsBackground = true, Name = "Autoformat сжатие рисунков" };
                thread.Start();
                int pumps = 0;
                // Every 15 ms without completion, pending window messages are processed on this
                // thread. LastPumps ends as the number of such rounds, about 66 for a one-second
                // job.
                while (!done.WaitOne(15))
                {
                    System.Windows.Forms.Application.DoEvents();
                    pumps++;
                }
                LastPumps = pumps;
            }
            // The worker's exception is rethrown here inside an InvalidOperationException that
            // keeps the original message and holds the original as inner.
            if (error != null) throw new InvalidOperationException(error.Message, error);
            return result;
        }

        /// <summary>Шаблон .dotx в копии становится документом: у главной части меняется тип.</summary>
        internal static void TemplateToDocument(string path)
        {
            using (Package package = Package.Open(path, FileMode.Open, FileAccess.ReadWrite))
            {
                // The main part is found through the package-level officeDocument relationship,
                // not by a fixed name. With no such relationship the file is left unchanged.
                PackageRelationship root = package.GetRelationshipsByType("http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument").FirstOrDefault();
                if (root == null) return;
                Uri partUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), root.TargetUri);
                PackagePart part = package.GetPart(partUri);
                // A part that is already a document needs no conversion, so running this twice is
                // harmless.
                if (part.ContentType == "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml") return;

                byte[] content;
                using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
                    content = ReadAll(stream);
                // Content, relationships and compression are copied out first because the part is
                // deleted and recreated under the same URI with the document content type.
                var relations = part.GetRelationships().Select(r => new { r.Id, r.RelationshipType, r.TargetUri, r.TargetMode }).ToList();
                CompressionOption compression = part.CompressionOption;

                package.DeletePart(partUri);
                PackagePart document = package.CreatePart(partUri, "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml", compression);
                using (Stream stream = document.GetStream(FileMode.Create, FileAccess.Write))
                    stream.Write(content, 0, content.Length);
                // Relationship ids are kept, so references such as r:embed inside the XML still
                // resolve.
                foreach (var relation in relations)
                    document.CreateRelationship(relation.TargetUri, relation.TargetMode, relation.RelationshipType, relation.Id);
            }
            PerformanceLogger.Event("сдача", "шаблон .dotx в копии переведён в документ .docx");
        }

        /// <summary>
        /// Works on a temporary copy «name.tmp», so the real copy is replaced only after
        /// compression has finished and the result still has word/document.xml. Returns null on any
        /// error, with the temp file removed and the target as it was. Before and After are set
        /// only when something changed.
        /// </summary>
        private static Squeeze CompressCopy(string target, bool strong)
        {
            string extracted = target + ".tmp";
            try
            {
                // The temp file is a full copy of the target and overwrites any leftover file of
                // that name.
                File.Copy(target, extracted, true);
                Squeeze result = CompressImages(extracted, strong ? StrongWidth : PrintWidth, strong);
                if (result.Changed == 0)
                {
                    // When nothing changed, the temp file is dropped and the target is not
                    // rewritten.
                    File.Delete(extracted);
                    return result;
                }
                // Сжатая копия должна остаться пакетом Word с главной частью.
                using (Package package = Package.Open(extracted, FileMode.Open, FileAccess.Read))
                    if (!package.PartExists(new Uri("/word/document.xml", UriKind.Relative)))
                        throw new InvalidDataException("в сжатой копии нет word/document.xml");
                // Before is taken from the target just before it is overwritten.
                result.Before = new FileInfo(target).Length;
                File.Copy(extracted, target, true);
                File.Delete(extracted);
                result.After = new FileInfo(target).Length;
                return result;
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("сдача", "сжатие рисунков в копии", ex);
                try { if (File.Exists(extracted)) File.Delete(extracted); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Сжимает растровые рисунки в пакете документа: PNG, JPEG, BMP и TIFF. Каждый —
        /// не шире, чем нужно ему на странице.
        /// </summary>
        public static Squeeze CompressImages(string docxPath, int maxWidth, bool strong)
        {
            var result = new Squeeze();
            using (Package package = Package.Open(docxPath, FileMode.Open, FileAccess.ReadWrite))
            {
                Dictionary<Uri, int> needs;
                // If reading sizes fails, the map falls back to empty, which means maxWidth for
                // every picture.
                try { needs = NeededWidths(package, maxWidth); }
                catch (Exception ex)
                {
                    // Без размеров каждый рисунок ограничивается общим пределом.
                    PerformanceLogger.Error("сдача", "разбор размеров рисунков", ex);
                    needs = new Dictionary<Uri, int>();
                }
                // The parts are listed up front because Retype adds and deletes parts while the
                // loop runs. Pictures it creates are not in the list and are not processed again.
                var allParts = package.GetParts().ToList();
                foreach (PackagePart part in allParts)
                {
                    string type = (part.ContentType ?? "").ToLowerInvariant();
                    if (!IsRaster(type)) continue;
                    // Images counts every raster part, changed or not; at the end Changed plus
                    // Skipped equals Images.
                    result.Images++;

                    byte[] original;
                    using (Stream s = part.GetStream(FileMode.Open, FileAccess.Read))
                        original = ReadAll(s);

                    // Свой предел для каждого рисунка; не найден — общий.
                    int limit;
                    // Pictures that no XML refers to through blip or imagedata get the general
                    // limit.
                    if (!needs.TryGetValue(part.Uri, out limit)) limit = maxWidth;

                    byte[] better;
                    string newType;
                    try
                    {
                        if (!Shrink(original, type, limit, strong, out better, out newType))
                        {
                            result.Skipped++;
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Skipped++;
                        PerformanceLogger.Event("сдача", "рисунок {0} не сжат: {1}", part.Uri, ex.Message);
                        continue;
                    }

                    // With the same type the bytes are overwritten in place; a new type needs a
                    // new part with a matching extension, which Retype creates.
                    if (newType == type)
                    {
                        using (Stream s = part.GetStream(FileMode.Create, FileAccess.Write))
                            s.Write(better, 0, better.Length);
                    }
                    else
                    {
                        Retype(package, part, better, newType);
                        result.Converted++;
                    }
                    result.Changed++;
                }
            }
            return result;
        }

        /// <summary>
        /// Сколько точек по ширине нужно каждому рисунку: ширина на странице в EMU
        /// (914400 на дюйм) при maxWidth точек на 6,5 дюйма, с поправкой на обрезку.
        /// </summary>
        internal static Dictionary<Uri, int> NeededWidths(Package package, int maxWidth)
        {
            // The scale is maxWidth pixels across 6.5 inches; for 1600 that is about 246.15 pixels
            // per inch of displayed width.
            double inchPt = maxWidth / 6.5d;
            var needs = new Dictionary<Uri, int>();
            // A picture used in several places keeps the largest width any of them needs.
            Action<Uri, int> keepTheBest = (uri, width) => { int old; if (!needs.TryGetValue(uri, out old) || old < width) needs[uri] = width; };

            foreach (PackagePart part in package.GetParts().ToList())
            {
                // Only XML parts with image relationships are parsed; relationship parts
                // themselves are skipped.
                if (PackUriHelper.IsRelationshipPartUri(part.Uri)) continue;
                if (!(part.ContentType ?? "").EndsWith("xml")) continue;

                var byId = new Dictionary<string, Uri>();
                foreach (PackageRelationship rel in part.GetRelationships())
                    if (rel.TargetMode == TargetMode.Internal && rel.RelationshipType.EndsWith("/image"))
                        byId[rel.Id] = PackUriHelper.ResolvePartUri(part.Uri, rel.TargetUri);
                if (byId.Count == 0) continue;

                // XML is loaded with no resolver and with DTDs prohibited, so a part cannot pull
                // in external content.
                var xml = new XmlDocument { XmlResolver = null };
                using (Stream s = part.GetStream(FileMode.Open, FileAccess.Read))
                using (var reader = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                    xml.Load(reader);

                foreach (XmlElement blip in xml.GetElementsByTagName("blip", NsA))
                {
                    Uri uri;
                    if (!byId.TryGetValue(blip.GetAttribute("embed", NsR), out uri)) continue;
                    long pt = DisplayWidth(blip);
                    double visible = 1.0d;
                    XmlElement frame = blip.ParentNode as XmlElement;
                    // Cropping is read from srcRect: l and r are in thousandths of a percent
                    // (100000 = 100%), and Percent turns them into fractions.
                    XmlElement crop = frame == null ? null : frame.GetElementsByTagName("srcRect", NsA).Cast<XmlElement>().FirstOrDefault();
                    if (crop != null)
                    {
                        double left = Percent(crop.GetAttribute("l")), right = Percent(crop.GetAttribute("r"));
                        // The visible share is clamped to 0.02–1, so a crop of nearly everything
                        // cannot raise the figure more than 50 times.
                        visible = Math.Max(0.02d, Math.Min(1d, 1d - left - right));
                    }
                    // When no displayed width is found, the general limit is used.
                    if (pt <= 0) { keepTheBest(uri, maxWidth); continue; }
                    // Example with maxWidth 1600: an uncropped picture 3 inches wide (2743200 EMU)
                    // needs ceil(3 × 246.15) = 739 pixels. With 25% cut from each side, visible is
                    // 0.5 and it needs 1477. Results never go below 64.
                    int pixels = (int)Math.Ceiling(pt / 914400d * inchPt / visible);
                    // Only uncropped pictures are capped at maxWidth, so an 8-inch one gets 1600
                    // rather than 1970. A cropped picture may ask for more, so its visible part
                    // keeps the density.
                    if (visible >= 0.99) pixels = Math.Min(pixels, maxWidth);
                    keepTheBest(uri, Math.Max(64, pixels));
                }
                foreach (XmlElement vml in xml.GetElementsByTagName("imagedata", NsVml))
                {
                    Uri uri;
                    // VML pictures carry no width here and get the general limit.
                    if (byId.TryGetValue(vml.GetAttribute("id", NsR), out uri)) keepTheBest(uri, maxWidth);
                }
            }
            return needs;
        }

        /// <summary>Ширина рисунка на странице в EMU; ноль — не указана.</summary>
        private static long DisplayWidth(XmlElement blip)
        {
            // Walks up from the blip. The first pic:pic ancestor with an xfrm ext width wins.
            // Otherwise the first inline or anchor gives its extent width, or 0 if it has none;
            // reaching an inline or anchor always ends the search.
            for (XmlNode n = blip.ParentNode; n != null; n = n.ParentNode)
            {
                var el = n as XmlElement;
                if (el == null) continue;
                if (el.LocalName == "pic" && el.NamespaceURI == NsPic)
                {
                    XmlElement ext = el.GetElementsByTagName("ext", NsA).Cast<XmlElement>()
                        .FirstOrDefault(x => x.ParentNode != null && x.ParentNode.LocalName == "xfrm");
                    long cx;
                    if (ext != null && long.TryParse(ext.GetAttribute("cx"), out cx) && cx > 0) return cx;
                }
                if ((el.LocalName == "inline" || el.LocalName == "anchor") && el.NamespaceURI == NsWp)
                {
                    XmlElement extent = el.GetElementsByTagName("extent", NsWp).Cast<XmlElement>().FirstOrDefault();
                    long cx;
                    if (extent != null && long.TryParse(extent.GetAttribute("cx"), out cx) && cx > 0) return cx;
                    return 0;
                }
            }
            return 0;
        }

        private static double Percent(string value)
        {
            double d;
            // Parsing uses the invariant culture, and empty or bad values count as no crop.
            // Example: 12500 gives 0.125.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d / 100000d : 0d;
        }

        private static bool IsRaster(string type)
        {
            // GIF, EMF, WMF and SVG parts are not on this list and are never touched.
            return type == "image/png" || type == "image/jpeg" || type == "image/jpg" || type == "image/pjpeg"
                || type == "image/bmp" || type == "image/x-bmp" || type == "image/x-ms-bmp" || type == "image/tiff";
        }

        private static byte[] ReadAll(Stream s) { using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); } }

        /// <summary>
        /// Уменьшает рисунок до maxWidth. Возвращает false, если выигрыша нет — тогда
        /// файл не трогается вовсе. BMP и TIFF заменяются PNG или JPEG; JPEG остаётся JPEG.
        /// JPEG с поворотом и многокадровые рисунки не трогаются.
        /// </summary>
        private static bool Shrink(byte[] original, string type, int maxWidth, bool strong, out byte[] better, out string newType)
        {
            better = null;
            newType = type;
            bool jpeg = type.Contains("jpeg") || type.Contains("jpg");
            // The bmp flag also covers TIFF. Both kinds may be re-encoded even without scaling and
            // leave their format when they are.
            bool bmp = type.Contains("bmp") || type.Contains("tiff");

            // The MemoryStream must stay open while the image is in use, and both are disposed
            // together at the end of this block.
            using (var src = new MemoryStream(original))
            using (Image image = Image.FromStream(src, true, true))
            {
                // 0x0112 is the EXIF orientation tag. Any value other than 1 means the stored
                // pixels are not upright, and such a JPEG is left alone.
                if (jpeg && Array.IndexOf(image.PropertyIdList, 0x0112) >= 0)
                {
                    PropertyItem orient = image.GetPropertyItem(0x0112);
                    if (orient.Value != null && orient.Value.Length > 0 && orient.Value[0] != 1)
                        return false;
                }
                if (image.FrameDimensionsList.Length > 0)
                {
                    // Multi-frame pictures such as multi-page TIFFs are skipped; a frame count
                    // that cannot be read is ignored.
                    try { if (image.GetFrameCount(new FrameDimension(image.FrameDimensionsList[0])) > 1) return false; } catch { }
                }

                int width = image.Width, height = image.Height;
                bool shrinking = width > maxWidth;
                // Processing continues when the picture is wider than the limit, is BMP or TIFF,
                // is not JPEG, or strong is set. An unscaled JPEG in normal mode returns false
                // here.
                if (!shrinking && !bmp && !(strong || !jpeg)) return false;

                bool keepAlpha = HasAlpha(image);
                int newWidth = shrinking ? maxWidth : width;
                // The aspect ratio is kept: 3000×2000 with limit 1600 becomes 1600 × round(2000 ×
                // 1600 / 3000) = 1600×1067. The height never drops below 1.
                int newHeight = shrinking ? Math.Max(1, (int)Math.Round(height * (double)maxWidth / width)) : height;

                // Pictures with alpha keep a 32-bit ARGB canvas; the others are drawn onto 24-bit
                // RGB over white.
                using (var bitmap = new Bitmap(newWidth, newHeight, keepAlpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb))
                {
                    float scale = (float)newWidth / width;
                    float horizontal = image.HorizontalResolution > 1 ? image.HorizontalResolution : 96f;
                    float vertical = image.VerticalResolution > 1 ? image.VerticalResolution : 96f;
                    // DPI is scaled with the width, so the physical size stays the same: 300 dpi
                    // at scale 0.533 becomes 160 dpi. A missing resolution counts as 96.
                    bitmap.SetResolution(Math.Max(1f, horizontal * scale), Math.Max(1f, vertical * scale));

                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    using (var attrs = new ImageAttributes())
                    {
                        if (!keepAlpha) graphics.Clear(Color.White);
                        // SourceCopy writes alpha as is instead of blending it over the empty
                        // canvas.
                        graphics.CompositingMode = keepAlpha ? CompositingMode.SourceCopy : CompositingMode.SourceOver;
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        graphics.SmoothingMode = SmoothingMode.HighQuality;
                        // TileFlipXY mirrors pixels beyond the edge while sampling, which avoids a
                        // dark fringe along the borders with bicubic scaling.
                        attrs.SetWrapMode(WrapMode.TileFlipXY);
                        graphics.DrawImage(image, new Rectangle(0, 0, newWidth, newHeight),
                            0, 0, width, height, GraphicsUnit.Pixel, attrs);
                    }

                    byte[] png = null, jpg = null;
                    // JPEG sources stay JPEG at quality 90, or 85 when strong. PNG, BMP and TIFF
                    // become PNG, and in strong mode without alpha a JPEG at 85 is tried as well.
                    if (jpeg && !bmp) jpg = Encode(bitmap, ImageFormat.Jpeg, strong ? 85L : 90L);
                    else
                    {
                        png = Encode(bitmap, ImageFormat.Png, 0);
                        if (strong && !keepAlpha) jpg = Encode(bitmap, ImageFormat.Jpeg, 85L);
                    }

                    // PNG wins unless it is more than 1.4 times the JPEG: a 140 KB PNG against a
                    // 100 KB JPEG keeps PNG, while 150 KB picks JPEG.
                    if (png != null && (jpg == null || png.Length <= jpg.Length * 1.4))
                    {
                        better = png;
                        newType = "image/png";
                    }
                    else
                    {
                        better = jpg;
                        newType = "image/jpeg";
                    }
                    // A JPEG source keeps its own content type string, such as image/jpg.
                    // CompressImages then sees the same type and writes in place without Retype.
                    if (jpeg && newType == "image/jpeg") newType = type;
                }
            }

            // BMP and TIFF output is accepted if it is any smaller; other output must save at
            // least 3%, so from 100 000 bytes it must be under 97 000.
            return better != null && (bmp ? better.Length < original.Length : better.Length < original.Length * 0.97);
        }

        private static bool HasAlpha(Image image)
        {
            // A format without alpha and no alpha flag means no alpha. Otherwise every pixel is
            // scanned and the first alpha byte below 255 returns true; a fully opaque ARGB picture
            // returns false.
            if (!Image.IsAlphaPixelFormat(image.PixelFormat) && (image.Flags & (int)ImageFlags.HasAlpha) == 0) return false;
            var bitmap = image as Bitmap;
            // A non-bitmap image that claims alpha is treated as having it.
            if (bitmap == null) return true;
            // Locking as 32bpp ARGB converts any source format, so byte 3 of every 4 is alpha.
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var pixels = new byte[bitmap.Width * 4];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    // Rows are copied one at a time because Stride can be larger than Width × 4.
                    System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), pixels, 0, pixels.Length);
                    for (int i = 3; i < pixels.Length; i += 4) if (pixels[i] != 255) return true;
                }
                return false;
            }
            finally { bitmap.UnlockBits(data); }
        }

        private static byte[] Encode(Bitmap bitmap, ImageFormat format, long quality)
        {
            using (var ms = new MemoryStream())
            {
                if (format.Guid == ImageFormat.Jpeg.Guid)
                {
                    // The JPEG encoder is looked up by format id, and quality goes in as a single
                    // 0–100 encoder parameter.
                    ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (var args = new EncoderParameters(1))
                    {
                        args.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                        bitmap.Save(ms, codec, args);
                    }
                }
                else bitmap.Save(ms, format);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Кладёт рисунок в новую часть с расширением по новому типу и перецепляет на неё
        /// все связи частей и пакета, что вели к старой; старая часть удаляется.
        /// </summary>
        private static void Retype(Package package, PackagePart old, byte[] data, string type)
        {
            // Only PNG and JPEG arrive here. The new name keeps the old stem:
            // /word/media/image3.bmp becomes image3.png, or image3_2.png, image3_3.png and so on
            // if that name is taken.
            string ext = type == "image/png" ? ".png" : ".jpeg";
            string original = old.Uri.OriginalString;
            string stem = original.Substring(0, original.Length - Path.GetExtension(original).Length);
            var newUri = new Uri(stem + ext, UriKind.Relative);
            int n = 2;
            while (package.PartExists(newUri)) newUri = new Uri(stem + "_" + n++ + ext, UriKind.Relative);

            // The new part is stored without package compression.
            PackagePart fresh = package.CreatePart(newUri, type, CompressionOption.NotCompressed);
            using (Stream s = fresh.GetStream(FileMode.Create, FileAccess.Write))
                s.Write(data, 0, data.Length);

            // Internal relationships in every part that point at the old part are recreated toward
            // the new one with the same id and type, so r:embed values in the XML stay valid.
            foreach (PackagePart part in package.GetParts().ToList())
            {
                // The new part itself and relationship parts are skipped.
                if (part.Uri == newUri || PackUriHelper.IsRelationshipPartUri(part.Uri)) continue;
                foreach (PackageRelationship rel in part.GetRelationships().ToList())
                {
                    if (rel.TargetMode != TargetMode.Internal) continue;
                    if (PackUriHelper.ResolvePartUri(part.Uri, rel.TargetUri) != old.Uri) continue;
                    string id = rel.Id, rtype = rel.RelationshipType;
                    part.DeleteRelationship(id);
                    part.CreateRelationship(PackUriHelper.GetRelativeUri(part.Uri, newUri), TargetMode.Internal, rtype, id);
                }
            }
            // Package-level relationships get the same treatment before the old part is deleted.
            foreach (PackageRelationship rel in package.GetRelationships().ToList())
            {
                if (rel.TargetMode != TargetMode.Internal) continue;
                if (PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), rel.TargetUri) != old.Uri) continue;
                string id = rel.Id, rtype = rel.RelationshipType;
                package.DeleteRelationship(id);
                package.CreateRelationship(newUri, TargetMode.Internal, rtype, id);
            }
            package.DeletePart(old.Uri);
        }
        /// <summary>
        /// Sizes use binary units and Russian formatting. 1 536 bytes gives «2 КБ» because 1.5
        /// rounds to even 2, and 5 500 000 bytes gives «5,2 МБ». From 100 MB on no decimals are
        /// shown, and below 1024 bytes the raw count is used.
        /// </summary>
        public static string Size(long bytes)
        {
            var culture = CultureInfo.GetCultureInfo("ru-RU");
            if (bytes >= 1024 * 1024) { double mb = bytes / 1024d / 1024d; return mb.ToString(bytes >= 100 * 1024 * 1024 ? "0" : "0.#", culture) + " МБ"; }
            if (bytes >= 1024) return Math.Max(1, (int)Math.Round(bytes / 1024d)).ToString(culture) + " КБ";
            return bytes + " Б";
        }

        /// <summary>
        /// With the hook set only the hook runs. Otherwise Explorer opens with the file selected,
        /// or opens the parent folder when the file is gone; failures are only logged.
        /// </summary>
        public static void OpenFolder(string file)
        {
            PerformanceLogger.Event("сдача", "открыть папку: {0}", file);
            if (OpenFolderHook != null) OpenFolderHook(file);
            else { try { if (File.Exists(file)) Process.Start("explorer.exe", "/select,\"" + file + "\""); else Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(file) + "\""); } catch (Exception ex) { PerformanceLogger.Error("сдача", "открыть папку", ex); } }
        }

        /// <summary>Итог сжатия рисунков.</summary>
        public sealed class Squeeze
        {
            /// <summary>
            /// Images counts the raster parts seen, Changed those rewritten, Converted those among
            /// them that changed format, and Skipped those left alone. CompressCopy sets Before and
            /// After, file sizes in bytes, only when something changed.
            /// </summary>
            public int Images;
            public int Changed;
            public int Converted;
            public int Skipped;
            public long Before;
            public long After;
        }
    }
}
