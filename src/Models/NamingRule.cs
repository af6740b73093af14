using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace WindowCapture.Models
{
    /// <summary>
    /// Имя файла на сдачу по правилу с метками в фигурных скобках:
    /// «{Фамилия}_{ИО}_{Дисциплина}_{Работа}» → «Иванов_ИИ_ОАиП_ЛР3». Пустая метка уходит вместе
    /// с разделителем перед ней; по желанию — латиницей по ГОСТ 7.79-2000 (система Б).
    /// </summary>
    public static class NamingRule
    {
        /// <summary>Все метки правила.</summary>
        public static readonly string[] Tags =
            { "Фамилия", "Имя", "Отчество", "ИО", "Группа", "Дисциплина", "Вид", "Работа", "Номер", "Тема", "Год" };

        /// <summary>Готовое правило для выбора в окне сдачи.</summary>
        public sealed class Preset
        {
            public string Title;
            public string Rule;
        }

        /// <summary>Значения меток для одной работы.</summary>
        public sealed class Values
        {
            public string LastName, FirstName, MiddleName, Group;
            public string Course, Number, Topic, Year;
            public WorkKind Kind;

            /// <summary>Практическая, а не лабораторная: «ПР» вместо «ЛР».</summary>
            public bool Practical;

            /// <summary>ФИО и группа из профиля, вид работы и текущий год.</summary>
            public static Values From(StudentProfile profile, WorkKind kind)
            {
                if (profile == null) profile = new StudentProfile();
                return new Values
                {
                    LastName = profile.LastName, FirstName = profile.FirstName,
                    MiddleName = profile.MiddleName, Group = profile.Group,
                    Kind = kind, Year = DateTime.Now.Year.ToString()
                };
            }
        }

        /// <summary>Правила на выбор: первым — правило по умолчанию для вида работы.</summary>
        public static IEnumerable<Preset> Presets(WorkKind kind)
        {
            string own = CourseStore.DefaultNamingRuleFor(kind);
            bool major = own == CourseStore.DefaultNamingRuleMajor;
            yield return new Preset { Title = major ? "Вид работы, фамилия, инициалы, группа" : "Фамилия, инициалы, дисциплина, работа", Rule = own };
            if (major)
            {
                yield return new Preset { Title = "Фамилия, инициалы, группа, вид работы", Rule = "{Фамилия}_{ИО}_{Группа}_{Вид}" };
                yield return new Preset { Title = "Вид работы, дисциплина, фамилия, инициалы", Rule = "{Вид}_{Дисциплина}_{Фамилия}_{ИО}" };
                yield return new Preset { Title = "Вид работы, фамилия, тема", Rule = "{Вид}_{Фамилия}_{Тема}" };
                yield return new Preset { Title = "Фамилия, инициалы, дисциплина, работа", Rule = CourseStore.DefaultNamingRule };
            }
            else
            {
                yield return new Preset { Title = "Группа, фамилия, работа", Rule = "{Группа}_{Фамилия}_{Работа}" };
                yield return new Preset { Title = "Дисциплина, работа, фамилия, инициалы", Rule = "{Дисциплина}_{Работа}_{Фамилия}_{ИО}" };
                yield return new Preset { Title = "Фамилия, работа, тема", Rule = "{Фамилия}_{Работа}_{Тема}" };
                yield return new Preset { Title = "Вид работы, фамилия, инициалы, группа", Rule = CourseStore.DefaultNamingRuleMajor };
            }
        }

        /// <summary>Правило без скобок: «Фамилия_ИО_Дисциплина_Работа».</summary>
        public static string Readable(string rule)
        {
            return TagRe.Replace(rule ?? "", m => Canonical(m.Groups[1].Value) ?? m.Groups[1].Value.Trim());
        }

        /// <summary>Метки, которые правило использует, по порядку и без повторов.</summary>
        public static List<string> UsedTags(string rule)
        {
            var used = new List<string>();
            foreach (Match m in TagRe.Matches(rule ?? ""))
            {
                string tag = Canonical(m.Groups[1].Value);
                if (tag != null && !used.Contains(tag)) used.Add(tag);
            }
            return used;
        }

        /// <summary>Что не так с правилом, или null, если по нему можно собрать имя.</summary>
        public static string Problem(string rule)
        {
            if (string.IsNullOrWhiteSpace(rule)) return "Правило пустое";
            int depth = 0;
            foreach (char c in rule)
            {
                if (c == '{') depth++;
                else if (c == '}') depth--;
                if (depth < 0 || depth > 1) return "Фигурные скобки не парные";
            }
            if (depth != 0) return "Фигурные скобки не парные";
            MatchCollection tags = TagRe.Matches(rule);
            if (tags.Count == 0) return "В правиле нет ни одной метки";
            foreach (Match m in tags)
            {
                if (m.Groups[1].Value.Trim().Length == 0) return "Пустая метка {}";
                if (Canonical(m.Groups[1].Value) == null) return "Нет такой метки: {" + m.Groups[1].Value.Trim() + "}";
            }
            var invalid = new HashSet<char>(System.IO.Path.GetInvalidFileNameChars());
            foreach (char c in TagRe.Replace(rule, ""))
                if (invalid.Contains(c) || c < 32) return "Знак «" + c + "» нельзя в имени файла";
            return null;
        }

        /// <summary>
        /// Каких полей не хватает меткам правила: «Фамилия», «Имя», «Отчество», «Группа»,
        /// «Дисциплина», «Номер», «Тема» — как поля окна сдачи. Пусто — имя собирается целиком.
        /// </summary>
        public static List<string> Missing(string rule, Values v)
        {
            var missing = new List<string>();
            foreach (string tag in UsedTags(rule))
            {
                string field = null;
                switch (tag)
                {
                    case "Фамилия": case "Имя": case "Отчество": case "Группа":
                    case "Дисциплина": case "Номер": case "Тема":
                        if (Value(tag, v).Length == 0) field = tag;
                        break;
                    case "ИО":
                        if (Blank(v.FirstName)) field = "Имя";
                        break;
                    case "Работа":
                        // Only a lab work carries its number in «Работа»; other kinds have their
                        // short name there.
                        if (v.Kind == WorkKind.Lab && Value("Номер", v).Length == 0) field = "Номер";
                        break;
                }
                if (field != null && !missing.Contains(field)) missing.Add(field);
            }
            return missing;
        }

        /// <summary>
        /// Имя по правилу. Метка без значения уходит вместе с разделителем перед ней (у первой —
        /// без него); текст до первой метки и после последней остаётся. Без пробелов
        /// (<paramref name="keepSpaces"/> = false) пробелы внутри значений становятся «_».
        /// Ни одного значения — пустая строка.
        /// </summary>
        public static string Build(string rule, Values v, bool translit, bool keepSpaces)
        {
            if (string.IsNullOrEmpty(rule)) return "";
            var sb = new StringBuilder();
            string prefix = null;
            int last = 0, kept = 0;
            foreach (Match m in TagRe.Matches(rule))
            {
                string literal = rule.Substring(last, m.Index - last);
                last = m.Index + m.Length;
                // Text before the first tag is the rule's prefix, kept whatever the values.
                if (prefix == null) { prefix = literal; literal = ""; }
                string tag = Canonical(m.Groups[1].Value);
                string value = tag == null ? "" : Clean(Value(tag, v), keepSpaces);
                if (value.Length == 0) continue;
                if (kept > 0) sb.Append(literal);
                sb.Append(value);
                kept++;
            }
            if (kept == 0) return "";
            string name = prefix + sb + rule.Substring(last);
            if (translit) name = Transliterate(name);
            return CourseStore.SafeFileName(name);
        }

        /// <summary>Имя файла без запрещённых знаков; пусто — ничего допустимого не осталось.</summary>
        public static string SafeName(string baseName)
        {
            return CourseStore.SafeFileName(baseName ?? "");
        }

        /// <summary>Тема с титула: «на тему «…»» или «Тема: …»; не нашлась — null.</summary>
        public static string DetectTopic(string head)
        {
            string text = Lines(head);
            foreach (Regex re in TopicRes)
            {
                Match m = re.Match(text);
                if (!m.Success) continue;
                string topic = Regex.Replace(m.Groups[1].Value, @"\s+", " ").Trim().TrimEnd('.');
                if (topic.Length > 0) return topic;
            }
            return null;
        }

        /// <summary>Дисциплина с титула: «по дисциплине «…»» или «Дисциплина: …»; не нашлась — "".</summary>
        public static string DetectCourse(string titleText)
        {
            string text = Lines(titleText);
            foreach (Regex re in CourseRes)
            {
                Match m = re.Match(text);
                if (!m.Success) continue;
                string course = Regex.Replace(m.Groups[1].Value, @"\s+", " ").Trim().TrimEnd('.');
                if (course.Length > 0) return course;
            }
            return "";
        }

        /// <summary>Титул называет работу практической: «практическая работа», «практическое занятие».</summary>
        public static bool IsPractical(string titleText)
        {
            return Regex.IsMatch(titleText ?? "", @"практическ\w*\s+(работ|заняти)", RegexOptions.IgnoreCase);
        }

        private static readonly Regex TagRe = new Regex(@"\{([^{}]*)\}");

        private static readonly Regex[] TopicRes =
        {
            new Regex(@"на\s+тему\s*:?\s*[«""“]([^»""”]+)[»""”]", RegexOptions.IgnoreCase),
            new Regex(@"^\s*тема(?:\s+работы)?\s*:\s*[«""“]?([^\n]+?)[»""”]?\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline),
            new Regex(@"на\s+тему\s*:?\s*([^\n«""“»""”]+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline),
        };

        private static readonly Regex[] CourseRes =
        {
            new Regex(@"по\s+(?:дисциплине|МДК|междисциплинарному\s+курсу)\s*:?\s*[«""“]([^»""”]+)[»""”]", RegexOptions.IgnoreCase),
            new Regex(@"^\s*дисциплина\s*:\s*[«""“]?([^\n]+?)[»""”]?\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline),
            new Regex(@"по\s+(?:дисциплине|междисциплинарному\s+курсу)\s*:?\s*([^\n«""“»""”]+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline),
        };

        // Абзацы, разрывы строк и концы ячеек Word — переводы строки.
        private static string Lines(string text)
        {
            return (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\v', '\n').Replace('\a', '\n');
        }

        private static bool Blank(string s) { return string.IsNullOrWhiteSpace(s); }

        private static string Canonical(string tag)
        {
            string t = (tag ?? "").Trim();
            foreach (string known in Tags)
                if (string.Equals(known, t, StringComparison.OrdinalIgnoreCase)) return known;
            return null;
        }

        private static string Value(string tag, Values v)
        {
            switch (tag)
            {
                case "Фамилия": return Trim(v.LastName);
                case "Имя": return Trim(v.FirstName);
                case "Отчество": return Trim(v.MiddleName);
                case "ИО": return Initial(v.FirstName) + Initial(v.MiddleName);
                case "Группа": return Trim(v.Group);
                case "Дисциплина": return Trim(v.Course);
                case "Номер": return Trim(v.Number).TrimStart('№', 'N', ' ').Trim();
                case "Тема": return Trim(v.Topic);
                case "Год": return Trim(v.Year);
                case "Вид": return KindWord(v);
                case "Работа": return v.Kind == WorkKind.Lab ? KindWord(v) + Value("Номер", v) : KindWord(v);
                default: return "";
            }
        }

        // «ЛР» или «ПР» у лабораторной, короткое название у прочих, пусто без вида.
        private static string KindWord(Values v)
        {
            if (v.Kind == WorkKind.Unknown) return "";
            if (v.Kind == WorkKind.Lab) return v.Practical ? "ПР" : "ЛР";
            return WorkKinds.Short(v.Kind);
        }

        private static string Trim(string s) { return (s ?? "").Trim(); }

        private static string Initial(string s)
        {
            s = Trim(s);
            return s.Length > 0 ? s.Substring(0, 1).ToUpperInvariant() : "";
        }

        // Значение без запрещённых в имени файла знаков и со схлопнутыми пробелами.
        private static string Clean(string value, bool keepSpaces)
        {
            string s = CourseStore.SafeFileName(value, 400);
            return keepSpaces ? s : s.Replace(' ', '_');
        }

        private static readonly string[] Latin =
        {
            "a", "b", "v", "g", "d", "e", "zh", "z", "i", "j", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u",
            "f", "x", "cz", "ch", "sh", "shh", "", "y", "", "e", "yu", "ya"
        };

        /// <summary>
        /// Латиница по ГОСТ 7.79-2000, система Б: «ж» → zh, «х» → x, «ц» → c перед i, e, y, j,
        /// иначе cz, «щ» → shh, «ё» → yo. Знаки ` и `` (ъ, ь, ы, э) в имени файла опущены.
        /// </summary>
        internal static string Transliterate(string text)
        {
            var sb = new StringBuilder(text.Length * 2);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                string latin = Letter(c);
                if (latin == null) { sb.Append(c); continue; }
                if (char.ToLowerInvariant(c) == 'ц')
                {
                    string next = i + 1 < text.Length ? Letter(text[i + 1]) : null;
                    if (next != null && next.Length > 0 && "iejy".IndexOf(next[0]) >= 0) latin = "c";
                }
                if (latin.Length > 0 && char.IsUpper(c))
                {
                    // An abbreviation («ЩИ», «ЖКХ») stays upper case; a capitalised word gets only
                    // its first Latin letter upper.
                    bool nextUpper = i + 1 < text.Length && char.IsUpper(text[i + 1]);
                    bool prevUpper = i > 0 && char.IsUpper(text[i - 1]);
                    bool nextLower = i + 1 < text.Length && char.IsLower(text[i + 1]);
                    latin = nextUpper || prevUpper && !nextLower ? latin.ToUpperInvariant()
                        : char.ToUpperInvariant(latin[0]) + latin.Substring(1);
                }
                sb.Append(latin);
            }
            return sb.ToString();
        }

        // Латиница одной русской буквы без учёта регистра; не русская буква — null.
        private static string Letter(char c)
        {
            char l = char.ToLowerInvariant(c);
            if (l == 'ё') return "yo";
            return l >= 'а' && l <= 'я' ? Latin[l - 'а'] : null;
        }
    }
}
