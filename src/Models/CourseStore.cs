using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using WindowCapture.App;
using WindowCapture.Helpers;

namespace WindowCapture.Models
{
    /// <summary>
    /// Хранилище книги курса — <c>%APPDATA%\WindowCapture\courses.json</c>. Запись атомарна и
    /// под замком: гонка двух потоков записи стирала бы изменения другого потока.
    /// </summary>
    public static class CourseStore
    {
        /// <summary>Формат имени файла по умолчанию; для курсовой, выпускной работы и практики свой
        /// (<see cref="DefaultNamingRuleFor"/>).</summary>
        public const string DefaultNamingRule = "{Фамилия}_{ИО}_{Дисциплина}_{Работа}";

        /// <summary>Формат по умолчанию для курсовой, выпускной работы и практики.</summary>
        public const string DefaultNamingRuleMajor = "{Вид}_{Фамилия}_{ИО}_{Группа}";

        /// <summary>Формат имени файла по умолчанию для вида работы.</summary>
        public static string DefaultNamingRuleFor(WorkKind kind)
        {
            switch (kind)
            {
                case WorkKind.Course:
                case WorkKind.Thesis:
                case WorkKind.Practice:
                    return DefaultNamingRuleMajor;

                default:
                    return DefaultNamingRule;
            }
        }

        /// <summary>Папка книги курса по умолчанию.</summary>
        public static string DefaultRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Учёба");

        /// <summary>
        /// Загрузка. Нет файла — обычная первая загрузка, пустая книга годится. А файл есть, но
        /// прочитать его не вышло — <see cref="CourseBook.Unreadable"/>: последующая запись
        /// (<see cref="Save"/>) откажет, чтобы не перетереть книгу. Битый файл тоже возвращается
        /// пустой книгой; если его копия сохранена под именем <see cref="CourseBook.DamagedCopy"/>,
        /// <see cref="CourseBook.Unreadable"/> остаётся ложным, и запись книги восстановит courses.json.
        /// </summary>
        public static CourseBook Load()
        {
            lock (Gate)
            {
                CourseBook book = null;
                var unreadable = false;
                string damagedCopy = null;
                byte[] original = null;
                try
                {
                    // A missing file leaves original null and unreadable false, so a first run
                    // starts a fresh book that can be saved. Only a failure to read an existing
                    // file marks the book unreadable.
                    if (File.Exists(FilePath)) original = File.ReadAllBytes(FilePath);
                }
                catch (Exception e)
                {
                    // Книга на диске есть, и запись такую книгу перетёрла бы.
                    unreadable = true;
                    PerformanceLogger.Event("дисциплины", "courses.json есть, но не прочитан ({0}) — записывать поверх не буду", e.Message);
                }

                if (original != null)
                {
                    // Тот же сериализатор, что и при записи.
                    try
                    {
                        var serializer = new DataContractJsonSerializer(typeof(CourseBook));
                        using (var stream = new MemoryStream(original))
                        {
                            book = (CourseBook)serializer.ReadObject(stream);
                        }
                        // ReadObject can yield null, for example when the file holds the JSON
                        // literal null. That case is treated as damage, like a parse error.
                        if (book == null) throw new InvalidDataException("пустой объект");
                    }
                    catch (Exception e)
                    {
                        book = null;
                        try
                        {
                            string fingerprint;
                            using (var sha = System.Security.Cryptography.SHA1.Create())
                                fingerprint = BitConverter.ToString(sha.ComputeHash(original), 0, 4).Replace("-", "").ToLowerInvariant();
                            damagedCopy = FilePath + ".damaged-" + fingerprint;
                            // An existing copy with this name is left alone, because its name
                            // already stands for these exact bytes.
                            if (!File.Exists(damagedCopy)) File.WriteAllBytes(damagedCopy, original);
                            PerformanceLogger.Event("дисциплины", "courses.json повреждён ({0}) — копия {1}, книга начата заново",
                                e.Message, damagedCopy);
                        }
                        catch (Exception copyError)
                        {
                            // Копию сделать не вышло — записывать поверх нельзя, оригинал пропал бы.
                            damagedCopy = null;
                            // With neither a readable book nor a saved copy, Save must refuse, or
                            // the only copy of the original bytes would be overwritten.
                            unreadable = true;
                            PerformanceLogger.Event("дисциплины", "courses.json повреждён ({0}) и копию сделать не вышло ({1}) — записывать поверх не буду",
                                e.Message, copyError.Message);
                        }
                    }
                }

                // Both a missing file and a damaged one start a new book with DOCX and PDF
                // submission turned on.
                if (book == null) book = new CourseBook { SubmitDocx = true, SubmitPdf = true };
                // Ставится после чтения: ReadObject создаёт объект, не выполняя конструктор.
                book.Unreadable = unreadable;
                book.DamagedCopy = damagedCopy;
                // Normalize runs on every load, including freshly created books, so callers always
                // get a normalized book.
                book.Normalize();
                return book;
            }
        }

