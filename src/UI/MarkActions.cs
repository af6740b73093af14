using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using WindowCapture.App;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>Выбранный для вставки объект (документ) вместе с тем, как он выбран.</summary>
    public sealed class Match<T>
    {
        public T Info;
        public MatchSelection Selection;
        public Match() { Selection = new MatchSelection(); }
        public Match(T info, MatchSelection selection) { Info = info; Selection = selection ?? new MatchSelection(); }
    }

    /// <summary>
    /// Как выбрано место быстрой вставки: заголовок закладки документа и этап активного задания,
    /// к которому относится снимок. По этим полям WordIntegration.ResolveHeadingScopeForAction
    /// находит раздел, а RememberInsertedSubtask закрепляет заголовок за этапом.
    /// </summary>
    public sealed class MatchSelection
    {
        /// <summary>Заголовок, на который указала закладка выбора документа; null — не указала.</summary>
        public string HeadingKey;
        /// <summary>Заголовок, под которым уже лежат рисунки этого этапа.</summary>
        public string SubtaskHeadingScopeKey;
        public bool SubtaskHeadingAssigned;
        /// <summary>Этап взят как текущий из оставшихся, а не назван в ответе модели.</summary>
        public bool SubtaskAssignmentFromRemainder;
        /// <summary>Название этапа короткое и может стоять отдельным заголовком.</summary>
        public bool SubtaskIsStandaloneHeading;
        /// <summary>Название этапа задания.</summary>
        public string AssignmentUsedTitleName;
        /// <summary>Место этапа в задании: «Задание N».</summary>
        public string AssignmentUsedTitleLocation;
        /// <summary>Ключ задания (его название без регистра и знаков).</summary>
        public string SubtaskAssignmentId;
        /// <summary>Номер этапа с 1; 0 — задания нет.</summary>
        public int SubtaskTitleOrdinal;
        /// <summary>Ключ этапа «задание#номер»; null — снимок не относится к заданию.</summary>
        public string SubtaskState;

        /// <summary>
        /// Этап активного задания для снимка: тот, что назван в ответе модели («задание 3» или
        /// название этапа), иначе текущий. Без активного задания — пустой выбор.
        /// </summary>
        public static MatchSelection ForAssignment(string aiText)
        {
            var selection = new MatchSelection();
            AssignmentProgress progress = AssignmentManager.Progress;
            if (!AssignmentManager.Active || progress == null || progress.Plan == null || progress.Plan.Steps == null || progress.Plan.Steps.Count == 0)
                return selection;
            List<AssignmentStep> steps = progress.Plan.Steps;
            int index = -1;
            string text = (aiText ?? "").ToLowerInvariant().Replace('ё', 'е');
            Match named = Regex.Match(text, @"(?:задани[ея]|этап\w*)\s*№?\s*(\d{1,3})\b");
            if (named.Success && int.Parse(named.Groups[1].Value) >= 1 && int.Parse(named.Groups[1].Value) <= steps.Count)
                index = int.Parse(named.Groups[1].Value) - 1;
            for (int i = 0; i < steps.Count && index < 0; i++)
            {
                string title = WordIntegration.HeadingKeyOf(steps[i] == null ? null : steps[i].Title);
                if (title != null && title.Length >= 6 && (" " + Regex.Replace(text, @"[^\p{L}\p{Nd}]+", " ") + " ").Contains(" " + title + " ")) index = i;
            }
            selection.SubtaskAssignmentFromRemainder = index < 0;
            if (index < 0) index = Math.Max(0, Math.Min(steps.Count - 1, progress.Current));
            AssignmentStep step = steps[index];
            string name = step == null ? "" : (step.Title ?? "").Trim();
            selection.SubtaskAssignmentId = WordIntegration.HeadingKeyOf(progress.Plan.Title) ?? "задание";
            selection.SubtaskTitleOrdinal = index + 1;
            selection.AssignmentUsedTitleName = name;
            selection.AssignmentUsedTitleLocation = "Задание " + (index + 1);
            selection.SubtaskIsStandaloneHeading = name.Length > 0 && name.Length <= 90 && !Regex.IsMatch(name, @"[.;:!?…]$");
            selection.SubtaskState = selection.SubtaskAssignmentId + "#" + selection.SubtaskTitleOrdinal;
            selection.SubtaskHeadingScopeKey = WordIntegration.SubtaskHeadingKey(selection.SubtaskState);
            selection.SubtaskHeadingAssigned = selection.SubtaskHeadingScopeKey != null;
            return selection;
        }
    }

    /// <summary>
    /// Вносит в документ то, что модель предложила для текста: находит или создаёт раздел и
    /// добавляет в его конец абзацы, которых там ещё нет. Курсор уже стоит в конце раздела
    /// (WordIntegration.ApplyHeadingScope), когда раздел найден.
    /// </summary>
    public static class TextualMarkActionExecutor
    {
        /// <summary>
        /// Возвращает, что стало с разделом: «найден», «найден по указанию», «создан» или null,
        /// когда раздела нет и создать его нельзя. <paramref name="context"/> — текст найденного
        /// раздела (null — не найден): абзацы, которые в нём уже есть, не повторяются.
        /// </summary>
        public static string Apply(object documentObject, List<TextualMark> actions, List<TextualMark> synthesizableSpecs,
            string context, string subtaskState, out string nirBodyFeedback, out string nirHeadingFeedback)
        {
            nirBodyFeedback = null;
            nirHeadingFeedback = null;
            string headingAction = null;
            string why;
            if (context != null)
            {
                headingAction = "найден";
                nirHeadingFeedback = "раздел найден";
            }
            else if (synthesizableSpecs != null && synthesizableSpecs.Count > 0)
            {
                string title = synthesizableSpecs[0].Text;
                WordIntegration.HeadingScope scope = WordIntegration.FindHeadingScope(documentObject, new List<string> { title });
                if (scope != null)
                {
                    WordIntegration.ApplyHeadingScope(scope);
                    context = scope.Context;
                    headingAction = "найден по указанию";
                    nirHeadingFeedback = "раздел «" + scope.Title + "» найден";
                }
                else if (WordIntegration.AddParagraphAtCursor(documentObject, title, true, out why))
                {
                    context = title;
                    headingAction = "создан";
                    nirHeadingFeedback = "раздел «" + title + "» создан";
                }
                else nirHeadingFeedback = "раздел «" + title + "» не создан: " + why;
            }
            else nirHeadingFeedback = "раздел не найден, абзацы идут к курсору";

            int added = 0, known = 0, failed = 0;
            string have = Normalize(context);
            foreach (TextualMark action in actions ?? new List<TextualMark>())
            {
                if (action.Kind != TextualMarkKind.Body) continue;
                string paragraph = Normalize(action.Text);
                if (paragraph.Length == 0) continue;
                if (have.Contains(paragraph)) { known++; continue; }
                if (WordIntegration.AddParagraphAtCursor(documentObject, action.Text, false, out why)) { added++; have += " " + paragraph; }
                else { failed++; nirBodyFeedback = "абзац не добавлен: " + why; }
            }
            if (failed == 0) nirBodyFeedback = added > 0 ? "добавлено абзацев: " + added : known > 0 ? "абзацы уже есть в разделе" : null;
            PerformanceLogger.Event("разметка", "действия модели{0}: {1}; {2}", string.IsNullOrEmpty(subtaskState) ? "" : " (этап " + subtaskState + ")",
                nirHeadingFeedback ?? "-", nirBodyFeedback ?? "абзацев нет");
            return headingAction;
        }

        private static string Normalize(string text)
        {
            return Regex.Replace((text ?? "").ToLowerInvariant().Replace('ё', 'е'), @"[^\p{L}\p{Nd}]+", " ").Trim();
        }
    }

    /// <summary>
    /// Журнал внесённых в документы действий модели (%APPDATA%\WindowCapture\mark_actions.log).
    /// Те же действия в том же документе и этапе второй раз не записываются.
    /// </summary>
    public static class MarkActionLog
    {
        internal static string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowCapture", "mark_actions.log");
        private static readonly HashSet<string> recorded = new HashSet<string>();

        /// <summary>false — такая запись уже есть (повтор) или журнал не записался.</summary>
        public static bool RecordApplied(TextualMarkExtractResult observations, object documentObject, string subtaskState, string nirHeadingAction)
        {
            if (observations == null) return false;
            string document = Com.GetString(documentObject, "FullName");
            var what = new StringBuilder();
            foreach (TextualMark m in observations.SynthesizableSpecs) what.Append(m).Append(" | ");
            foreach (TextualMark m in observations.Actions) what.Append(m).Append(" | ");
            string key = document + "\n" + subtaskState + "\n" + what;
            lock (recorded)
            {
                if (recorded.Contains(key)) return false;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + document + "\t" +
                        (subtaskState ?? "-") + "\t" + (nirHeadingAction ?? "раздела нет") + "\t" + what.ToString().TrimEnd(' ', '|') + "\r\n", Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    PerformanceLogger.Event("разметка", "журнал действий не записан: {0}", ex.Message);
                    return false;
                }
                recorded.Add(key);
            }
            return true;
        }
    }

    /// <summary>
    /// Файл отзывов модели о документе: запись на каждый снимок, в котором модель что-то
    /// предложила для текста. Кандидаты — прежние записи этого документа с тем же текстом.
    /// </summary>
    public sealed class FeedbackFile
    {
        public string Path;
        public string Document;
        public Dictionary<string, object> Fields;
        /// <summary>Сколько раз такая запись уже была для этого документа.</summary>
        public int Matches;
    }

    public static class DocumentFeedback
    {
        internal static string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowCapture", "feedback");

        /// <summary>
        /// Открывает текстовый файл отзывов <paramref name="name"/> (feedback\name.txt) и выбирает
        /// в нём прежние записи этого документа с теми же полями. Запись добавляет
        /// ModelFeedbackContext.AnnotateCandidates.
        /// </summary>
        public static FeedbackFile OpenTextSelectFile(this WordDocumentInfo document, string name, Dictionary<string, object> fields)
        {
            var file = new FeedbackFile
            {
                Path = Path.Combine(Folder, Regex.Replace(name ?? "feedback", @"[^\w.-]+", "_") + ".txt"),
                Document = document == null ? "" : (string.IsNullOrEmpty(document.FullPath) ? document.Name : document.FullPath),
                Fields = fields ?? new Dictionary<string, object>()
            };
            if (!File.Exists(file.Path)) return file;
            string head = "=== документ: " + file.Document;
            string current = null;
            foreach (string line in File.ReadAllLines(file.Path, Encoding.UTF8))
            {
                if (line.StartsWith("=== ", StringComparison.Ordinal)) { current = line; continue; }
                if (current == null || !current.EndsWith(head.Substring(4), StringComparison.Ordinal)) continue;
                foreach (var f in file.Fields)
                    if (line == f.Key + ": " + Flat(f.Value)) file.Matches++;
            }
            return file;
        }

        internal static string Flat(object value)
        {
            return Regex.Replace(Convert.ToString(value) ?? "", @"\s*[\r\n]+\s*", " ").Trim();
        }
    }
}

