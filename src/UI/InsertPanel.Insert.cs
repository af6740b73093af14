/*
 * Runs the one-button "assemble the work" flow on a Word document. AssemblyPlanFor builds a
 * preview: human-readable lines, an estimate of neural-network units, and the fields to ask for.
 * The run itself is a chain of steps: AssemblyStart, AssemblyTitle, AssemblyLab, AssemblyContents,
 * AssemblySection for the introduction and then the conclusion. A separate sources step leads to
 * AssemblyListings and AssemblyFormat. Each step records its outcome on the Assembly object
 * through Did, Failed, Skip or ForHuman and then calls the next step even after a failure, so one
 * problem never stops the rest. Paid section text (paidText), assignments added from the plan
 * (addedAssignments) and values typed on a plan (planCarry) are shared across runs.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    public partial class InsertPanel
    {
        #region «Оформить работу» — набор работ одной кнопкой

        // План прогона: что будет сделано и сколько единиц нейросети это займёт.
        private AssemblyPlan AssemblyPlanFor(Assembly run)
        {
            // The plan collects display lines, a running Units total, an optional Cost line and
            // the Fields the plan screen will ask for.
            var plan = new AssemblyPlan();
            // A title is planned only when the document has none, the user has not kept their own,
            // and the work kind is known; with an Unknown kind AssemblyTitle reports the missing
            // title instead.
            bool needTitle = !run.HasTitle && !run.OwnTitle && run.Kind != WorkKind.Unknown;
            if (needTitle) plan.Lines.Add("титульный лист");
            // A manually typed table of contents suppresses this line; otherwise the wording
            // depends on whether a contents field already exists.
            if (run.WantsContents && !run.ManualToc) plan.Lines.Add(run.HasToc ? "обновлю содержание" : "содержание");
            // На лабораторной — разделы работы.
            if (run.Kind == WorkKind.Lab) AssemblyLabPlan(run, plan);
            // missing lists the section names that still need the neural network, and need sums
            // their units.
            var missing = new List<string>();
            int need = 0;
            foreach (var s in new[] { "intro", "conclusion" })
            {
                bool intro = s == "intro";
                // A section is skipped when it is not needed or when SectionsPossible is false
                // (too little main text to build from).
                if (!(intro ? run.IntroNeeded : run.ConclusionNeeded) || !run.SectionsPossible) continue;
                // The conclusion's display name comes from run.Last, lowercased, rather than a
                // fixed word.
                string t = intro ? "введение" : run.Last.ToLower();
                // Text already paid for, keyed by document and section kind, is reinserted later
                // by AssemblySection, so it adds no units here.
                if (paidText.ContainsKey(PaidKey(run.D, s))) plan.Lines.Add(t + " (уже оплачено — вставлю сохранённое)");
                else { missing.Add(t); need += run.SectionUnits; }
            }
            if (missing.Count > 0)
            {
                // Both missing names are joined with " и ". For example, with SectionUnits = 2 and
                // neither section paid, need is 4.
                plan.Lines.Add(string.Join(" и ", missing.ToArray()) + " (нейросеть, ≈" + NormControl.Plural(need, "ед.", "ед.", "ед.") + ")");
                plan.Units += need;
            }
            // sourcesUnits is the low end of the estimate. It starts from the section units and
            // adds only the low sources estimate, while plan.Units adds the full SourceUnits.
            int sourcesUnits = plan.Units;
            if (run.SourcesPlanned)
            {
                // Low estimate of units for a bibliography of SourcesNeeded entries; UnitsText
                // shows it next to the full SourceUnits figure.
                int estSources = ReadyCheck.EstimateUnitsLow("bibliography", 0, run.SourcesNeeded);
                plan.Lines.Add(NormControl.Plural(run.SourcesNeeded, "источник", "источника", "источников")
                    + " (нейросеть, " + ReadyCheck.UnitsText(estSources, run.SourceUnits) + ")");
                plan.Units += run.SourceUnits;
                sourcesUnits += estSources;
            }
            plan.Lines.Add("оформление " + (run.Template == null ? "по ГОСТ" : "по методичке «" + TemplateStore.Title(run.Template) + "»") + ", нумерация");
            plan.Lines.Add("проверку и файлы для сдачи; уже написанное не трогаю");
            if (plan.Units > 0)
            {
                // -1 means the remaining quota is unknown, either because nothing was read or
                // because QuotaLeft threw; the " из N" suffix is then omitted.
                int left = -1;
                try { left = LicenseInfo.Instance.QuotaLeft; } catch { }
                // A range is shown only when the low estimate is positive and below the total. For
                // example, sections 4, estSources 3, SourceUnits 6 gives sourcesUnits 7 and Units
                // 10, so the cost starts "7–". Otherwise the text uses "≈".
                plan.Cost = "Нейросеть: " + (sourcesUnits > 0 && sourcesUnits < plan.Units ? sourcesUnits + "–" : "≈")
                    + NormControl.Plural(plan.Units, "единица", "единицы", "единиц") + (left >= 0 ? " из " + left : "");
            }
            // Поля для титула — те же, что спросил бы диалог титульного листа.
            var answers = new Dictionary<string, string>();
            if (needTitle)
            {
                try
                {
                    WordIntegration.SelectedDocument = run.Doc; // вопросы — о той работе, даже если это фоновая
                    // Quiet needs of the title page are copied in first, so their prefilled values
                    // take precedence over the empty placeholders added below.
                    foreach (var pair in TitlePageDialog.QuietNeeds(run.Kind)) answers[pair.Key] = pair.Value;
                }
                catch (Exception ex) { PerformanceLogger.Error("титул", "что нужно листу", ex); }
            }
            // Поля, которые нужны имени файла для сдачи.
            try
            {
                // Filename fields for submission are mapped onto title keys. The three name parts
                // all collapse to "student", and unrecognised fields map to null and are ignored.
                foreach (var k in WordSubmit.NeededFields(run.D, run.Kind, run.TitleText))
                {
                    string key = k == "Фамилия" || k == "Имя" || k == "Отчество" ? "student"
                        : k == "Группа" ? "group" : k == "Дисциплина" ? "course" : k == "Номер" ? "number" : k == "Тема" ? "topic" : null;
                    // An existing answer from the title step is kept; a new key gets an empty
                    // value so it still shows up as a field to fill.
                    if (key == null || answers.ContainsKey(key)) continue;
                    answers[key] = "";
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("сдача", "что нужно имени файла", ex); }
            var profile = CourseStore.Load().Profile;
            // This fixed order sets the order of fields on the plan, and only keys present in
            // answers appear. "organisation" can only come from the title step.
            foreach (string key in new[] { "student", "group", "course", "number", "topic", "organisation" })
            {
                string value;
                if (!answers.TryGetValue(key, out value)) continue;
                // Blank values are filled from lower-priority sources in turn: the profile
                // (student and group only), then document properties, then planCarry.
                if (string.IsNullOrEmpty(value) && profile != null)
                {
                    if (key == "student") value = profile.FullName;
                    if (key == "group") value = profile.Group;
                }
                // Тему и номер, если их нет, берём из свойств документа.
                if (string.IsNullOrEmpty(value) && (key == "topic" || key == "number"))
                    value = WordIntegration.ReadDocProperty(run.D, key == "topic" ? "AutoformatTopic" : "AutoformatNumber");
                string carried;
                // planCarry holds values typed on a previous plan before "add assignment" reopened
                // it (see AssemblyAddAssignment); it is the last fallback.
                if (string.IsNullOrEmpty(value) && planCarry.TryGetValue(key, out carried)) value = carried;
                plan.Fields.Add(new AssemblyField { Key = key, Caption = TitlePageDialog.FieldCaption(key), Value = value ?? "", Hint = key == "student" ? "Иванов Иван Иванович" : null });
            }
            // Carried values are consumed by exactly one plan, so they do not leak into later,
            // unrelated runs.
            planCarry.Clear();
            // Format arguments are in the order units {0}, field keys {1}, low estimate {2}, which
            // matches the placeholders used in the message.
            PerformanceLogger.Event("документ", "оформить работу: план — ≈{0} ед. (от {2}), поля: {1}", plan.Units, string.Join(", ", plan.Fields.ConvertAll(f => f.Key).ToArray()), sourcesUnits);
            return plan;
        }

        // «Фамилия И. О.» или «Фамилия Имя Отчество». false — разобрать не удалось.
        private static bool ParseStudent(string value, out string last, out string first, out string middle, out bool full)
        {
            last = first = middle = null;
            full = false;
            var words = new List<string>();
            // Words are runs of letters or hyphens with an optional trailing dot; null input
            // becomes an empty string and yields false.
            foreach (Match m in Regex.Matches(value ?? "", @"[\p{L}-]+\.?")) words.Add(m.Value);
            if (words.Count == 0) return false;
            // Инициал — одна буква («И» или «И.») или короткое слово с точкой.
            Func<string, bool> initial = w => w.TrimEnd('.').Length > 1 ? w.EndsWith(".") && w.TrimEnd('.').Length <= 2 : true;
            var inits = words.FindAll(w => initial(w));
            // Only capitalised words are considered for the name parts, and the first of them is
            // taken as the surname; lowercase words are ignored.
            var caps = words.FindAll(w => char.IsUpper(w[0]));
            if (caps.Count == 0) return false;
            last = caps[0].TrimEnd('.');
            // With initials present, "Фамилия И. О." gives last Фамилия, first И, middle О, and
            // full stays false, so AssemblyStart will not save it to the profile.
            if (inits.Count > 0)
            {
                first = inits[0].TrimEnd('.');
                if (inits.Count > 1) middle = inits[1].TrimEnd('.');
                return true;
            }
            // With no initials, "Фамилия Имя Отчество" fills all three parts and sets full; a lone
            // capitalised word gives just the surname, with full false.
            if (caps.Count >= 2) first = caps[1];
            if (caps.Count >= 3) middle = caps[2];
            full = caps.Count >= 2;
            return true;
        }

        // Начало прогона: данные с плана — в профиль и свойства документа, дальше титул.
        private void AssemblyStart(Assembly run)
        {
            // Figure pages are counted before this run makes any edits, and the count is stored on
            // the run.
            run.FigurePagesBefore = WordIntegration.FigurePages(run.D);
            string value;
            // ФИО и группа с плана запоминаются в профиле.
            try
            {
                // Profile updates sit in their own try block: a failure here is logged and the run
                // still writes the document properties and goes on to the title.
                var book = CourseStore.Load();
                bool profileChanged = false;
                if (run.TitleData.TryGetValue("student", out value))
                {
                    string last, first, middle;
                    bool full;
                    // Whatever the parse result, the surname and any name parts feed the
                    // submission filename fields.
                    if (ParseStudent(value, out last, out first, out middle, out full))
                    {
                        if (full)
                        {
                            book.Profile.LastName = last;
                            book.Profile.FirstName = first;
                            book.Profile.MiddleName = middle;
                            profileChanged = true;
                        }
                        else
                            // «Фамилия И.» в профиль не записывается.
                            PerformanceLogger.Event("документ", "оформить работу: ФИО с инициалами — в профиль не записано");
                        run.NameFields["Фамилия"] = last;
                        if (!string.IsNullOrEmpty(first)) run.NameFields["Имя"] = first;
                        if (!string.IsNullOrEmpty(middle)) run.NameFields["Отчество"] = middle;
                        // The title always receives the short form: "Фамилия Имя Отчество" becomes
                        // "Фамилия И.О.", built from the first letter of each part, uppercased.
                        string io = (string.IsNullOrEmpty(first) ? "" : first.Substring(0, 1).ToUpperInvariant() + ".")
                            + (string.IsNullOrEmpty(middle) ? "" : middle.Substring(0, 1).ToUpperInvariant() + ".");
                        run.TitleData["student"] = io.Length > 0 ? last + " " + io : last;
                    }
                }
                // Whenever the plan carried a group value, it is written to the profile.
                if (run.TitleData.TryGetValue("group", out value))
                {
                    book.Profile.Group = value;
                    profileChanged = true;
                    run.NameFields["Группа"] = value;
                }
                // Saving happens only when something changed, and the event is logged only if Save
                // reports success.
                if (profileChanged && CourseStore.Save(book))
                    PerformanceLogger.Event("документ", "оформить работу: профиль с плана запомнен");
            }
            catch (Exception ex) { PerformanceLogger.Error("документ", "оформить работу: профиль с плана", ex); }
            // Topic and number are also stored as document properties, which AssemblyPlanFor and
            // AssignmentForWork read back on later runs.
            if (run.TitleData.TryGetValue("topic", out value))
            {
                WordIntegration.WriteDocProperty(run.D, "AutoformatTopic", value);
                run.NameFields["Тема"] = value;
            }
            if (run.TitleData.TryGetValue("number", out value))
            {
                WordIntegration.WriteDocProperty(run.D, "AutoformatNumber", value);
                run.NameFields["Номер"] = value;
            }
            if (run.TitleData.TryGetValue("course", out value))
            {
                run.NameFields["Дисциплина"] = value;
                WordIntegration.WriteDocProperty(run.D, "AutoformatCourseName", value);
            }
            // The chain continues with the title step, which then moves on to the lab sections.
            AssemblyTitle(run);
        }

        /// <summary>
        /// In every branch — title already present, kind unknown, or quiet insertion tried — the
        /// method ends by calling AssemblyLab, so the chain keeps going.
        /// </summary>
        private void AssemblyTitle(Assembly run)
        {
            if (run.HasTitle || run.OwnTitle)
            {
                AssemblyLab(run);
            }
            else if (run.Kind == WorkKind.Unknown)
            {
                // Без типа работы титул не вставить.
                run.Trouble = true;
                run.NotDone.Add("Титульный лист не вставлен: тип работы не выбран, а вид работы на титуле зависит от него — выберите тип (значок «Тип» в шапке панели у Word) и нажмите «Оформить работу» ещё раз");
                PerformanceLogger.Event("документ", "оформить работу: титул не вставлен — тип работы не выбран");
                AssemblyLab(run);
            }
            else
            {
                Pumped("Вставляю титульный лист…");
                // The quiet title insertion works on the selected document, so it is pointed at
                // this run's document first.
                WordIntegration.SelectedDocument = run.Doc;
                string msg, template;
                bool ok;
                // An exception is treated like a refusal: its message becomes the reason and the
                // template name is cleared.
                try { ok = TitlePageDialog.InsertQuietly(run.TitleData, run.Kind, out msg, out template); }
                catch (Exception ex) { ok = false; msg = ex.Message; template = null; PerformanceLogger.Error("титул", "без окна", ex); }
                if (ok) run.Did("Титульный лист вставлен (" + template + ")");
                else
                {
                    run.Trouble = true;
                    run.NotDone.Add("Титульный лист не вставлен: " + (msg ?? "без причины") + " — «Отдельные действия» → «Титульный лист»");
                    PerformanceLogger.Event("документ", "оформить работу: титул не вставлен — {0}", msg ?? "без причины");
                }
                AssemblyLab(run);
            }
        }

        /// <summary>
        /// Contents are inserted only when they are wanted, no contents field exists and none was
        /// typed by hand; if a field already exists, this step inserts nothing.
        /// </summary>
        private void AssemblyContents(Assembly run)
        {
            if (run.WantsContents && !run.HasToc && !run.ManualToc)
            {
                Pumped("Вставляю содержание…");
                bool done = false;
                try { done = WordIntegration.InsertOrUpdateTableOfContentsWithTemplate(run.D, run.Template); }
                catch (Exception ex) { PerformanceLogger.Error("документ", "оформить работу: содержание", ex); }
                // TocInserted records that this run created the contents, which is separate from
                // the Did message shown to the user.
                if (done) { run.TocInserted = true; run.Did("Содержание вставлено"); }
                else run.Failed("Содержание не вставлено: " + (WordIntegration.LastConnectError ?? "Word не ответил"));
            }
            else if (run.ManualToc)
                PerformanceLogger.Event("документ", "оформить работу: содержание набрано вручную — второе не вставляю");
            // The introduction step follows whether or not contents were inserted.
            AssemblySection(run, "intro");
        }

        // Задание работы: добавленное к ней на плане, записанное в документ, иначе — по номеру и теме.
        private static AssignmentPlan AssignmentForWork(object d, out string why)
        {
            // Lookup order: first the in-memory assignment added from the plan screen, then the
            // title stored in a document property matched against history, then a search by number
            // and topic. Each branch sets why; in the last, PlanFor sets it.
            AssignmentPlan plan;
            if (addedAssignments.TryGetValue(PaidKey(d, "assignment"), out plan))
            {
                why = "добавлено к работе с экрана плана";
                PerformanceLogger.Event("задание", "задание для документа: «{0}» — {1}", plan.Title, why);
                return plan;
            }
            string added = WordIntegration.ReadDocProperty(d, AssignmentProperty);
            if (!string.IsNullOrEmpty(added))
            {
                // Matching is exact and case-sensitive on the title, and the first matching
                // history entry wins.
                var pick = AssignmentManager.History().Find(p => p.Plan != null && string.Equals(p.Plan.Title, added, StringComparison.Ordinal));
                if (pick != null)
                {
                    why = "добавлено к работе раньше";
                    PerformanceLogger.Event("задание", "задание для документа: «{0}» — {1}", added, why);
                    return pick.Plan;
                }
                PerformanceLogger.Event("задание", "задание «{0}», добавленное к работе, в истории не найдено — ищу по номеру и теме", added);
            }
            return AssignmentManager.PlanFor(
                WordIntegration.ReadDocProperty(d, "AutoformatNumber"),
                WordIntegration.ReadDocProperty(d, "AutoformatTopic"), WorkKind.Lab, out why);
        }

        // Сколько разделов придётся заполнять — для плана. Доступ к документу, не к нейросети.
        private void AssemblyLabRead(Assembly run)
        {
            // The fill state of the goal and task sections is read straight from the document; no
            // neural-network units are spent.
            run.GoalFill = WordIntegration.LabSectionFill(run.D, "Цель работы");
            run.TaskFill = WordIntegration.LabSectionFill(run.D, "Задание");
            bool needTask = run.GoalFill != WordIntegration.SectionFill.Written
                || run.TaskFill != WordIntegration.SectionFill.Written;
            if (needTask)
            {
                Pumped("Ищу разобранное задание этой работы…");
                // An assignment is looked up only when the goal or the task is not yet written;
                // the reason is stored in run.LabPlanWhy.
                run.LabPlan = AssignmentForWork(run.D, out run.LabPlanWhy);
            }
            // The offer is made only when an assignment was needed but none was found;
            // AssemblyLabPlan turns it into the plan's prompt.
            run.OfferAssignment = needTask && run.LabPlan == null;
            PerformanceLogger.Event("документ", "оформить работу: лабораторная — цель {0}, задание {1}; задание работы: {2}{3}",
                run.GoalFill, run.TaskFill, run.LabPlan != null ? "«" + run.LabPlan.Title + "»" : (needTask ? "нет (" + (run.LabPlanWhy ?? "без причины") + ")" : "не нужно"),
                run.OfferAssignment ? " — план предложит его добавить" : "");
        }

        // План: имена разделов, которые лабораторная дорабатывает, и сколько пойдёт из задания.
        private static void AssemblyLabPlan(Assembly run, AssemblyPlan plan)
        {
            AssignmentPlan a = run.LabPlan;
            // The goal will come from the assignment only if one exists, the section is not
            // already written and the assignment has a non-blank goal; the task works the same way
            // but needs at least one task line.
            bool goalFromTask = a != null && run.GoalFill != WordIntegration.SectionFill.Written
                && !string.IsNullOrWhiteSpace(a.Goal());
            bool taskFromTask = a != null && run.TaskFill != WordIntegration.SectionFill.Written
                && a.TaskLines().Count > 0;
            var names = new List<string>();
            // A section is named if it will be filled from the assignment or is already written;
            // "Ход работы" is always listed. For example, a written goal plus an assignment with
            // task lines lists all three sections, with "задание" noted as coming from it.
            if (goalFromTask || run.GoalFill == WordIntegration.SectionFill.Written) names.Add("«Цель работы»");
            if (taskFromTask || run.TaskFill == WordIntegration.SectionFill.Written) names.Add("«Задание»");
            names.Add("«Ход работы»");
            string head = "разделы " + string.Join(", ", names.ToArray());
            var from = new List<string>();
            if (goalFromTask) from.Add("цель");
            if (taskFromTask) from.Add("задание");
            // from is non-empty only when a is non-null, so a.Title is available here.
            if (from.Count > 0) head += " (" + string.Join(" и ", from.ToArray()) + " — из задания «" + a.Title + "»)";
            plan.Lines.Add(head);
            if (run.OfferAssignment)
            {
                plan.OfferAssignment = true;
                plan.OfferText = "Задание к этой работе не добавлено — без него «Цель работы» и «Задание» не появятся. "
                    + "Добавьте задание (файл или текст, как в «Работе по заданию») — заполню их из него.";
            }
        }

        // Запомнить задание за работой: свойством документа и в памяти — на случай, если записать не удалось.
        private void AssemblyAddAssignment(Assembly run, AssemblyPlan answer)
        {
            // Заполненное на плане вернётся в поля следующего плана.
            foreach (var f in answer.Fields)
                if (!string.IsNullOrWhiteSpace(f.Value)) planCarry[f.Key] = f.Value.Trim();
            PerformanceLogger.Event("документ", "оформить работу: «Добавить задание» — окно задания");
            AssignmentPlan plan = null;
            // The assignment dialog is owned by the panel's form; an exception is logged and
            // treated as no assignment.
            try { plan = AssignmentManager.AddForWork(FindForm()); }
            catch (Exception ex) { PerformanceLogger.Error("задание", "добавить задание к работе", ex); }
            if (plan != null)
            {
                // The plan is remembered in memory before the property write, so the next plan
                // finds it even if writing to the document fails.
                addedAssignments[PaidKey(run.D, "assignment")] = plan;
                if (!WordIntegration.WriteDocProperty(run.D, AssignmentProperty, plan.Title))
                    PerformanceLogger.Event("задание", "задание к работе в документ не записано — {0}; до закрытия программы оно помнится",
                        WordIntegration.LastConnectError ?? "без причины");
                PerformanceLogger.Event("документ", "оформить работу: задание «{0}» добавлено к работе — план заново", plan.Title);
            }
            else PerformanceLogger.Event("документ", "оформить работу: задание не добавлено (окно закрыто без задания) — план заново, как был");
            // The plan is rebuilt either way. BeginInvoke defers it to the UI message loop when
            // the control has a live handle; otherwise it runs directly.
            var replan = new Action(() => AssemblyAfterSubmit());
            if (IsHandleCreated && !IsDisposed) BeginInvoke(replan);
            else replan();
        }

        // Разделы лабораторной — до содержания, введения и заключения. На не-лабораторной — сразу содержание.
        private void AssemblyLab(Assembly run)
        {
            // Non-lab works skip straight to the contents step.
            if (run.Kind != WorkKind.Lab) { AssemblyContents(run); return; }
            try
            {
                Pumped("Раскладываю разделы работы…");
                AssignmentPlan plan = run.LabPlan;
                // NonEmpty wraps a non-blank goal into a one-line list, or returns null, so goal
                // and tasks are both passed as lists.
                var goal = plan == null ? null : NonEmpty(plan.Goal());
                var tasks = plan == null ? null : plan.TaskLines();
                // ArrangeLab reports Problem, the Inserted and Removed section names, the number
                // of Styled headings, and whether the goal or task was found inline.
                WordIntegration.LabArrangement arranged = WordIntegration.ArrangeLab(run.D, goal, tasks, run.Template);
                if (arranged.Problem != null)
                    run.Failed("Разделы работы не разложены: " + arranged.Problem);
                else
                {
                    if (arranged.Inserted.Count > 0) run.Did("Добавлены разделы: «" + string.Join("», «", arranged.Inserted.ToArray()) + "»");
                    if (arranged.Removed.Count > 0) run.Did("Пустые «" + string.Join("», «", arranged.Removed.ToArray()) + "» сняты: задания к работе нет, заполнить нечем");
                    // Heading size comes from the template's formatting options and is shown with
                    // at most one decimal place.
                    if (arranged.Styled > 0) run.Did("Заголовки разделов работы — по центру, " + DocumentFormatter.LabHeadingSize(DocumentFormatter.Options.FromTemplate(run.Template)).ToString("0.#") + " пт: " + arranged.Styled);
                }
                // Sections inserted by the arrangement were filled from the assignment; the names
                // are matched case-insensitively.
                bool goalIn = arranged.Inserted.Exists(x => string.Equals(x, "Цель работы", StringComparison.OrdinalIgnoreCase));
                bool taskIn = arranged.Inserted.Exists(x => string.Equals(x, "Задание", StringComparison.OrdinalIgnoreCase));
                if (goalIn) run.Did("Цель работы — из разобранного задания «" + plan.Title + "»");
                if (taskIn) run.Did("Задание — из разобранного задания «" + plan.Title + "»");
                // Any part not inserted during arrangement gets a second chance through
                // LabPartUnder, with a message template naming the assignment.
                if (plan != null)
                {
                    if (!goalIn)
                        LabPartUnder(run, plan, "Цель работы", goal, arranged.InlineGoal,
                            "в разобранном задании «{0}» цель не найдена — впишите её сами (обычно она дана в методичке или в начале задания)");
                    if (!taskIn)
                        LabPartUnder(run, plan, "Задание", tasks, arranged.InlineTask,
                            "в разобранном задании «{0}» пункты не найдены — впишите задание сами");
                }
                else
                {
                    // Без задания цель и задание заполнить нечем.
                    bool goalForm = arranged.InlineGoal || WordIntegration.LabSectionFill(run.D, "Цель работы") != WordIntegration.SectionFill.Missing;
                    bool taskForm = arranged.InlineTask || WordIntegration.LabSectionFill(run.D, "Задание") != WordIntegration.SectionFill.Missing;
                    if (!goalForm || !taskForm)
                    {
                        run.Did("Задание не добавлено — цель и задание не заполнены");
                        PerformanceLogger.Event("документ", "оформить работу: задания нет ({0}) — цель и задание не вставлены, человеку не пишу", run.LabPlanWhy ?? "без причины");
                    }
                }
                // Once assignment text has been written into the document, the source text is
                // re-read so a conclusion that is still to be built sees it; a null read keeps the
                // old source.
                if (run.ConclusionNeeded && run.Done.Exists(l => l.Contains("из разобранного задания"))) run.Source = WordIntegration.GetSectionSource(run.D) ?? run.Source;
            }
            catch (Exception ex) { PerformanceLogger.Error("документ", "оформить работу: разделы лабораторной", ex); run.Failed("Разделы работы не разложены: " + ex.Message); }
            AssemblyContents(run);
        }

        // Раздел лабораторной, не заполненный при раскладке: заполнить из задания или сказать человеку.
        private static void LabPartUnder(Assembly run, AssignmentPlan plan, string name, List<string> lines, bool inline, string noText)
        {
            // An inline part needs nothing more; written parts and parts with figures are left as
            // they are.
            if (inline) return;
            var fill = WordIntegration.LabSectionFill(run.D, name);
            if (fill == WordIntegration.SectionFill.Written || fill == WordIntegration.SectionFill.Figures) return;
            // An empty section is filled through AssemblyLabPart. A missing section with no lines
            // becomes a note for the user; a missing section with lines is left alone. "Задание"
            // takes the neuter ending "ено", other names "ена".
            if (fill == WordIntegration.SectionFill.Empty) AssemblyLabPart(run, plan, null, name, lines, noText);
            else if (lines == null || lines.Count == 0)
                run.ForHuman(LabPartCode, name, name + " не добавл" + (name == "Задание" ? "ено" : "ена") + ": " + string.Format(noText, plan.Title), null);
        }

        private static List<string> NonEmpty(string line)
        {
            return string.IsNullOrWhiteSpace(line) ? null : new List<string> { line };
        }

        private static bool CoveredByLabParts(ReadyCheck.Item item, List<ReadyCheck.Item> human)
        {
            // Only "empty" items qualify. Each «name» in the message must have a lab-part note
            // whose message begins with that quoted name followed by a comma. A message containing
            // "…" never counts.
            if (item == null || item.Code != "empty") return false;
            var names = Regex.Matches(item.Message ?? "", "«([^»]+)»");
            if (names.Count == 0 || (item.Message ?? "").Contains("…")) return false;
            foreach (Match m in names)
                if (!human.Exists(h => h.Code == LabPartCode && h.Message.StartsWith(m.Value + ",", StringComparison.Ordinal)))
                    return false;
            return true;
        }

        /// <summary>
        /// Filling is tried only when there is a plan and at least one line. On failure, the reason
        /// is the stop reason from FillLabSection if set, then the formatted noText; without a plan
        /// it is why.
        /// </summary>
        private static void AssemblyLabPart(Assembly run, AssignmentPlan plan, string why, string name, List<string> lines, string noText)
        {
            string stoppedBy = null;
            if (plan != null && lines != null && lines.Count > 0)
            {
                if (WordIntegration.FillLabSection(run.D, name, lines, out stoppedBy))
                {
                    run.Did(name + " — из разобранного задания «" + plan.Title + "»");
                    return;
                }
            }
            string text = plan != null ? (stoppedBy ?? string.Format(noText, plan.Title)) : why;
            run.ForHuman(LabPartCode, name, name + " не заполн" + (name == "Задание" ? "ено" : "ена") + ": " + text, name);
        }

        private void AssemblySection(Assembly run, string kind)
        {
            // Handles the introduction first; its next step is the conclusion, whose next step is
            // AssemblyFinish. Every branch calls next exactly once, either directly or through
            // AssemblyInsertSection or the AI callback.
            bool intro = kind == "intro";
            string title = intro ? "Введение" : run.Last;
            Action next = intro ? (Action)(() => AssemblySection(run, "conclusion")) : () => AssemblyFinish(run);
            if (!(intro ? run.IntroNeeded : run.ConclusionNeeded)) { next(); return; }
            // The gendered "not built" phrase is used only in the AI-failure message below.
            string not = Neuter(title) ? " не собрано" : " не собран";
            if (!run.SectionsPossible)
            {
                run.Trouble = true;
                run.Skip(kind, "в основной части мало текста, собирать не из чего — допишите её или сам раздел");
                next();
                return;
            }
            // A section the user already wrote is never replaced, and it is reported as done.
            if (WordIntegration.SectionFillFor(run.D, intro) == WordIntegration.SectionFill.Written)
            {
                run.Did(title + (Neuter(title) ? " уже написано" : " уже написан") + " — не трогаю");
                next();
                return;
            }
            string saved;
            // Saved paid text is inserted without a new request, so the user is not charged twice.
            if (paidText.TryGetValue(PaidKey(run.D, kind), out saved))
            {
                PerformanceLogger.Event("документ", "оформить работу: {0} — сохранённый оплаченный текст, без нового запроса", title.ToLower());
                AssemblyInsertSection(run, kind, title, saved, next);
                return;
            }
            if (!run.UseAi)
            {
                run.Trouble = true;
                run.Skip(kind, "выбрано «без нейросети» — напишите сами или «Отдельные действия» → «" + title + "»");
                next();
                return;
            }
            Pumped("Собираю " + title.ToLower() + " по тексту работы (" + run.Source.Length.ToString("N0") + " знаков)…");
            // The callback continues the chain, so steps after this one run when the AI reply
            // arrives.
            AiService.SectionAsync(kind, run.Source, run.Template, result =>
            {
                if (result.Ok)
                    AssemblyInsertSection(run, kind, title, result.SectionText, next);
                else
                {
                    run.Trouble = true;
                    run.Skip(kind, title + not + ": " + (result.Message ?? "нет связи с нейросетью") + " — «Отдельные действия» → «" + title + "»");
                    next();
                }
            }, false, run.Kind);
        }

        // Вставка собранного раздела; оплаченный текст, который не удалось вставить, сохраняется.
        private void AssemblyInsertSection(Assembly run, string kind, string title, string text, Action next)
        {
            bool intro = kind == "intro";
            // The section is checked again because the user may have written it while the reply
            // was pending; the paid text is then kept for later rather than discarded.
            if (WordIntegration.SectionFillFor(run.D, intro) == WordIntegration.SectionFill.Written)
            {
                string kept = KeepPaid(run.D, kind, title, text);
                run.Did(title + (Neuter(title) ? " написано" : " написан") + ", пока собирался ответ, — не трогаю"
                    + (kept != null ? "; текст нейросети сохранён: " + kept : ""));
                next();
                return;
            }
            bool inserted;
            try { inserted = WordIntegration.InsertOrReplaceGeneratedSectionWithTemplate(run.D, kind, text, run.Template, run.Kind); }
            catch (Exception ex) { inserted = false; PerformanceLogger.Error("документ", "вставка раздела", ex); }
            if (inserted)
            {
                // After a successful insert the saved paid text is dropped, so a later run will
                // not insert it again.
                paidText.Remove(PaidKey(run.D, kind));
                run.Did(title + (Neuter(title) ? " собрано" : " собран") + " по тексту работы");
            }
            else
            {
                string kept = KeepPaid(run.D, kind, title, text);
                // The reason shown prefers the insertion guard's reason, then the connection
                // error, then a generic fallback.
                string reason = WordIntegration.LastGuardReason ?? WordIntegration.LastConnectError ?? "Word не принял текст";
                run.Failed(title + (Neuter(title) ? " не вставлено: " : " не вставлен: ") + reason
                    + (kept != null ? ". Текст нейросети сохранён: " + kept + " — следующее «Оформить работу» вставит его без оплаты" : ""));
            }
            next();
        }

        // Подбор источников нейросетью, затем — листинги.
        private void AssemblySources(Assembly run)
        {
            int need = run.SourcesNeeded;
            // Unplanned sources, or a choice of no neural network, skip straight to listings.
            if (!run.SourcesPlanned) { AssemblyListings(run); return; }
            string head = "Источники не подобраны";
            if (!run.UseAi)
            {
                run.Skip("bibliography", "выбрано «без нейросети» — добавьте сами или «Отдельные действия» → «Список литературы»");
                AssemblyListings(run);
                return;
            }
            string docText = WordIntegration.GetDocumentText(run.D) ?? "";
            var options = BibliographyOptions.FromSettings(run.Kind);
            // Asks for need + 3 sources, clamped between 3 and 50: need 10 gives 13, need 0 gives
            // 3, need 60 gives 50.
            options.Count = Math.Max(3, Math.Min(50, need + 3)); // с запасом на проверяемые ссылки
            Pumped("Подбираю " + NormControl.Plural(need, "источник", "источника", "источников") + " по теме работы… Поиск по каталогам — до минуты.");
            // On success the results go to AssemblySourcesFound; on failure the step is skipped
            // with a reason and the chain moves on to listings.
            AiService.BibliographyAsync(docText, result =>
            {
                if (result.Ok)
                    AssemblySourcesFound(run, result.Bibliography, need, options);
                else
                {
                    run.Trouble = true;
                    run.Skip("bibliography", head + ": " + (result.Message ?? "нет связи с нейросетью") + " — «Отдельные действия» → «Список литературы»");
                    AssemblyListings(run);
                }
            }, false, options, run.Kind);
        }

        private void AssemblyListings(Assembly run)
        {
            // Код, вставленный простым текстом, оформляется листингами — без нейросети.
            try
            {
                Pumped("Ищу код, вставленный простым текстом…");
                int blocks; string problem;
                // ConvertPastedCode reports how many blocks it converted, whether all of them
                // succeeded, and a problem text. Trouble is raised only when a problem exists and
                // not all blocks converted.
                bool all = WordListing.ConvertPastedCode(run.D, out blocks, out problem);
                if (blocks > 0) run.Did("Код оформлен листингами: " + blocks);
                if (!string.IsNullOrEmpty(problem))
                {
                    if (!all) run.Trouble = true;
                    run.ForHuman("listings", "Листинги", (all ? "Код не оформлен листингами: " : "Листинги не оформлены: ") + problem, null);
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("листинг", "оформить работу: листинги", ex); run.Failed("Листинги не оформлены: " + ex.Message); }
            // Formatting runs after listings in every case, including after an exception above.
            AssemblyFormat(run);
        }
        #endregion
    }
}