        /// <summary>Запись книги. При <see cref="CourseBook.Unreadable"/> — отказ: запись стёрла бы
        /// книгу, лежащую на диске. Успех — true.</summary>
        public static bool Save(CourseBook book)
        {
            if (book == null) return false;
            // This check runs before the lock, so a refused save never waits on Gate.
            if (book.Unreadable)
            {
                PerformanceLogger.Event("дисциплины", "не записываю: courses.json не был прочитан, запись стёрла бы дисциплины и профиль");
                return false;
            }
            lock (Gate)
            {
                try
                {
                    // The book is normalized again before writing, so changes made since loading
                    // are stored in the same form Load produces.
                    book.Normalize();
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    var serializer = new DataContractJsonSerializer(typeof(CourseBook));
                    string json;
                    using (var stream = new MemoryStream())
                    {
                        serializer.WriteObject(stream, book);
                        // The stream holds UTF-8, which is the serializer's default output, so
                        // decoding it as UTF-8 gives back the same JSON.
                        json = Encoding.UTF8.GetString(stream.ToArray());
                    }
                    // The file is written as UTF-8 without a BOM, and a backup of the previous
                    // file is kept.
                    AtomicFile.WriteText(FilePath, json, new UTF8Encoding(false), keepPrevious: true);
                    return true;
                }
                catch (Exception e)
                {
                    PerformanceLogger.Error("дисциплины", "запись courses.json", e);
                    return false;
                }
            }
        }

