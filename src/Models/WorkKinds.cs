using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WindowCapture.Models
{
    /// <summary>
    /// Названия, коды и признаки видов работ: код — для сервера и свойства документа
    /// «AutoformatWorkKind», названия — для окон, распознавание — по тексту титула.
    /// </summary>
    public static class WorkKinds
    {
        /// <summary>Виды, которые человек выбирает сам, в порядке кнопок.</summary>
        public static IEnumerable<WorkKind> All
        {
            get { return new[] { WorkKind.Lab, WorkKind.Practice, WorkKind.Course, WorkKind.Thesis, WorkKind.Essay }; }
        }

        /// <summary>Код вида: «lab», «course»…; у Unknown — пустая строка.</summary>
        public static string Code(WorkKind kind)
        {
            switch (kind)
            {
                case WorkKind.Lab: return "lab";
                case WorkKind.Practice: return "practice";
                case WorkKind.Course: return "course";
                case WorkKind.Thesis: return "thesis";
                case WorkKind.Essay: return "essay";
                case WorkKind.Report: return "report";
                default: return "";
            }
        }

        /// <summary>Вид по коду без учёта регистра; пустой или чужой код — Unknown.</summary>
        public static WorkKind FromCode(string code)
        {
            string c = (code ?? "").Trim().ToLowerInvariant();
            if (c.Length == 0) return WorkKind.Unknown;
            foreach (WorkKind kind in new[] { WorkKind.Lab, WorkKind.Practice, WorkKind.Course, WorkKind.Thesis, WorkKind.Essay, WorkKind.Report })
                if (Code(kind) == c) return kind;
            return WorkKind.Unknown;
        }

        /// <summary>Полное название — на кнопке выбора и в сообщениях проверки.</summary>
        public static string Title(WorkKind kind)
        {
            switch (kind)
            {
                case WorkKind.Lab: return "Лабораторная или практическая работа";
                case WorkKind.Practice: return "Отчёт по практике";
                case WorkKind.Course: return "Курсовая работа или проект";
                case WorkKind.Thesis: return "Выпускная квалификационная работа";
                case WorkKind.Essay: return "Реферат или доклад";
                case WorkKind.Report: return "Отчёт";
                default: return "Вид не выбран";
            }
        }

        /// <summary>Короткое название: «Лабораторная», «Курсовая», «ВКР».</summary>
        public static string Short(WorkKind kind)
        {
            switch (kind)
            {
                case WorkKind.Lab: return "Лабораторная";
                case WorkKind.Practice: return "Практика";
                case WorkKind.Course: return "Курсовая";
                case WorkKind.Thesis: return "ВКР";
                case WorkKind.Essay: return "Реферат";
                case WorkKind.Report: return "Отчёт";
                default: return "Работа";
            }
        }

        /// <summary>Одно предложение пояснения под кнопкой вида.</summary>
        public static string Hint(WorkKind kind)
        {
            switch (kind)
            {
                case WorkKind.Lab: return "Цель, ход работы со снимками и вывод; введение и список литературы не обязательны";
                case WorkKind.Practice: return "Учебная, производственная или преддипломная практика: содержание, введение, заключение, источники";
                case WorkKind.Course: return "Содержание, введение, главы, заключение и около двадцати источников; есть защита";
                case WorkKind.Thesis: return "Дипломная работа: полный набор разделов, около сорока источников, доклад и презентация к защите";
                case WorkKind.Essay: return "Содержание, введение, заключение и список из десятка источников";
                case WorkKind.Report: return "Отчёт без особых требований к разделам";
                default: return "";
            }
        }

        /// <summary>
        /// Заголовок заключительного раздела: у лабораторной и у работы без известного вида
        /// «Вывод» (так его пишет и ищет проверка раскладки), у прочих «Заключение».
        /// </summary>
        public static string ConclusionTitle(WorkKind kind)
        {
            return kind == WorkKind.Lab || kind == WorkKind.Unknown ? "Вывод" : "Заключение";
        }

        /// <summary>Сколько источников обычно ждут от работы такого вида.</summary>
        public static int DefaultSources(WorkKind kind)
        {
            switch (kind)
            {
                case WorkKind.Lab: return 5;
                case WorkKind.Practice: return 10;
                case WorkKind.Course: return 20;
                case WorkKind.Thesis: return 40;
                case WorkKind.Essay: return 10;
                default: return 12;
            }
        }

        /// <summary>Работу защищают: курсовая, ВКР и отчёт по практике.</summary>
        public static bool HasDefense(WorkKind kind)
        {
            return kind == WorkKind.Course || kind == WorkKind.Thesis || kind == WorkKind.Practice;
        }

        /// <summary>
        /// Вид по тексту титула (или начала работы): берётся вид, чьё название встречается в
        /// тексте раньше прочих — строка вида на титуле стоит выше, чем упоминания в тексте.
        /// Ничего не нашлось — Unknown.
        /// </summary>
        public static WorkKind Detect(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return WorkKind.Unknown;
            WorkKind found = WorkKind.Unknown;
            int at = int.MaxValue;
            foreach (KeyValuePair<WorkKind, Regex> pattern in Patterns)
            {
                Match m = pattern.Value.Match(text);
                // Strictly earlier only, so on a tie the kind listed first wins.
                if (m.Success && m.Index < at) { at = m.Index; found = pattern.Key; }
            }
            return found;
        }

        /// <summary>Номер работы с титула: «лабораторная работа № 3» → «3»; нет номера — null.</summary>
        public static string DetectNumber(string head)
        {
            if (string.IsNullOrWhiteSpace(head)) return null;
            Match m = NumberAfterWork.Match(head);
            if (!m.Success) m = NumberAfterShort.Match(head);
            return m.Success ? m.Groups[1].Value.TrimEnd('.', '-') : null;
        }

        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // Сокращения ЛР, ПР и ВКР — только заглавными: «пр.» в адресе на титуле — проспект.
        private static readonly KeyValuePair<WorkKind, Regex>[] Patterns =
        {
            new KeyValuePair<WorkKind, Regex>(WorkKind.Thesis, new Regex(
                @"выпускн\w*\s+квалификационн|дипломн\w*\s+(работ|проект)|(?<!\p{L})(?-i:ВКР)(?!\p{L})", Options)),
            new KeyValuePair<WorkKind, Regex>(WorkKind.Course, new Regex(
                @"курсов\w*\s+(работ|проект)", Options)),
            new KeyValuePair<WorkKind, Regex>(WorkKind.Lab, new Regex(
                @"(лабораторн|практическ)\w*\s+(работ|заняти)|(?<!\p{L})(?-i:ЛР|ПР)(?!\p{L})", Options)),
            new KeyValuePair<WorkKind, Regex>(WorkKind.Practice, new Regex(
                @"(?<!\p{L})практик(а|и|е|у|ой)?(?!\p{L})", Options)),
            new KeyValuePair<WorkKind, Regex>(WorkKind.Essay, new Regex(
                @"(?<!\p{L})(реферат|доклад)(?!\p{L})", Options)),
        };

        private static readonly Regex NumberAfterWork = new Regex(
            @"(?:работ\w*|заняти\w*)\s*№\s*([\p{L}\d][\p{L}\d.\-]*)", Options);

        private static readonly Regex NumberAfterShort = new Regex(
            @"(?<!\p{L})(?-i:ЛР|ПР)\s*№?\s*(\d+(?:\.\d+)*)", Options);
    }
}