namespace WindowCapture.UI.Mark
{
    /// <summary>
    /// Что модель сказала о документе, в виде, пригодном для записи: наблюдения (абзацы и
    /// разделы из ответа), их XML и запись в файл отзывов вместе с разметкой снимка.
    /// </summary>
    public static class ModelFeedbackContext
    {
        /// <summary>Наблюдения для документа: разделы, затем абзацы.</summary>
        public static List<TextualMark> Observations(TextualMarkExtractResult observations)
        {
            var list = new List<TextualMark>();
            if (observations == null) return list;
            list.AddRange(observations.SynthesizableSpecs);
            foreach (TextualMark a in observations.Actions) if (a.Kind != TextualMarkKind.SymbolComment) list.Add(a);
            return list;
        }

        /// <summary>Наблюдения одной строкой XML: &lt;observations&gt;&lt;observation kind="…"&gt;текст&lt;/observation&gt;…</summary>
        public static string InlineMetadataXml(List<TextualMark> observations)
        {
            var sb = new StringBuilder("<observations count=\"" + (observations == null ? 0 : observations.Count) + "\">");
            if (observations != null)
                foreach (TextualMark o in observations)
                    sb.Append("<observation kind=\"").Append(o.Kind == TextualMarkKind.Heading ? "heading" : "body").Append("\">")
                      .Append(SecurityElement.Escape(o.Text ?? "")).Append("</observation>");
            return sb.Append("</observations>").ToString();
        }

