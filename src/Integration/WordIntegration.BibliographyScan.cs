/*
 * Finds the Word document behind a captured window, exports document pictures to PNG files by
 * caption number, releases the held Word objects, and analyses a document's bibliography without
 * editing it. The bibliography analysis reads the whole text once and finds the existing section:
 * first by bookmark, then by Word's Find on candidate heading lines, then by a walk over
 * paragraphs. It collects the keys and the highest number of the section's records. New entries
 * are matched against those keys, deduplicated, numbered on from that highest number in order of
 * first citation, and grouped by citing paragraph. COM failures that IsDisconnected recognises
 * also call Forget.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using WindowCapture.Models;
using WindowCapture.Native;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace WindowCapture.Integration
{
    public static partial class WordIntegration
    {
        // If the captured window belongs to a running Word document, return it
        public static WordDocumentInfo DocumentForWindow(IntPtr window)
        {
            // A zero handle returns null before Word is contacted.
            if (window == IntPtr.Zero) return null;
            try
            {
                // Every Word call of the lookup runs inside this scope, and each return leaves
                // through its disposal.
                using (OleMessageFilter.Impatient(1500))
                {
                    // With no running Word instance there is nothing to match, so the result is
                    // null.
                    object app = GetRunningWordApp();
                    if (app == null) return null;
                    // The captured window's title is read into a 512-character buffer, so a longer
                    // title is cut to that capacity.
                    var title = new StringBuilder(512);
                    WinApi.GetWindowText(window, title, title.Capacity);
                    string windowTitle = title.ToString();
                    object windows = Com.Get(app, "Windows");
                    int count = Com.GetInt(windows, "Count");
                    object titleMatch = null;
                    // Word collections are indexed from 1, so the loop runs from 1 through Count
                    // inclusive.
                    for (int i = 1; i <= count; i++)
                    {
                        var w = Com.Call(windows, "Item", i);
                        // A Word window matches by handle when its Hwnd equals the captured handle
                        // or its root ancestor (GetAncestor flag 2) does, so capturing the
                        // top-level frame still matches.
                        IntPtr hwnd = new IntPtr(Com.GetInt(w, "Hwnd"));
                        bool same = hwnd != IntPtr.Zero &&
                            (hwnd == window || WinApi.GetAncestor(hwnd, 2) == window);
                        // Once a title match is held, or when the captured title is empty, only
                        // handle matches are still checked. The first title match is kept, but a
                        // later handle match still wins.
                        if (!same && (titleMatch != null || windowTitle.Length == 0)) continue;
                        object document = Com.Get(w, "Document");
                        if (same) return DocumentInfo(document);
                        string name = Com.GetString(document, "Name");
                        // Example: title "Report.docx - Word" and Name "Report.docx" give a
                        // case-insensitive prefix match. An empty Name never matches.
                        if (name.Length > 0 && windowTitle.StartsWith(name,
                                StringComparison.OrdinalIgnoreCase)) titleMatch = document;
                    }
                    // Otherwise the first document whose name starts the window title.
                    return titleMatch == null ? null : DocumentInfo(titleMatch);
                }
            }
            catch (Exception ex)
            {
                // Every failure ends in null after being logged.
                if (IsDisconnected(ex)) Forget();
                App.PerformanceLogger.Event("документ",
                    "документ окна Word не прочитан: {0}", Short(ex));
                return null;
            }
        }

        /// <summary>
        /// Null in gives null out. The live COM document is stored in DocumentObject, which Cleanup
        /// later releases.
        /// </summary>
        private static WordDocumentInfo DocumentInfo(object doc)
        {
            if (doc == null) return null;
            return new WordDocumentInfo { Name = Com.GetString(doc, "Name"),
                FullPath = Com.GetString(doc, "FullName"), DocumentObject = doc };
        }

        // Map the numbers from captions to PNG exports for a slide deck. A
        // picture whose capture is still in the snapshot history is copied
        // from there; the rest are read out of the document's pictures, with
        // captions found in the text after them.
        // Returns number -> PNG path.
        public static Dictionary<string, string> ExportFigures(object doc, ICollection<string> numbers, string folder)
        {
            // Null document, null or empty number set returns an empty map, and the folder is not
            // created.
            var result = new Dictionary<string, string>();
            if (doc == null || numbers == null || numbers.Count == 0) return result;
            int fromSession = 0, fromDocument = 0;
            try
            {
                // A failure here or in any later step falls to the catch below. Figures exported
                // before the failure stay in the result.
                Directory.CreateDirectory(folder);
                using (OleMessageFilter.Impatient(3000))
                {
                    object shapes = Com.Get(doc, "InlineShapes");
                    int shapeCount = Com.GetInt(shapes, "Count");
                    int textEnd = Com.GetInt(Com.Get(doc, "Content"), "End");
                    // The loop stops early once as many figures have been exported as numbers were
                    // requested.
                    for (int i = 1; i <= shapeCount && result.Count < numbers.Count; i++)
                    {
                        var shape = Com.Call(shapes, "Item", i);
                        int type = Com.GetInt(shape, "Type");
                        // Only shapes of types 3 and 4 are read; every other inline shape is
                        // skipped.
                        if (type != 3 && type != 4) continue;            // not a picture
                        // The caption search starts where the picture's range ends.
                        int at = Com.GetInt(Com.Get(shape, "Range"), "End");
                        // A caption follows its figure.
                        string after = Com.GetString(Com.Call(doc, "Range", at,
                            Math.Min(textEnd, at + 160)), "Text");
                        // Paragraph marks, vertical tabs and 0x07 characters become spaces, so the
                        // caption pattern sees one line. Its first group is the figure number.
                        string cleaned = (after ?? "").Replace('\r', ' ').Replace('\x0B', ' ').Replace('\x07', ' ');
                        Match m = FigureCaptionStart.Match(cleaned);
                        string number = m.Success ? m.Groups[1].Value : null;
                        // Skipped: no caption, a number nobody asked for, or a number already
                        // exported. So the first picture carrying a given caption number wins.
                        if (number == null || !numbers.Contains(number) || result.ContainsKey(number)) continue;
                        // Example: number "2.3" gives "figure-2.3.png" in the folder.
                        string path = Path.Combine(folder, "figure-" + number + ".png");
                        // The operation's own screenshot comes first.
                        string id = HistoryIdFromTag(Com.GetString(shape, "Title"));
                        string owned = id != null && App.SnapshotHistory.Exists(id)
                            ? Path.Combine(App.SnapshotHistory.Dir, id, "result.png") : null;
                        if (owned != null && File.Exists(owned))
                        {
                            // An existing file at the target path is overwritten.
                            File.Copy(owned, path, true);
                            result[number] = path;
                            fromSession++;
                            continue;
                        }
                        string reason;
                        // ReadPictureImage is the fallback. When it yields no image, its reason is
                        // logged and the number stays missing. The image is disposed after being
                        // saved.
                        using (Image img = ReadPictureImage(new WordPicture { Shape = shape }, out reason))
                        {
                            if (img == null)
                            {
                                App.PerformanceLogger.Event("презентация",
                                    "рисунок {0} не прочитан: {1}", number, reason ?? "без причины");
                                continue;
                            }
                            img.Save(path, ImageFormat.Png);
                        }
                        result[number] = path;
                        fromDocument++;
                    }
                }
            }
            catch (Exception ex)
            {
                if (IsDisconnected(ex)) Forget();
                App.PerformanceLogger.Error("презентация", "рисунки для слайдов", ex);
            }
            // The summary is logged even after a failure. It counts figures copied from history
            // and read from the document, and lists every requested number left without a file.
            var missing = new List<string>();
            foreach (string n in numbers) if (!result.ContainsKey(n)) missing.Add(n);
            App.PerformanceLogger.Event("презентация",
                "рисунки для слайдов: из истории {0}, из документа {1}{2}",
                fromSession, fromDocument,
                missing.Count > 0 ? ", не найдены: " + string.Join(", ", missing.ToArray()) : "");
            return result;
        }

        /// <summary>
        /// Releases the stored document object and the Word application reference, clearing each
        /// field after its release. Any exception is swallowed.
        /// </summary>
        public static void Cleanup()
        {
            try
            {
                if (selectedDocument != null && selectedDocument.DocumentObject != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(selectedDocument.DocumentObject);
                    selectedDocument = null;
                }
                if (wordApp != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(wordApp);
                    wordApp = null;
                }
            }
            catch { /* Word was left already */ }
        }

        internal static bool IsBibliographyHeadingText(string raw)
        {
            // Empty lines and lines longer than 160 characters are never headings.
            if (string.IsNullOrEmpty(raw) || raw.Length > 160) return false;
            // A row of the table of contents is not a heading.
            if (ContentsLine.IsMatch(raw.TrimEnd('\r', '\x07'))) return false;
            // The cleaned text has Ё folded to Е before comparison, so both spellings match the
            // same set entries.
            string h = CleanHeading(raw).Replace('Ё', 'Е');
            if (BibliographyHeadings.Contains(h)) return true;
            // The fallback accepts lines of at most 90 characters. Example: "СПИСОК ИСПОЛЬЗОВАННОЙ
            // ЛИТЕРАТУРЫ" starts with "СПИСОК " and contains "ЛИТЕРАТУР", so it is accepted.
            return h.Length <= 90 && (h == "БИБЛИОГРАФИЯ" ||
                h == "ИСПОЛЬЗОВАННЫЕ ИСТОЧНИКИ" ||
                (h.StartsWith("СПИСОК ") && (h.Contains("ИСТОЧНИК") || h.Contains("ЛИТЕРАТУР"))));
        }

        // True when the document already has a bibliography section.
        public static bool BibliographySectionFound(object doc)
        {
            try
            {
                // The text is split on paragraph marks, and the same section search as the
                // planning pass is reused. Any failure is logged and reported as no section.
                string[] lines = (Com.GetString(Com.Get(doc, "Content"), "Text") ?? "").Split('\r');
                return FindBibliographySection(doc, lines) != null;
            }
            catch (Exception ex)
            {
                App.PerformanceLogger.Event("документ",
                    "список литературы: раздел не прочитан — {0}", ex.Message);
                return false;
            }
        }

        // The loose key of a record: its first three words longer than two
        // letters, without the leading number. Null when there are fewer.
        internal static string BibliographyLooseKey(string text)
        {
            // The leading number is stripped only when whitespace follows it: "[12] ", "12. " or
            // "12) ". Example: "12. Иванов И. И. Основы теории" gives "~иванов|основы|теории",
            // because each one-letter "И" is skipped. The "~" prefix lets loose keys share one
            // dictionary with full keys.
            string stripped = Regex.Replace(text ?? "", @"^\s*\[?\d{1,4}\]?\s*[.)]?\s+", "");
            var words = new List<string>();
            foreach (Match m in Regex.Matches(stripped, @"\p{L}+"))
            {
                string w = m.Value.ToLowerInvariant().Replace('ё', 'е');
                if (w.Length <= 2) continue;
                words.Add(w);
                if (words.Count == 3) break;
            }
            return words.Count == 3 ? "~" + string.Join("|", words.ToArray()) : null;
        }

        // Appendix headings: 0 none, 1 a heading line, 2 an appendix label
        // followed by more text.
        internal static int AppendixHeadingKind(string raw)
        {
            // Spaces, tabs, paragraph marks, 0x07, form and line breaks, and non-breaking spaces
            // are trimmed. Table-of-contents rows give 0.
            string t = (raw ?? "").Trim(' ', '\t', '\r', '\x07', '\x0C', '\x0B', '\u00A0');
            if (t.Length == 0 || t.Length > 150 || ContentsLine.IsMatch(t)) return 0;
            // The capitalised word alone is enough for kind 1, case-sensitively. Example:
            // "ПРИЛОЖЕНИЕ А. Данные" gives 1 whatever follows.
            if (Regex.IsMatch(t, @"^ПРИЛОЖЕНИ[ЕЯ](?![А-ЯЁа-яё])"))
                return 1;
            // A line holding only the word, an optional label of up to three characters, and "."
            // or ":" is a heading line. Example: "Приложение Б." gives 1.
            if (Regex.IsMatch(t, @"^приложени[ея](\s+[А-ЯЁA-Z0-9]{1,3})?\s*[.:]?$",
                    RegexOptions.IgnoreCase)) return 1;
            // A label followed by further text gives 2 unless the line ends with a period.
            // Example: "Приложение Б Схема стенда" gives 2, while "Приложение Б Схема." gives 0.
            if (Regex.IsMatch(t, @"^приложени[ея]\s+[А-ЯЁA-Z0-9]{1,3}(?![А-ЯЁа-яёA-Za-z0-9])",
                    RegexOptions.IgnoreCase) && !t.EndsWith(".")) return 2;
            return 0;
        }

        // Text normalisation for matching: lower case, "ё" as "е", typographic
        // quotes and dashes as plain ones, invisible characters dropped and
        // each run of whitespace collapsed to a single space.
        internal static string NormalizeForMatch(string s)
        {
            var sb = new StringBuilder();
            bool pendingSpace = false;
            // Null is treated as empty and yields "".
            foreach (char ch in s ?? "")
            {
                char c = char.ToLowerInvariant(ch);
                // Soft hyphens, zero-width spaces and byte-order marks are removed after
                // lower-casing, so they never split a word.
                if (c == '\u00AD' || c == '\u200B' || c == '\uFEFF') continue; // soft hyphen / ZWSP / BOM
                if (c == 'ё') c = 'е';
                else if (c == '«' || c == '»' || c == '“' || c == '”' || c == '„') c = '"';
                else if (c == '—' || c == '–' || c == '‑') c = '-';
                if (c < 32 || char.IsWhiteSpace(c)) { pendingSpace = true; continue; }
                if (pendingSpace && sb.Length > 0) sb.Append(' ');
                pendingSpace = false;
                sb.Append(c);
            }
            return sb.ToString();
        }

        // The matching key of a whole record: the first 50 characters of
        // the text without its number and whitespace, in lower case.
        internal static string BibliographyEntryKey(string text)
        {
            // The same leading-number strip as the loose key is used.
            string stripped = Regex.Replace(text ?? "", @"^\s*\[?\d{1,4}\]?\s*[.)]?\s+", "");
            var sb = new StringBuilder();
            foreach (char ch in stripped)
            {
                // All whitespace and control characters are dropped, not collapsed, and quotes and
                // dashes are not unified here.
                if (ch < 32 || char.IsWhiteSpace(ch)) continue;
                char c = char.ToLowerInvariant(ch);
                sb.Append(c == 'ё' ? 'е' : c);
                if (sb.Length == 50) break;
            }
            // Keys shorter than 10 characters are null. Example: "3. Smith J. Data" gives
            // "smithj.data", which is 11 characters and so a valid key.
            return sb.Length >= 10 ? sb.ToString() : null;
        }

        // What the bibliography pass would do — the section found or to be
        // created, the numbering and the citations placed — without changing
        // the document.
        public static BibliographyPlan PlanBibliography(object doc, List<BibliographyEntry> entries,
                                                        List<BibliographyCitation> citations, bool alphabetical = false)
        {
            // No document or no entries gives null. A null citation list is treated as empty.
            if (doc == null || entries == null || entries.Count == 0) return null;
            try
            {
                // LastConnectError is cleared first, so after a failure it holds a message the
                // user can read: lost connection or a parse error.
                LastConnectError = null;
                return BuildBibliographyWork(doc, entries, citations ?? new List<BibliographyCitation>(), alphabetical).Plan;
            }
            catch (Exception ex)
            {
                LastConnectError = IsDisconnected(ex)
                    ? "Связь с Word потеряна. Откройте документ и повторите."
                    : "Не удалось разобрать документ: " + ex.Message;
                App.PerformanceLogger.Event("документ",
                    "список литературы: разбор документа — ОШИБКА {0}", ex.Message);
                return null;
            }
        }

        // Reads the document and changes nothing: the analysis that both the
        // plan and the applying pass stand on.
        private static BibliographyWork BuildBibliographyWork(object doc, List<BibliographyEntry> entries,
                                                              List<BibliographyCitation> citations, bool alphabetical)
        {
            BibliographyWork work = new BibliographyWork();
            string content = Com.GetString(Com.Get(doc, "Content"), "Text") ?? "";
            string[] lines = content.Split('\r');
            // Citation paragraphs are searched only after this position.
            int protectedEnd = BibliographyProtectedEnd(doc);
            BibliographySection found = FindBibliographySection(doc, lines);
            work.Section = found;
            int n = entries.Count;
            // Number and Duplicate are indexed like entries.
            work.Number = new int[n]; work.Duplicate = new bool[n];
            // A source already in the list keeps its number; a source repeated
            // among the new ones points to its first occurrence.
            int[] keep = new int[n];
            var seen = new Dictionary<string, int>();
            for (int i = 0; i < n; i++)
            {
                keep[i] = i;
                string key = BibliographyEntryKey(entries[i].Text);
                string numberless = BibliographyLooseKey(entries[i].Text);
                // An entry too short for a full key is never deduplicated, even when a loose key
                // could be built.
                if (key == null) continue;
                int number;
                // Existing records are matched by full key first, then by loose key. Example: an
                // existing "5. Иванов И. Основы теории" makes a new "Иванов И.И. Основы теории,
                // 2-е изд." a duplicate numbered 5.
                if (found != null && (found.Keys.TryGetValue(key, out number)
                                      || (numberless != null && found.Keys.TryGetValue(numberless, out number))))
                {
                    work.Duplicate[i] = true; work.Number[i] = number; keep[i] = -1;
                }
                else if (seen.TryGetValue(key, out number))
                {
                    work.Duplicate[i] = true; keep[i] = number;
                }
                else seen[key] = i;
            }
            // Citations are grouped by the paragraph they belong to.
            var spots = new Dictionary<int, CitationSpot>();
            // Lookups are cached by normalised paragraph text, failures included. A paragraph that
            // cannot be found is searched and logged once.
            var paragraphCache = new Dictionary<string, object>();
            // The normalised lines are built only when the first lookup actually needs them.
            string[] normalizedLines = null;
            var firstAt = new Dictionary<int, long>(); long citationOrder = 0; // record -> where it first appeared
            foreach (BibliographyCitation c in citations)
            {
                // Citations with no record or an out-of-range entry index are skipped without
                // counting as missed.
                if (c == null || c.Entry < 0 || c.Entry >= n) continue;
                string wanted = NormalizeForMatch(c.Paragraph);
                object where;
                if (!paragraphCache.TryGetValue(wanted, out where))
                {
                    if (normalizedLines == null)
                    {
                        normalizedLines = new string[lines.Length];
                        for (int k = 0; k < lines.Length; k++) normalizedLines[k] = NormalizeForMatch(lines[k]);
                    }
                    where = LocateCitationParagraph(doc, lines, normalizedLines, wanted, protectedEnd, found);
                    paragraphCache[wanted] = where;
                    if (where == null) App.PerformanceLogger.Event("документ",
                        "список литературы: абзац для ссылки не найден — «{0}»",
                        wanted.Length > 60 ? wanted.Substring(0, 60) : wanted);
                }
                // Missed counts citations, not paragraphs.
                if (where == null) { work.Missed++; continue; }
                int start = Com.GetInt(where, "Start");
                CitationSpot spot;
                if (!spots.TryGetValue(start, out spot)) spots[start] = spot = new CitationSpot {
                    Paragraph = where, Start = start };
                if (!spot.Entries.Contains(c.Entry)) spot.Entries.Add(c.Entry);
                int kept = keep[c.Entry];
                // The ordering value puts earlier paragraphs first and keeps list order within one
                // paragraph. Example: start 1200 with counter 7 gives 120000007. A duplicate's
                // citation is credited to its first occurrence. Existing records (keep -1) get no
                // value.
                long at = (long)start * 100000 + citationOrder++;
                if (kept >= 0 && (!firstAt.ContainsKey(kept) || at < firstAt[kept])) firstAt[kept] = at;
            }
            // Numbering continues after the existing section's highest number, or starts from 1.
            int number0 = found != null ? found.LastNumber : 0;
            var cited = new List<int>(); var notCited = new List<int>();
            // With alphabetical set, every entry goes to the uncited group, so the whole list is
            // sorted by Compare.
            for (int i = 0; i < n; i++) if (!work.Duplicate[i])
                (firstAt.ContainsKey(i) && !alphabetical ? cited : notCited).Add(i);
            cited.Sort(delegate(int a, int b) { return firstAt[a] != firstAt[b] ? firstAt[a].CompareTo(firstAt[b])
                : string.Compare(entries[a].Text, entries[b].Text, StringComparison.OrdinalIgnoreCase); });
            notCited.Sort(delegate(int a, int b) { return Compare(entries[a].Text, entries[b].Text); });
            work.NewOrder.AddRange(cited); work.NewOrder.AddRange(notCited);
            // Example: LastNumber 12 and NewOrder [3, 0, 5] give entries 3, 0 and 5 the numbers
            // 13, 14 and 15.
            foreach (int i in work.NewOrder) work.Number[i] = ++number0;
            // Repeats among the new entries take their first occurrence's number. Entries matching
            // the existing section already hold theirs.
            for (int i = 0; i < n; i++)
                if (work.Duplicate[i] && keep[i] >= 0) work.Number[i] = work.Number[keep[i]];
            work.Spots.AddRange(spots.Values);
            // Spots are put in document order.
            work.Spots.Sort(delegate(CitationSpot a, CitationSpot b) { return a.Start.CompareTo(b.Start); });
            BibliographyPlan pl = work.Plan;
            pl.SectionExists = found != null;
            pl.SectionHeading = found != null ? found.HeadingText : BibliographyTitle;
            pl.ExistingEntries = found != null ? found.Count : 0;
            // An appendix is looked for only when no section exists, so that a new section can go
            // before it.
            if (found == null) { work.Appendix = FindAppendixHeading(doc, lines, protectedEnd); pl.BeforeAppendix = work.Appendix != null; }
            var perNumber = new Dictionary<int, int>();
            // A number counts once per paragraph because SpotNumbers removes repeats.
            foreach (CitationSpot spot in work.Spots)
                foreach (int num in SpotNumbers(work, spot)) {
                    pl.CitationsPlaced++; int have; perNumber.TryGetValue(num, out have); perNumber[num] = have + 1; }
            pl.CitationsMissed = work.Missed;
            // Plan items list the new records in numbering order, then each duplicate with its
            // borrowed number.
            foreach (int i in work.NewOrder) pl.Items.Add(PlanItem(entries[i], work.Number[i], false, perNumber));
            for (int i = 0; i < n; i++) if (work.Duplicate[i]) pl.Items.Add(PlanItem(entries[i], work.Number[i], true, perNumber));
            // The whole work is returned so an applying pass can reuse spots and numbers.
            // PlanBibliography keeps only its Plan.
            return work;
        }
        private static BibliographyPlan.Item PlanItem(BibliographyEntry e, int number, bool duplicate, Dictionary<int, int> perNumber)
        {
            int c; perNumber.TryGetValue(number, out c);
            return new BibliographyPlan.Item { Entry = e, Number = number, Duplicate = duplicate, Citations = c };
        }

        // The record numbers of one paragraph, each once and in order.
        private static List<int> SpotNumbers(BibliographyWork work, CitationSpot spot)
        {
            // Different entries may share a number through deduplication. Example: entries
            // numbered 14, 3 and 14 give [3, 14]. Numbers of 0 or less are left out.
            List<int> numbers = new List<int>();
            foreach (int i in spot.Entries)
                if (work.Number[i] > 0 && !numbers.Contains(work.Number[i])) numbers.Add(work.Number[i]);
            numbers.Sort();
            return numbers;
        }

        // Where the title page ends; text before it is not searched for
        // citation paragraphs. 0 when it cannot be determined.
        private static int BibliographyProtectedEnd(object doc)
        {
            // A failure is logged and gives 0, so the whole document is then searched.
            try { return PositionAfterTitlePage(doc); }
            catch (Exception ex)
            {
                App.PerformanceLogger.Event("документ",
                    "список литературы: граница титула не определена — {0}", ex.Message);
                return 0;
            }
        }

        // The search text for Word's Find: the line from its first visible
        // character up to the first control character, at most 60 characters,
        // with '^' escaped. Null when it is too short to identify the line.
        private static string FindKey(string raw)
        {
            // Example: "\t1. Введение\tстр" skips the leading tab and stops at the next tab,
            // giving "1. Введение".
            string t = raw ?? "";
            int p = 0;
            while (p < t.Length && (t[p] < 32 || char.IsWhiteSpace(t[p]))) p++;
            var sb = new StringBuilder();
            while (p < t.Length && sb.Length < 60)
            {
                if (t[p] < 32) { break; }
                // A caret starts special codes in Word's Find text, so each one is doubled. The
                // doubled form counts twice toward the 60-character cap.
                sb.Append(t[p] == '^' ? "^^" : t[p].ToString());
                p++;
            }
            string key = sb.ToString().TrimEnd();
            return key.Length >= 6 ? key : null;
        }

        // Paragraph ranges whose normalised text starts like the given line,
        // found with Word's Find.
        private static List<object> FindParagraphsByStart(object doc, string raw, int maxHits)
        {
            var list = new List<object>();
            string key = FindKey(raw);
            if (key == null) return list;
            // Find cannot see the normalisation, so each hit is kept only when its paragraph's
            // normalised text starts with the first 60 normalised characters of the line.
            string mustStart = NormalizeForMatch(raw);
            if (mustStart.Length > 60) mustStart = mustStart.Substring(0, 60);
            var seenStart = new HashSet<int>();
            try
            {
                object content = Com.Get(doc, "Content");
                object find = Com.Get(content, "Find");
                Com.Call(find, "ClearFormatting");
                for (int i = 0; i < maxHits; i++)
                {
                    // Positional Find arguments: text, match case on, whole word, wildcards,
                    // sounds-like and word forms off, search forward, stop at the document end
                    // (wrap 0), no formatting.
                    object found = Com.Call(find, "Execute",
                        key, true, false, false, false, false, true, 0, false);
                    // After a successful Execute the content range covers the hit, so its first
                    // paragraph is the paragraph containing it.
                    if (!(found is bool) || !(bool)found) break;
                    object r = Com.Get(Com.Call(Com.Get(content, "Paragraphs"), "Item", 1), "Range");
                    int start = Com.GetInt(r, "Start");
                    // A paragraph already returned is not added again.
                    if (seenStart.Add(start) && NormalizeForMatch(Com.GetString(r, "Text")).StartsWith(mustStart, StringComparison.Ordinal))
                        list.Add(r);
                    // Collapsing to the end (0) makes the next search start after this hit. At
                    // most maxHits searches run.
                    Com.Call(content, "Collapse", 0);
                }
            }
            catch (Exception ex) { App.PerformanceLogger.Event("документ", "список литературы: поиск Word — {0}", ex.Message); }
            return list;
        }

        /// <summary>
        /// Walks paragraphs from the first one and returns the first range accepted, or null after
        /// limit paragraphs. Callers may collect in the callback and always return false to walk
        /// the whole way.
        /// </summary>
        private static object ScanParagraphs(object doc, Func<object, string, bool> accept, int limit)
        {
            object p = Com.Get(Com.Get(doc, "Paragraphs"), "First");
            for (int i = 0; p != null && i < limit; i++)
            {
                object r = Com.Get(p, "Range");
                if (accept(r, Com.GetString(r, "Text") ?? "")) return r;
                p = Com.Call(p, "Next", 1);
            }
            return null;
        }

        private static bool InTable(object range)
        {
            // An unreadable Tables count counts as outside a table.
            try { return Com.GetInt(Com.Get(range, "Tables"), "Count") > 0; }
            catch { return false; }
        }

        private static int OutlineOf(object range)
        {
            // An unreadable level gives 10, Word's body-text level, so the paragraph is not
            // treated as a heading.
            try { return Com.GetInt(Com.Get(range, "ParagraphFormat"), "OutlineLevel"); }
            catch { return 10; }
        }

        private static BibliographySection FindBibliographySection(object doc, string[] lines)
        {
            // Candidate heading lines come from the plain text, each distinct line once. Without
            // any candidate no Word search is made.
            var headings = new List<string>();
            foreach (string l in lines)
            {
                if (IsBibliographyHeadingText(l) && !headings.Contains(l)) headings.Add(l);
            }
            if (headings.Count == 0) return null;

            object start = null;
            try
            {
                object bookmarks = Com.Get(doc, "Bookmarks");
                // A bookmarked heading wins, but only while its paragraph still reads as a heading
                // and is not in the table of contents.
                if (System.Convert.ToBoolean(Com.Call(bookmarks, "Exists", BibliographyBookmark)))
                {
                    int at = Com.GetInt(Com.Get(Com.Call(bookmarks, "Item", BibliographyBookmark), "Range"), "Start");
                    object r = Com.Get(Com.Call(doc, "Range", at, at), "Paragraphs");
                    r = Com.Get(Com.Call(r, "Item", 1), "Range");
                    if (IsBibliographyHeadingText(Com.GetString(r, "Text")) && !InsideTableOfContents(doc, r)) start = r;
                }
            }
            catch (Exception ex) { App.PerformanceLogger.Event("документ", "список литературы: закладка — {0}", ex.Message); }

            if (start == null)
            {
                // The last plausible heading wins; rows of the table of
                // contents and table cells don't count.
                int lastStart = -1;
                bool matched = false;
                foreach (string heading in headings)
                {
                    // Each candidate is searched with up to 40 hits, and the hit with the greatest
                    // start is kept.
                    foreach (object r in FindParagraphsByStart(doc, heading, 40))
                    {
                        matched = true;
                        if (!IsBibliographyHeadingText(Com.GetString(r, "Text")) || InsideTableOfContents(doc, r) || InTable(r)) continue;
                        int st = Com.GetInt(r, "Start");
                        if (st > lastStart) { lastStart = st; start = r; }
                    }
                }
                // The slow paragraph walk runs only when Find returned nothing for any candidate.
                // If hits came back but all were rejected, no section is reported.
                if (start == null && !matched)
                {
                    object last = null;
                    ScanParagraphs(doc, delegate(object r, string t) {
                        if (IsBibliographyHeadingText(t) && !InsideTableOfContents(doc, r) && !InTable(r)) last = r;
                        return false;
                    }, 6000);
                    start = last;
                }
            }
            if (start == null) return null;

            BibliographySection section = new BibliographySection { Heading = start,
                HeadingText = (Com.GetString(start, "Text") ?? "").Trim(' ', '\t', '\r', '\x07', '\x0C', '\x0B', '\u00A0'),
                Start = Com.GetInt(start, "Start"), End = Com.GetInt(start, "End") };

            // Record scanning starts at the paragraph after the heading.
            object p = Com.Call(Com.Get(start, "Paragraphs"), "Item", 1);
            p = Com.Call(p, "Next", 1);
            // Up to 3000 paragraphs are read, empty ones included.
            for (int scanned = 0; p != null && scanned < 3000; scanned++)
            {
                object r = Com.Get(p, "Range");
                string t = (Com.GetString(r, "Text") ?? "").Trim(' ', '\t', '\r', '\x07', '\x0C', '\x0B', '\u00A0');
                if (t.Length > 0)
                {
                    if (IsBibliographyEnd(r, t)) break;
                    // The number falls back to the position (Count + 1). A Word list's positive
                    // ListValue replaces it. Otherwise a typed leading number does, and its "." or
                    // ")" is kept as the delimiter.
                    int nextNumber = section.Count + 1;
                    bool withList = false;
                    try
                    {
                        object fmt = Com.Get(r, "ListFormat");
                        if (Com.GetInt(fmt, "ListType") != 0)
                        {
                            withList = true;
                            int v = Com.GetInt(fmt, "ListValue");
                            if (v > 0) nextNumber = v;
                        }
                    }
                    catch { }
                    Match num = Regex.Match(t, @"^\[?(\d{1,4})\]?\s*([.)])?\s+\S");
                    if (!withList && num.Success)
                    {
                        nextNumber = int.Parse(num.Groups[1].Value);
                        if (num.Groups[2].Success) section.Delimiter = num.Groups[2].Value;
                    }
                    // AutoNumbered reflects the last record read.
                    section.AutoNumbered = withList;
                    // Example: records 1 to 7 with one typed "[12]" leave LastNumber at 12.
                    section.LastNumber = Math.Max(section.LastNumber, nextNumber);
                    string key = BibliographyEntryKey(t);
                    // For both full and loose keys, the first record holding a key keeps its
                    // number.
                    if (key != null && !section.Keys.ContainsKey(key)) section.Keys[key] = nextNumber;
                    string loose = BibliographyLooseKey(t);
                    if (loose != null && !section.Keys.ContainsKey(loose)) section.Keys[loose] = nextNumber;
                    section.LastEntry = r;
                    section.Count++;
                    // The section end advances to each record read, so it ends at the last record.
                    section.End = Com.GetInt(r, "End");
                }
                p = Com.Call(p, "Next", 1);
            }
            App.PerformanceLogger.Event("документ",
                "список литературы: найден раздел «{0}», записей {1}, последний номер {2}{3}",
                section.HeadingText, section.Count, section.LastNumber,
                section.AutoNumbered ? ", нумерация списком Word" : "");
            return section;
        }

        private static bool IsBibliographyEnd(object range, string t)
        {
            // A table, an appendix line or a paragraph with a picture ends the list at once.
            if (InTable(range)) return true;
            if (Regex.IsMatch(t, @"^приложени[ея]", RegexOptions.IgnoreCase)) return true;
            try
            {
                if (Com.GetInt(Com.Get(range, "InlineShapes"), "Count") > 0) return true;
            }
            catch { }
            // A line with a leading number, a final period or more than 120 characters is kept as
            // a record before any heading test.
            bool listItem = Regex.IsMatch(t, @"^\[?\d{1,4}\]?[.)]?\s+\S") || t.EndsWith(".") || t.Length > 120;
            if (listItem) return false;
            int lvl = OutlineOf(range);
            // Outline levels 1 to 9 are headings. Otherwise a line of 3 to 100 characters written
            // in capitals, with at least one letter, ends the list. Example: "ЗАКЛЮЧЕНИЕ" ends it,
            // while "Иванов И. Теория" continues.
            if (lvl >= 1 && lvl <= 9) return true;
            return t.Length >= 3 && t.Length <= 100 && t == t.ToUpperInvariant()
                && Regex.IsMatch(t, "[А-ЯЁA-Z]");
        }
    }
}