        /// <summary>Код дисциплины в начале названия, как его пишут в учебном плане: «МДК.05.01
        /// Производство работ по профессии» → «МДК.05.01».</summary>
        private static readonly Regex CodePrefix = new Regex(
            @"^\s*((МДК|ОП|ПМ|ЕН|ОГСЭ|ОУД|УП|ПП|БД|ПД|СГ|ОПЦ|Б\d)[\.\s]*\d{1,2}([\.\s]\d{1,2}){0,2})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>ID новой записи — время до миллисекунд.</summary>
        public static string NewId() => DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");

        /// <summary>Сокращение для папки и имени файла: «МДК.05.01 …» → «МДК.05.01», «Теория
        /// вероятностей и математическая статистика» → «ТВиМС», «Информатика» → «Информатика».
        /// Пусто только для пустого названия.</summary>
        public static string Abbreviate(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";

            // Код из учебного плана — сам по себе сокращение.
            var m = CodePrefix.Match(name);
            if (m.Success)
            {
                // Separators are folded to single dots and letters upper-cased. For example, "мдк
                // 05 01 …" becomes "МДК.05.01".
                return Regex.Replace(m.Groups[1].Value.Trim().ToUpperInvariant(), @"[\s\.]+", ".");
            }

            // (ИПС) и ему подобное — не название, а пояснение к нему.
            var s = Regex.Replace(name, @"\([^)]*\)", " ").Trim();
            // If the name was nothing but parentheses, for example "(ИПС)", stripping them would
            // leave nothing. The trimmed original name is used instead.
            if (s.Length == 0) s = name.Trim();

            // Названия, которых инициалы не выводят: «БЖД» — общеупотребительное.
            string custom;
            // Runs of whitespace are collapsed before the lookup, so a double space still matches
            // a Customary key.
            if (Customary.TryGetValue(Regex.Replace(s, @"\s+", " "), out custom)) return custom;

            var words = Regex.Split(s, @"[\s\-–—,.;:()«»""/]+");
            var tokens = new List<string>();
            var letterWords = 0;
            foreach (var w in words)
            {
                if (w.Length == 0) continue;
                tokens.Add(w);
                if (Regex.IsMatch(w, @"\p{L}")) letterWords++;
            }
            if (tokens.Count == 0) return "";
            // A name with at most one lettered word is kept whole if it has 40 characters or
            // fewer. Otherwise only its first token is used. For example, "Информатика" stays as
            // it is.
            if (letterWords <= 1) return s.Length <= 40 ? s : tokens[0];

            var sb = new StringBuilder();
            foreach (var t in tokens)
            {
                // Союз «и» остаётся строчной буквой, прочие связки выбрасываются.
                if (t.Equals("и", StringComparison.OrdinalIgnoreCase)) { sb.Append('и'); continue; }
                // Minor is case-insensitive, so "По" and "по" are both dropped.
                if (Minor.Contains(t)) continue;
                // Аббревиатура или число — целиком; прочее слово — заглавным инициалом.
                if (Regex.IsMatch(t, @"^[A-ZА-ЯЁ0-9]{2,}$|^\d+$")) sb.Append(t);
                else sb.Append(char.ToUpperInvariant(t[0]));
            }
            var abbr = sb.ToString();
            // If the result is shorter than 2 characters, for example when every word but one was
            // a dropped connective, the cleaned name is returned instead.
            return abbr.Length >= 2 ? abbr : s;
        }

        /// <summary>Имя файла из произвольного текста: в Windows запрещены «\ / : * ? " &lt; &gt; |»
        /// и управляющие, имя «CON»/«NUL» — устройство, а точка или пробел в конце не сохраняются.</summary>
        public static string SafeFileName(string text, int maxLength = 120)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            var invalid = new HashSet<char>(Path.GetInvalidFileNameChars());
            foreach (var c in text)
                sb.Append(invalid.Contains(c) || c < 32 ? ' ' : c);
            // Spaces are collapsed and trailing dots and spaces removed before the length check,
            // so maxLength applies to the cleaned text.
            var s = Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.', ' ');

            // Обрезанное имя не кончается точкой, пробелом, подчёркиванием, дефисом или тире.
            if (s.Length > maxLength) s = s.Substring(0, maxLength).TrimEnd('.', ' ', '_', '-', '—', '–');
            // Leading dots and spaces are removed last. If they were removed before the cut, they
            // could not affect the length count.
            s = s.TrimStart('.', ' ');
            // A reserved device name, with or without an extension, gets "_" appended. For
            // example, "CON.txt" becomes "CON.txt_" and "nul" becomes "nul_".
            if (Reserved.IsMatch(s)) s += "_";
            return s;
        }

        /// <summary>Название работы: вид (у лабораторной — «ЛР» или «ПР» с номером) и тема через
        /// тире.</summary>
        public static string WorkName(WorkKind kind, string number, string topic, bool practical)
        {
            string word;
            if (kind == WorkKind.Lab)
            {
                // A leading "№", "N" or space is dropped from the number. For example, "№ 3" and
                // "N3" both become "3", giving "ЛР3".
                var n = (number ?? "").Trim().TrimStart('№', 'N', ' ').Trim();
                word = (practical ? "ПР" : "ЛР") + n;
            }
            else
            {
                word = WorkKinds.Short(kind);
            }
            var t = SafeFileName(topic ?? "", 400);
            var name = t.Length > 0 ? word + " — " + t : word;
            // The whole title is passed through SafeFileName a second time, because the number and
            // the short kind name were never cleaned. This also caps the combined title at 400
            // characters.
            return SafeFileName(name, 400);
        }

