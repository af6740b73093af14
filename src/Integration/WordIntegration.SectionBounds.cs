/*
 * Reads and edits an open Word document through late-bound COM calls made via the Com helper,
 * working in character offsets of the document text. One path corrects page numbers in a
 * hand-typed contents list: it locates the contents heading, collects the entry lines after it,
 * finds each entry's heading later in the text, asks Word for that heading's page and overwrites
 * the number in place. Other members read a bookmark's bounds, work out where an inserted
 * section's text ends, and locate references, appendices and the title page. A further group
 * decides whether the main-part heading is missing and inserts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Text.RegularExpressions;
using WindowCapture.App;
using WindowCapture.Models;

namespace WindowCapture.Integration {
    public static partial class WordIntegration {
        // Номера страниц в содержании, набранном вручную (полей оглавления нет, но строки есть): заголовок
        // каждой записи ищут в тексте после списка и ставят его настоящую страницу.
        public static bool RefreshManualContentsPages(object doc, out int changed) {
            // An out parameter must be assigned on every path, including the early returns and the
            // catch, so it is set before anything can throw.
            changed = 0;
            try {
                if (Com.GetInt(Com.Get(doc, "TablesOfContents"), "Count") > 0) return false; // оглавление полем обновляет Word
                object paras = Com.Get(doc, "Paragraphs");
                // The contents heading is looked for only among the first 400 paragraphs, and the
                // list is capped at 80 lines.
                int count = Math.Min(Com.GetInt(paras, "Count"), 400);
                object head = null;
                // The loop condition also tests head, so the scan stops at the first paragraph
                // that reads as a contents heading.
                for (int i = 1; i <= count && head == null; i++) {
                    object pr = Com.Call(paras, "Item", i);
                    if (IsContentsHeading(ParagraphText(pr))) head = pr;
                }
                if (head == null) return false;
                var lines = new List<object>();
                object next = NextParagraph(head);
                // Blank paragraphs before the first entry are skipped, while a blank paragraph
                // after an entry ends the list, as does any line that is not a contents line. For
                // example, heading, blank, "Введение\t3", "Глава 1 Обзор\t5", blank gives two
                // lines.
                while (next != null && lines.Count < 80) {
                    string t = ParagraphText(next);
                    if (CleanLine(t).Length == 0) { if (lines.Count > 0) break; }
                    else if (!IsContentsTextLine(t)) break;
                    else lines.Add(next);
                    next = NextParagraph(next);
                }
                // A single line is not treated as a contents list, and false tells the caller
                // nothing was processed.
                if (lines.Count < 2) return false;
                int listEnd = Com.GetInt(Com.Get(lines[lines.Count - 1], "Range"), "End"); // заголовки ищем только после списка
                int docEnd = Com.GetInt(Com.Get(doc, "Content"), "End");
                int notFound = 0;
                foreach (object line in lines) {
                    object rr = Com.Get(line, "Range");
                    string raw = Com.GetString(rr, "Text") ?? "";
                    string t = raw.TrimEnd('\r', '\a');
                    // Group 1 is the title, the separator is tabs, or three or more dots or
                    // ellipsis characters with optional spaces, group 2 is the trailing number and
                    // group 3 any spaces after it. For "Введение ...... 3", group 1 is "Введение"
                    // and group 2 is "3".
                    var m = Regex.Match(t, @"^(.*)(?:\t+|\s*(?:\.{3,}|…+)\s*)(\d+)(\s*)$");
                    if (!m.Success) continue; // номер без отточия и табуляции не трогаем
                    // Trimming also removes dots left over from a leader that was shorter than the
                    // regex took, plus the spaces and tabs around the title.
                    string title = m.Groups[1].Value.Trim(' ', '\t', '.');
                    string key = ManualContentsKey(title);
                    if (key.Length < 2) continue; // слишком короткое название даёт совпадения всюду
                    object target = FindHeadingParagraphAfter(doc, title, key, listEnd, docEnd);
                    if (target == null) { notFound++; continue; } // заголовка в тексте нет — не выдумываем страницу
                    // A collapsed range at the heading's start is passed to Information, so the
                    // number returned is the page on which the heading begins, not its end.
                    int actual = Com.GetInt(Com.Call(doc, "Range", Com.GetInt(target, "Start"),
                        Com.GetInt(target, "Start")), "Information", 1);
                    string shown = m.Groups[2].Value;
                    // Zero or negative means Word gave no page. An equal number needs no write,
                    // for example shown "3" and actual 3.
                    if (actual <= 0 || actual.ToString() == shown) continue;
                    // The number's offset inside the line text is added to the paragraph start.
                    // This only holds if every character of the text maps to one document
                    // position, which is checked before writing.
                    int numStart = Com.GetInt(rr, "Start") + m.Groups[2].Index;
                    // For example, with the paragraph starting at 1000 and the digits at index 15
                    // of the line, the range is 1000+15 = 1015 to 1016 for "3". Only the digits
                    // are replaced, so the leader, tab and trailing spaces stay as typed.
                    object numRange = Com.Call(doc, "Range", numStart, numStart + shown.Length);
                    if (Com.GetString(numRange, "Text") != shown) {
                        PerformanceLogger.Event("документ", "содержание вручную: номер «{0}» у «{1}» не на своей позиции — не трогаю",
                            shown, Clip(title, 50));
                        continue;
                    }
                    // Each line's Range is read again at the top of the loop, so a number of a
                    // different length written here does not throw off the offsets computed for
                    // later lines.
                    Com.Set(numRange, "Text", actual.ToString());
                    changed++;
                    PerformanceLogger.Event("документ", "содержание вручную: «{0}» — страница {1} вместо {2}",
                        Clip(title, 50), actual, shown);
                }
                PerformanceLogger.Event("документ", "содержание вручную: строк {0}, номеров исправлено {1}, заголовок не найден у {2}",
                    lines.Count, changed, notFound);
                // True means the list was found and processed, even when changed is 0.
                return true;
            } catch (Exception ex) {
                // Numbers already written before the failure stay in the document, and changed
                // still counts them.
                Log("RefreshManualContentsPages: " + ex.Message);
                PerformanceLogger.Event("документ", "содержание вручную: номера страниц не обновлены ({0})", ex.Message);
                return false;
            }
        }

        // название без номера главы, кавычек и «Ё»: запись оглавления и заголовок в тексте разнятся кавычками и номером
        static string ManualContentsKey(string text) {
            // If CleanHeading yields "ГЛАВА 1. «АНАЛИЗ»", the regex below strips "ГЛАВА 1. ", and
            // the next line drops the quotes, leaving "АНАЛИЗ".
            string k = CleanHeading(text);
            // Only upper-case "ГЛАВА"/"РАЗДЕЛ" are stripped here, so CleanHeading is expected to
            // return upper case. FindHeadingParagraphAfter strips both cases because it works on the raw title.
            k = Regex.Replace(k, @"^(?:ГЛАВА|РАЗДЕЛ)\s+(?:\d+|[IVX]+)\.?\s*", "");
            // Replacing Ё with Е and dropping every quote style lets «Анализ» and "Анализ" produce
            // the same key.
            return Regex.Replace(k.Replace('Ё', 'Е'), @"[«»""“”]", "").Trim();
        }

        // абзац в [from;to) вне таблицы, чей ключ равен ключу записи; если таких несколько — не трогаем
        static object FindHeadingParagraphAfter(object doc, string title, string key, int from, int to) {
            // The Find text is the title without a chapter or section word and numeral, or without
            // a leading outline number like "1.2." or "3)". The key comparison below still
            // requires the whole paragraph to match, so a heading typed without its number is
            // found too.
            string name = Regex.Replace(title, @"^\s*(?:(?:ГЛАВА|Глава|РАЗДЕЛ|Раздел)\s+(?:\d+|[IVX]+)\.?\s*|\d+(?:\.\d+)*[.)]?\s*)", "").Trim();
            // For example, "1.2. Методы" becomes "Методы" and "Глава II Обзор" becomes "Обзор". A
            // title that was only a number leaves fewer than two characters.
            if (name.Length < 2) return null; // после номера названия нет
            // Cutting the text only shortens what Find looks for. The full key comparison below
            // still decides whether a hit counts.
            if (name.Length > 200) name = name.Substring(0, 200);
            // r is the search scope at first, and after each successful Execute Word moves it onto
            // the matched text, which the following lines rely on.
            object r = Com.Call(doc, "Range", from, to);
            object find = Com.Get(r, "Find");
            Com.Call(find, "ClearFormatting");
            object hit = null;
            // At most 50 hits are examined, so a name that occurs often cannot keep the loop
            // running. A second matching heading beyond that count is not seen.
            for (int guard = 0; guard < 50; guard++) {
                object ok = Com.Call(find, "Execute", name, false, false, false, false, false, true, 0, false);
                // A result that is not a boolean, or is false, ends the search with whatever hit
                // holds so far.
                if (!(ok is bool) || !(bool)ok) break;
                // The first paragraph of the matched range is the paragraph holding the match. Its
                // whole text must give the same key, so a match inside ordinary body text is
                // rejected.
                object p = Com.Get(Com.Call(Com.Get(r, "Paragraphs"), "Item", 1), "Range");
                if (ManualContentsKey(Com.GetString(p, "Text")) == key && !Convert.ToBoolean(Com.Get(p, "Information", 12))) {
                    if (hit != null) return null; // второй заголовок с тем же названием — цель неоднозначна
                    hit = p;
                }
                Com.Call(r, "Collapse", 0); // следующий поиск — за найденным местом
            }
            // The result is the only qualifying paragraph range, or null when none was found.
            return hit;
        }

        // Границы нашего раздела по закладкам.
        static void MarkGeneratedSection(object doc, string name, object range) {
            try {
                object bookmarks = Com.Get(doc, "Bookmarks");
                // The existing bookmark with this name is removed first, so the name ends up over
                // the new range alone.
                if (Convert.ToBoolean(Com.Call(bookmarks, "Exists", name))) {
                    object old = Com.Call(bookmarks, "Item", name);
                    Com.Call(old, "Delete");
                }
                Com.Call(bookmarks, "Add", name, range);
            } catch (Exception ex) { Log("MarkGeneratedSection " + name + ": " + ex.Message); }
        }

        // Конец текста раздела, вставленного программой: заголовок стоит в from, за ним описание,
        // дальше — данные пользователя. -1, если в начале нет заголовка раздела.
        static int GeneratedSectionTextEnd(object doc, int from, int to, bool intro) {
            // The paragraphs are those of from..to. Index 1 must be the section heading, otherwise
            // the result is -1.
            object paras = Com.Get(Com.Call(doc, "Range", from, to), "Paragraphs");
            int count = Com.GetInt(paras, "Count");
            if (count == 0) return -1;
            object firstPara = Com.Call(paras, "Item", 1);
            object first = Com.Get(firstPara, "Range");
            // The intro flag is passed through to IsSectionHeading, so the same routine serves
            // both kinds of inserted section.
            if (!IsSectionHeading(Com.GetString(first, "Text"), intro)) return -1;
            for (int i = 2; i <= count; i++) {
                object para = Com.Call(paras, "Item", i);
                object rr = Com.Get(para, "Range");
                string text = (Com.GetString(rr, "Text") ?? "").Trim();
                // The boundary is the first paragraph after the heading that holds a picture or a
                // table, starts like a figure caption, is a top-level heading, or starts the next
                // section.
                if (Com.GetInt(Com.Get(rr, "InlineShapes"), "Count") > 0 || Com.GetInt(Com.Get(rr, "Tables"), "Count") > 0 ||
                    Regex.IsMatch(text, @"^(Рисунок|Рис\.?)\s*\d", RegexOptions.IgnoreCase) ||
                    IsTopLevelHeading(para, rr) ||
                    StartsNextSection(para, CleanLine(text))) {
                    // пустые и вставленные абзацы перед границей в текст раздела не входят
                    int end = Com.GetInt(rr, "Start");
                    // The walk goes back over blank or inserted-description paragraphs and moves
                    // end to each one's start. It stops at index 2, so the heading itself is never
                    // absorbed. For example, with the boundary at 6, paragraphs 5 and 4 blank and
                    // 3 with text, end is the start of paragraph 4.
                    for (int prev = i - 1; prev >= 2; prev--) {
                        object paragraph = Com.Call(paras, "Item", prev);
                        object prevRange = Com.Get(paragraph, "Range");
                        // Only an exactly empty paragraph counts as blank. One holding spaces ends
                        // the walk.
                        bool blank = Com.GetString(prevRange, "Text") == "\r";
                        bool inserted = IsInsertedDescription(paragraph);
                        if (!blank && !inserted) break;
                        end = Com.GetInt(prevRange, "Start");
                    }
                    // Taking the maximum keeps the result from ever falling before the end of the
                    // heading paragraph.
                    return Math.Max(Com.GetInt(first, "End"), end);
                }
            }
            // No boundary inside the range means the section text runs to the end of it.
            return to;
        }

        // Абзац начинает следующий раздел: строка-заголовок, абзац с уровнем структуры
        // или короткий полужирный абзац без знака препинания в конце.
        static bool StartsNextSection(object para, string line) {
            if (line.Length == 0) return false;
            // The text-based tests apply only up to 180 characters. Longer lines can still qualify
            // through outline level.
            if (line.Length <= 180 && (
                IsStructuralLine(line) || IsClosingPartHeading(line) || IsQuestionsHeadingText(line) ||
                IsTaskHeadingText(line) || IsTaskStartText(line))) return true;
            try {
                // Levels 1 to 9 count as a heading. Any other value, or a failed read, falls
                // through to the bold test.
                int level = Com.GetInt(Com.Get(para, "Format"), "OutlineLevel");
                if (level >= 1 && level <= 9) return true;
            } catch (Exception ex) { Log("StartsNextSection, уровень: " + ex.Message); }
            // For example, a bold "Результаты" returns true, while "Результаты:" returns false
            // because of the trailing colon.
            return line.Length <= 120 && !Regex.IsMatch(line, @"[.,;:!?…]$") && WholeBold(para);
        }

        // Первый абзац с текстом или рисунком с позиции at (пустые пропускает, не дальше 30 абзацев).
        // Отдаёт и строку, и сам абзац.
        static string NextTextFrom(object doc, int at, out object paragraph) {
            // paragraph stays null on every path that returns null.
            paragraph = null;
            try {
                int limit = Com.GetInt(Com.Get(doc, "Content"), "End");
                if (at >= limit) return null;
                // Paragraphs of a collapsed range at `at`, so item 1 is the paragraph containing
                // that position.
                object rest = Com.Get(Com.Call(doc, "Range", at, at), "Paragraphs");
                object p = Com.Call(rest, "Item", 1);
                // After 30 empty paragraphs, or at the last paragraph, the method gives null. A
                // picture-only paragraph returns an empty string, not null.
                for (int g = 0; p != null && g < 30; g++) {
                    string line = CleanLine(ParagraphText(p));
                    if (line.Length > 0 || HasPicture(p)) {
                        paragraph = p;
                        return line;
                    }
                    p = NextParagraph(p);
                }
            } catch (Exception ex) { Log("NextTextFrom: " + ex.Message); }
            return null;
        }

        // Начало первого приложения вне оглавления и таблиц; int.MaxValue, если приложений нет.
        static int FirstAppendixStart(object doc) {
            try {
                string full = Com.GetString(Com.Get(doc, "Content"), "Text") ?? "";
                // Splitting on the paragraph mark gives one string per paragraph. These are used
                // only to choose texts to search for, while positions come from the found
                // paragraphs.
                string[] paragraphs = full.Split('\r');
                int best = int.MaxValue;
                var checkedHeadings = new HashSet<string>();
                foreach (string raw in paragraphs) {
                    // The set stops the same heading text from being searched twice. Kind 0 means
                    // the line is not an appendix heading.
                    if (AppendixHeadingKind(raw) == 0 || !checkedHeadings.Add(raw)) continue;
                    foreach (object heading in FindParagraphsByStart(doc, raw, 20))
                    {
                        int start = Com.GetInt(heading, "Start");
                        // Hits at or after the current best cannot improve it, and copies inside a
                        // contents field or a table are ignored.
                        if (start >= best || InsideTableOfContents(doc, heading) || InTable(heading))
                            continue;
                        // The found paragraph is tested again on its own text before its start can
                        // become the best.
                        if (AppendixHeadingKind(Com.GetString(heading, "Text")) == 0)
                            continue; // найденный абзац — не заголовок приложения
                        best = start;
                    }
                }
                // best only ever decreases, so this is the earliest qualifying start.
                // int.MaxValue, also given on failure, compares as beyond any position.
                return best;
            } catch (Exception ex) {
                Log("FirstAppendixStart: " + ex.Message);
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Both values are -1 when the bookmark is missing or cannot be read. Otherwise they are
        /// the bookmark's start and end.
        /// </summary>
        static void GeneratedSectionRange(object doc, string name, out int from, out int to) {
            from = -1; to = -1;
            try {
                object bookmarks = Com.Get(doc, "Bookmarks");
                if (!Convert.ToBoolean(Com.Call(bookmarks, "Exists", name))) return;
                object range = Com.Get(Com.Call(bookmarks, "Item", name), "Range");
                from = Com.GetInt(range, "Start");
                to = Com.GetInt(range, "End");
            } catch (Exception ex) { Log("GeneratedSectionRange " + name + ": " + ex.Message); }
        }

        /// <summary>
        /// True for a paragraph with an inline picture, a caption such as "Рисунок 3", or a
        /// reference such as "(рис. 2)" anywhere in it. A failed picture count falls back to the
        /// text tests, and empty text gives false.
        /// </summary>
        static bool IsMainBodyParagraph(object para, object range) {
            try {
                if (Com.GetInt(Com.Get(range, "InlineShapes"), "Count") > 0) return true;
            } catch { }
            string t = (Com.GetString(range, "Text") ?? "").Trim();
            if (t.Length == 0) return false;
            // подпись рисунка или ссылка на рисунок в тексте
            return Regex.IsMatch(t, @"^(Рисунок|Рис\.?)\s*\d", RegexOptions.IgnoreCase) ||
                   Regex.IsMatch(t, @"\(\s*(рисунок|рис\.?)\s*\d", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Equality is tested after CleanHeading, so only the two names themselves qualify, not
        /// longer lines that contain them.
        /// </summary>
        static bool IsContentsHeading(string value) { string s = CleanHeading(value); return s == "СОДЕРЖАНИЕ" || s == "ОГЛАВЛЕНИЕ"; }
        /// <summary>
        /// Ё is folded to Е before the lookup, matching how ManualContentsKey builds its keys.
        /// </summary>
        static bool IsReferencesHeading(string value) { return BibliographyHeadings.Contains(CleanHeading(value).Replace('Ё', 'Е')); }
        static bool IsTopLevelHeading(object para, object range) {
            string raw = Com.GetString(range, "Text");
            string s = CleanHeading(raw);
            // Null or empty text, or more than 180 characters, is never a top-level heading.
            if (string.IsNullOrEmpty(s) || s.Length > 180) return false;
            if (IsReferencesHeading(raw) || IsSectionHeading(raw, true) || IsSectionHeading(raw, false) || s == WorkHeading ||
                s == "ОСНОВНАЯ ЧАСТЬ" || s == "ПРАКТИЧЕСКАЯ ЧАСТЬ" || s == "ВЫПОЛНЕНИЕ РАБОТЫ" || s == "ПРИЛОЖЕНИЯ")
                return true;
            try {
                object fmt = Com.Get(para, "Format");
                int level = Com.GetInt(fmt, "OutlineLevel");
                // Only outline level 1 counts here, unlike StartsNextSection, which accepts levels
                // 1 to 9.
                if (level == 1) return true;
            } catch { }
            string line = CleanLine(raw);
            // The prefix covers both the singular and the plural form, with anything after it.
            if (s.StartsWith("ПРИЛОЖЕНИ")) return true;
            if (IsChapterLine(line)) return true;
            // короткая строка прописными — заголовок, если не кончается знаком перечня
            bool listTail = line.EndsWith(";") || line.EndsWith(",") || line.EndsWith(":");
            return !listTail && line.Length >= 4 && line.Length <= 100 &&
                line == line.ToUpperInvariant() && Regex.IsMatch(line, @"[А-ЯA-Z]");
        }

        /// <summary>
        /// With -1 only the document structure is checked, and no place reason is read or logged.
        /// </summary>
        static bool NeedsWorkHeading(object doc) { return NeedsWorkHeading(doc, -1); }
        static bool IsMainPartName(string clean) {
            // These are exact comparisons on already cleaned text, so a name with extra words does
            // not match.
            return clean == WorkHeading || clean == "ХОД ВЫПОЛНЕНИЯ РАБОТЫ" || clean == "ОСНОВНАЯ ЧАСТЬ" ||
                clean == "ПРАКТИЧЕСКАЯ ЧАСТЬ" || clean == "ВЫПОЛНЕНИЕ РАБОТЫ" || clean == "ПОРЯДОК ВЫПОЛНЕНИЯ РАБОТЫ" ||
                clean == "ПОРЯДОК ВЫПОЛНЕНИЯ" || clean == "ХОД ВЫПОЛНЕНИЯ" ||
                clean == "ВЫПОЛНЕНИЕ ЗАДАНИЯ" || clean == "ВЫПОЛНЕНИЕ ЗАДАНИЙ" ||
                clean == "ОПИСАНИЕ ВЫПОЛНЕНИЯ РАБОТЫ" ||
                clean == "ХОД ЭКСПЕРИМЕНТА" || clean == "ХОД ОПЫТА" || clean == "ЭКСПЕРИМЕНТАЛЬНАЯ ЧАСТЬ" ||
                clean == "РЕЗУЛЬТАТЫ ВЫПОЛНЕНИЯ РАБОТЫ";
        }
        static bool NeedsWorkHeading(object doc, int at) {
            if (!NeedsWorkHeadingByStructure(doc)) return false;
            // A negative position skips the place check and keeps the structural answer.
            if (at < 0) return true;

            string reason;
            bool needed = WorkHeadingPlaceNeeds(doc, at, out reason);
            PerformanceLogger.Event("word", "«{0}» {1}: {2}", WorkHeading, needed ? "нужен" : "не нужен", reason);
            return needed;
        }

        // Нужен ли заголовок основной части перед рисунком в позиции at: текст между титулом
        // и этим местом просматривается снизу вверх.
        static bool WorkHeadingPlaceNeeds(object doc, int at, out string why)
        {
            try
            {
                // The zone from the title end to `at` is read and scanned from the line nearest
                // `at` upward. An introduction heading means the heading is needed, a heading-like
                // line means it is not, and other text only sets sawContent while the scan goes
                // on. For example, title, "ВВЕДЕНИЕ", a text paragraph, then the picture: the text
                // sets sawContent, then "ВВЕДЕНИЕ" returns true.
                int titleEnd = TitleZoneEnd(doc);
                if (at <= titleEnd)
                {
                    why = "рисунок сразу за титулом — работа пока без текста";
                    return true;
                }
                string zone = Com.GetString(Com.Call(doc, "Range", titleEnd, at), "Text") ?? "";

                // The last element is the text just before `at`, which is why the loop starts from
                // the end.
                string[] lines = zone.Split('\r');
                bool sawContent = false;
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    if (IsContentsTextLine(lines[i]) || IsTableCellLine(lines, i))
                        continue;

                    string line = CleanLine(lines[i]);
                    if (line.Length == 0 || IsPictureLine(line) || IsCaptionLine(line))
                        continue;
                    if (IsSectionHeading(line, true))
                    {
                        why = "рисунок — в тексте введения, заголовка основной части перед ним нет";
                        return true;
                    }
                    if (IsContentsHeading(line))
                        continue;
                    if (LooksLikeHeadingLine(line))
                    {
                        why = "перед местом рисунка заголовок «" + Clip(line, 60) + "» — основная часть уже озаглавлена";
                        return false;
                    }

                    sawContent = true;
                }

                why = sawContent
                    ? "перед местом рисунка текст студента без введения — его части не переименовываю"
                    : "кроме титула в работе ничего нет";
                // This point is reached only with no introduction and no heading-like line in the
                // zone. The heading is then needed only if nothing but skipped lines was seen.
                return !sawContent;
            }
            catch (Exception ex)
            {
                Log("WorkHeadingPlaceNeeds: " + ex.Message);
                why = "место не прочитано (" + ex.Message + ") — как прежде";
                // A read failure answers true, so the heading is inserted as when the place is not
                // checked.
                return true;
            }
        }

        // Строка похожа на заголовок: по названию раздела или короткая строка с заглавной буквы
        // без знака препинания в конце, без кода и тире.
        static bool LooksLikeHeadingLine(string line)
        {
            // Known section names and patterns are accepted before any length or punctuation test,
            // so they pass even when long or punctuated.
            if (IsStructuralLine(line) || IsTaskHeadingText(line) || IsTaskStartText(line) || IsPartStartText(line) || IsMainPartName(CleanHeading(line)) || IsCapsHeadingLine(line) ||
                Regex.IsMatch(line, @"^(?:Цель|Задание|Задачи)\s+работы\s*[:.—–-]", RegexOptions.IgnoreCase))
                return true;
            // Otherwise a line of 3 to 90 characters with no trailing punctuation, no code signs
            // and no spaced dash is needed. "Анализ — этап работы" fails on the dash.
            if (line.Length < 3 || line.Length > 90 || Regex.IsMatch(line, @"[.,;:!?…]$") ||
                DocumentFormatter.CodeSigns.IsMatch(line) || Regex.IsMatch(line, @"\s[—–-]\s"))
                return false;
            // More than ten words reads as a sentence, not a heading.
            if (line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length > 10) return false;
            return Regex.IsMatch(line, @"^[А-ЯЁA-Z]");
        }

        // Конец титульной зоны: по закладке титула, иначе начало второй страницы,
        // если первая похожа на титульный лист; 0 — титула нет.
        static int TitleZoneEnd(object doc) {
            object bm = Com.Get(doc, "Bookmarks");
            // The title bookmark wins when present, and its end is the zone end.
            if (Convert.ToBoolean(Com.Call(bm, "Exists", "AF_TitlePage")))
                return Com.GetInt(Com.Get(Com.Call(bm, "Item", "AF_TitlePage"), "Range"), "End");

            int total = Com.GetInt(Com.Get(doc, "Content"), "End");
            int page2Start = Com.GetInt(Com.Call(doc, "GoTo", 1, 1, 2), "Start"); // страница, первая, номер 2
            // A missing second page, or a reported start at or past the document end, means there
            // is no title zone.
            if (page2Start <= 0 || page2Start >= total) return 0;
            // At most the first 4000 characters of page one are handed to the title-page test.
            string page = Com.GetString(Com.Call(doc, "Range", 0, Math.Min(page2Start, 4000)), "Text") ?? "";
            return TitlePageTemplateBuilder.LooksLikeTitlePage(page) ? page2Start : 0;
        }

        /// <summary>
        /// Up to 3000 paragraphs are scanned, and the answer is false as soon as a main part is
        /// found in any form. At outline level 1, anything other than an introduction, the other
        /// section heading, a references heading or a contents heading counts as a main part.
        /// Level-1 "ВВЕДЕНИЕ" and "ЗАКЛЮЧЕНИЕ" alone give true. A level-1 "Анализ" gives false.
        /// </summary>
        static bool NeedsWorkHeadingByStructure(object doc) {
            object paras = Com.Get(doc, "Paragraphs");
            int count = Math.Min(Com.GetInt(paras, "Count"), 3000);
            bool sawIntro = false;
            for (int i = 1; i <= count; i++) {
                object para = Com.Call(paras, "Item", i);
                object range = Com.Get(para, "Range");
                string raw = Com.GetString(range, "Text");
                string clean = CleanHeading(raw);
                // Empty paragraphs and those over 180 characters cannot be headings and are
                // skipped.
                if (clean.Length == 0 || clean.Length > 180) continue;
                if (IsMainPartName(clean)) return false;
                if (IsTaskHeadingText(raw) || IsTaskStartText(raw) || IsPartStartText(raw)) return false;
                bool intro = IsSectionHeading(raw, true);
                int level = Com.GetInt(Com.Get(para, "Format"), "OutlineLevel");
                if (level != 1) {
                    // заголовок основной части после введения, набранный без стиля
                    if (sawIntro && TypedMainHeading(para, range, raw)) {
                        PerformanceLogger.Event("word", "заголовок основной части набран руками («{0}») — «{1}» не нужен",
                            clean.Length > 60 ? clean.Substring(0, 60) + "…" : clean, WorkHeading);
                        return false;
                    }
                    if (intro) sawIntro = true;
                    continue;
                }
                // Level-1 entries that sit inside a contents field are copies of headings, not
                // parts.
                if (InsideTableOfContents(doc, range)) continue;
                if (intro) sawIntro = true;
                if (intro || IsSectionHeading(raw, false) || IsReferencesHeading(raw) || clean == "СОДЕРЖАНИЕ" || clean == "ОГЛАВЛЕНИЕ")
                    continue; // разрешённые части готовой работы
                return false;
            }
            return true;
        }

        // Заголовок основной части, набранный руками: короткая строка без знака в конце, не введение,
        // не заключение, не список источников, не приложение, не содержание, не подпись и без рисунка;
        // по оформлению — заголовок или полностью полужирный абзац.
        static bool TypedMainHeading(object para, object range, string raw)
        {
            string clean = CleanLine(raw);
            // A '\a' in the raw text marks a table cell, and such a paragraph is never taken as a
            // heading.
            if (clean.Length < 3 || clean.Length > 90 || Regex.IsMatch(clean, @"[.,;:!?]$") || raw.IndexOf('\a') >= 0)
                return false;
            if (IsSectionHeading(clean, true) || IsSectionHeading(clean, false) || IsBibliographyHeadingText(clean) ||
                AppendixHeadingKind(clean) != 0 || IsContentsHeading(clean) || IsCaptionLine(clean) ||
                HasPicture(para))
                return false;
            try {
                // Either the formatter classifies the paragraph as a heading or every character is
                // bold. A failure here answers false.
                return DocumentFormatter.Classify(range, clean) == DocumentFormatter.Kind.Heading ||
                    WholeBold(para);
            } catch (Exception ex) { Log("TypedMainHeading: " + ex.Message); return false; }
        }

        static void InsertWorkHeading(object doc, int at, bool pageBreak, bool lab) {
            object r = Com.Call(doc, "Range", at, at);
            // The heading text and a paragraph mark are inserted at `at`. t then covers the text
            // alone, without the new mark.
            Com.Set(r, "Text", WorkHeading + "\r");
            object t = Com.Call(doc, "Range", at, at + WorkHeading.Length);
            if (lab) {
                // в лабораторной заголовок оформляется как остальные её разделы
                StyleLabHeading(t, TemplateStore.Selected(), true);
                PerformanceLogger.Event("word", "добавлен заголовок «{0}» видом разделов лабораторной", WorkHeading);
            } else {
                StyleGeneratedHeading(t);
                object pf = Com.Get(t, "ParagraphFormat");
                // -1 and 0 are the COM values for true and false. The page break is set only for
                // the non-lab branch.
                Com.TrySet(pf, "PageBreakBefore", new object[] { pageBreak ? -1 : 0 });
                PerformanceLogger.Event("word", "добавлен заголовок «{0}»", WorkHeading);
            }
        }
        /// <summary>
        /// A failure to read the work kind is treated as not a lab.
        /// </summary>
        static bool IsLabDocument(object doc) { try { return ReadWorkKind(doc) == WorkKind.Lab; } catch (Exception ex) { Log("IsLabDocument: " + ex.Message); return false; } }

        // Начало списка источников: по известному заголовку, иначе — последний похожий заголовок
        // вне оглавления и таблиц; -1, если его нет.
        static int FindReferencesStart(object doc) {
            // An exact references heading returns at once. Otherwise each looser match overwrites
            // referencesStart, so the last one in the document wins.
            object paras = Com.Get(doc, "Paragraphs");
            int count = Com.GetInt(paras, "Count");
            int referencesStart = -1;
            for (int i = 1; i <= count; i++) {
                object para = Com.Call(paras, "Item", i);
                object range = Com.Get(para, "Range");
                string raw = Com.GetString(range, "Text") ?? "";
                if (IsReferencesHeading(raw)) return Com.GetInt(range, "Start");
                string line = CleanLine(raw);
                // The end-punctuation class leaves out ':', so a heading such as "Литература:"
                // still qualifies. Paragraphs inside a contents field or a table are excluded.
                if (line.Length > 0 && line.Length <= 90 && !Regex.IsMatch(line, @"[.,;!?]$") && IsBibliographyHeadingText(line) &&
                    !InsideTableOfContents(doc, range) && !Convert.ToBoolean(Com.Get(range, "Information", 12)))
                    referencesStart = Com.GetInt(range, "Start");
            }
            if (referencesStart >= 0)
                PerformanceLogger.Event("документ", "список источников под другим названием — начало {0}", referencesStart);
            return referencesStart;
        }

        /// <summary>
        /// The last character of Content is the final paragraph mark, so End - 1 is the end of the
        /// text, clamped at 0.
        /// </summary>
        static int DocumentTextEnd(object doc) { object r = Com.Get(doc, "Content"); return Math.Max(0, Com.GetInt(r, "End") - 1); }

        // Начало диапазона лежит внутри одного из оглавлений документа.
        internal static bool InsideTableOfContents(object doc, object range) {
            object col = Com.Get(doc, "TablesOfContents");
            int start = Com.GetInt(range, "Start");
            for (int i = 1; i <= Com.GetInt(col, "Count"); i++) {
                object toc = Com.Get(Com.Call(col, "Item", i), "Range");
                // Only the start of the range is tested, against each contents field's half-open
                // span.
                if (start >= Com.GetInt(toc, "Start") && start < Com.GetInt(toc, "End")) return true;
            }
            return false;
        }

        // Возвращает диапазону стиль «Обычный».
        static void ResetToBodyStyle(object range) {
            // The style is set with TrySet, so a failure here does not reach the caller.
            Com.TrySet(range, "Style", new object[] { -1 }); // wdStyleNormal
        }

        // Раздел лабораторной «Ход работы», «Цель работы» или «Задание» вне оглавления (первые 400 абзацев),
        // кроме абзаца, начинающегося в skipStart.
        static object LabSiblingRange(object doc, int skipStart) {
            object paras = Com.Get(doc, "Paragraphs");
            int count = Com.GetInt(paras, "Count");
            for (int i = 1; i <= count && i <= 400; i++) {
                object rr = Com.Get(Com.Call(paras, "Item", i), "Range");
                if (Com.GetInt(rr, "Start") == skipStart) continue;
                // Paragraph marks, cell marks, page breaks, spaces, tabs, dots and colons are
                // trimmed, so "Ход работы:" matches. The regex then requires the whole remaining
                // text to be one of the three names, in any case.
                string t = (Com.GetString(rr, "Text") ?? "").Trim(new[] { '\r', '\a', '\f', ' ', '\t', '.', ':' });
                if (Regex.IsMatch(t, @"^(Ход работы|Цель работы|Задание)$", RegexOptions.IgnoreCase) &&
                    !InsideTableOfContents(doc, rr)) return rr;
            }
            return null;
        }
        static string LabSiblingHeading(object doc) {
            try {
                // Passing -1 skips no paragraph, since every paragraph start is zero or more. The
                // result is the trimmed heading text, or null when there is none or the read
                // fails.
                object r = LabSiblingRange(doc, -1);
                return r == null ? null : (Com.GetString(r, "Text") ?? "").Trim(new[] { '\r', '\a', '\f', ' ', '\t', '.', ':' });
            } catch (Exception ex) { Log("соседние разделы лабораторной: " + ex.Message); return null; }
        }
    }
}
