using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace WindowCapture.Models {
    [DataContract]
    public sealed class AssignmentStep {
        [DataMember(Name = "title")] public string Title { get; set; }
        [DataMember(Name = "instruction")] public string Instruction { get; set; }
        [DataMember(Name = "evidence")] public string Evidence { get; set; }
        [DataMember(Name = "source")] public string Source { get; set; }
        [DataMember(Name = "screenshot_required")] public bool ScreenshotRequired { get; set; }
        /// <summary>
        /// Evidence that is empty, repeats the instruction or starts with one of these stock
        /// phrases counts as self-check, not a visible result.
        /// </summary>
        public bool ManualEvidence { get { return string.IsNullOrWhiteSpace(Evidence) || Evidence == Instruction
                    || Evidence.StartsWith("Самопроверка:", StringComparison.OrdinalIgnoreCase)
                    || Evidence.StartsWith("Результат должен соответствовать требованию:", StringComparison.Ordinal)
                    || Evidence.StartsWith("Проверьте выполнение всего требования:", StringComparison.Ordinal); } }
        public string EvidenceForDisplay { get { return ManualEvidence ? "Самопроверка: подтвердите действия по инструкции. Отдельный видимый итог не задан; AI-проверка не расходует единицы." : Evidence; } }
        /// <summary>
        /// A shallow clone gives an independent copy here, since every member is a string or a
        /// bool.
        /// </summary>
        public AssignmentStep Copy() { return (AssignmentStep)MemberwiseClone(); }
        public override string ToString() { return Title ?? "Этап"; }
    }

    [DataContract]
    public sealed class AssignmentPlan {
        public const int InstructionLimit = 6000;
        [DataMember(Name = "title")] public string Title { get; set; }
        [DataMember(Name = "steps")] public List<AssignmentStep> Steps { get; set; }
        [DataMember(Name = "warnings")] public List<string> Warnings { get; set; }
        // Optional, so plans saved without it keep deserializing.
        [DataMember(Name = "discipline", EmitDefaultValue = false)] public string Discipline { get; set; }
        public string Validate() {
            if (string.IsNullOrWhiteSpace(Title) || Title.Length > 200) return "Укажите название работы (до 200 символов).";
            // A plan needs 1 to 120 steps. Each field needs visible text within its own character
            // limit.
            if (Steps == null || Steps.Count < 1 || Steps.Count > 120) return "В плане должно быть от 1 до 120 этапов.";
            foreach (var step in Steps) {
                if (step == null || !Valid(step.Title, 150) || !Valid(step.Instruction, InstructionLimit)
                    || !Valid(step.Evidence, 700) || !Valid(step.Source, 350))
                    return "Заполните название, действие, ожидаемый результат и источник каждого этапа.";
            }
            // Validate also replaces a null Warnings with an empty list, so later callers can rely
            // on it.
            if (Warnings == null) Warnings = new List<string>();
            // At most 20 warnings, none null and none over 700 characters.
            if (Warnings.Count > 20 || Warnings.Exists(delegate(string x) { return x == null || x.Length > 700; }))
                return "Неверный список замечаний.";
            return null;
        }
        static bool Valid(string s, int limit) { return !string.IsNullOrWhiteSpace(s) && s.Length <= limit; }
        // TextBox requires CRLF; JSON plans may contain LF only. Keep UI-only formatting canonical.
        public static string ForTextBox(string text) { return (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"); }

        // Exercise-title label words (lab / practical / control / ...). Used to recognise the label and
        // the type word and to detect a bare "label-only" topic.
        private const string TitleKind = "(?:(?:практическ|лабораторн|контрольн|самостоятельн|курсов|расчётно|расчетно)\\w*[\\s-]*(?:графическ\\w*\\s*)?(?:работ|заняти)\\w*|ПР|ЛР|КР|СР)";
        // ## heading: "Практическая работа N: topic", "Лабораторная работа №3 — topic", "ПР 2-3. тема".
        private static readonly Regex TitleRe = new Regex(
            "^(?:" + TitleKind + ")\\s*(?:№|N|No\\.?)?\\s*[-–]?\\s*(?<n>\\d{1,3}(?:[.,]\\d{1,2})?)\\b\\s*[.:—–-]*\\s*(?<rest>.*)$",
            RegexOptions.IgnoreCase);
        // "Цель работы: …" / "Цель: …" / "Цели работы: …" (working-method assignment labels).
        private static readonly Regex GoalRe = new Regex(
            @"(?:^|[\r\n.;]\s*)Цел[ьи](?:\s+(?:лабораторной\s+|практической\s+)?работы)?\s*[:—–-]\s*(?<g>[^\r\n]{10,600})",
            RegexOptions.IgnoreCase);

        // Splits a free-form title. With an explicit prefix: work number + topic after the marker
        // ("." ":" "—" "–" "-") — "Практическая работа 8: Планы" -> 8, Планы. Surrounding quotes and a
        // trailing period are trimmed. A bare "Практическая работа" yields no topic.
        public static void SplitTitle(string title, out string number, out string topic) {
            number = null; topic = null;
            // Whitespace is collapsed first, so a multi-line title matches TitleRe as one line.
            var t = Regex.Replace(title ?? "", @"\s+", " ").Trim();
            if (t.Length == 0) return;
            var mm = TitleRe.Match(t);
            if (mm.Success) {
                number = mm.Groups["n"].Value;
                t = mm.Groups["rest"].Value;
                // "ПР 2. Тема: Планы." gives number "2", then rest "Тема: Планы.", and after this
                // strip and the trims below, topic "Планы".
                t = Regex.Replace(t, @"^тема\s*[:.—–-]?\s*", "", RegexOptions.IgnoreCase);
            }
            t = t.Trim().Trim('«', '»', '"', '“', '”', ' ').Trim().TrimEnd('.');
            // A leftover that only names the kind of work is not a topic; the number, if found, is
            // still returned.
            if (Regex.IsMatch(t, @"^(задани\w*\s+(на|к|для|по)\s+(выполнени\w*\s+)?)?(практическ|лабораторн|контрольн|самостоятельн|курсов)\w*\s+(работ|заняти|проект)\w*$", RegexOptions.IgnoreCase))
                return;
            // Fragments shorter than 3 characters are dropped as noise.
            if (t.Length >= 3) topic = t;
        }

        // Work goal ("Цель работы: …") — from a separate step ("Цель работы:" title + text in the
        // instruction) or an Evidence/Warnings line — for the "Цель работы:" line of the cover page.
        public string Goal() {
            if (Steps == null) return null;
            foreach (var s in Steps) {
                if (s == null) continue;
                bool labelOnly = Regex.IsMatch((s.Title ?? "").Trim(), @"^цел[ьи](\s+работы)?\s*[:.]?$", RegexOptions.IgnoreCase);
                // Instruction is searched before Source and Title, so an explicit "Цель: …" there
                // wins.
                foreach (var c in new[] { s.Instruction, s.Source, s.Title }) {
                    var m = GoalRe.Match(c ?? "");
                    if (m.Success) return Sentence(m.Groups["g"].Value);
                }
                // When the title is only the label "Цель работы", the whole instruction is taken
                // as the goal.
                if (labelOnly && !string.IsNullOrWhiteSpace(s.Instruction)) return Sentence(s.Instruction);
            }
            // Warnings are the fallback only when no step yields a goal.
            return Labelled(@"Цел[ьи](?:\s+(?:лабораторной\s+|практической\s+)?работы)?");
        }

        // Text of the first "label: text" from Warnings (a lenient parser stashes such lines there).
        // Source-context warnings are prefixed with ContextPrefix. Strip it before the normal label
        // search so marker-like text inside an unknown section title cannot cross its boundary, then
        // prefer a label from source context over isolated model text.
        const string ContextPrefix = "Контекст и критерии из исходника (сверьте отдельно):";
        private string Labelled(string label) {
            if (Warnings == null) return null;
            // The lazy capture ends at the next "Word:" label: a capitalised word, up to two
            // lowercase words, then a colon. That part is case-sensitive (?-i:) so lowercase prose
            // before a colon does not cut the value. The lookbehind stops a match inside a longer
            // word.
            var labelRe = new Regex("(?<![\\p{L}])" + label + @"\s*[:—–-]\s*(?<g>.+?)(?=\s+(?-i:[А-ЯЁA-Z][а-яёa-z]+(?:\s+[а-яёa-z]+){0,2})\s*:|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var context = new List<string>();
            foreach (var w in Warnings) if (w != null && w.StartsWith(ContextPrefix, StringComparison.Ordinal))
                    context.Add(w.Substring(ContextPrefix.Length).Trim());
            var ordered = new List<string>();
            // The joined context text goes first, so a label found there wins over the same label
            // in other warnings.
            if (context.Count > 0) ordered.Add(string.Join(" ", context.ToArray()));
            ordered.AddRange(Warnings);
            foreach (var w in ordered) {
                // Line breaks become spaces, so one value can span lines and $ only marks the end
                // of the whole warning.
                var m = labelRe.Match((w ?? "").Replace("\r", " ").Replace("\n", " "));
                if (m.Success && m.Groups["g"].Value.Trim().Length >= 3) return Sentence(m.Groups["g"].Value);
            }
            return null;
        }

        // Bare topic for "Тема работы:": from the title after the lab/practical number, else from the
        // model-extracted "Тема: …" (strip the trailing period and quotes).
        public string Topic() {
            string n, top; SplitTitle(Title, out n, out top);
            if (!string.IsNullOrWhiteSpace(top)) return top;
            var w = Labelled(@"Тема(?:\s+(?:лабораторной\s+|практической\s+)?работы)?");
            return string.IsNullOrWhiteSpace(w) ? null : w.TrimEnd('.').Trim('«', '»', '"', ' ');
        }

        // Numbered "Задание" task statements for the cover page. Skip the work goal, both as a
        // structured step and as an instruction starting with "Цели:/Цель:".
        public List<string> TaskLines() {
            var lines = new List<string>();
            if (Steps == null) return lines;
            foreach (var s in Steps) {
                if (s == null || string.IsNullOrWhiteSpace(s.Instruction)) continue;
                if (Regex.IsMatch((s.Title ?? "").Trim(), @"^цел[ьи](\s+работы)?\s*[:.]?$",
                        RegexOptions.IgnoreCase) ||
                    Regex.IsMatch(s.Instruction.Trim(), @"^Цел[ьи](\s+работы)?\s*[:—–-]",
                        RegexOptions.IgnoreCase))
                    continue;
                // Any original leading number such as "3) " is removed, so the list stays 1, 2, 3…
                // after goal steps are skipped.
                var txt = Regex.Replace(s.Instruction.Trim(), @"^\d{1,3}\s*[.)]\s*", "");
                lines.Add((lines.Count + 1) + ". " + txt);
            }
            return lines;
        }

        static string Sentence(string value) {
            string t = Regex.Replace(value ?? "", @"\s+", " ").Trim().TrimEnd(';', ',');
            if (t.Length == 0) return null;
            // "изучить циклы;" becomes "Изучить циклы.", since trailing ';' and ',' go and a
            // period is added. Empty input gives null.
            t = char.ToUpper(t[0]) + t.Substring(1);
            return (t.EndsWith(".") || t.EndsWith("!")) ? t : t + ".";
        }

        public AssignmentPlan Copy() {
            return new AssignmentPlan {
                Title = Title,
                Discipline = Discipline,
                Steps = Steps.ConvertAll(delegate(AssignmentStep s) { return s.Copy(); }),
                Warnings = new List<string>(Warnings ?? new List<string>())
            };
        }
    }

    [DataContract]
    public sealed class AssignmentCheck {
        [DataMember(Name = "status")] public string Status { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
        [DataMember(Name = "suggestion")] public string Suggestion { get; set; }
        /// <summary>
        /// Suggestion may be empty but not null; Message must have visible text. Both are capped at
        /// 700 characters.
        /// </summary>
        public bool IsValid { get { return (Status == "complete" || Status == "incomplete" || Status == "uncertain") && !string.IsNullOrWhiteSpace(Message) && Message.Length <= 700 && Suggestion != null && Suggestion.Length <= 700; } }
    }

    [DataContract]
    public sealed class AssignmentImage {
        [DataMember(Name = "image")] public string Image { get; set; }
        [DataMember(Name = "mime")] public string Mime { get; set; }
    }
}
