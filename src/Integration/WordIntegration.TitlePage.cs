/*
 * Builds a title page at the start of the Word document chosen in selectedDocument, in one of two
 * ways. InsertStandardTitlePage writes the whole page as text from the placeholder values and then
 * formats it. InsertTitlePage opens a template file hidden and read-only and copies its content to
 * position 0. It then fills in the placeholders and fits the page, with the clipboard used only
 * when MaterializeTitleFormatting fails. Both paths end the title with a page break, mark the
 * range under the name "AF_TitlePage" and refresh the table of contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using WindowCapture.App;
using WindowCapture.Models;

namespace WindowCapture.Integration {
    public static partial class WordIntegration {
        public static bool InsertStandardTitlePage(Dictionary<string, string> values) {
            // The error text is cleared first, so a caller that reads LastConnectError after a
            // true result never sees a message from an earlier call.
            LastConnectError = null;
            if (selectedDocument == null || selectedDocument.DocumentObject == null) { LastConnectError = "Документ для вставки не выбран."; return false; }
            object undo = null;
            try {
                object doc = selectedDocument.DocumentObject;
                // All edits below go into one custom Word undo record. The finally block ends that
                // record on both success and failure, so the user can undo the whole title page in
                // a single step.
                undo = Com.Get(Com.Get(doc, "Application"), "UndoRecord");
                Com.Call(undo, "StartCustomRecord", "Autoformat: титульный лист");
                WorkKind kind;
                // The work kind comes from the %WORKKIND% value. The kind is then used to choose
                // the discipline line, the practice wording and the supervisor label.
                string mid = TitleKindLines(doc, WorkKinds.FromCode(Value(values, "%WORKKIND%")), out kind);
                RemoveOldTitlePage(doc);
                string organisation = Value(values, "%ORGANISATION%");
                string discipline = Value(values, "%DISCIPLINE%");
                string workNumber = Value(values, "%WORKNUMBER%");
                string topic = Value(values, "%TOPIC%");
                string student = Value(values, "%STUDENT%");
                string group = Value(values, "%GROUP%");
                string teacher = Value(values, "%TEACHER%");
                string year = Value(values, "%YEAR%");
                // The organisation line is followed by two empty lines even when the organisation
                // is blank, which keeps the top spacing the same.
                var top = new List<string>();
                if (organisation.Length > 0) top.Add(organisation);
                top.Add("");
                top.Add("");
                var body = new List<string>();
                // The mid text is split on '\n'. Its first line is always added, and its second
                // line, if there is one, becomes the aim line below it.
                string[] midLines = mid.Split('\n');
                // Theses and practice reports get no "по дисциплине" line. For those kinds a
                // non-empty discipline is only logged (see below).
                bool discLine = kind != WorkKind.Thesis && kind != WorkKind.Practice;
                body.Add(midLines[0]);
                if (midLines.Length > 1) {
                    string aim = midLines[1];
                    if (kind == WorkKind.Practice) {
                        // For practice, the wording is looked up from the discipline first and
                        // then from the topic. A null result from both leaves the aim line from
                        // mid unchanged.
                        string pd = PracticeDative(discipline), src = "дисциплины";
                        if (pd == null) { pd = PracticeDativeIn(topic); src = "темы"; }
                        if (pd != null) aim = "по " + pd;
                        PerformanceLogger.Event("титул", "отчёт по практике: {0}",
                            pd != null ? "вид «" + pd + "» — из " + src : "вида практики нет ни в дисциплине, ни в теме — «по практике»");
                    }
                    // The work number is appended only when it is non-empty and the aim starts
                    // with "о выполнении". For example, aim "о выполнении лабораторной работы"
                    // with number "3" becomes "... работы № 3".
                    body.Add(!(workNumber.Length > 0 && aim.StartsWith("о выполнении")) ? aim : aim + " № " + workNumber);
                }
                if (discipline.Length > 0 && discLine) body.Add("по дисциплине «" + discipline + "»");
                else if (discipline.Length > 0) PerformanceLogger.Event("титул", "{0}: строки «по дисциплине «{1}»» нет — вид работы не по дисциплине",
                    kind == WorkKind.Thesis ? "ВКР" : "отчёт по практике", discipline);
                if (topic.Length > 0) body.Add("на тему «" + topic + "»");
                // Both ASCII hyphens and U+2011 are turned into character 0x1E, which Word stores
                // as a non-breaking hyphen, so the group code stays on one line.
                string groupNoBreak = group.Replace('-', '\u001E').Replace('\u2011', '\u001E');
                var aut = new List<string>();
                if (student.Length > 0) {
                    if(group.Length > 0) {
                        aut.Add("Выполнил:");
                        aut.Add("студент группы\u00A0" + groupNoBreak);
                        aut.Add(student);
                    } else aut.Add("Выполнил: " + student);
                } else if (group.Length > 0) aut.Add("Группа: " + groupNoBreak);
                // The supervisor label depends on the kind: one label for a thesis, one for
                // practice, and "Проверил: " for everything else.
                string supervisorLabel = kind == WorkKind.Thesis ? "Руководитель: " : kind == WorkKind.Practice ? "Руководитель практики: " : "Проверил: ";
                if (teacher.Length > 0) aut.Add(supervisorLabel + teacher);
                string city = Value(values, "%CITY%");
                // If no year is given, the current calendar year is used. The city, when present,
                // goes before the year, separated by a space.
                string foot = (city.Length > 0 ? city + " " : "") + (year.Length > 0 ? year : DateTime.Now.Year.ToString());

                // The text goes in at position 0, so a character offset into sb is also the
                // document position of that character. The start and end indexes recorded below
                // rely on this.
                object range = Com.Call(doc, "Range", 0, 0);
                var sb = new StringBuilder();
                foreach (string line in top) sb.Append(line).Append('\r');
                for (int i = 0; i < 6; i++) sb.Append('\r');
                foreach (string line in body) sb.Append(line).Append('\r');
                for (int i = 0; i < 6; i++) sb.Append('\r');
                // This records where the author block starts: after the top lines, six blank
                // paragraphs, the body lines and six more blank paragraphs.
                int firstAuthorParaStart = sb.Length;
                foreach (string line in aut) sb.Append(line).Append('\r');
                for (int i = 0; i < 3; i++) sb.Append('\r');
                int footerParaStart = sb.Length;
                sb.Append(foot).Append('\r');
                Com.Set(range, "Text", sb.ToString());
                // end is the document position just past the footer paragraph mark, so the page
                // break and the generated-section range both use it.
                int end = sb.Length;

                object block = Com.Call(doc, "Range", 0, end);
                // After the style reset, the entire block is given explicit single-spaced, centred
                // 14-point Times New Roman with no bold, italic or colour.
                ResetToBodyStyle(block);
                object font = Com.Get(block, "Font");
                Com.TrySet(font, "Name", "Times New Roman");
                Com.TrySet(font, "Size", 14f);
                Com.TrySet(font, "Bold", 0);
                Com.TrySet(font, "Italic", 0);
                Com.TrySet(font, "Color", 0);
                object pf = Com.Get(block, "ParagraphFormat");
                Com.TrySet(pf, "Alignment", 1);       // wdAlignParagraphCenter
                Com.TrySet(pf, "FirstLineIndent", 0f);
                Com.TrySet(pf, "LeftIndent", 0f);
                Com.TrySet(pf, "RightIndent", 0f);
                Com.TrySet(pf, "SpaceAfter", 0f);
                Com.TrySet(pf, "LineSpacingRule", 0);  // wdLineSpaceSingle
                // Body-text outline level keeps every title line out of any outline-based contents
                // list, which RefreshTableOfContents rebuilds at the end.
                Com.TrySet(pf, "OutlineLevel", 10);    // wdOutlineLevelBodyText

                if (aut.Count > 0 && firstAuthorParaStart >= 0) {
                    // Each author line takes its length plus one paragraph mark. Subtracting 1
                    // leaves out the last mark. With lines of 9 and 5 characters, autLen is 16 and
                    // the range covers 15 characters.
                    int autLen = 0; foreach (string line in aut) autLen += line.Length + 1;
                    object aBlock = Com.Call(doc, "Range", firstAuthorParaStart, firstAuthorParaStart + autLen - 1);
                    object aPf = Com.Get(aBlock, "ParagraphFormat");
                    Com.TrySet(aPf, "Alignment", 0);          // wdAlignParagraphLeft
                    // The author block is left-aligned and indented by Com.Cm(9f) from the left,
                    // which moves it to the right side of the page.
                    Com.TrySet(aPf, "LeftIndent", Com.Cm(9f));
                }

                object r2 = Com.Call(doc, "Range", end, end);
                Com.Call(r2, "InsertBreak", 7);          // wdPageBreak
                // Errors while placing the footer are only logged, so the title page still counts
                // as inserted even if the footer stays where the text put it.
                try {
                    object setup = Com.Get(doc, "PageSetup");
                    // bottomLimit is the page height minus the bottom margin. For example, with
                    // height 842 and margin 57 it is 785 points.
                    float bottomLimit = Convert.ToSingle(Com.Get(setup, "PageHeight")) - Convert.ToSingle(Com.Get(setup, "BottomMargin"));
                    object footPf = Com.Get(Com.Call(Com.Get(Com.Call(doc, "Range", footerParaStart, footerParaStart), "Paragraphs"), "Item", 1), "Format");
                    float locY;
                    if (Locate(doc, footerParaStart, out int p1, out locY) && p1 == 1) {
                        // The first guess at the space before the footer leaves 48 points of slack
                        // below it. With a limit of 785 and the footer at 600, need is 137.
                        float need = bottomLimit - locY - 48f;
                        bool ok = false;
                        // Up to eight tries, each 16 points smaller: 137, 121, 105 and so on. The
                        // loop stops at the first spacing where both the footer and the page break
                        // at end are still reported on page 1.
                        for (int i = 0; i < 8 && need > 0; i++, need -= 16f) {
                            Com.TrySet(footPf, "SpaceBefore", Math.Min(need, 1500f));
                            if (Locate(doc, footerParaStart, out int p2, out float location) && p2 == 1 && Locate(doc, end, out int p3, out float nextLocation) && p3 == 1) { ok = true; break; }
                        }
                        // If no try kept everything on the first page, the spacing is reset to 0
                        // so the title does not spill onto a second page.
                        if (!ok) Com.TrySet(footPf, "SpaceBefore", 0f);
                    }
                } catch (Exception ex) { Log("title footer: " + ex.Message); }

                // The same name, "AF_TitlePage", is used as the bookmark in InsertTitlePage, so
                // both paths mark the title the same way.
                MarkGeneratedSection(doc, "AF_TitlePage", Com.Call(doc, "Range", 0, end));
                RefreshTableOfContents(doc);
                return true;
            } catch (Exception ex) {
                // Any failure is returned as false, with a user-facing message in
                // LastConnectError. The finally block still closes the undo record.
                LastConnectError = "Не удалось вставить титульный лист: " + ex.Message;
                Log("InsertStandardTitlePage: " + ex.Message);
                return false;
            } finally {
                if (undo != null) try { Com.Call(undo, "EndCustomRecord"); } catch { }
            }
        }

        /// <summary>
        /// Returns the trimmed value for key. A null dictionary, a missing key or a null value all
        /// give an empty string, so callers can test Length without null checks.
        /// </summary>
        private static string Value(Dictionary<string, string> values, string key) {
            string text;
            return values != null && values.TryGetValue(key, out text) && text != null ? text.Trim() : "";
        }

        // Вставка титула из файла-шаблона через объектную модель; буфер обмена — только запасной путь.
        public static bool InsertTitlePage(string templatePath, Dictionary<string, string> replacements) {
            // Unlike InsertStandardTitlePage, these early exits return false without setting
            // LastConnectError.
            if (selectedDocument == null || selectedDocument.DocumentObject == null) return false;
            if (string.IsNullOrEmpty(templatePath) || !File.Exists(templatePath)) return false;
            try {
                object doc = selectedDocument.DocumentObject;
                RemoveOldTitlePage(doc);
                object word = wordApp;
                int start = 0, len = 0;
                // A cached wordApp is reused when set. Otherwise the running Word instance is
                // looked up and cached, and false is returned if there is none.
                if (word == null) {
                    word = GetRunningWordApp();
                    if (word == null) return false;
                    wordApp = word;
                }
                object documents = word.GetType().InvokeMember("Documents", BindingFlags.GetProperty, null, word, null);
                object missing = Type.Missing;
                // The template opens read-only, not added to recent files and not visible. The
                // twelfth argument of Documents.Open is Visible.
                object tpl = documents.GetType().InvokeMember("Open", BindingFlags.InvokeMethod, null, documents, new object[] { templatePath, false, true, false, missing, missing, missing, missing, missing, missing, missing, false });
                try {
                    bool materialized = false;
                    // MaterializeTitleFormatting makes the template's formatting explicit. If it
                    // throws, the clipboard path below is used instead.
                    try { MaterializeTitleFormatting(tpl); materialized = true; }
                    catch (Exception ex) { Log("титульный лист: вид шаблона не прописан явно, вставка через буфер — " + ex.Message); PerformanceLogger.Event("документ", "титульный лист: вид шаблона не прописан явно, вставка через буфер — {0}", ex.Message); }
                    if (materialized) {
                        start = 0;
                        int before = Com.GetInt(Com.Get(doc, "Content"), "End");
                        // FormattedText at 0,0 copies the template content with its formatting.
                        // Here len is the growth of the document end, which is also the end
                        // position of the inserted block because start is 0.
                        Com.Set(Com.Call(doc, "Range", 0, 0), "FormattedText", Com.Get(Com.Get(tpl, "Content"), "FormattedText"));
                        len = Com.GetInt(Com.Get(doc, "Content"), "End") - before;
                        PerformanceLogger.Event("документ", "титульный лист: вставлен без буфера обмена, {0} знаков", len);
                    } else {
                        object srcRng = tpl.GetType().InvokeMember("Content", BindingFlags.GetProperty, null, tpl, null);
                        srcRng.GetType().InvokeMember("Copy", BindingFlags.InvokeMethod, null, srcRng, null);
                        doc.GetType().InvokeMember("Activate", BindingFlags.InvokeMethod, null, doc, null);
                        object sel = word.GetType().InvokeMember("Selection", BindingFlags.GetProperty, null, word, null);
                        sel.GetType().InvokeMember("HomeKey", BindingFlags.InvokeMethod, null, sel, new object[] { 6 /* wdStory */ });
                        // HomeKey with wdStory moves the selection to the start of the document,
                        // so start is the paste position.
                        start = Convert.ToInt32(sel.GetType().InvokeMember("Start", BindingFlags.GetProperty, null, sel, null));
                        object cont0 = doc.GetType().InvokeMember("Content", BindingFlags.GetProperty, null, doc, null);
                        int before = Convert.ToInt32(cont0.GetType().InvokeMember("End", BindingFlags.GetProperty, null, cont0, null));
                        sel.GetType().InvokeMember("PasteAndFormat", BindingFlags.InvokeMethod, null, sel, new object[] { wdFormatOriginalFormatting });
                        object cont1 = doc.GetType().InvokeMember("Content", BindingFlags.GetProperty, null, doc, null);
                        int after = Convert.ToInt32(cont1.GetType().InvokeMember("End", BindingFlags.GetProperty, null, cont1, null));
                        // In this path, too, len is used as an end position: start plus the growth
                        // in document length, never less than start.
                        len = start + Math.Max(0, after - before);
                    }
                } finally {
                    // The template is closed without saving and its COM reference released, even
                    // if inserting failed.
                    tpl.GetType().InvokeMember("Close", BindingFlags.InvokeMethod, null, tpl, new object[] { 0 /* wdDoNotSaveChanges */ });
                    try { Marshal.ReleaseComObject(tpl); } catch { }
                }
                // Each replacement searches only from start to len. Afterwards, len is moved by
                // the change in document length, so the next search still covers the whole, now
                // resized, title block.
                if (replacements != null && len > start) foreach (var kv in replacements) {
                    int cbefore = Com.GetInt(Com.Get(doc, "Content"), "End");
                    object r = doc.GetType().InvokeMember("Range", BindingFlags.InvokeMethod, null, doc, new object[] { start, len });
                    object find = r.GetType().InvokeMember("Find", BindingFlags.GetProperty, null, r, null);
                    find.GetType().InvokeMember("ClearFormatting", BindingFlags.InvokeMethod, null, find, null);
                    object repl = find.GetType().InvokeMember("Replacement", BindingFlags.GetProperty, null, find, null);
                    repl.GetType().InvokeMember("ClearFormatting", BindingFlags.InvokeMethod, null, repl, null);
                    find.GetType().InvokeMember("Text", BindingFlags.SetProperty, null, find, new object[] { kv.Key });
                    // "^" starts a special code in Word replacement text, so it is doubled. For
                    // %GROUP%, hyphens become "^~", Word's non-breaking hyphen.
                    string rep = (kv.Value ?? "").Replace("^", "^^");
                    if (kv.Key == "%GROUP%") rep = rep.Replace("-", "^~");
                    repl.GetType().InvokeMember("Text", BindingFlags.SetProperty, null, repl, new object[] { rep });
                    // The arguments are no match case, whole-word, wildcards or forms, search
                    // forward, stop at the range end (wrap 0), no formatting, and replace all.
                    find.GetType().InvokeMember("Execute", BindingFlags.InvokeMethod, null, find, new object[] { Type.Missing, false, false, false, false, false, true, 0, false, Type.Missing, 2 /* wdReplaceAll */ });
                    len += Com.GetInt(Com.Get(doc, "Content"), "End") - cbefore;
                }
                // BlankEmptyTitleFields and FitTitleOnOnePage each return the new end position.
                // Each call runs only while the block is still non-empty.
                if (replacements != null && len > start) len = BlankEmptyTitleFields(doc, start, len, replacements);
                if (len > start) len = FitTitleOnOnePage(doc, start, len);
                if (len > start) {
                    object rng2 = doc.GetType().InvokeMember("Range", BindingFlags.InvokeMethod, null, doc, new object[] { start, len });
                    // A page break is added only when the block does not already end in a form
                    // feed, ignoring trailing marks and spaces. ++len takes in the inserted break
                    // character.
                    if (!Com.GetString(rng2, "Text").TrimEnd('\r', '\n', ' ').EndsWith("\x0C")) {
                        object brk = doc.GetType().InvokeMember("Range", BindingFlags.InvokeMethod, null, doc, new object[] { len, len });
                        brk.GetType().InvokeMember("InsertBreak", BindingFlags.InvokeMethod, null, brk, new object[] { 7 /* wdPageBreak */ });
                        ++len;
                    }
                    PushTitleFooterDown(doc, start, len);
                    object marks = Com.Get(doc, "Bookmarks");
                    Com.Call(marks, "Add", "AF_TitlePage", Com.Call(doc, "Range", start, len));
                    RefreshTableOfContents(doc);
                }
                return true;
            } catch (Exception ex) {
                Log("InsertTitlePage: " + ex.Message);
                PerformanceLogger.Event("документ", "титульный лист из шаблона: ОШИБКА {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads a nine-value font snapshot in this order: name, size, bold, italic, underline,
        /// colour, all caps, small caps, spacing. The index checks below and the restore loop in
        /// MaterializeTitleFormatting use the same order.
        /// </summary>
        private static object[] ReadTitleFont(object font) {
            return new object[]{Com.GetString(font, "Name"), Com.GetFloat(font, "Size"), Com.GetInt(font, "Bold"),
                Com.GetInt(font, "Italic"), Com.GetInt(font, "Underline"), Com.GetInt(font, "Color"),
                Com.GetInt(font, "AllCaps"), Com.GetInt(font, "SmallCaps"), Com.GetFloat(font, "Spacing")};
        }

        /// <summary>
        /// A snapshot is accepted only with a non-empty name and every value inside the bounds
        /// checked here. A rejected range is split into words, then characters, until it reads
        /// cleanly.
        /// </summary>
        private static bool UniformTitleFont(object[] font) {
            return (string)font[0] != "" && (float)font[1] < 1000f && Math.Abs((int)font[2]) <= 1
                && Math.Abs((int)font[3]) <= 1 && (int)font[4] < 1000 && (int)font[5] != 9999999
                && Math.Abs((int)font[6]) <= 1 && Math.Abs((int)font[7]) <= 1 && (float)font[8] < 1000f;
        }

        /// <summary>
        /// Works in two passes over the template. The first records each paragraph's format and its
        /// font runs. The second, after all paragraphs are set to the style -1, writes those values
        /// back explicitly.
        /// </summary>
        private static void MaterializeTitleFormatting(object templateDoc) {
            var paras = new List<TitleParagraph>();
            object content = Com.Get(templateDoc, "Content");
            object items = Com.Get(content, "Paragraphs");
            int n = Com.GetInt(items, "Count");
            // Paragraph and word collections in Word are 1-based, hence the loops from 1 to Count.
            for (int i = 1; i <= n; i++) {
                object rng = Com.Get(Com.Call(items, "Item", i), "Range");
                object pf = Com.Get(rng, "ParagraphFormat");
                var tp = new TitleParagraph();
                tp.Start = Com.GetInt(rng, "Start");
                // The ten paragraph values are stored in this order; the restore loop below reads
                // them back by the same indexes.
                tp.Format = new object[]{ Com.GetInt(pf, "Alignment"), Com.GetFloat(pf, "LeftIndent"),
                    Com.GetFloat(pf, "RightIndent"), Com.GetFloat(pf, "FirstLineIndent"), Com.GetFloat(pf, "SpaceBefore"),
                    Com.GetFloat(pf, "SpaceAfter"), Com.GetInt(pf, "LineSpacingRule"), Com.GetFloat(pf, "LineSpacing"),
                    Com.GetInt(pf, "KeepWithNext"), Com.GetInt(pf, "KeepTogether") };
                object[] paraFont = ReadTitleFont(Com.Get(rng, "Font"));
                if (UniformTitleFont(paraFont)) tp.Chunks.Add(new TitleChunk{ Start = tp.Start, End = Com.GetInt(rng, "End"), Font = paraFont });
                else {
                    object words = Com.Get(rng, "Words");
                    int wn = Com.GetInt(words, "Count");
                    for (int wi = 1; wi <= wn; wi++) {
                        object word = Com.Call(words, "Item", wi);
                        object[] wordFont = ReadTitleFont(Com.Get(word, "Font"));
                        if (UniformTitleFont(wordFont)) tp.Chunks.Add(new TitleChunk{ Start = Com.GetInt(word, "Start"), End = Com.GetInt(word, "End"), Font = wordFont });
                        else {
                            object chars = Com.Get(word, "Characters");
                            int cn = Com.GetInt(chars, "Count");
                            // At character level every character is recorded whether or not its
                            // snapshot passes the check, so no text is left without a chunk.
                            for (int ci = 1; ci <= cn; ci++) { object ch = Com.Call(chars, "Item", ci);
                                tp.Chunks.Add(new TitleChunk{ Start = Com.GetInt(ch, "Start"), End = Com.GetInt(ch, "End"), Font = ReadTitleFont(Com.Get(ch, "Font")) }); }
                        }
                    }
                }
                paras.Add(tp);
            }
            // The style reset would overwrite the paragraph and font attributes, so they had to be
            // captured in the first pass. The offsets stay valid because only formatting changes,
            // not text.
            Com.Set(content, "Style", -1);                              // стиль абзацев шаблона → «Обычный», дальше — все атрибуты явно
            foreach (var tp in paras) {
                // Each paragraph is found again by its recorded start offset.
                object fmt = Com.Get(Com.Call(Com.Get(Com.Call(templateDoc, "Range", tp.Start, tp.Start), "Paragraphs"), "Item", 1), "Format");
                Com.TrySet(fmt, "Alignment", tp.Format[0]);
                Com.TrySet(fmt, "LeftIndent", tp.Format[1]);
                Com.TrySet(fmt, "RightIndent", tp.Format[2]);
                Com.TrySet(fmt, "FirstLineIndent", tp.Format[3]);
                Com.TrySet(fmt, "SpaceBefore", tp.Format[4]);
                Com.TrySet(fmt, "SpaceAfter", tp.Format[5]);
                int lsRule = (int)tp.Format[6];
                Com.TrySet(fmt, "LineSpacingRule", lsRule);
                // LineSpacing is written only for rules above 2. Rules 0 to 2 (single, 1.5 and
                // double) fix the spacing themselves.
                if (lsRule > 2) Com.TrySet(fmt, "LineSpacing", tp.Format[7]);
                Com.TrySet(fmt, "KeepWithNext", tp.Format[8]);
                Com.TrySet(fmt, "KeepTogether", tp.Format[9]);
                foreach (var ch in tp.Chunks) {
                    object font = Com.Get(Com.Call(templateDoc, "Range", ch.Start, ch.End), "Font");
                    Com.TrySet(font, "Name", ch.Font[0]);
                    Com.TrySet(font, "Size", ch.Font[1]);
                    Com.TrySet(font, "Bold", ch.Font[2]);
                    Com.TrySet(font, "Italic", ch.Font[3]);
                    Com.TrySet(font, "Underline", ch.Font[4]);
                    Com.TrySet(font, "Color", ch.Font[5]);
                    Com.TrySet(font, "AllCaps", ch.Font[6]);
                    Com.TrySet(font, "SmallCaps", ch.Font[7]);
                    Com.TrySet(font, "Spacing", ch.Font[8]);
                }
            }
        }
    }
}