        /// <summary>Полное название вида работы.</summary>
        public static string KindLabel(WorkKind kind, bool practical)
        {
            switch (kind)
            {
                case WorkKind.Lab: return practical ? "Практическая работа" : "Лабораторная работа";
                case WorkKind.Practice: return "Отчёт по практике";
                case WorkKind.Course: return "Курсовая работа";
                case WorkKind.Thesis: return "Выпускная квалификационная работа";
                case WorkKind.Essay: return "Реферат";
                default: return "";
            }
        }

        /// <summary>Папка работ курса: своя, если задана; иначе папка книги\&lt;название
        /// дисциплины&gt;.</summary>
        public static string CourseFolder(CourseBook book, Course course)
        {
            // With no course, the folder is the book's root, or the default root when there is no
            // book either.
            if (course == null) return book != null ? book.Root : DefaultRoot;
            // A folder set on the course is used as given, apart from trimming.
            if (!string.IsNullOrWhiteSpace(course.Folder)) return course.Folder.Trim();
            var name = SafeFileName(course.Name, 60);
            // A name that cleans down to nothing still gets a folder, named "Дисциплина".
            if (name.Length == 0) name = "Дисциплина";
            return Path.Combine(book != null ? book.Root : DefaultRoot, name);
        }

        /// <summary>Дисциплина, чья папка курса указана; сравнение без регистра и без хвостового
        /// разделителя. Не нашлась по полному пути — ищется по имени папки среди названий и кратких
        /// названий, пропущенных через тот же <see cref="SafeFileName"/>, что и папка курса.</summary>
        public static Course FindByFolder(CourseBook book, string folder)
        {
            if (book == null || book.Courses == null || string.IsNullOrWhiteSpace(folder)) return null;
            string full;
            // GetFullPath throws on a malformed path. Such input simply matches no course.
            try { full = Path.GetFullPath(folder).TrimEnd('\\'); }
            catch (Exception) { return null; }
            foreach (var c in book.Courses)
            {
                try
                {
                    // The trailing backslash is trimmed on both sides, so "X\" and "X" compare
                    // equal.
                    if (string.Equals(Path.GetFullPath(CourseFolder(book, c)).TrimEnd('\\'), full,
                                      StringComparison.OrdinalIgnoreCase)) return c;
                }
                catch (Exception) { }
            }
            // This second pass compares only the last folder name. It finds courses whose book
            // root differs from the one the folder sits under.
            var leaf = Path.GetFileName(full);
            foreach (var c in book.Courses)
            {
                // Сравнение без регистра: на NTFS и «ИПС», и «ипс» — одна папка.
                if (string.Equals(leaf, SafeFileName(c.Name, 60), StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(c.Short) && string.Equals(leaf, SafeFileName(c.Short, 60), StringComparison.OrdinalIgnoreCase))) return c;
            }
            // The first matching course wins, so duplicate names resolve to the earlier course.
            return null;
        }

        internal static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowCapture", "courses.json");
        private static readonly object Gate = new object();

        /// <summary>Связки, которые в сокращение не входят.</summary>
        private static readonly HashSet<string> Minor = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "в", "во", "на", "по", "для", "с", "со", "к", "о", "об", "от", "из", "при", "без", "под", "над", "а",
        };

        /// <summary>Названия, которых инициалы не выводят: «Безопасность жизнедеятельности» дала бы
        /// «БЖ», а принято «БЖД».</summary>
        private static readonly Dictionary<string, string> Customary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "безопасность жизнедеятельности", "БЖД" },
        };

        /// <summary>Зарезервированные имена устройств Windows с расширением и без
        /// («CON.txt» — тоже устройство).</summary>
        private static readonly Regex Reserved = new Regex(
            @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
