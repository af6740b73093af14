/*
 * Holds small callback objects for the panel. Each one keeps the state of one pending step: the
 * document, the request version captured when the step started, and the owning panel. Its method
 * runs when a dialog closes or an AI request returns. Most result handlers first compare their
 * stored version with the panel's current request and drop outdated answers. They then report
 * through Done or SetStatus, or open the next dialog through Host. Steps chain into sequences such
 * as defense choice, request, action and presentation; bibliography options, search, pick and
 * insert; fixes shown, then applied; and assembly kind, plan and section steps linked by a next
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    public partial class InsertPanel : Panel
    {
        private sealed partial class TemplateChoice
        {
            /// <summary>
            /// Refreshes the template state before branching, so the display is updated on every
            /// path. Formatting starts only when the dialog was confirmed and the format flag is
            /// set. Every other outcome finishes the host with no message and the Dim colour, if a
            /// host exists.
            /// </summary>
            public void OnChosen(bool selected)
            {
                panel.ShowTemplateState();
                if (selected && format) panel.FormatDocument(null, false);
                else if (panel.Host != null) panel.Host.Finish(null, Dim);
            }
        }

        /// <summary>
        /// Captures the parsed file's name and the request version that was current when parsing
        /// began.
        /// </summary>
        private sealed class GuidelinesRequest
        {
            public string fileName;
            public int version;
            public InsertPanel panel;

            public void OnResult(AiService.AiResult r)
            {
                // результат прошлого запроса не ломает открытый диалог
                if (!panel.IsCurrentRequest(version)) return;
                // The button is re-enabled only for the current request; an outdated answer
                // returns above and leaves it untouched.
                panel.btnGuidelines.Enabled = true;
                if (!r.Ok || r.Template == null) { panel.Done(r.Message ?? "Не удалось разобрать методичку", Bad); return; }
                // Normalize runs before HasRequirements and FilledCount are read, so those checks
                // see the normalized template.
                r.Template.Normalize();
                r.Template.SourceFile = fileName;
                r.Template.ParsedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                // Falls back to the file name without its folder or extension, e.g.
                // "C:\docs\rules.pdf" gives "rules".
                if (string.IsNullOrEmpty(r.Template.Name)) r.Template.Name = Path.GetFileNameWithoutExtension(fileName);
                // методичка распознана, но требований к оформлению в ней нет — это НЕ шаблон, оформление остаётся по ГОСТу
                if (!r.Template.HasRequirements)
                {
                    PerformanceLogger.Event("методичка", "требований к оформлению нет: {0}", fileName);
                    // SetCurrent is not called on this path, so the template state shown is
                    // whatever was current before.
                    panel.ShowTemplateState();
                    panel.Done("В методичке нет требований к оформлению — оформление остаётся по ГОСТ 7.32-2017", Warn);
                    return;
                }
                // Only a template with requirements replaces the current one. SetCurrent comes
                // before ShowTemplateState so the display reflects the new template.
                FormatTemplate.SetCurrent(r.Template);
                panel.ShowTemplateState();
                // Details is multi-line; newlines become spaces for the one-line log entry but are
                // kept for the host message.
                String details = r.Template.Details();
                PerformanceLogger.Event("методичка", "распознано {0}: {1}", r.Template.FilledCount, details.Replace("\n", " "));
                panel.SetStatus("Методичка разобрана: требований " + r.Template.FilledCount, Good);
                // Это итог операции, а не сообщение об ошибке — показываем обычным текстом
                if (panel.Host != null) panel.Host.Finish("Методичка разобрана, требований " + r.Template.FilledCount + ":\n" + details, Good);
            }
        }

        /// <summary>
        /// Keeps the assignment being checked and the document, so the fix step can be started on
        /// the same document.
        /// </summary>
        private sealed class ReviewRequest
        {
            public AssignmentPlan reviewAssignment;
            public WordDocumentInfo doc;
            public int version;
            public InsertPanel panel;

            public void OnResult(AiService.AiResult r)
            {
                if (!panel.IsCurrentRequest(version)) return;
                // Re-enabled from CanReviewAssignment rather than set to true, so the button
                // follows the panel's current ability to review.
                panel.btnReview.Enabled = panel.CanReviewAssignment;
                if (!r.Ok || r.Review == null)
                {
                    PerformanceLogger.Event("документ", "проверка работы: ОТКАЗ — {0}", r.Message ?? "без сообщения");
                    panel.Done(r.Message ?? "Не удалось проверить", Bad);
                    return;
                }
                String summary = r.Review.ShortLine();
                // The tone is Good for a passing review and Warn otherwise. It colours the status
                // now and is reused by Done if the user does not ask for fixes.
                Color tone = r.Review.Ok ? Good : Warn;
                panel.SetStatus(summary, tone);
                // Есть замечания — предлагаем исправить их, не выходя из проверки
                List<String> issues = r.Review.Issues;
                // Fixing is offered only for a non-null, non-empty issue list. The callback also
                // rechecks fixable, so a positive answer with no issues just ends with the
                // summary.
                Boolean fixable = issues != null && issues.Count > 0;
                panel.Host.ShowText("Проверка работы", "Задание: " + reviewAssignment.Title + "\r\n\r\n" + r.Review.ToText(),
                    fixable ? "Исправить замечания" : null, wantsFix => { if (wantsFix && fixable) panel.FixIssues(doc, issues); else panel.Done(summary, tone); });
            }
        }

        /// <summary>
        /// Carries the document, its captured text, and the already prepared defense, so the user
        /// can reuse it instead of paying for a new request.
        /// </summary>
        private sealed class DefenseChoice
        {
            public WordDocumentInfo doc;
            public string text;
            public DefensePrep ready;
            public InsertPanel panel;

            public void OnChosen(Int32 chosen)
            {
                //   0 → показать уже готовый доклад;
                //   1 → подготовить доклад и вопросы заново;
                //   иначе/закрыл → ничего не трогать.
                if (chosen == 0)
                {
                    // Доклад уже есть — показываем его сразу, без нового запроса
                    panel.ShowDefense(doc, panel.DocumentKind, ready, null, false);
                }
                else if (chosen == 1)
                {
                    // Starts a fresh request from the stored text, ignoring the ready prep.
                    panel.RequestDefense(doc, text);
                }
                else
                {
                    PerformanceLogger.Event("документ", "защита: закрыто без выбора");
                    // Any value other than 0 or 1, including a closed dialog, ends quietly with no
                    // message.
                    panel.Done(null, Dim);
                }
            }
        }

        /// <summary>
        /// Remembers the work kind so the result is shown for the kind the request was made for.
        /// </summary>
        private sealed class DefenseRequest
        {
            public int version;
            public WorkKind kind;
            public InsertPanel panel;
            public WordDocumentInfo doc;

            public void OnResult(AiService.AiResult r)
            {
                if (!panel.IsCurrentRequest(version)) return;
                if (!r.Ok || r.Defense == null) { PerformanceLogger.Event("документ", "защита: ОТКАЗ — {0}", r.Message ?? "без сообщения"); panel.Done(r.Message ?? "Не удалось подготовить доклад и вопросы", Bad); return; }
                // When DefenseKey gives null for this document, the prep is not stored in the
                // shared defenseReady cache and only this result shows it.
                DefensePrep prep = r.Defense; PerformanceLogger.Event("документ", "защита: доклад {0} слов, вопросов {1}", prep.SpeechWords, prep.Questions.Count);
                // запомнили — повторный выбор уже готового доклада не запрашивает его снова
                String dk = DefenseKey(doc); if (dk != null) defenseReady[dk] = prep;
                panel.ShowDefense(doc, kind, prep, null, false);
            }
        }

        /// <summary>
        /// Holds the summary and optional note shown when the user leaves without acting, plus the
        /// retry flag passed back if opening a Word document fails.
        /// </summary>
        private sealed class DefenseAction
        {
            public string summary;
            public InsertPanel panel;
            public WordDocumentInfo doc;
            public WorkKind kind;
            public DefensePrep prep;
            public string note;
            public bool retry;

            /// <summary>
            /// 1 builds a presentation; any value other than 0 or 1 finishes with the summary, with
            /// the note appended after ". " when present. 0 opens a new Word document with the
            /// prep; a null doc passes a null name.
            /// </summary>
            public void OnChosen(Int32 chosen)
            {
                if (chosen == 1) { panel.MakePresentation(doc, kind, prep); return; }
                if (chosen != 0) { panel.Done(note == null ? summary : summary + ". " + note, Good); return; }
                // On failure the defense view is shown again with Word's last connection error as
                // the note, keeping the same retry flag.
                if (WordIntegration.CreateDefenseDocument(prep, doc != null ? doc.Name : null))
                    panel.Done("Открыт новый документ с докладом и вопросами — сохраните его, где удобно. Презентацию можно сделать позже: «К защите» покажет этот доклад без списания", Good);
                else { PerformanceLogger.Event("документ", "защита: документ не открыт — {0}", WordIntegration.LastConnectError); panel.ShowDefense(doc, kind, prep, WordIntegration.LastConnectError ?? "Не удалось открыть новый документ в Word", retry); }
            }
        }

        /// <summary>
        /// target is the document next to which the presentation file is built. doc, kind and prep
        /// let every outcome return to the defense view.
        /// </summary>
        private sealed class PresentationRequest
        {
            public WordDocumentInfo target;
            public int version;
            public InsertPanel panel;
            public WordDocumentInfo doc;
            public WorkKind kind;
            public DefensePrep prep;

            public void OnResult(AiService.AiResult r)
            {
                if (!panel.IsCurrentRequest(version)) return;
                if (!r.Ok || r.Presentation == null)
                {
                    // HTTP 404 gets its own note; other failures quote the server message. Both
                    // reopen the defense view with retry set to true.
                    String note = r.HttpStatus == 404 ? "Презентации к защите на сервере пока нет — она появится с обновлением сервера. Доклад и вопросы — ниже."
                                                      : "Презентация не собрана: " + (r.Message ?? "сервер не ответил слайдами") + " Доклад и вопросы — ниже.";
                    PerformanceLogger.Event("презентация", "ОТКАЗ (HTTP {0}) — {1}", r.HttpStatus, r.Message ?? "без сообщения");
                    panel.ShowDefense(doc, kind, prep, note, true); return;
                }
                // BuildPresentationFile returns an error text or null and puts the saved path into
                // file; a non-null error stops before any opening.
                String file, fail = BuildPresentationFile(target, kind, r.Presentation, out file);
                if (fail != null) { panel.ShowDefense(doc, kind, prep, "Презентация не собрана: " + fail, true); return; }
                // When DiagNoOpen is set the file is not opened. Otherwise Process.Start hands the
                // path to the program associated with its extension, and an exception is logged
                // and reported with the full path.
                if (!DiagNoOpen)
                    try { Process.Start(file); }
                    catch (Exception ex) { PerformanceLogger.Error("презентация", "открытие " + file, ex); panel.ShowDefense(doc, kind, prep, "Презентация сохранена, но не открылась: " + file, false); return; }
                // Only the file name, not the full path, is shown in the success note.
                panel.ShowDefense(doc, kind, prep, "Презентация сохранена рядом с работой и открыта: " + Path.GetFileName(file) + ". Сверьте слайды с работой перед защитой.", false);
            }
        }

        /// <summary>
        /// lines is the line count reported to the user, and pasted is the code inserted into
        /// target.
        /// </summary>
        private sealed class ListingInsert
        {
            public int lines;
            public WordDocumentInfo target;
            public string pasted;
            public InsertPanel panel;

            public void OnCaption(String caption)
            {
                // A null caption means the caption dialog was cancelled. An empty caption is
                // accepted and replaced by the default title below.
                if (caption == null) { PerformanceLogger.Event("листинг", "вставка отменена человеком"); panel.Done(null, Dim); return; }
                if (caption.Length == 0) caption = "Исходный код программы";
                panel.SetStatus("Вставляю листинг…", Dim);
                String reason; Boolean ok;
                // Exceptions from the Word call are turned into a failed result with a reason, so
                // the method always reaches a Done call.
                try { ok = WordListing.Insert(target.DocumentObject, pasted, caption, out reason); }
                catch (Exception ex) { PerformanceLogger.Error("листинг", "вставка", ex); ok = false; reason = "Не удалось вставить листинг: " + ex.Message; }
                if (!ok) { PerformanceLogger.Event("листинг", "ОТКАЗ — {0}", reason ?? "без причины"); panel.Done(reason ?? "Не удалось вставить листинг", Bad); return; }
                PerformanceLogger.Event("листинг", "вставлен: «{0}», строк {1}", caption, lines);
                panel.Done("Листинг вставлен: " + lines + " " + Plural(lines, "строка", "строки", "строк") + ". Отмена — Ctrl+Z в Word", Good);
            }
        }

        /// <summary>
        /// Keeps the document text and template from before the options dialog, so the search uses
        /// the state captured at that moment.
        /// </summary>
        private sealed class BibliographyChoice
        {
            public WordDocumentInfo doc;
            public string text;
            public FormatTemplate template;
            public InsertPanel panel;

            public void OnOptions(BibliographyOptions options)
            {
                // Null options mean the dialog was cancelled; nothing is searched.
                if (options == null) { panel.Done(null, Dim); return; }
                panel.SearchBibliography(doc, text, template, options);
            }
        }

        /// <summary>
        /// target receives the list, while template and options shape insertion;
        /// options.Alphabetical is passed to both planning and inserting.
        /// </summary>
        private sealed class BibliographyRequest
        {
            public int version;
            public InsertPanel panel;
            public WordDocumentInfo target;
            public FormatTemplate template;
            public BibliographyOptions options;

            public void OnResult(AiService.AiResult r)
            {
                if (!panel.IsCurrentRequest(version)) return;
                if (!r.Ok || r.Bibliography == null) { PerformanceLogger.Event("документ", "список литературы: ОТКАЗ — {0}", r.Message ?? "без сообщения"); panel.Done(r.Message ?? "Не удалось подобрать литературу", Bad); return; }
                BibliographyResult found = r.Bibliography;
                // The plan is computed against the document before anything is written. It splits
                // found entries into new and duplicate ones and counts citations that can or
                // cannot be placed.
                BibliographyPlan plan = WordIntegration.PlanBibliography(target.DocumentObject, found.Entries, found.Citations, options.Alphabetical);
                if (plan == null) { PerformanceLogger.Event("документ", "список литературы: ОТКАЗ — документ не разобран: {0}", WordIntegration.LastConnectError ?? "без сообщения"); panel.Done(WordIntegration.LastConnectError ?? "Не удалось разобрать документ", Bad); return; }
                PerformanceLogger.Event("документ", "список литературы: найдено {0}, новых {1}, повторов {2}, ссылок {3}, без места {4}, раздел {5}",
                    found.Entries.Count, plan.NewCount, plan.DuplicateCount, plan.CitationsPlaced, plan.CitationsMissed,
                    plan.SectionExists ? "есть (" + plan.ExistingEntries + " записей)" : "будет создан");
                // Stops only when nothing is new and no citation can be placed. For example, 5
                // found entries that are all duplicates with 0 placeable citations end here with
                // Warn, whatever the user answers; with 2 placeable citations insertion still
                // proceeds.
                if (plan.NewCount == 0 && plan.CitationsPlaced == 0)
                {
                    PerformanceLogger.Event("документ", "список литературы: ОТКАЗ — всё найденное уже есть в списке");
                    panel.Host.ShowText("Список литературы", plan.ToText(), null, wantsFix => { panel.Done("Все найденные источники уже есть в списке — дописывать нечего", Warn); });
                    return;
                }
                panel.SetStatus("Найдено источников: " + found.Entries.Count, Good);
                // Пользователь решает по каждому источнику, какие дописывать, а какие — снять
                Action<List<BibliographyEntry>> apply = delegate(List<BibliographyEntry> dropped)
                {
                    if (dropped == null) { PerformanceLogger.Event("документ", "список литературы: не вставлен по решению человека"); panel.Done("Список литературы не вставлен", Dim); return; }
                    BibliographyResult chosen = dropped.Count == 0 ? found : found.Without(dropped);
                    if (dropped.Count > 0) PerformanceLogger.Event("документ", "список литературы: снято {0} из {1}", dropped.Count, found.Entries.Count);
                    panel.SetStatus("Вставляю список литературы и ссылки…", Dim);
                    BibliographyInsertResult result = WordIntegration.InsertBibliography(target.DocumentObject, chosen.Entries, chosen.Citations, template, options.Alphabetical);
                    if (result == null) { PerformanceLogger.Event("документ", "список литературы: ОТКАЗ вставки — {0}", WordIntegration.LastConnectError ?? "без сообщения"); panel.Done(WordIntegration.LastConnectError ?? "Не удалось вставить список литературы", Bad); return; }
                    // Builds the number range, e.g. Added 3 with FirstNumber 12 and LastNumber 14
                    // gives "Добавлено записей: 3 (№ 12–14)", and Added 1 gives "(№ 12)".
                    String summary = result.Added > 0
                        ? "Добавлено записей: " + result.Added + (result.Added > 1 ? " (№ " + result.FirstNumber + "–" + result.LastNumber + ")" : " (№ " + result.FirstNumber + ")")
                        : "Новых записей нет";
                    summary += ", ссылок в тексте: " + result.CitationsPlaced;
                    if (result.Duplicates > 0) summary += ", повторов пропущено: " + result.Duplicates;
                    if (result.CitationsMissed > 0) summary += ". Не нашлось абзаца для ссылок: " + result.CitationsMissed;
                    // Any citation left without a paragraph turns the final colour to Warn even
                    // when entries were added.
                    panel.Done(summary + ". Отмена — Ctrl+Z в Word", result.CitationsMissed > 0 ? Warn : Good);
                };
                // With no host the user cannot pick, so everything found is inserted as if nothing
                // were dropped.
                if (panel.Host == null) apply(new List<BibliographyEntry>());
                else panel.Host.BibliographyPick(plan, apply);
            }
        }

        /// <summary>
        /// Applies AI-proposed text replacements to target once the user agrees, re-enabling the
        /// review button like the review step.
        /// </summary>
        private sealed class FixRequest
        {
            public WordDocumentInfo target;
            public int version;
            public InsertPanel panel;

            public void OnResult(AiService.AiResult r)
            {
                if (!panel.IsCurrentRequest(version)) return;
                panel.btnReview.Enabled = panel.CanReviewAssignment;
                if (!r.Ok || r.Fixes == null)
                {
                    PerformanceLogger.Event("документ", "исправление замечаний: ОТКАЗ — {0}", r.Message ?? "без сообщения");
                    panel.Done(r.Message ?? "Не удалось подготовить исправления", Bad);
                    return;
                }
                // An empty plan is still shown so the user can read why; closing it ends with
                // Warn.
                if (r.Fixes.Count == 0)
                {
                    panel.Host.ShowText("Исправления", r.Fixes.ToText(), null, wantsFix => { panel.Done("Замен, применимых к тексту, не нашлось", Warn); });
                    return;
                }
                // Исправления показываем до правки — решение за человеком, в документ пишем только после согласия
                DocumentFixPlan fixes = r.Fixes;
                panel.Host.ShowText("Исправления", fixes.ToText(), "Применить к документу", apply => Apply(apply, fixes));
            }

            /// <summary>
            /// Writes nothing when the user declines. Otherwise it applies the replacements and
            /// reports how many landed, listing those that could not be placed.
            /// </summary>
            private void Apply(Boolean apply, DocumentFixPlan fixes)
            {
                if (!apply) { panel.Done("Исправления не применены", Dim); return; }
                panel.SetStatus("Применяю исправления…", Dim);
                List<String> missed;
                Int32 changed = WordIntegration.ApplyTextFixes(target.DocumentObject, fixes.Fixes, out missed);
                // Zero changes is reported as Bad even if missed lists the reasons; Word's last
                // connection error is preferred as the message.
                if (changed == 0) { panel.Done(WordIntegration.LastConnectError ?? "Ни одну замену не удалось разместить в документе", Bad); return; }
                // For example, 4 applied of 6 proposed gives "Исправлено: 4 из 6".
                String done = "Исправлено: " + changed + " из " + fixes.Count;
                // On a partial result the status is set at once, and Done waits until the list of
                // unplaced fixes is closed.
                if (missed != null && missed.Count > 0)
                {
                    panel.SetStatus(done + ", остальное — вручную", Warn);
                    panel.Host.ShowText("Не удалось применить",
                        String.Join(Environment.NewLine, missed.ToArray()) + Environment.NewLine + Environment.NewLine + "Эти места остались без изменений.", null,
                        wantsFix => { panel.Done(done + ", остальное — вручную", Warn); });
                    return;
                }
                panel.Done(done + ". Отмена — Ctrl+Z в Word", Good);
            }
        }

        private sealed class MenuClose
        {
            public ContextMenuStrip menu;
            public InsertPanel panel;

            public void OnClosed(Object sender, ToolStripDropDownClosedEventArgs e)
            {
                // Disposal is posted through BeginInvoke, so it runs after the Closed event has
                // finished instead of disposing the menu while it is still raising the event.
                panel.BeginInvoke(new Action(menu.Dispose));
            }
        }

        /// <summary>
        /// run carries the version and document of one assembly pass; every callback checks that
        /// version before touching the document.
        /// </summary>
        private sealed class AssemblyChoice
        {
            public Assembly run;
            public InsertPanel panel;

            /// <summary>
            /// Unknown means no kind was picked; the kind is neither stored nor written, and
            /// assembly continues. A failed write to the document is only logged.
            /// </summary>
            public void OnKindChosen(WorkKind chosen)
            {
                // Если за время окна документ сменился — не подставляем тип работы в чужой
                if (!panel.IsCurrentRequest(run.Version)) { panel.StaleStep(run, "выбор типа"); return; }
                if (chosen != WorkKind.Unknown)
                {
                    // выбранный тип запоминается и пишется в документ
                    panel.DocumentKind = chosen;
                    if (!WordIntegration.WriteWorkKind(run.D, chosen)) PerformanceLogger.Event("документ", "оформить работу: тип в документ не записан — {0}", WordIntegration.LastConnectError ?? "без причины");
                }
                else PerformanceLogger.Event("документ", "оформить работу: тип не выбран — дальше как у работы без типа");
                // Assembly is restarted with true after the kind is settled, so it continues with
                // the updated DocumentKind.
                panel.AssembleAll(true);
            }

            public void OnPlan(AssemblyPlan answer)
            {
                // Cancellation is checked before staleness, so a cancelled plan clears the
                // assembling flag even when the document has changed.
                if (answer == null) { PerformanceLogger.Event("документ", "оформить работу: отменено на плане"); panel.assembling = false; panel.Done(null, Dim); return; }
                if (!panel.IsCurrentRequest(run.Version)) { panel.StaleStep(run, "план"); return; }   // план спрошен про одну работу, это другая
                // Новое задание — отдельный путь
                if (answer.AddAssignment) { panel.AssemblyAddAssignment(run, answer); return; }
                run.UseAi = answer.UseAi;
                // Only non-blank fields are copied, trimmed, and they overwrite earlier values
                // under the same key; blank fields keep whatever TitleData held.
                foreach (AssemblyField f in answer.Fields) if (!String.IsNullOrWhiteSpace(f.Value)) run.TitleData[f.Key] = f.Value.Trim();
                panel.AssemblyStart(run);
            }
        }

        /// <summary>
        /// Wraps one predicate and exposes it and its negation as separate methods; initial must be
        /// set before either is called.
        /// </summary>
        private sealed class WordFilter
        {
            public Func<string, bool> initial;

            public bool Matches(string w)
            {
                return initial(w);
            }

            public bool NotMatches(string w)
            {
                return !initial(w);
            }
        }

        private sealed class ProgressByTitle
        {
            public string title;

            /// <summary>
            /// Null-safe match on the plan title using exact, case-sensitive string equality.
            /// </summary>
            public bool Matches(AssignmentProgress p)
            {
                return p != null && p.Plan != null && p.Plan.Title == title;
            }
        }

        private sealed class AssignmentAdded
        {
            public InsertPanel panel;
            public Assembly run;

            public void OnAdded()
            {
                // A changed document stops the pass before restarting assembly with true.
                if (!panel.IsCurrentRequest(run.Version)) { panel.StaleStep(run, "добавить задание"); return; }
                panel.AssembleAll(true);
            }
        }

        private sealed class LabPartMatch
        {
            public Match m;

            /// <summary>
            /// Matches only items carrying LabPartCode whose title equals the first capture group
            /// of m.
            /// </summary>
            public bool Matches(ReadyCheck.Item h)
            {
                return h.Code == LabPartCode && h.Title == m.Groups[1].Value;
            }
        }

        /// <summary>
        /// One section step of assembly: title names it in messages, not is appended to it on
        /// failure, kind is passed on to insertion, and next continues with the following step.
        /// </summary>
        private sealed class SectionStep
        {
            public string title;
            public Action next;
            public string not;
            public InsertPanel panel;
            public Assembly run;
            public string kind;

            public void OnConclusion()
            {
                panel.AssemblySection(run, "conclusion");
            }

            public void OnSources()
            {
                panel.AssemblySources(run);
            }

            public void OnResult(AiService.AiResult r)
            {
                // For an outdated request, a non-empty answer is first handed to KeepPaid with the
                // document, kind and title, then the stale step is reported with the lowercased
                // title.
                if (!panel.IsCurrentRequest(run.Version)) { if (r.Ok && !String.IsNullOrWhiteSpace(r.SectionText)) KeepPaid(run.D, kind, title, r.SectionText); panel.StaleStep(run, title.ToLower()); return; }
                // A failed or empty answer is recorded on the run and next is still called, so one
                // missing section does not stop assembly.
                if (!r.Ok || String.IsNullOrWhiteSpace(r.SectionText)) { run.Failed(title + not + ": " + (r.Message ?? "нейросеть не ответила")); next(); return; }
                // On success next is passed to the insert step, which continues the chain.
                panel.AssemblyInsertSection(run, kind, title, r.SectionText, next);
            }
        }

        private sealed partial class BibliographyStep
        {
            public int need;
            public string head;
            public BibliographyOptions options;
            public InsertPanel panel;
            /// <summary>
            /// The assembly pass this bibliography step belongs to, as in the other assembly steps.
            /// </summary>
            public Assembly run;
        }
    }
}
