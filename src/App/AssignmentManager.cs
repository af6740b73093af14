/*
 * Tracks one study assignment in static state: a plan of steps, the current step index, per-step
 * marks, and the auto-check and compact flags. Progress is read lazily from a JSON file under the
 * user's application data folder, and each save writes it both there and into an "assignments"
 * history folder, named by a SHA-256 hash of the plan's JSON. While an assignment is active,
 * captures are cloned and sent to a replaceable AI check, either automatically or when the user
 * asks. Two revision counters discard check results that arrive after the step or the snapshot
 * changed. A hint form shows Status, is hidden around captures and kept above editor windows, and
 * Word documents are matched to saved plans by number, topic and work kind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing.Imaging;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;
using WindowCapture.Native;
using WindowCapture.UI;

namespace WindowCapture.App
{
    /// <summary>
    /// Ведёт учебное задание пользователя: план этапов, прогресс, проверку снимков ИИ
    /// и окно подсказки.
    /// </summary>
    public static class AssignmentManager
    {
        /// <summary>
        /// The AI check is a replaceable delegate. CheckLast passes it a clone of the snapshot, a
        /// copy of the current step, a result callback and the takeover flag.
        /// </summary>
        internal static Action<Bitmap, AssignmentStep, Action<AiService.AiResult>, bool> CheckRequest =
            AiService.CheckAssignmentAsync;
        /// <summary>
        /// The directory of this file also holds the "assignments" history folder that History,
        /// Keep and Save use.
        /// </summary>
        internal static string StoragePath = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "WindowCapture", "assignment.json");
        /// Открывает редактор задания и возвращает выбранное задание.
        internal static Func<IWin32Window, AssignmentPlan> AddForWork =
            owner => OpenPlan(owner);
        public static Action OpenDocumentTools;
        /// <summary>
        /// Stays null until a plan is read or started, and most members return early while it is
        /// null.
        /// </summary>
        static AssignmentProgress progress;
        static AssignmentHintForm hint;
        /// <summary>
        /// loaded makes EnsureLoaded read the file only once. busy marks an AI request in flight,
        /// and queued asks for one more check when it ends. hiddenForCapture remembers that the
        /// hint was visible when HideForCapture hid it.
        /// </summary>
        static bool loaded, busy, queued, hiddenForCapture;
        /// <summary>
        /// Holds the hint's window handle only while the hint is kept above the editor. It is
        /// always read and written through Interlocked.
        /// </summary>
        static IntPtr hintAnchor;
        /// <summary>
        /// revision changes on every assessment reset (step move, pause, start). captureRevision
        /// also changes with each new snapshot. CheckLast compares both against the values it saw
        /// when the request began.
        /// </summary>
        static int revision, captureRevision;
        /// <summary>
        /// An owned clone of the latest capture. It is disposed when replaced or when the
        /// assessment is cleared.
        /// </summary>
        static Bitmap lastImage;

        /// Задание на паузе: снимки не проверяются.
        public static bool Paused { get; private set; }
        /// Текст состояния для подсказки.
        public static string Status { get; private set; }
        /// Последняя оценка ответа предназначена только для выбранного этапа.
        public static AssignmentCheck LastCheck { get; private set; }
        /// Разобранное задание и прогресс по нему — в любом состоянии, в том числе на паузе.
        public static AssignmentProgress Progress { get { return progress; } }
        /// Сохранённый план задания.
        public static AssignmentPlan SelectedPlan
        {
            // Reading this property triggers the lazy load, so it can return a plan from disk
            // before anything has been started.
            get { EnsureLoaded(); return progress == null ? null : progress.Plan; }
        }

        /// Задание разобрано, начато и его этапы ещё не пройдены до конца.
        public static bool Active
        {
            // Current equal to Steps.Count means every step is passed. For example, a 4-step plan
            // with Current 4 is not active.
            get { return progress != null && !Paused && progress.Current < progress.Plan.Steps.Count; }
        }
        /// Идёт обращение к ИИ: повторная проверка не имеет смысла, дождитесь результата.
        public static bool Busy { get { return busy; } }

        /// Текущее задание и сохранённые задания из папки истории, новые первыми.
        public static System.Collections.Generic.List<AssignmentProgress> History()
        {
            // The in-memory progress comes first, so its plan takes precedence over its own
            // history copy.
            EnsureLoaded();
            var list = new System.Collections.Generic.List<AssignmentProgress>();
            if (progress != null) list.Add(progress);
            // With locked settings the disk is not read and only the loaded progress is returned.
            if (Settings.Locked) return list;
            string folder = Path.Combine(Path.GetDirectoryName(StoragePath), "assignments");
            if (!Directory.Exists(folder)) return list;
            var files = new DirectoryInfo(folder).GetFiles("*.json");
            // Files are sorted by last write time, newest first, so among duplicates of a plan the
            // most recently written file is kept.
            Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            foreach (FileInfo file in files)
            {
                try
                {
                    AssignmentProgress saved = AssignmentStore.Read(file.FullName);
                    // A file whose plan equals one already listed (per SamePlan) is skipped.
                    if (saved != null && !list.Exists(p => AssignmentManager.SamePlan(p.Plan, saved.Plan)))
                        list.Add(saved);
                }
                catch (Exception ex)
                {
                    // A file that cannot be read is logged and skipped, so one broken file does
                    // not hide the rest.
                    PerformanceLogger.Event("задание", "история: {0}", ex.Message);
                }
            }
            return list;
        }

        /// <summary>
        /// План разобранного задания для документа с указанными № и темой работы;
        /// если подходящего нет — null и причина в <paramref name="why"/>.
        /// </summary>
        public static AssignmentPlan PlanFor(string number, string topic, out string why)
        {
            return PlanFor(number, topic, WorkKind.Unknown, out why);
        }

        /// <summary>
        /// То же, но с учётом вида работы документа.
        /// </summary>
        public static AssignmentPlan PlanFor(string number, string topic, WorkKind kind, out string why)
        {
            why = null;
            // The number is only trimmed, while the topic is normalised by TopicKey so that case,
            // "ё" and punctuation do not affect comparison.
            number = (number ?? "").Trim();
            topic = TopicKey(topic);
            if (number.Length == 0 && topic.Length == 0)
            {
                why = "у документа нет номера и темы работы — не с чем сверить разобранное задание";
                PerformanceLogger.Event("задание", "задание для документа: {0}", why);
                return null;
            }
            List<AssignmentProgress> history;
            // History reads files, so a failure is turned into the reason text instead of
            // propagating.
            try { history = History(); }
            catch (Exception ex)
            {
                why = "история заданий не прочитана: " + ex.Message;
                PerformanceLogger.Event("задание", "задание для документа: {0}", why);
                return null;
            }
            var others = new List<string>();
            foreach (AssignmentProgress item in history)
            {
                AssignmentPlan plan = item == null ? null : item.Plan;
                if (plan == null) continue;
                // Every examined title is collected, but only the first three appear in the
                // failure reason.
                others.Add("«" + plan.Title + "»");
                bool same;
                // A plan qualifies only if OtherWork finds no disagreement and at least the number
                // or the topic actually matched. A plan with nothing to compare leaves same false
                // and is skipped. Example: document "5" against plan variant "5" with no topic is
                // returned.
                if (OtherWork(plan, number, topic, kind, out same) != null || !same) continue;
                PerformanceLogger.Event("задание",
                    "задание для документа № {0} «{1}»: «{2}»", number, topic, plan.Title);
                return plan;
            }
            // With no plans at all the reason is "no assignment". Otherwise it is "another work"
            // followed by up to three titles.
            why = others.Count == 0
                ? "разобранного задания нет"
                : "разобранное задание — от другой работы (" +
                  string.Join(", ", others.GetRange(0, Math.Min(3, others.Count)).ToArray()) + ")";
            PerformanceLogger.Event("задание", "задание для документа № {0} «{1}»: {2}", number, topic, why);
            return null;
        }

        /// <summary>
        /// Чем разобранное задание отличается от работы документа, или null —
        /// совпало (или отличать нечем).
        /// </summary>
        static string OtherWork(AssignmentPlan plan, string number, string topic,
            WorkKind kind, out bool same)
        {
            string taskVariant, taskTopic;
            // SplitTitle splits the plan title into a variant number and a topic. Only the variant
            // is used here, because the topic comes from plan.Topic().
            AssignmentPlan.SplitTitle(plan.Title, out taskVariant, out taskTopic);
            taskVariant = (taskVariant ?? "").Trim();
            string planTopic = TopicKey(plan.Topic());
            // Each of these flags is true only when both sides have a value, so an empty side
            // neither matches nor disagrees.
            bool numDiffers = number.Length > 0 && taskVariant.Length > 0;
            bool topicDiffers = topic.Length > 0 && planTopic.Length > 0;
            bool numOk = numDiffers && SameNumber(number, taskVariant);
            // Topics match if either normalised key contains the other. Example: "базы данных"
            // matches "проектирование базы данных".
            bool topicOk = topicDiffers && (planTopic.Contains(topic) || topic.Contains(planTopic));
            // same is set before the mismatch checks: a matching number alone makes it true even
            // when the topic then disagrees and a reason is returned.
            same = numOk || topicOk;
            if (numDiffers && !numOk) return "№ " + taskVariant + " вместо № " + number;
            if (topicDiffers && !topicOk) return "тема «" + plan.Topic() + "»";
            WorkKind planKind = PlanKind(plan.Title);
            // Work kinds are compared only when both are known, so an unrecognised title never
            // blocks a match.
            if (kind != WorkKind.Unknown && planKind != WorkKind.Unknown && planKind != kind)
                return "задание: " + WorkKinds.Short(planKind).ToLowerInvariant() +
                       ", документ: " + WorkKinds.Short(kind).ToLowerInvariant();
            return null;
        }

        /// <summary>
        /// Вид работы разобранного задания по его названию.
        /// </summary>
        internal static WorkKind PlanKind(string title)
        {
            // The checks run in a fixed order and the first hit wins. A title naming both a course
            // project and a practice is classed as Course.
            string t = title ?? "";
            RegexOptions ci = RegexOptions.IgnoreCase;
            if (Regex.IsMatch(t, @"курсов\w*\s+(работ|проект)", ci)) return WorkKind.Course;
            // Matching ignores case. The abbreviations must not touch other letters, so "ВКР"
            // alone matches but not inside a longer word.
            if (Regex.IsMatch(t, @"выпускн\w*\s+квалификационн|дипломн\w*\s+(работ|проект)|(?<!\p{L})ВКР(?!\p{L})", ci))
                return WorkKind.Thesis;
            if (Regex.IsMatch(t, @"(лабораторн|практическ)\w*\s+(работ|заняти)|(?<!\p{L})(ЛР|ПР)(?!\p{L})", ci))
                return WorkKind.Lab;
            if (Regex.IsMatch(t, @"реферат", ci)) return WorkKind.Essay;
            // This matches both "report on … practice" (with one optional word between) and named
            // practice types.
            if (Regex.IsMatch(t, @"отч[её]т\w*\s+по\s+(\w+\s+)?практик|(учебн|производственн|преддипломн)\w*\s+практик", ci))
                return WorkKind.Practice;
            return WorkKind.Unknown;
        }

        /// <summary>
        /// План задания для документа: найденный по номеру, теме и виду работы,
        /// активный — если он не назван другой работой, или null — и почему.
        /// <paramref name="known"/> — у документа есть номер, тема или вид работы;
        /// если нет, возвращается активное задание.
        /// </summary>
        public static AssignmentPlan PlanForDocument(object doc, out string why, out bool known)
        {
            // The number and topic come from document properties. Only when both are empty is the
            // first 3000 characters of text scanned for them.
            string number = "", topic = "";
            WorkKind kind = WorkKind.Unknown;
            try
            {
                number = (Integration.WordIntegration.ReadDocProperty(doc,
                    "AutoformatNumber") ?? "").Trim();
                topic = (Integration.WordIntegration.ReadDocProperty(doc,
                    "AutoformatTopic") ?? "").Trim();
                kind = Integration.WordIntegration.ReadWorkKind(doc);
                if (number.Length == 0 && topic.Length == 0)
                {
                    string head = Integration.WordIntegration.GetDocumentStart(doc, 3000) ?? "";
                    number = WorkKinds.DetectNumber(head) ?? "";
                    topic = NamingRule.DetectTopic(head) ?? "";
                }
            }
            catch (Exception ex)
            {
                // A read failure is logged, and whatever was read before it is kept and still used
                // below.
                PerformanceLogger.Event("задание", "номер и тема документа не прочитаны: {0}", ex.Message);
            }
            // The work kind alone is enough for known, even without a number or topic.
            known = number.Length > 0 || topic.Length > 0 || kind != WorkKind.Unknown;
            AssignmentPlan selected = SelectedPlan;
            if (!known)
            {
                why = "у документа нет номера, темы и вида работы — сверять не с чем, взято активное задание";
                PerformanceLogger.Event("задание", "задание для документа: {0}", why);
                return selected;
            }
            string otherWhy;
            // History is searched only when there is a number or topic. With only a kind, the code
            // goes straight to comparing against the active plan.
            AssignmentPlan matched = (number.Length > 0 || topic.Length > 0)
                ? PlanFor(number, topic, kind, out otherWhy) : null;
            if (matched != null)
            {
                why = "задание этой работы «" + matched.Title + "»";
                return matched;
            }
            if (selected == null)
            {
                why = "разобранного задания нет";
                PerformanceLogger.Event("задание", "задание для документа: {0}", why);
                return null;
            }
            bool ignored;
            // Unlike PlanFor, the same flag is ignored here. The active plan is accepted when
            // nothing contradicts it, even if nothing positively matched.
            string otherDiffers = OtherWork(selected, number, TopicKey(topic), kind, out ignored);
            if (otherDiffers == null)
            {
                why = "активное «" + selected.Title + "»: сверить не с чем, другой работой оно не названо";
                PerformanceLogger.Event("задание",
                    "задание для документа № {0} «{1}»: {2}", number, topic, why);
                return selected;
            }
            why = "активное задание «" + selected.Title + "» — от другой работы (" + otherDiffers + ")";
            PerformanceLogger.Event("задание",
                "задание для документа № {0} «{1}»: {2}", number, topic, why);
            return null;
        }

        /// <summary>
        /// Тема для сравнения: нижний регистр, «ё» как «е», без знаков препинания.
        /// </summary>
        static string TopicKey(string topic)
        {
            // Example: "Ёлка, (версия 2)!" becomes "елка версия 2". Runs of non-letters and
            // non-digits collapse into one space.
            return Regex.Replace((topic ?? "").ToLowerInvariant().Replace('ё', 'е'),
                @"[^\p{L}\p{Nd}]+", " ").Trim();
        }

        /// <summary>
        /// Whole numbers compare numerically, so "05" equals "5". Other values compare as text
        /// ignoring case, with commas read as dots, so "3,1" equals "3.1".
        /// </summary>
        static bool SameNumber(string a, string b)
        {
            int x, y;
            if (int.TryParse(a, out x) && int.TryParse(b, out y)) return x == y;
            return string.Equals(a.Replace(',', '.'), b.Replace(',', '.'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Searches the History list, so the loaded progress is found before any history file with
        /// the same plan.
        /// </summary>
        public static AssignmentProgress FindSaved(AssignmentPlan plan)
        {
            if (plan == null) return null;
            return History().Find(p => AssignmentManager.SamePlan(p.Plan, plan));
        }

        /// <summary>Есть снимок, который ещё не проверен.</summary>
        public static bool HasUncheckedCapture
        {
            // True between a capture and the arrival of a valid check result; ClearAssessment
            // makes it false by dropping the snapshot.
            get { return lastImage != null && LastCheck == null; }
        }

        // ===================== знания об активном задании =====================

        /// <summary>
        /// Добавляет к контексту для ИИ текущий этап активного задания.
        /// </summary>
        public static string DescribeContext(string context)
        {
            // An empty context or an inactive assignment leaves the text unchanged. Otherwise the
            // step title is clipped to 150 characters and the instruction to 260.
            if (string.IsNullOrWhiteSpace(context) || !Active) return context;
            AssignmentStep step = progress.Plan.Steps[progress.Current];
            return context.TrimEnd() + "\n" +
                "Текущий этап задания (цель действия, не описание кадра): " + Clip(step.Title, 150) +
                " — " + Clip(step.Instruction, 260);
        }

        /// <summary>
        /// Описание рисунка похоже на снимок результата текущего этапа: этап просит снимок, и в
        /// описании встречается слово из названия этапа или его ожидаемого результата (по первым
        /// пяти буквам, чтобы окончания не мешали).
        /// </summary>
        internal static bool LooksLikeRenderStyleTask(string text)
        {
            if (!Active || string.IsNullOrWhiteSpace(text)) return false;
            AssignmentStep step = progress.Plan.Steps[progress.Current];
            // Steps that need no screenshot, or that are confirmed manually, never match.
            if (!step.ScreenshotRequired || step.ManualEvidence) return false;
            // A leading space lets matches happen only at word starts. Example: the title word
            // "маршрутизатора" gives the prefix "маршр", which matches "маршрут" in the text.
            // Words shorter than five letters are ignored.
            string said = " " + TopicKey(text);
            foreach (string word in TopicKey(step.Title + " " + step.Evidence).Split(' '))
                if (word.Length >= 5 && said.Contains(" " + word.Substring(0, 5))) return true;
            return false;
        }

        /// <summary>Рисунок текущего этапа ушёл в документ: подсказка говорит об этом.</summary>
        internal static void MarkInserted(string text)
        {
            if (!Active) return;
            // The step is not advanced here, and the user still confirms the move.
            PerformanceLogger.Event("задание", "рисунок этапа {0} вставлен в документ", progress.Current + 1);
            Status = "Рисунок этапа вставлен в документ" + (string.IsNullOrWhiteSpace(text) ? "." : ": «" + Clip(text, 120) + "».")
                + " Переход к следующему этапу — по вашему подтверждению.";
            Refresh();
        }

        static string Clip(string value, int limit)
        {
            string text = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Line breaks become spaces before clipping. Example: "abcdefg" with limit 5 gives
            // "abcde…".
            return text.Length <= limit ? text : text.Substring(0, limit) + "…";
        }

        public static AssignmentPlan OpenPlan(IWin32Window owner = null)
        {
            // Returns null at once when Dialogs.RaiseOpen reports an AssignmentForm already open.
            if (Dialogs.RaiseOpen<AssignmentForm>()) return null;
            EnsureLoaded();
            // Records whether the assignment was running before Pause, so the finally block can
            // restore it whatever the dialog returns.
            bool running = progress != null && !Paused;
            Pause();
            if (hint != null && !hint.IsDisposed) hint.Hide();
            AssignmentPlan plan = null;
            try
            {
                // The editor gets a copy, so cancelling leaves the loaded plan unchanged.
                using (var form = new AssignmentForm(progress == null ? null : progress.Plan.Copy()))
                {
                    DialogResult result = form.ShowDialog(owner);
                    if (result == DialogResult.OK)
                    {
                        // An unchanged plan resumes with its progress. A different plan goes
                        // through Start, which may pick up saved progress from history.
                        if (progress != null && SamePlan(progress.Plan, form.Plan)) Resume();
                        else Start(form.Plan);
                        plan = form.Plan;
                    }
                }
            }
            finally
            {
                // Задание шло до открытия окна — возвращаем его и подсказку.
                if (progress != null && running)
                {
                    // After a cancel the assignment is still paused and is resumed. If Start or
                    // Resume already unpaused it, only the hint is shown again.
                    if (Paused) Resume(); else ShowHint();
                }
            }
            return plan;
        }

        /// <summary>Этот план — текущее задание.</summary>
        public static bool IsInProgress(AssignmentPlan plan)
        {
            EnsureLoaded();
            return progress != null && plan != null && progress.Plan != null && SamePlan(progress.Plan, plan);
        }

        internal static bool SamePlan(AssignmentPlan a, AssignmentPlan b)
        {
            // Compares the title, the step count and, per step, the title, evidence, screenshot
            // flag, and instruction and source normalised by ForTextBox. Marks, Current and
            // ManualEvidence are not compared.
            if (a.Title != b.Title || a.Steps.Count != b.Steps.Count) return false;
            for (int index = 0; index < a.Steps.Count; index++)
            {
                AssignmentStep first = a.Steps[index], second = b.Steps[index];
                if (first.Title != second.Title
                    || AssignmentPlan.ForTextBox(first.Instruction) != AssignmentPlan.ForTextBox(second.Instruction)
                    || first.Evidence != second.Evidence
                    || AssignmentPlan.ForTextBox(first.Source) != AssignmentPlan.ForTextBox(second.Source)
                    || first.ScreenshotRequired != second.ScreenshotRequired) return false;
            }
            return true;
        }

        static void EnsureLoaded()
        {
            if (loaded) return;
            // loaded is set before reading, so a failed read is not retried. The assignment always
            // starts paused, even when a saved plan exists.
            loaded = true;
            Paused = true;
            if (Settings.Locked) return;
            try
            {
                progress = AssignmentStore.Read(StoragePath);
            }
            catch (Exception ex)
            {
                // A read error becomes the visible status, and progress stays null.
                Status = ex.Message;
                PerformanceLogger.Event("задание", "ошибка чтения плана: {0}", ex.Message);
            }
        }

        public static void Start(AssignmentPlan plan)
        {
            // Если этот план уже есть в истории — продолжается сохранённый прогресс.
            string invalid = plan == null ? "Нет плана" : plan.Validate();
            // An invalid or null plan throws before any state changes.
            if (invalid != null) throw new ArgumentException(invalid);
            EnsureLoaded();
            // Saving first writes the previous assignment's progress to its history file before it
            // is replaced.
            Save();
            AssignmentProgress oldSame = FindSaved(plan);
            progress = oldSame ?? new AssignmentProgress
            {
                Plan = plan.Copy(), Current = 0, Marks = plan.Steps.ConvertAll(s => "pending"), AutoCheck = false
            };
            PerformanceLogger.Event("задание", "начато: этапов {0}", plan.Steps.Count);
            Paused = false;
            // Clearing the assessment bumps the revisions, so a check still running for the old
            // assignment is discarded.
            ClearAssessment();
            Save();
            ShowHint();
        }

        /// <summary>
        /// Сохраняет разобранный план в историю заданий, не начиная его.
        /// </summary>
        public static bool Keep(AssignmentPlan plan)
        {
            // Invalid plans and locked settings return false. A plan already in history returns
            // true without writing.
            if (plan == null || plan.Validate() != null || Settings.Locked) return false;
            try
            {
                if (FindSaved(plan) != null) return true;
                byte[] bytes;
                using (var stream = new MemoryStream())
                {
                    // The file name is the hex SHA-256 of the plan's JSON, the same naming Save
                    // uses, so a later Save of this plan's progress writes to the same history
                    // file.
                    new DataContractJsonSerializer(typeof(AssignmentPlan)).WriteObject(stream, plan);
                    bytes = stream.ToArray();
                }
                string fingerprint;
                using (var alg = SHA256.Create())
                    fingerprint = BitConverter.ToString(alg.ComputeHash(bytes)).Replace("-", "");
                AssignmentStore.Write(
                    Path.Combine(Path.GetDirectoryName(StoragePath), "assignments", fingerprint + ".json"),
                    new AssignmentProgress
                    {
                        Plan = plan.Copy(), Current = 0,
                        Marks = plan.Steps.ConvertAll(s => "pending"), AutoCheck = false
                    });
                return true;
            }
            catch (Exception ex)
            {
                PerformanceLogger.Event("задание", "план не сохранён в историю: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>Начинает план заново с первого этапа.</summary>
        public static void Restart(AssignmentPlan plan)
        {
            // Unlike Start, saved history progress is ignored, and the plan begins again at step
            // one with all marks "pending".
            string invalid = plan == null ? "Нет плана" : plan.Validate();
            if (invalid != null) throw new ArgumentException(invalid);
            EnsureLoaded();
            Save();
            progress = new AssignmentProgress
            {
                Plan = plan.Copy(), Current = 0, Marks = plan.Steps.ConvertAll(s => "pending"), AutoCheck = false
            };
            Paused = false;
            ClearAssessment();
            Save();
            ShowHint();
        }

        /// <summary>
        /// Подменяет состояние задания и возвращает прежнее в out-параметрах.
        /// </summary>
        internal static void ProbeState(AssignmentProgress probe, string status, AssignmentCheck check,
                                        out AssignmentProgress oldProgress, out string oldStatus,
                                        out AssignmentCheck oldCheck)
        {
            // Paused, busy and the snapshot are not swapped. Calling this again with the returned
            // values puts the previous progress, status and check back.
            EnsureLoaded();
            oldProgress = progress;
            oldStatus = Status;
            oldCheck = LastCheck;
            progress = probe;
            Status = status;
            LastCheck = check;
        }

        /// <summary>
        /// Есть сохранённый план задания.
        /// </summary>
        public static bool HasSavedPlan { get { EnsureLoaded(); return progress != null; } }

        public static void Resume()
        {
            EnsureLoaded();
            // With nothing loaded, Resume opens the plan editor instead.
            if (progress == null) { OpenPlan(); return; }
            Paused = false;
            ClearAssessment();
            ShowHint();
        }

        public static void Pause()
        {
            // Paused is set before ClearAssessment because the status text it writes depends on
            // it.
            Paused = true;
            ClearAssessment();
            Save();
            Refresh();
        }

        public static void Move(int index, string mark = null)
        {
            // A mark other than null, "done" or "skipped" cancels the whole call, including the
            // move.
            if (progress == null) return;
            // Прошлый этап отмечается только как выполненный или пропущенный.
            if (mark != null && mark != "done" && mark != "skipped") return;
            if (mark != null && progress.Current < progress.Marks.Count)
                progress.Marks[progress.Current] = mark;
            // The index is clamped to the range 0 to Steps.Count. Example: with 3 steps, Move(7,
            // "done") marks the current step done and sets Current to 3, so the assignment is no
            // longer active.
            progress.Current = Math.Max(0, Math.Min(progress.Plan.Steps.Count, index));
            PerformanceLogger.Event("задание", "этап {0} из {1}{2}",
                progress.Current + 1, progress.Plan.Steps.Count, mark == null ? "" : " (прошлый: " + mark + ")");
            ClearAssessment();
            Save();
            Refresh();
        }

        public static void SetAutoCheck(bool value)
        {
            if (progress == null) return;
            progress.AutoCheck = value;
            // Turning auto-check off drops a check that was waiting for the running one.
            if (!value) queued = false;
            Save();
            Refresh();
        }

        public static void SetCompact(bool value)
        {
            if (progress == null) return;
            progress.Compact = value;
            Save();
            Refresh();
        }

        static void ClearAssessment()
        {
            // Bumping both counters makes any in-flight check result stale.
            revision++;
            queued = false;
            captureRevision++;
            LastCheck = null;
            Status = Paused ? "Пауза: снимки не проверяются." : "Сделайте снимок результата. Переход к следующему этапу — только по вашему подтверждению.";
            // The stored snapshot is disposed, so a new capture is required for the new step.
            if (lastImage != null) { lastImage.Dispose(); lastImage = null; }
        }

        public static void ObserveCapture(Bitmap image)
        {
            // A capture is ignored when inactive, locked or null. The manager keeps its own clone
            // and disposes it later.
            if (!Active || Settings.Locked || image == null) return;
            if (lastImage != null) lastImage.Dispose();
            lastImage = (Bitmap)image.Clone();
            // A new snapshot makes a check of the previous one stale.
            captureRevision++;
            LastCheck = null;
            if (progress.AutoCheck) CheckLast();
            else
            {
                Status = "Снимок готов. Нажмите «Проверить», если нужна оценка этапа.";
                Refresh();
            }
        }

        /// Контекст сделанного захвата; при выключенном задании — -1.
        internal static int CaptureContext { get { return Active ? revision : -1; } }

        internal static void CommitCapture(Bitmap image, int context)
        {
            // A capture tagged with an old revision is dropped. Example: captured at revision 7,
            // then Move raised it to 8, so the image is ignored; -1 from an inactive assignment is
            // always dropped.
            if (context < 0 || context != CaptureContext) return;
            ObserveCapture(image);
        }

        public static void CheckLast(bool takeover = false)
        {
            // Manually confirmed steps are never sent to the AI check.
            if (Active && progress.Plan.Steps[progress.Current].ManualEvidence)
            {
                Status = "Этот пункт подтверждается вручную. Сверьте инструкцию и нажмите «Готово». Единицы не списаны.";
                LastCheck = null;
                Refresh();
                return;
            }
            // Результат применяется, только если этап и снимок не сменились
            // за время проверки.
            if (!Active || lastImage == null) { Status = "Сначала сделайте снимок для текущего этапа."; Refresh(); return; }
            // Only one request runs at a time. Further calls only set queued, and the latest
            // snapshot is checked once when the running request finishes.
            if (busy) { queued = true; Status = "Проверяю кадр; затем проверю последний полученный снимок."; Refresh(); return; }
            busy = true; queued = false;
            int expectedRevision = revision, expectedCapture = captureRevision;
            // The request works on a clone of the snapshot and a copy of the step, so later
            // captures or moves cannot change it. The callback disposes the clone.
            Bitmap image = (Bitmap)lastImage.Clone(); AssignmentStep step = progress.Plan.Steps[progress.Current].Copy();
            Status = "Сопоставляю снимок с ожидаемым результатом…"; Refresh();
            CheckRequest(image, step, result =>
            {
                image.Dispose();
                Action apply = () =>
                {
                    busy = false;
                    // The result is applied only if neither the step nor the snapshot changed and
                    // the assignment is still active.
                    if (revision == expectedRevision && captureRevision == expectedCapture && Active)
                    {
                        if (result.Ok && result.StepCheck != null && result.StepCheck.IsValid)
                        {
                            PerformanceLogger.Event("задание", "проверка этапа {0}: {1}", progress.Current + 1, result.StepCheck.Status);
                            LastCheck = result.StepCheck;
                            Status = result.StepCheck.Message + (string.IsNullOrWhiteSpace(result.StepCheck.Suggestion) ? "" : "\n" + result.StepCheck.Suggestion);
                        }
                        else
                        {
                            Status = result.Message ?? "Не удалось оценить этап. Можно продолжить вручную.";
                            PerformanceLogger.Event("задание", "проверка не выполнена: {0}", Status);
                            // When the subscription is busy elsewhere and the user agrees, the
                            // check is rerun with takeover. The return skips the queued check and
                            // Refresh, since the new call handles them.
                            if (result.IsBusyElsewhere && result.CanTakeover && hint != null && !hint.IsDisposed
                                && DarkDialog.Ask(hint, "Подписка занята", result.TakeoverPrompt(),
                                    "Перенести сюда", "Отмена"))
                            { CheckLast(takeover: true); return; }
                        }
                    }
                    // busy is already cleared, so the queued check can start at once with the
                    // latest snapshot.
                    if (queued && Active && lastImage != null) { queued = false; CheckLast(); }
                    Refresh();
                };
                // The callback is marshalled to the hint's thread when needed. If BeginInvoke
                // fails, busy is cleared so later checks are not blocked; without a live hint,
                // apply runs on the calling thread.
                if (hint != null && !hint.IsDisposed && hint.IsHandleCreated && hint.InvokeRequired)
                {
                    try { hint.BeginInvoke(apply); }
                    catch (InvalidOperationException) { busy = false; }
                }
                else apply();
            }, takeover);
        }

        static void ShowHint()
        {
            if (hint == null || hint.IsDisposed)
            {
                hint = new AssignmentHintForm();
                // Closing the hint forgets the anchor and pauses the assignment, and the next
                // ShowHint creates a fresh form.
                hint.FormClosed += (s, e) => { hintAnchor = IntPtr.Zero; hint = null; Pause(); };
            }
            hint.Render();
            hint.Show();
            KeepHintsAbove();
        }

        static void Refresh()
        {
            if (hint != null && !hint.IsDisposed) hint.Render();
        }

        static void Save()
        {
            // History is written first under the plan's hash, so mark changes overwrite that
            // plan's same history file, and then the current-assignment file. Failures become
            // Status instead of exceptions.
            if (Settings.Locked || progress == null) return;
            try
            {
                byte[] bytes;
                using (var stream = new MemoryStream())
                { new DataContractJsonSerializer(typeof(AssignmentPlan)).WriteObject(stream, progress.Plan); bytes = stream.ToArray(); }
                string fingerprint;
                using (var alg = SHA256.Create()) fingerprint = BitConverter.ToString(alg.ComputeHash(bytes)).Replace("-", "");
                AssignmentStore.Write(Path.Combine(Path.GetDirectoryName(StoragePath), "assignments", fingerprint + ".json"), progress);
                AssignmentStore.Write(StoragePath, progress);
            }
            catch (Exception ex) { Status = "Не удалось сохранить прогресс: " + ex.Message; PerformanceLogger.Event("задание", "{0}", Status); }
        }
        public static void HideForCapture()
        {
            hiddenForCapture = hint != null && !hint.IsDisposed && hint.Visible;
            // Clearing the anchor stops PlaceBelowHints from stacking windows under a hint that is
            // hidden.
            Interlocked.Exchange(ref hintAnchor, IntPtr.Zero);
            if (hiddenForCapture)
            {
                // Errors from DwmFlush are ignored, and the hint stays hidden either way.
                hint.Hide();
                // Дожидаемся, пока DWM отрисует скрытие, чтобы подсказка не попала в снимок.
                try { WinApi.DwmFlush(); } catch { }
            }
        }
        /// Возвращает подсказку и держит её над окном редактора до его закрытия.
        public static void HoldForEditor(Form editor)
        {
            if (editor == null) return;
            // The hint is shown again right away, then raised each time the editor is shown or
            // activated, and restored once more when it closes.
            RestoreAfterCapture();
            editor.Shown += (s, e) => KeepHintsAbove();
            editor.Activated += (s, e) => KeepHintsAbove();
            editor.FormClosed += (s, e) => RestoreAfterCapture();
        }

        /// <summary>Держит видимую подсказку над окнами редактора.</summary>
        internal static void KeepHintsAbove()
        {
            // Nothing happens while the hint is hidden for a capture, so the anchor stays cleared
            // until RestoreAfterCapture.
            if (hint == null || hint.IsDisposed || !hint.Visible || hiddenForCapture) return;
            Interlocked.Exchange(ref hintAnchor, hint.Handle);
            hint.KeepAboveEditor();
        }

        /// Ставит окно сразу под видимой подсказкой, не активируя его.
        internal static void PlaceBelowHints(IntPtr window)
        {
            // Comparing and exchanging zero with zero only reads the anchor atomically.
            IntPtr anchor = Interlocked.CompareExchange(ref hintAnchor, IntPtr.Zero, IntPtr.Zero);
            if (window == IntPtr.Zero || anchor == IntPtr.Zero || !WinApi.IsWindowVisible(anchor)) return;
            const uint noActivate = 0x0010, noMove = 0x0002, noSize = 0x0001;
            // Placing the window after the anchor in z-order puts it directly beneath the hint,
            // without moving, resizing or activating it.
            WinApi.SetWindowPos(window, anchor, 0, 0, 0, 0, noMove | noSize | noActivate);
        }
        public static void RestoreAfterCapture()
        {
            // The hint is shown only if it was visible when hidden for the capture.
            if (hiddenForCapture && hint != null && !hint.IsDisposed) hint.Show();
            hiddenForCapture = false;
            KeepHintsAbove();
        }
        /// <summary>
        /// Pause saves progress before the hint closes. Closing then runs the hint's FormClosed
        /// handler, which pauses again.
        /// </summary>
        public static void Shutdown()
        { Pause(); if (hint != null && !hint.IsDisposed) hint.Close(); }
    }
}
