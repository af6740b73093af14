/*
 * Holds the result of a formatting check as a data contract and turns it into text for display.
 * The constructor and the deserialization hook both create the section, missing and issue lists.
 * Levels is not created by either, so it stays null unless assigned, and both renderers treat it
 * as optional. ToText builds the full multi-line report, and ShortLine builds a one-phrase count
 * summary from the same lists.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace WindowCapture.Models {

    /// <summary>
    /// Итог проверки оформления работы: какие разделы есть (и каким именем они найдены в работе),
    /// каких не хватает, и накопившиеся замечания.
    /// </summary>
    [DataContract]
    public class DocumentReview {

        [DataMember(Name = "sections")] public List<SectionState> Sections { get; set; }
        [DataMember(Name = "missing")] public List<string> Missing { get; set; }
        [DataMember(Name = "issues")] public List<string> Issues { get; set; }
        /// <summary>Степень каждого замечания того же порядка (critical|major|minor).</summary>
        [DataMember(Name = "levels")] public List<string> Levels { get; set; }
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "summary")] public string Summary { get; set; }

        public DocumentReview() {
            Sections = new List<SectionState>();
            Missing = new List<string>();
            Issues = new List<string>();
        }

        /// <summary>
        /// The data contract serializer does not run the constructor, so this hook creates the
        /// lists before member values are applied. Lists absent from the payload then come out
        /// empty instead of null.
        /// </summary>
        [OnDeserializing]
        private void Defaults(StreamingContext ctx) {
            Sections = new List<SectionState>();
            Missing = new List<string>();
            Issues = new List<string>();
        }

        /// <summary>Группы замечаний по степени.</summary>
        private static readonly string[][] IssueGroups = new[] {
            new[] { "critical", "СЕРЬЁЗНОЕ — из-за этого работу могут вернуть" },
            new[] { "major",    "СТОИТ ПОПРАВИТЬ" },
            new[] { "minor",    "МЕЛОЧИ — по желанию" }
        };

        /// <summary>Человекочитаемый отчёт.</summary>
        public string ToText() {
            var sb = new StringBuilder();
            if (Sections != null && Sections.Count > 0) {
                sb.AppendLine("РАЗДЕЛЫ");
                foreach (var s in Sections) {
                    if (s == null) continue;
                    sb.Append(s.Present ? "  есть   " : "  НЕТ    ").Append(s.Name);
                    // The name found in the work is shown only when it differs from Name ignoring
                    // case: "INTRODUCTION" against "Introduction" prints nothing extra.
                    if (s.Present && !string.IsNullOrEmpty(s.Found)
                            && !string.Equals(s.Found, s.Name, System.StringComparison.OrdinalIgnoreCase))
                        sb.Append("  (в работе: ").Append(s.Found).Append(')');
                    if (!string.IsNullOrEmpty(s.Note)) sb.Append("  — ").Append(s.Note);
                    sb.AppendLine();
                }
            }
            if (Issues != null && Issues.Count > 0) {
                // Levels are used only when they match Issues one to one; for example, three
                // issues with two levels fall back to the flat ungraded list.
                bool graded = Levels != null && Levels.Count == Issues.Count;
                if (!graded) {
                    sb.AppendLine();
                    sb.AppendLine("ЗАМЕЧАНИЯ");
                    foreach (string issue in Issues) {
                        if (string.IsNullOrEmpty(issue)) continue;
                        sb.Append("  • ").AppendLine(issue);
                    }
                } else {
                    foreach (var group in IssueGroups) {
                        var bucket = new List<string>();
                        // Each group rescans every issue, so issues keep their original order
                        // within a level, and a level with no non-empty issues gets no heading.
                        for (int i = 0; i < Issues.Count; i++)
                            if (Levels[i] == group[0] && !string.IsNullOrEmpty(Issues[i]))
                                bucket.Add(Issues[i]);
                        if (bucket.Count == 0) continue;
                        sb.AppendLine();
                        sb.AppendLine(group[1]);
                        foreach (var issue in bucket) {
                            sb.Append("  • ").AppendLine(issue);
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(Summary)) { sb.AppendLine(); sb.AppendLine(Summary); }
            // TrimEnd removes the newline left by the last AppendLine, and the result is empty
            // when there is nothing to report.
            return sb.ToString().TrimEnd();
        }

        /// <summary>Одна фраза для кнопки.</summary>
        public string ShortLine() {
            // Null lists count as zero, so a review with nothing set reads as complete.
            int missingN = Missing != null ? Missing.Count : 0;
            int issuesN = Issues != null ? Issues.Count : 0;
            if (missingN == 0 && issuesN == 0) return "Всё на месте";
            var sb = new StringBuilder();
            if (missingN > 0) sb.Append("не хватает разделов: ").Append(missingN);
            if (issuesN > 0) {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append("замечаний: ").Append(issuesN);
                // Example: one missing section and levels critical, minor, critical for three
                // issues give "не хватает разделов: 1, замечаний: 3, серьёзных: 2".
                if (Levels != null && Levels.Count == issuesN) {
                    int critical = Levels.FindAll(l => l == "critical").Count;
                    sb.Append(critical > 0 ? ", серьёзных: " + critical : ", серьёзных нет");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// One expected section: Name is the expected heading, Found is the heading as it appears
        /// in the work, and Note is an optional remark.
        /// </summary>
        [DataContract]
        public class SectionState {
            [DataMember(Name = "name")] public string Name { get; set; }
            [DataMember(Name = "present")] public bool Present { get; set; }
            [DataMember(Name = "found")] public string Found { get; set; }
            [DataMember(Name = "note")] public string Note { get; set; }
        }
    }
}
