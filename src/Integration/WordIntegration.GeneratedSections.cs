/*
 * Writes a generated introduction or conclusion into a Word document through late-bound COM calls,
 * and reports whether such a section already exists or has content. The insert method runs inside
 * one custom undo record. It removes the program's previous section, found by its bookmark or else
 * by scanning headings, then picks an insertion point: after the table of contents, at the old
 * place, before references or appendices, or at the end. It then writes and styles heading and
 * body, re-bookmarks them and checks the result with a TextGuard taken before the first edit. If
 * it fails after changing the document, it undoes that record and asks the guard whether the text
 * came back. HasSection tries a cheap text scan, then Word's Find, then a bounded paragraph walk,
 * while SectionFillFor refines the text-only result of SectionFillIn with checks against the live
 * document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Models;

namespace WindowCapture.Integration
{
    public static partial class WordIntegration
    {
        /// <summary>
        /// Returns true only after the section is written, styled, bookmarked, accepted by the text
        /// guard and recorded. On any failure it returns false, leaves the reason in
        /// LastConnectError (and LastGuardReason for guard refusals) and undoes its own edits. kind
        /// must be exactly "intro" or "conclusion". When replaceWritten is false, a heading the
        /// guard marks as not the program's own is kept.
        /// </summary>
        public static bool InsertOrReplaceGeneratedSectionWithTemplate(object doc, string kind,
            string text, FormatTemplate template, WorkKind workKind, bool replaceWritten)
        {
            // Cleared first so a guard reason from an earlier call is never read as this call's
            // outcome.
            LastGuardReason = null;
            // Rejected input returns before the undo record is opened, so nothing is changed or
            // logged and LastConnectError keeps its previous value.
            if (doc == null || string.IsNullOrWhiteSpace(text) || (kind != "intro" && kind != "conclusion")) return false;

            object undo = null;
            bool changed = false, committed = false;
            TextGuard text_guard = null;
            bool intro = string.Equals(kind, "intro", StringComparison.OrdinalIgnoreCase);
            // Used only to word the error message. A conclusion heading that cleans to something
            // starting with "ВЫВОД" is reported under the shorter name, any other under the longer
            // one.
            string section_name = intro ? "Введение" : CleanHeading(ConclusionHeading(workKind)).StartsWith("ВЫВОД") ? "Вывод" : "Заключение";
            try
            {
                // Opens a Word custom undo record so that every edit below becomes one undo step.
                // The finally block closes it and, on failure, reverts it with a single Undo.
                undo = Com.Get(Com.Get(doc, "Application"), "UndoRecord");
                Com.Call(undo, "StartCustomRecord", "Autoformat: служебный раздел");
                LastConnectError = null;
                string role = intro ? "введение" : "вывод";
                string seal_variable = intro ? IntroTextVariable : ConclusionTextVariable;
                // The guard is taken before any deletion, with the same document variable that
                // RecordGeneratedText writes at the end. Later it is told about each deleted range
                // and asked whether the result, or a rollback, holds.
                text_guard = TextGuard.Take(doc, role, intro, seal_variable);
                string heading = intro ? "ВВЕДЕНИЕ" : ConclusionHeading(workKind);
                // Only lab reports look at a neighbouring heading. If one is found, the new
                // heading copies its case: a mixed-case sibling switches to the title-case form,
                // and the later page-break and look settings follow the sibling instead of the
                // default.
                string sibling = workKind == WorkKind.Lab ? LabSiblingHeading(doc) : null;
                bool matched_heading = sibling != null;
                if (matched_heading && sibling != sibling.ToUpperInvariant())
                    heading = intro ? "Введение" : WorkKinds.ConclusionTitle(workKind);
                // Word separates paragraphs with a single \r, so CRLF and bare LF are both folded
                // to \r. This keeps block.Length equal to the number of characters Word stores,
                // which the range arithmetic below relies on.
                string body = text.Trim().Replace("\r\n", "\r").Replace("\n", "\r");
                object paragraphs = Com.Get(doc, "Paragraphs");
                int count = Com.GetInt(paragraphs, "Count");
                int known_start = -1;
                int known_page_start = -1;
                // Свой предыдущий вывод — по закладке, и дальше эта же закладка.
                bool had_own_section = false;
                // First choice is the program's own earlier output, located through its bookmark.
                // A negative start means no usable bookmark.
                GeneratedSectionRange(doc, intro ? IntroBookmark : ConclusionBookmark,
                    out int own_start, out int own_end);
                if (own_start >= 0 && own_end > own_start)
                {
                    object old_range = Com.Call(doc, "Range", own_start, own_end);
                    // GeneratedSectionTextEnd returns a negative value when the bookmark does not
                    // begin with a section heading, and a value below own_end when the bookmark
                    // runs past the section.
                    int text_end = GeneratedSectionTextEnd(doc, own_start, own_end, intro);
                    if (text_end < 0)
                    {
                        // Закладка не начинается с заголовка раздела — она снимается, текст не трогается.
                        Com.Call(Com.Call(Com.Get(doc, "Bookmarks"), "Item", intro ? IntroBookmark : ConclusionBookmark), "Delete");
                        PerformanceLogger.Event("документ", "закладка {0} не начинается с заголовка раздела — снята, текст не тронут", intro ? "введения" : "вывода");
                        old_range = null;
                    }
                    else if (text_end < own_end)
                    {
                        // В закладке лежит текст за разделом — удаляется только найденный раздел.
                        PerformanceLogger.Event("документ", "закладка {0} захватила то, что за разделом ({4}), — заменяется только сам раздел, {1}..{2} вместо {1}..{3}",
                            intro ? "введения" : "вывода", own_start, text_end, own_end,
                            Clip(CleanLine(Com.GetString(Com.Call(doc, "Range", text_end, Math.Min(own_end, text_end + 80)), "Text")).Replace('\r', ' '), 60));
                        // Narrows the deletion to own_start..text_end, so whatever the bookmark
                        // had swallowed after the section stays in the document.
                        old_range = Com.Call(doc, "Range", own_start, text_end);
                    }
                    // В прежнем разделе могли сидеть рисунки или таблицы — удаление убило бы их молча.
                    if (old_range != null && (Com.GetInt(Com.Get(old_range, "InlineShapes"), "Count") > 0 ||
                         Com.GetInt(Com.Get(old_range, "Tables"), "Count") > 0))
                    {
                        PerformanceLogger.Event("документ", "отказ заменять раздел: в прежнем {0} оказались рисунки или таблицы",
                            intro ? "введении" : "выводе");
                        throw new InvalidOperationException(
                            "В прежнем разделе оказались рисунки или таблицы — программа его не трогает, чтобы их не потерять. Удалите старый раздел вручную и соберите заново.");
                    }
                    // A null old_range here means the bookmark was dropped above, and the heading
                    // scan below takes over only for the introduction, because had_own_section
                    // stays false.
                    if (old_range != null)
                    {
                        int old_start = Com.GetInt(old_range, "Start");
                        if (old_start > 0)
                        {
                            // Пустой абзац перед заголовком принадлежал прежнему разделу и удаляется вместе с ним.
                            object prev = Com.Get(Com.Call(Com.Get(Com.Call(doc, "Range", old_start - 1, old_start - 1),
                                "Paragraphs"), "Item", 1), "Range");
                            // The preceding paragraph is absorbed only when it is exactly one
                            // paragraph mark, outside the table of contents and without inline
                            // pictures. This is the blank separator paragraph the program writes
                            // before each heading.
                            if (Com.GetString(prev, "Text") == "\r" && !InsideTableOfContents(doc, prev) &&
                                Com.GetInt(Com.Get(prev, "InlineShapes"), "Count") == 0)
                                old_range = Com.Call(doc, "Range", Com.GetInt(prev, "Start"), Com.GetInt(old_range, "End"));
                        }
                        known_start = Com.GetInt(old_range, "Start");
                        // The guard is told the deleted span before the deletion, with true
                        // marking it as the program's own bookmarked section.
                        text_guard.Deleting(known_start, Com.GetInt(old_range, "End"), true, replaceWritten);
                        Com.Call(old_range, "Delete");
                        had_own_section = true;
                        // For a conclusion, what now follows the deletion point decides placement.
                        // A real next-section heading, not a picture, caption, inserted
                        // description, references or appendix heading, keeps the new conclusion at
                        // the old spot through known_page_start. Anything else lets it fall back
                        // to before references, before appendices, or the end.
                        if (!intro)
                        {
                            string follows = NextTextFrom(doc, known_start, out object follower);
                            bool next_section = follows != null && follower != null && !HasPicture(follower)
                                && !IsReferencesOrAppendixHeading(follows) && !IsCaptionLine(follows)
                                && !IsInsertedDescription(follower) && StartsNextSection(follower, follows);
                            if (next_section)
                            {
                                known_page_start = known_start;
                                PerformanceLogger.Event("документ", "за прежним выводом (по закладке) раздел «{0}» — новый вывод на его место ({1})",
                                    Clip(follows, 60), known_page_start);
                            }
                            else if (follows != null)
                                PerformanceLogger.Event("документ", "за прежним выводом (по закладке) — «{0}», не заголовок раздела: новый вывод — перед списком источников или в конец",
                                    Clip(follows.Length > 0 ? follows : "рисунок", 60));
                        }
                    }
                    changed = true;
                    // Paragraph count is re-read because the deletion changed it and the scan
                    // below iterates over it.
                    count = Com.GetInt(paragraphs, "Count");
                }
                if (!intro && had_own_section)
                    PerformanceLogger.Event("документ", "прежний вывод — свой, по закладке; выводы, набранные в работе, не трогаю");
                // int.MaxValue means every position passes the appendix test, which applies only
                // when a conclusion is being searched by heading.
                int first_appendix = int.MaxValue;
                if (!intro && !had_own_section)
                    first_appendix = FirstAppendixStart(doc);
                // Walks paragraphs from the last to the first. Deleting a section removes only
                // later or current paragraphs, so lower indices stay valid. A conclusion scan
                // stops at its first hit, meaning the last matching heading, and is skipped when
                // the bookmark already located the section. An introduction scan continues and
                // removes every matching section.
                for (int i = count; i >= 1 && (intro || !had_own_section); i--)
                {
                    object item = Com.Call(paragraphs, "Item", i);
                    object range = Com.Get(item, "Range");
                    if (InsideTableOfContents(doc, range) || !IsWorkSection(Com.GetString(range, "Text"), intro))
                        continue;
                    int work_section_start = Com.GetInt(range, "Start");
                    // «Заключение», набранное студентом внутри приложения, — его подраздел, и он остаётся.
                    if (work_section_start >= first_appendix)
                    {
                        PerformanceLogger.Event("документ", "«{0}» — в приложении: подраздел студента, не вывод работы — не трогаю",
                            CleanLine(Com.GetString(range, "Text")));
                        continue;
                    }
                    // Слово в ячейке таблицы — не заголовок раздела.
                    if (Convert.ToBoolean(Com.Get(range, "Information", (int)WdInformation.wdWithInTable)))
                    {
                        PerformanceLogger.Event("документ", "«{0}» в ячейке таблицы — не заголовок раздела, пропускаю",
                            CleanLine(Com.GetString(range, "Text")));
                        continue;
                    }
                    int title_end = Com.GetInt(range, "End");
                    // Without a later boundary, the section runs to the end of the document's
                    // text.
                    int section_end = DocumentTextEnd(doc);
                    bool title_based_end = false;
                    string title_end_heading = null;
                    // The section ends at the next paragraph that is either a structural line
                    // (checked on its cleaned text, contents-style lines excluded) or a top-level
                    // heading, provided it is not inside the table of contents.
                    for (int j = i + 1; j <= count; j++)
                    {
                        object candidate = Com.Call(paragraphs, "Item", j);
                        object candidate_range = Com.Get(candidate, "Range");
                        string candidate_text = Com.GetString(candidate_range, "Text") ?? "";
                        string beginning_text = CleanLine(candidate_text);
                        bool structural = beginning_text.Length > 0 && !IsContentsTextLine(candidate_text)
                                      && IsStructuralLine(beginning_text);
                        if ((structural || IsTopLevelHeading(candidate, candidate_range))
                             && !InsideTableOfContents(doc, candidate_range))
                        {
                            section_end = Com.GetInt(candidate_range, "Start");
                            title_based_end = true;
                            title_end_heading = beginning_text;
                            break;
                        }
                    }
                    int section_start = Com.GetInt(range, "Start");
                    // Max ensures the heading paragraph itself is always covered, even if the
                    // boundary were found before its end.
                    int plan_end = Math.Max(title_end, section_end);
                    int safe_end = GeneratedSectionTextEnd(doc, section_start, plan_end, intro);
                    // Pictures after the text trim the range. Clearing title_based_end means
                    // neither the page break nor the keep-in-place decision below is taken from
                    // the boundary heading.
                    if (safe_end > 0 && safe_end < plan_end)
                    {
                        PerformanceLogger.Event("документ", "за разделом стоят рисунки — заменяется только сам раздел, {0}..{1} вместо {0}..{2}",
                            section_start, safe_end, plan_end);
                        plan_end = safe_end;
                        title_based_end = false;
                    }
                    section_end = plan_end;
                    object section = Com.Call(doc, "Range", section_start, section_end);
                    object inline_shapes = Com.Get(section, "InlineShapes");
                    // After trimming, any remaining picture or table aborts the whole call. The
                    // exception reaches the general catch, and the finally block reverts earlier
                    // deletions.
                    if (Com.GetInt(inline_shapes, "Count") > 0
                        || Com.GetInt(Com.Get(section, "Tables"), "Count") > 0)
                        throw new InvalidOperationException("Не удалось безопасно определить конец раздела: в нём есть рисунки или таблицы. Обозначьте начало основной части заголовком.");
                    string raw_section_heading = CleanLine(Com.GetString(range, "Text"));
                    string section_heading = raw_section_heading.TrimEnd('.', ':').Trim();
                    text_guard.Deleting(section_start, section_end, false, replaceWritten);
                    Com.Call(section, "Delete");
                    // Keeps the lowest deleted start, since the introduction loop may delete
                    // several sections further up the document.
                    known_start = known_start < 0 ? section_start : Math.Min(known_start, section_start);
                    changed = true;
                    if (title_based_end && (!intro || workKind != WorkKind.Lab) && !matched_heading)
                        Com.TrySet(Com.Get(Com.Call(doc, "Range", section_start, section_start), "ParagraphFormat"), "PageBreakBefore", -1);
                    count = Com.GetInt(paragraphs, "Count");
                    if (!intro)
                    {
                        PerformanceLogger.Event("документ", "прежний вывод работы заменяется ({0}); выводы глав и заданий не трогаю", section_start);
                        // When the boundary was another section heading, not references or
                        // appendices, the new conclusion takes the old place. Example: a
                        // conclusion at 5000 followed by a numbered chapter heading gives
                        // known_page_start 5000.
                        if (title_based_end && title_end_heading != null && !IsReferencesOrAppendixHeading(title_end_heading))
                        {
                            string skipped = title_end_heading;
                            known_page_start = section_start;
                            PerformanceLogger.Event("документ", "за выводом раздел «{0}» — новый вывод на месте прежнего ({1})",
                                skipped.Length > 60 ? skipped.Substring(0, 60) + "…" : skipped, known_page_start);
                        }
                        // With the enum's default work kind, a short student heading that differs
                        // after CleanHeading (numbering, case and trailing punctuation ignored)
                        // replaces the program's heading. For example, "3. Выводы:" becomes
                        // "Выводы".
                        if (workKind == default(WorkKind) && section_heading.Length > 0 && section_heading.Length <= 60
                            && CleanHeading(section_heading) != CleanHeading(heading))
                        {
                            PerformanceLogger.Event("документ", "тип не известен — заголовок студента «{0}» сохраняется вместо «{1}»",
                                section_heading, heading);
                            heading = section_heading;
                        }
                        break;
                    }
                }
                string weak = text_guard.WeakHeading;
                // The guard's weak heading wins only when replaceWritten is false and it is at
                // most 120 characters.
                if (!replaceWritten && weak != null && weak.Length <= 120 && weak != heading)
                {
                    PerformanceLogger.Event("страховка", "заголовок «{0}» — не программы: остаётся как есть, вместо «{1}»", Clip(weak, 60), heading);
                    heading = weak;
                }
                bool references_start = false;
                // An intro for a lab report that replaced an earlier heading goes back to that
                // exact place, with no table of contents.
                bool replaces_lab_heading = intro && workKind == WorkKind.Lab && known_start >= 0;
                int page_start;
                if (replaces_lab_heading)
                {
                    page_start = known_start;
                    PerformanceLogger.Event("документ", "введение лабораторной — на месте прежнего заголовка ({0}), без содержания", page_start);
                }
                else if (intro)
                {
                    object tocs = Com.Get(doc, "TablesOfContents");
                    string before = Com.GetString(Com.Get(doc, "Content"), "Text");
                    // The table-of-contents helper can modify the document even when it reports
                    // failure, so changed is set from a text comparison. A failed attempt is still
                    // undone by the finally block.
                    bool added = InsertOrUpdateTableOfContentsWithTemplate(doc, template);
                    changed |= before != Com.GetString(Com.Get(doc, "Content"), "Text");
                    if (!added) throw new InvalidOperationException(LastConnectError ?? "Не удалось создать содержание.");
                    // The collection was read before the insertion call. Its first item is taken
                    // after it, and the introduction starts right at its end.
                    object first = Com.Call(tocs, "Item", 1);
                    object first_range = Com.Get(first, "Range");
                    page_start = Com.GetInt(first_range, "End");
                }
                else if (known_page_start >= 0)
                {
                    page_start = known_page_start;
                    PerformanceLogger.Event("документ", "{0} — на месте прежнего заголовка ({1})",
                        heading, page_start);
                }
                else
                {
                    // A negative result means no references list. Then the first appendix heading
                    // before the protected bibliography end is tried, and the document's text end
                    // is the last resort. Either anchor found sets references_start so the
                    // following part gets a page break later.
                    page_start = FindReferencesStart(doc);
                    references_start = page_start >= 0;
                    if (!references_start)
                    {
                        string all = Com.GetString(Com.Get(doc, "Content"), "Text") ?? "";
                        object appendix = FindAppendixHeading(doc, all.Split('\r'), BibliographyProtectedEnd(doc));
                        if (appendix != null)
                        {
                            page_start = Com.GetInt(appendix, "Start");
                            references_start = true;
                            PerformanceLogger.Event("документ", "{0}: списка нет — перед приложениями ({1})", heading, page_start);
                        }
                        else page_start = DocumentTextEnd(doc);
                    }
                }
                int heading_offset = replaces_lab_heading ? 0 : 1;
                // The leading \r makes a separate blank paragraph before the heading. Example:
                // page_start 100, heading "ВЫВОД" (5 characters), body "abc" gives block
                // "\rВЫВОД\rabc\r" of length 11, with the heading at 101..106 and the body at
                // 107..110.
                string block = (replaces_lab_heading ? "" : "\r") + heading + "\r" + body + "\r";
                object target = Com.Call(doc, "Range", page_start, page_start);
                Com.Set(target, "Text", block);
                changed = true;
                // The blank separator is forced to plain body text without page break,
                // keep-with-next or outline level. This stops it from inheriting heading
                // formatting from the insertion point and from appearing in the table of contents.
                if (heading_offset > 0)
                {
                    object break_paragraph = Com.Call(doc, "Range", page_start, page_start + 1);
                    ResetToBodyStyle(break_paragraph);
                    object break_format = Com.Get(break_paragraph, "ParagraphFormat");
                    Com.TrySet(break_format, "PageBreakBefore", 0);
                    Com.TrySet(break_format, "KeepWithNext", 0);
                    Com.TrySet(break_format, "OutlineLevel", (int)WdOutlineLevel.wdOutlineLevelBodyText);
                }
                object heading_range = Com.Call(doc, "Range", page_start + heading_offset, page_start + heading_offset + heading.Length);
                StyleGeneratedHeading(heading_range);
                ApplyTemplateTypography(heading_range, template, true);
                // The page break goes on the heading itself unless the block replaced a lab
                // heading or matched a sibling's look.
                Com.TrySet(Com.Get(heading_range, "ParagraphFormat"), "PageBreakBefore", replaces_lab_heading || matched_heading ? 0 : -1);
                if (matched_heading) LabHeadingLook(doc, heading_range);
                // The end stops one short of the block so that the final paragraph mark, which
                // belongs to what follows, is not restyled.
                object text_range = Com.Call(doc, "Range", page_start + heading_offset + 1 + heading.Length, page_start + block.Length - 1);
                StyleGeneratedBody(text_range);
                ApplyTemplateTypography(text_range, template, false);
                int text_end_position = page_start + block.Length;
                // Extends the tidy-up range over at most six following paragraphs that contain
                // only spaces, tabs, paragraph marks or form feeds. It stops at the first one with
                // text or at the document end.
                for (int pass = 0; pass < 6; pass++)
                {
                    int document_end = Com.GetInt(Com.Get(doc, "Content"), "End");
                    if (text_end_position >= document_end) break;
                    object item = Com.Call(Com.Get(Com.Call(doc, "Range", text_end_position, text_end_position),
                        "Paragraphs"), "Item", 1);
                    object item_range = Com.Get(item, "Range");
                    string item_text = Com.GetString(item_range, "Text") ?? "";
                    if (item_text.Trim(' ', '\t', '\r', '\f').Length > 0) break;
                    text_end_position = Com.GetInt(item_range, "End");
                }
                // Starts one character before page_start so that the paragraph just before the
                // block is included in the normalisation.
                NormalizeEmptyParagraphs(doc, Math.Max(0, page_start - 1), text_end_position);
                // The bookmark starts at the heading, not at the blank separator, because
                // GeneratedSectionTextEnd expects the bookmarked range to begin with the section
                // heading on the next run.
                MarkGeneratedSection(doc, intro ? IntroBookmark : ConclusionBookmark,
                    Com.Call(doc, "Range", page_start + heading_offset, page_start + block.Length));
                if (intro)
                {
                    int after = page_start + block.Length;
                    int after_end = DocumentTextEnd(doc);
                    // A main-part heading is considered only when inline pictures exist somewhere
                    // between the introduction and the text end, and NeedsWorkHeading agrees.
                    bool section_follows = after < after_end
                        && Com.GetInt(Com.Get(Com.Call(doc, "Range", after, after_end), "InlineShapes"), "Count") > 0;
                    if (section_follows && NeedsWorkHeading(doc, after))
                        InsertWorkHeading(doc, after, true, workKind == WorkKind.Lab);
                }
                // When the conclusion was placed before references or appendices, that following
                // part is pushed to a new page.
                if (references_start)
                    Com.TrySet(Com.Get(Com.Call(doc, "Range", page_start + block.Length, page_start + block.Length), "ParagraphFormat"), "PageBreakBefore", -1);
                // Refreshes the first table of contents so the new heading and page numbers are
                // listed.
                UpdateFirstTableOfContents(doc);
                string reason;
                // The final check compares heading and first body line against the guard's
                // snapshot. A refusal throws so the catch reports it and the finally block rolls
                // back.
                if (!text_guard.Holds(heading, body.Split('\r')[0], out reason)) throw new TextGuardException(reason);
                var written = new List<string> { heading };
                written.AddRange(body.Split('\r'));
                // Heading plus body lines are stored in the document variable given to
                // TextGuard.Take, for later runs to compare against.
                RecordGeneratedText(doc, intro ? IntroTextVariable : ConclusionTextVariable, written);
                // Set last in the try, so an exception on any earlier step leaves it false and
                // triggers the rollback.
                committed = true;
                return true;
            }
            catch (TextGuardException blocked)
            {
                LastGuardReason = blocked.Message;
                // The verb ending agrees with the section name: names ending in "ие" take the
                // neuter "не вставлено", the others "не вставлен".
                LastConnectError = section_name + (section_name.EndsWith("ие") ? " не вставлено: " : " не вставлен: ") + blocked.Message;
                Log("InsertOrReplaceGeneratedSection: страховка — " + blocked.Message);
                PerformanceLogger.Event("документ", "{0}: откат вставки — {1}", section_name.ToLower(), blocked.Message);
                return false;
            }
            catch (Exception ex)
            {
                LastConnectError = "Не удалось вставить раздел: " + ex.Message;
                Log("InsertOrReplaceGeneratedSection: " + ex.Message);
                return false;
            }
            finally
            {
                if (undo != null)
                {
                    try
                    {
                        Com.Call(undo, "EndCustomRecord");
                        // Undo runs only when something was changed and not committed. One Undo
                        // reverts the whole custom record, because the record was closed just
                        // before.
                        if (!committed && changed)
                        {
                            Stopwatch watch = Stopwatch.StartNew();
                            Com.Call(doc, "Undo", 1);
                            // The guard checks, given how long the undo took, whether the document
                            // matches its snapshot. If not, the user is told to undo manually.
                            if (text_guard != null && !text_guard.Restored(watch.ElapsedMilliseconds)) LastConnectError = (LastConnectError ?? "Раздел не вставлен.") + " Откат вернул не всё — отмените изменение в Word (Ctrl+Z).";
                        }
                    }
                    catch (Exception undo_error)
                    {
                        // A failure while closing or undoing replaces any earlier message, since
                        // the document state is then unknown.
                        LastConnectError = "Не удалось завершить изменение раздела. Используйте отмену в Word: " + undo_error.Message;
                        PerformanceLogger.Event("страховка", "откат не выполнен: {0}", undo_error.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Produces a comparison key. It drops paragraph, cell-end and page-break characters and
        /// leading numbering, collapses spaces, strips a trailing period or colon and upper-cases.
        /// For example, " 3.1) Заключение:" becomes "ЗАКЛЮЧЕНИЕ".
        /// </summary>
        private static string CleanHeading(string value)
        {
            string text = (value ?? "").Replace("\r", "").Replace("\a", "").Replace("\f", "").Trim();
            text = Regex.Replace(text, @"^\s*\d+(?:\.\d+)*[.)]?\s*", "");
            return Regex.Replace(text, @"\s+", " ").Trim().TrimEnd('.', ':').ToUpperInvariant();
        }

        /// <summary>
        /// Answers in up to three tiers; any exception in a tier is logged and moves on to the
        /// next.
        /// </summary>
        public static bool HasSection(object doc, bool intro)
        {
            try
            {
                string full = Com.GetString(Com.Get(doc, "Content"), "Text") ?? "";
                bool quick = false;
                foreach (string probe in full.Split('\r'))
                    if (probe.Length < 60 && IsWorkSection(probe, intro)) { quick = true; break; }
                // No short line that IsWorkSection accepts means no section, decided without
                // further COM calls.
                if (!quick) return false;
                // A match with no table of contents is final. With a table of contents the match
                // may be a contents entry, so the slower checks confirm it.
                if (Com.GetInt(Com.Get(doc, "TablesOfContents"), "Count") == 0) return true;
            }
            catch (Exception ex) { Log("HasSection, быстрый путь: " + ex.Message); }
            try
            {
                List<string> names = intro ? new List<string> { "Введение" } : new List<string> { "Заключение", "Выводы", "Вывод" };
                foreach (string name in names)
                {
                    object content = Com.Get(doc, "Content");
                    object find = Com.Get(content, "Find");
                    Com.Call(find, "ClearFormatting");
                    for (int pass = 0; pass < 300; pass++)
                    {
                        // The arguments ask for whole-word, case-insensitive, forward search that
                        // stops at the end of the document (wrap 0). On success Word narrows
                        // content to the found text, so its first paragraph is the one containing
                        // the hit.
                        object value = Com.Call(find, "Execute", name, false, true, false, false, false, true, 0, false);
                        if (!(value is bool) || !(bool)value) break;
                        object paragraphs = Com.Get(content, "Paragraphs");
                        object p = Com.Get(Com.Call(paragraphs, "Item", 1), "Range");
                        if (IsWorkSection(Com.GetString(p, "Text"), intro) && !InsideTableOfContents(doc, p)) return true;
                        // Collapse 0 moves to the end of the hit so the next Execute continues
                        // after it. Each name is limited to 300 hits.
                        Com.Call(content, "Collapse", 0);
                    }
                }
                // Reached when Find completes for all names without an accepted hit. The paragraph
                // walk below runs only if Find threw.
                return false;
            }
            catch (Exception ex) { Log("HasSection, поиск Word: " + ex.Message); }
            try
            {
                object paragraphs = Com.Get(doc, "Paragraphs");
                // Checks at most the first 4000 paragraphs.
                int count = Math.Min(Com.GetInt(paragraphs, "Count"), 4000);
                for (int i = 1; i <= count; i++)
                {
                    object range = Com.Get(Com.Call(paragraphs, "Item", i), "Range");
                    if (IsWorkSection(Com.GetString(range, "Text"), intro) && !InsideTableOfContents(doc, range)) return true;
                }
            }
            catch (Exception ex) { Log("HasSection: " + ex.Message); }
            return false;
        }

        /// <summary>
        /// Only Written counts as text; Empty, Figures and any other fill value return false.
        /// </summary>
        public static bool SectionHasText(object doc, bool intro) { return SectionFillFor(doc, intro) == SectionFill.Written; }

        /// <summary>
        /// Passing null makes the worker read the document's full text itself.
        /// </summary>
        public static SectionFill SectionFillFor(object doc, bool intro) { return SectionFillFor(doc, intro, null); }

        // Как раздел заполнен под своим заголовком.
        public static SectionFill SectionFillFor(object doc, bool intro, string text)
        {
            try
            {
                // A caller that already holds the document text can pass it to avoid another COM
                // read.
                if (text == null) text = Com.GetString(Com.Get(doc, "Content"), "Text") ?? "";
                bool from_heading;
                string first_line;
                string subheading;
                SectionFill fill = SectionFillIn(text, intro, out from_heading, out first_line, out subheading);
                // An introduction judged empty by text is upgraded to Written when its subheading
                // is confirmed in the document.
                if (intro && fill == SectionFill.Empty && subheading != null && IntroSubheadingConfirmed(doc, subheading)) return SectionFill.Written;
                // A text-only Figures verdict is replaced by what the document confirms. A Written
                // verdict whose first line directly under the heading may itself be a heading is
                // downgraded to Empty when the document check finds nothing.
                if (fill == SectionFill.Figures)
                    fill = FiguresConfirmed(doc, intro, false);
                else if (fill == SectionFill.Written && from_heading && MayBeHeadingLine(first_line)
                    && FiguresConfirmed(doc, intro, true) == SectionFill.Empty)
                {
                    PerformanceLogger.Event("документ", "{0}: под заголовком сразу раздел уровня 1 («{1}») — раздел пуст",
                        intro ? "введение" : "вывод", first_line.Length > 60 ? first_line.Substring(0, 60) + "…" : first_line);
                    fill = SectionFill.Empty;
                }
                return fill;
            }
            catch (Exception ex)
            {
                Log("SectionFillFor: " + ex.Message);
                PerformanceLogger.Event("документ", "заполненность раздела не прочитана ({0}) — считаю написанным", ex.Message);
                // Any COM failure yields Written, so callers treat the section as filled.
                return SectionFill.Written;
            }
        }

        // Заполненность раздела по уже прочитанному тексту документа.
        internal static SectionFill SectionFillIn(string text, bool intro) { bool heading; string first_line; return SectionFillIn(text, intro, out heading, out first_line); }
        /// <summary>
        /// Overload that discards the subheading output of the full SectionFillIn.
        /// </summary>
        internal static SectionFill SectionFillIn(string text, bool intro, out bool fromHeading, out string first) { string subheading; return SectionFillIn(text, intro, out fromHeading, out first, out subheading); }
    }
}
