/*
 * Holds the callback objects for the insert panel's asynchronous document actions. Each class
 * keeps the panel and the request state in public fields, and one of its methods is passed as the
 * completion handler of an AI request or a dialog. The bibliography step plans and inserts sources
 * into Word, records the tried count as a document property and continues the assembly. Section
 * build shows generated text, then inserts it. Format confirm runs the formatter and moves split
 * figure pairs back. Norm fix formats and then rechecks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    public partial class InsertPanel : Panel
    {
        private sealed partial class BibliographyStep
        {
            public void OnSources(AiService.AiResult r)
            {
                // A result for an outdated request returns before the try block, so the finally
                // block does not run: no property is written and the assembly does not continue.
                if (!panel.IsCurrentRequest(run.Version)) { panel.StaleStep(run, "источники"); return; }
                // placed counts the entries actually inserted. set records that an answer arrived,
                // and only then does the finally block write the tried-count property.
                int placed = 0; bool set = false;
                try
                {
                    // This return happens while set is still false, so no property is written, but
                    // the finally block still continues the assembly.
                    if (!r.Ok || r.Bibliography == null) { run.Failed(head + ": " + (r.Message ?? "нейросеть не ответила")); return; }
                    set = true;
                    var found = r.Bibliography;
                    var plan = WordIntegration.PlanBibliography(run.D, found.Entries, found.Citations, options.Alphabetical);
                    // From here set is true, so even a failed plan stores SourcesHave + 0 as the
                    // tried count.
                    if (plan == null) { run.Failed(head + ": " + (WordIntegration.LastConnectError ?? "документ не разобран")); return; }
                    // If the document already has sources but the plan found no list heading,
                    // inserting would start a second list, so the step is skipped.
                    if (run.SourcesHave > 0 && !plan.SectionExists)
                    { run.Skip("bibliography", "заголовок списка источников не распознан — новые не добавлены, чтобы не появился второй список"); return; }
                    // Дубли уже имеющихся в документе источников откладываются, из остальных берётся
                    // не больше недостающего числа.
                    var setAside = new List<BibliographyEntry>(); int news = 0;
                    foreach (var e in found.Entries)
                    {
                        // Plan items are matched to entries by reference, so the plan must hold
                        // the same entry objects that were passed to PlanBibliography.
                        var item = plan.Items.Find(i => ReferenceEquals(i.Entry, e));
                        if (item != null && item.Duplicate) { setAside.Add(e); continue; }
                        // Non-duplicates are kept up to need and the rest are set aside. For
                        // example, with need = 3 and 5 new entries, 3 are kept and 2 join the
                        // duplicates in setAside.
                        if (news < need) news++; else setAside.Add(e);
                    }
                    // Nothing new is left, but the tried count is still written, so running the
                    // action again will not search again.
                    if (news == 0)
                    { run.Skip("bibliography", "подбор по теме нового не нашёл (всё найденное уже есть в списке) — добавьте сами; повторное «Оформить работу» подбирать заново не будет"); return; }
                    // add is built from found with the set-aside entries removed, and
                    // add.Citations is what gets inserted.
                    var add = found.Without(setAside);
                    panel.Pumped("Вставляю источники и ссылки…");
                    var ins = WordIntegration.InsertBibliography(run.D, add.Entries, add.Citations, run.Template, options.Alphabetical);
                    if (ins == null)
                    {
                        // When insertion fails, the entry texts are joined one per line and passed
                        // to KeepPaid. A non-null result is shown in the failure message as the
                        // saved file.
                        string savedFile = KeepPaid(run.D, "bibliography", "Список литературы", string.Join("\n", add.Entries.ConvertAll(e => e.Text).ToArray()));
                        run.Failed(head + ": " + (WordIntegration.LastConnectError ?? "вставка не удалась")
                            + (savedFile != null ? ". Найденные источники сохранены: " + savedFile : ""));
                        return;
                    }
                    placed = ins.Added;
                    // The number range appears only when more than one source is added. For
                    // example, Added = 3, FirstNumber = 12 and LastNumber = 14 show "№ 12–14".
                    run.Did("Добавлено " + NormControl.Plural(ins.Added, "источник", "источника", "источников")
                        + (ins.Added > 1 ? " (№ " + ins.FirstNumber + "–" + ins.LastNumber + ")" : "")
                        + ", ссылок в тексте: " + ins.CitationsPlaced);
                    // With need = 3 and Added = 2, the user is told that 2 of 3 were found and the
                    // rest must be added by hand.
                    if (ins.Added < need) run.Skip("bibliography", "подбор нашёл " + ins.Added + " из " + need + " недостающих — остальные добавьте сами");
                }
                catch (Exception ex) { PerformanceLogger.Error("документ", "оформить работу: источники", ex); run.Failed(head + ": " + ex.Message); return; }
                finally
                {
                    // Что уже подобрано — и когда ничего не добавилось: повторное «Оформить работу»
                    // без отметки подбирало бы заново.
                    if (set && !WordIntegration.WriteDocProperty(run.D, SourcesTriedProperty, (run.SourcesHave + placed).ToString()))
                        PerformanceLogger.Event("документ", "оформить работу: отметка подбора в документ не записана — {0}",
                            WordIntegration.LastConnectError ?? "без причины");
                    // Runs on every path after the stale check, including failures and exceptions,
                    // so the assembly moves to its next step.
                    panel.AssemblyListings(run);
                }
            }
        }
        /// <summary>
        /// Two items match only when both Code and Message are equal. item must be set before
        /// Matches is called.
        /// </summary>
        private sealed class ReadyItemMatch
        {
            public ReadyCheck.Item item;
            public ReadyItemMatch() { }
            public bool Matches(ReadyCheck.Item h) { return h.Code == item.Code && h.Message == item.Message; }
        }
        private sealed class SectionRebuild
        {
            public InsertPanel owner;
            public string kind;
            public string title;
            public SectionRebuild() { }
            /// <summary>
            /// A yes rebuilds the same kind and title. A no reports the section unchanged, with the
            /// word ending chosen by Neuter.
            /// </summary>
            public void OnAnswer(bool again) { if (again) owner.BuildSection(kind, title, null, true); else owner.Done(title + (Neuter(title) ? " оставлено" : " оставлен") + " без изменений", Good); }
        }
        /// <summary>
        /// version ties the callback to its request, end reports the outcome, and then, when set,
        /// continues a multi-step assembly.
        /// </summary>
        private sealed class SectionBuild
        {
            public Action<string, Color> end;
            public WordDocumentInfo target;
            public int version;
            public WorkKind workKind;
            public InsertPanel owner;
            public string kind;
            public string title;
            public Action then;
            public bool replaceWritten;
            public SectionBuild() { }
            public void Finish(string text, Color tone)
            {
                // The continuation runs only on success. SetStatus is used instead of Done so the
                // sequence is not closed before then runs.
                if (then != null && tone == Good) { owner.SetStatus(text, tone); then(); }
                else owner.Done(text, tone);
            }
            public void OnSection(AiService.AiResult r)
            {
                // A stale answer is dropped silently and the buttons are left as they are.
                if (!owner.IsCurrentRequest(version)) return;
                // The intro and conclusion buttons are re-enabled for every current answer,
                // whether it succeeded or failed.
                owner.btnIntro.Enabled = owner.btnConclusion.Enabled = true;
                if (!r.Ok || string.IsNullOrEmpty(r.SectionText))
                {
                    // Ошибка уходит и в журнал.
                    PerformanceLogger.Event("документ", "сборка раздела: ОТКАЗ — {0}", r.Message ?? "без сообщения");
                    end(r.Message ?? "Не удалось собрать раздел", Bad); return;
                }
                // Показывается, на какие разделы документа опиралась сборка.
                string body = r.SectionText;
                if (r.SectionBasedOn != null && r.SectionBasedOn.Count > 0)
                {
                    body += Environment.NewLine + Environment.NewLine + "УЧТЕНЫ РАЗДЕЛЫ ВСЕГО ДОКУМЕНТА:";
                    foreach (string part in r.SectionBasedOn) body += Environment.NewLine + "  • " + part;
                }
                // Only the raw section text is inserted. The appended list of source sections is
                // for display only.
                string sectionText = r.SectionText;
                owner.Host.ShowText(title, body, "Вставить в документ", delegate(bool insert)
                {
                    // Declining calls Done directly instead of end, so then never runs, and the
                    // message notes that the assembly stopped.
                    if (!insert) { owner.Done(title + (Neuter(title) ? " не вставлено" : " не вставлен") + (then != null ? ". Сборка остановлена" : ""), Dim); return; }
                    owner.SetStatus("Вставляю " + title.ToLower() + " в документ…", Dim);
                    // On success the message says where the section went: the introduction after
                    // the table of contents, any other section before the source list.
                    if (WordIntegration.InsertOrReplaceGeneratedSectionWithTemplate(target.DocumentObject, kind, sectionText,
                            owner.DocumentActionTemplate, workKind, replaceWritten))
                        end(kind == "intro" ? "Введение размещено после содержания"
                                            : title + (Neuter(title) ? " размещено" : " размещён") + " перед списком источников", Good);
                    else end(WordIntegration.LastConnectError ?? "Не удалось разместить раздел", Bad);
                });
            }
        }
        private sealed class FormatConfirm
        {
            public WordDocumentInfo doc;
            public InsertPanel owner;
            public FormatTemplate tmpl;
            public Action after;
            public Action<bool, string> finished;
            public FormatConfirm() { }
            public void OnConfirm(bool confirm)
            {
                // When the user declines, finished gets false with a null summary. NormFix reads
                // that pair as "declined" rather than "failed".
                if (!confirm) { if (finished != null) finished(false, null); else owner.Done(null, Dim); return; }
                // Both buttons stay disabled while formatting runs and are restored in the finally
                // block, even after an exception.
                WordIntegration.SelectedDocument = doc; owner.btnFormatDoc.Enabled = false; owner.btnInsert.Enabled = false; string msg = null; Color tone = Good;
                try
                {
                    var opts = WindowCapture.Integration.DocumentFormatter.Options.FromTemplate(tmpl);
                    // Вид работы — выбранный явно, иначе прочитанный из документа.
                    opts.Kind = owner.DocumentKind != WorkKind.Unknown ? owner.DocumentKind : WordIntegration.ReadWorkKind(doc.DocumentObject);
                    // Страницы рисунков до оформления — чтобы заметить разнесённые пары.
                    var pagesBefore = WordIntegration.FigurePages(doc.DocumentObject);
                    object wordDoc = doc.DocumentObject;
                    // The progress callback sets the status and calls DoEvents so the panel
                    // repaints during a long format.
                    var result = WindowCapture.Integration.DocumentFormatter.Format(wordDoc, opts, delegate(string m) { owner.SetStatus(m, Dim); Application.DoEvents(); });
                    // A non-negative FirstBrokenPair means some figure pair now spans two pages,
                    // so the figures are repacked onto their earlier pages.
                    if (WordIntegration.FirstBrokenPair(pagesBefore, WordIntegration.FigurePages(doc.DocumentObject)) >= 0)
                    {
                        // Пара рисунков разошлась по страницам — возвращаются на прежние.
                        owner.SetStatus("Возвращаю рисунки на страницы по два…", Dim); Application.DoEvents();
                        WordIntegration.RepackFigures(doc.DocumentObject, pagesBefore);
                    }
                    bool tocUpdated = WordIntegration.RefreshTableOfContents(doc.DocumentObject);
                    msg = result.Summary() + (tocUpdated ? ". Содержание обновлено" : "");
                }
                catch (Exception ex) { msg = "Не удалось оформить: " + ex.Message; tone = Bad; }
                finally { owner.btnFormatDoc.Enabled = true; owner.btnInsert.Enabled = true; owner.UpdatePreview(); }
                // after runs only when formatting succeeded. If it throws, the tone becomes Bad
                // but the formatting stays applied.
                if (after != null && tone == Good)
                {
                    try { after(); msg += ". Содержание собрано"; } catch (Exception ex) { tone = Bad; msg = "Оформление применено, но сборка остановлена: " + ex.Message; }
                }
                owner.Done(msg, tone);
                // finished is called after Done and receives the final tone together with the
                // message.
                if (finished != null) finished(tone == Good, msg);
            }
        }
        private sealed class NormFix
        {
            public NormControl.Result report;
            public Action<bool> answer;
            public InsertPanel owner;
            public WordDocumentInfo doc;
            public FormatTemplate tmpl;
            public NormFix() { }
            public void OnAnswer(bool fix)
            {
                if (!fix) return;
                owner.FormatDocumentBy(tmpl, null, delegate(bool formatted, string summary)
                {
                    // A null summary without formatting means the confirmation was declined, so
                    // the report is shown again with the same answer callback. A failure that has
                    // a message just stops.
                    if (!formatted && summary == null) owner.Host.NormReport(report, answer);
                    if (!formatted) return;
                    // Перепроверяет документ после оформления.
                    owner.Host.Begin(ActionTitle("normcontrol"), "normcontrol");
                    // The recheck report is prefixed with the formatting summary.
                    owner.CheckAndReport(doc, tmpl, "После оформления: " + summary);
                });
            }
        }
    }
}