        /// <summary>
        /// Дописывает в файл отзывов запись снимка: поля, разметку пользователя и область
        /// внимания. Повтор прежней записи помечается.
        /// </summary>
        public static void AnnotateCandidates(FeedbackFile candidates, string observationText, bool? marked, List<string> marks, Rectangle? focus)
        {
            if (candidates == null) return;
            var sb = new StringBuilder();
            sb.Append("=== ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(" === документ: ").Append(candidates.Document).Append("\r\n");
            foreach (var f in candidates.Fields) sb.Append(f.Key).Append(": ").Append(DocumentFeedback.Flat(f.Value)).Append("\r\n");
            if (!candidates.Fields.ContainsKey("feedback_text")) sb.Append("feedback_text: ").Append(DocumentFeedback.Flat(observationText)).Append("\r\n");
            sb.Append("marked: ").Append(marked == null ? "неизвестно" : marked.Value ? "да" : "нет").Append("\r\n");
            if (marks != null && marks.Count > 0) sb.Append("marks: ").Append(string.Join("; ", marks)).Append("\r\n");
            if (focus != null) sb.Append("focus: ").Append(focus.Value.X).Append(',').Append(focus.Value.Y).Append(' ')
                .Append(focus.Value.Width).Append('x').Append(focus.Value.Height).Append("\r\n");
            if (candidates.Matches > 0) sb.Append("repeat: ").Append(candidates.Matches).Append("\r\n");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(candidates.Path));
                File.AppendAllText(candidates.Path, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex) { PerformanceLogger.Event("разметка", "отзыв модели не записан: {0}", ex.Message); }
        }
    }
}
