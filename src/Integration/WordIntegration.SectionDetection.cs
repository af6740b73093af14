/*
 * Decides whether the introduction or the conclusion of a Word report is written, holds only
 * pictures, is empty or is missing, and fills an empty named section with given paragraphs. Some
 * methods work on the document's plain text, split on '\r' and cleaned by CleanLine. Others walk
 * real paragraphs over COM, starting from headings that Word's Find locates. In both paths a
 * section's body runs from its heading to the next line that IsStructuralLine accepts, and
 * SectionBody or FiguresConfirmed classifies that body. FillLabSection makes its edit inside one
 * custom undo record under a TextGuard, and undoes the whole record if anything fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WindowCapture.App;
using IOPath = System.IO.Path;

namespace WindowCapture.Integration {
  public static partial class WordIntegration {
    /// <summary>
    /// With intro set, looks for "ВВЕДЕНИЕ" and returns on the first written body; otherwise looks
    /// for conclusion headings, where the last ordinary one wins and an appendix one counts only
    /// when there is no ordinary one. The first out parameter is the first written line,
    /// fromHeading tells whether it came from under a heading, and subheading is a «Цель/Задачи»
    /// caption found under an empty introduction.
    /// </summary>
    internal static SectionFill SectionFillIn(string text, bool intro, out bool fromHeading,
        out string first, out string subheading) {
      fromHeading = false;
      first = null;
      subheading = null;
      // Null text becomes one empty line, so the scan finds nothing and returns Missing.
      var lines = (text ?? "").Split('\r');
      bool heading = false, openPictures = false, appendix = false;
      var appendixState = SectionFill.Missing;
      var work = SectionFill.Missing;
      bool ordinaryWork = false;
      bool appendixSection = false;
      string appendixFirst = null;

      // Нумерованные заголовки "2.1 Анализ …" несут структуру документа. Проверяются содержательные
      // строки от заголовка до следующего структурного — иначе начинающих "2 × 2." и "1." примет за текст.
      for (int i = 0; i < lines.Length; i++) {
        if (IsContentsTextLine(lines[i])) continue;
        // A line followed by a line that starts with \a is a table cell, so headings inside tables
        // are never taken.
        if (IsTableCellLine(lines, i)) continue;
        string line = CleanLine(lines[i]);
        if (line.Length == 0) continue;
        // Once an appendix heading has been seen the flag stays set, and every later conclusion is
        // stored as an appendix one.
        if (CleanHeading(line).StartsWith("ПРИЛОЖЕНИ") && AppendixHeadingKind(line) != 0)
          appendix = true;
        // IsInlineSection needs at least nine more characters after the separator, so a bare
        // "Вывод:" is handled as a heading below instead.
        if (IsInlineSection(line, intro)) {
          // Значение в той же строке, что и заголовок ("Вывод: …") — это вывод и есть.
          if (intro) {
            fromHeading = false;
            first = line;
            return SectionFill.Written;
          }
          // A conclusion does not return here, so a later heading in the same text can still
          // overwrite work and first.
          if (!appendix && IsWorkInlineSection(line)) {
            ordinaryWork = true; work = SectionFill.Written; fromHeading = false; first = line;
          }
          continue;
        }
        // Два заголовка в одной строке через вертикальную табуляцию — так Word записывает
        // табличную ячейку: "ХОД РАБОТЫ\vВыводы" и "25\vВыводы". Младший
        // отделяется в отдельную строку, иначе идущий на нём вывод теряется.
        string inlineHeading = null;
        // When the whole cleaned line is not a heading, only the part before the first \v is
        // tested. If that part is a heading, the text after the \v becomes the first body line. A
        // \v at index 0, or no \v at all, skips the line.
        if (!IsWorkSection(line, intro)) {
          int tab = lines[i].IndexOf('\v');
          if (tab <= 0 || !IsWorkSection(CleanLine(lines[i].Substring(0, tab)), intro)) continue;
          inlineHeading = CleanLine(lines[i].Substring(tab + 1));
        }

        var body = new List<string>();
        if (!string.IsNullOrEmpty(inlineHeading)) body.Add(inlineHeading);
        string concluding = null;
        // Часть отчёта может состоять из нескольких глав. Их заголовки ниже не выдают вывод
        // пустым и не обрывают поиск.
        int nextChapter = 0;
        // Collects body lines up to the next structural line, which is kept in concluding; at the
        // end of the text concluding stays null.
        for (int j = i + 1; j < lines.Length; j++) {
          string next = CleanLine(lines[j]);
          if (next.Length > 0 && !intro && IsChapterLine(next)) {
            var nextNumber = Regex.Match(next, @"^(\d{1,2})\s");
            // A numbered list may sit under a conclusion: "1 …" is accepted only while the body is
            // still blank, and after it only the next number. For example "1 Метод", then "2
            // Ошибки" gives nextChapter 3, and "4 Итог" ends the section as a chapter line.
            bool bodyEmpty = nextChapter == 0 && body.TrueForAll(x => x.Length == 0);
            if (nextNumber.Success && ((bodyEmpty && nextNumber.Groups[1].Value == "1") ||
                (nextChapter > 0 && nextNumber.Groups[1].Value == nextChapter.ToString())) &&
                !IsSectionHeading(next, true) && !IsSectionHeading(next, false)) {
              nextChapter = int.Parse(nextNumber.Groups[1].Value) + 1;
              body.Add(next);
              continue;
            }
          }
          // Структурная строка — единственный критерий конца раздела.
          if (next.Length > 0 && IsStructuralLine(next)) {
            concluding = next;
            break;
          }
          body.Add(next);
        }
        string paragraph;
        // A single empty body line is enough to make SectionBody return Empty, not Missing,
        // because a heading was found.
        SectionFill fill = SectionBody(body, out paragraph);
        if (!intro) {
          // Each later heading overwrites the stored state, so the last appendix heading and the
          // last ordinary heading are the ones that count.
          if (appendix) {
            appendixSection = true;
            appendixState = fill;
            appendixFirst = paragraph;
          } else {
            ordinaryWork = true;
            work = fill;
            fromHeading = true;
            first = paragraph;
          }
        } else {
          heading = true;
          if (fill == SectionFill.Written) { fromHeading = true; first = paragraph; return fill; }
          if (fill == SectionFill.Figures) openPictures = true;
          // When the introduction is empty and was ended by a «Цель/Задание» caption, the scan
          // restarts after the heading. It skips those captions and stops at any other structural
          // line. If written text appears, only subheading and first are set, and the return value
          // stays Empty.
          if (fill == SectionFill.Empty && subheading == null && concluding != null &&
              IsIntroSubheadingText(concluding)) {
            var next = new List<string>();
            for (int j = i + 1; j < lines.Length; j++) {
              string candidate = CleanLine(lines[j]);
              if (candidate.Length > 0 && IsStructuralLine(candidate) && !IsIntroSubheadingText(candidate)) break;
              if (candidate.Length > 0 && IsIntroSubheadingText(candidate)) continue;
              next.Add(candidate);
            }
            string sectionParagraph;
            // Подпись подтверждается так же, как под заголовком: отдельный абзац с письменным
            // текстом, а не рисунок или его описание («Цель» и «Задача»).
            if (SectionBody(next, out sectionParagraph) == SectionFill.Written) {
              subheading = concluding;
              first = sectionParagraph;
            }
          }
        }
      }
      // Conclusion priority: an ordinary conclusion, then an appendix conclusion, then Missing.
      if (!intro) {
        if (ordinaryWork) return work;
        if (appendixSection) {
          fromHeading = true;
          first = appendixFirst;
          return appendixState;
        }
        return SectionFill.Missing;
      }
      else return heading ? (openPictures ? SectionFill.Figures : SectionFill.Empty)
                          : SectionFill.Missing;
    }
    /// <summary>
    /// Exact comparison after CleanHeading: extra words, such as a trailing number, make the line
    /// not a caption.
    /// </summary>
    private static bool IsIntroSubheadingText(string line) {
      string cleaned = CleanHeading(line);
      return cleaned == "ЦЕЛЬ РАБОТЫ" || cleaned == "ЗАДАНИЕ" ||
             cleaned == "ЗАДАЧИ РАБОТЫ" || cleaned == "ЦЕЛЬ И ЗАДАЧИ РАБОТЫ" ||
             cleaned == "ЦЕЛЬ И ЗАДАЧИ";
    }

    // Подпись-подраздел «Цель/Задачи работы», идущая под общим заголовком, должна быть именно
    // под этим заголовком и принадлежать ему.
    private static bool IntroSubheadingConfirmed(object doc, string subheading) {
      try {
        var headings = SectionHeadingParagraphs(doc, true);
        foreach (var heading in headings) {
          object subject = NextParagraph(heading);
          while (subject != null && CleanLine(ParagraphText(subject)).Length == 0 && !HasPicture(subject))
            subject = NextParagraph(subject);
          if (subject == null || CleanHeading(ParagraphText(subject)) != CleanHeading(subheading))
            continue;

          int headingLevel = Com.GetInt(Com.Get(heading, "Format"), "OutlineLevel");
          int subjectLevel = Com.GetInt(Com.Get(subject, "Format"), "OutlineLevel");
          bool own = headingLevel >= 1 && headingLevel <= 9 && subjectLevel > headingLevel;
          PerformanceLogger.Event("документ",
            "введение: сразу под ним «{0}» (уровень {1}, у введения {2}) — {3}",
            CleanLine(subheading), subjectLevel, headingLevel,
            own ? "подраздел введения, введение написано" : "раздел того же уровня, введение пусто");
          return own;
        }
      } catch (Exception e) {
        Log("IntroSubheadingConfirmed: " + e.Message);
      }
      return false;
    }

    /// <summary>
    /// Заголовок вывода работы в тексте документа, если он есть.
    /// </summary>
    public static string WorkConclusionHeadingText(object doc) {
      try {
        string text = Com.GetString(Com.Get(doc, "Content"), "Text") ?? "";
        var lines = text.Split('\r');

        string best = null;
        for (int i = 0; i < lines.Length; i++) {
          if (IsContentsTextLine(lines[i]) || IsTableCellLine(lines, i)) continue;
          string c = CleanLine(lines[i]);
          if (c.Length <= 0 || c.Length > 60) continue;
          if (IsWorkConclusionHeading(c)) {
            best = c.TrimEnd('.', ':').Trim();
          }
        }
        return best;
      } catch (Exception e) {
        Log("WorkConclusionHeadingText: " + e.Message);
        return null;
      }
    }
    private static bool IsWorkSection(string value, bool intro) {
      return intro ? IsSectionHeading(value, true) : IsWorkConclusionHeading(value);
    }
    /// <summary>
    /// Takes the words before the first colon, dash or "period plus space", after an optional
    /// number. For "3. Выводы: метод точен" the group is "Выводы".
    /// </summary>
    private static bool IsWorkInlineSection(string line) {
      line = CleanLine(line);
      if (!IsInlineSection(line, false)) return false;
      var m = Regex.Match(line, @"^(?:\d+(?:\.\d+)*[.)]?\s*)?(.*?)\s*(?:[:—–-]|\.(?=\s))");
      return m.Success && IsWorkConclusionHeading(m.Groups[1].Value);
    }

    // Ячейку таблицы Word завершает символом \a: строка, за которой идёт такой символ,
    // относится к ячейке, а не к обычному абзацу.
    internal static bool IsTableCellLine(string[] lines, int i) {
      // Word ends a cell with "\r\a", so after splitting on '\r' the next element begins with \a.
      return i + 1 < lines.Length && lines[i + 1].StartsWith("\u0007");
    }

    internal static SectionFill SectionBody(IList<string> lines) {
      string paragraph;
      return SectionBody(lines, out paragraph);
    }

    internal static SectionFill SectionBody(IList<string> lines, out string written) {
      written = null;
      bool figures = false;
      for (int i = 0; i < lines.Count; i++) {
        string line = lines[i];
        if (line.Length == 0) continue;
        if (IsPictureLine(line) || IsCaptionLine(line)) { figures = true; continue; }

        int j = i + 1;
        while (j < lines.Count && lines[j].Length == 0) j++;
        if (j < lines.Count && IsPictureLine(lines[j])) { figures = true; continue; }

        // Короткая законченная фраза ("Вывод отсутствует") — тоже текст.
        written = line;
        return SectionFill.Written;
      }
      return figures ? SectionFill.Figures : SectionFill.Empty;
    }
    /// <summary>
    /// True for a non-empty line of at most 120 characters that does not end in sentence
    /// punctuation.
    /// </summary>
    private static bool MayBeHeadingLine(string line) {
      string cleaned = CleanLine(line);
      return cleaned.Length > 0 && cleaned.Length <= 120 &&
             !Regex.IsMatch(cleaned, @"[.,;:!?…]$");
    }
    private static bool IsPictureLine(string line) {
      return line.Length > 0 && line.Trim('/', '\u0001', ' ', '\u00A0').Length == 0;
    }
    /// <summary>
    /// "Рисунок 2 показывает…", a number followed by a lowercase word, is running text, not a
    /// caption, even when FigureCaptionStart matches.
    /// </summary>
    private static bool IsCaptionLine(string line) {
      return FigureCaptionStart.IsMatch(line) &&
             !Regex.IsMatch(line, @"^\s*Рис(?:унок|\.)\s*(?:№\s*)?\d[\d.]*\s+\p{Ll}",
               RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// Works on real paragraphs. For a conclusion it keeps one heading: the last one before the
    /// first appendix start, or else the last one anywhere, because the heading list is in document
    /// order. It walks up to 800 paragraphs under each heading.
    /// </summary>
    private static SectionFill FiguresConfirmed(object doc, bool intro, bool outlineStop) {
      bool identified = false, hasFigures = false;

      var headings = SectionHeadingParagraphs(doc, intro);
      if (!intro) {
        int appendix = FirstAppendixStart(doc);
        object before = null, anyHeading = null;
        foreach (var it in headings) {
          if (!IsWorkConclusionHeading(ParagraphText(it))) continue;
          if (Com.GetInt(Com.Get(it, "Range"), "Start") < appendix) before = it;
          else anyHeading = it;
        }
        if (before == null) before = anyHeading;
        headings = new List<object>();
        if (before != null) headings.Add(before);
      }
      foreach (var heading in headings) {
        identified = true;
        object paragraph = NextParagraph(heading);
        bool text = false;
        for (int guard = 0; paragraph != null && guard < 800; guard++) {
          string line = CleanLine(ParagraphText(paragraph));
          // Only the first non-empty paragraph can be a list "1 …" at body-text outline level 10;
          // the text flag blocks any later one.
          if (!intro && !text && line.Length > 0 && IsChapterLine(line) &&
              System.Text.RegularExpressions.Regex.IsMatch(line, @"^1\s") &&
              !IsSectionHeading(line, true) && !IsSectionHeading(line, false) &&
              Com.GetInt(Com.Get(paragraph, "Format"), "OutlineLevel") == 10) {
            PerformanceLogger.Event("документ", "вывод: сразу под заголовком перечень " +
              "«{0}» — текст вывода, раздел написан", Clip(line, 60));
            return SectionFill.Written;
          }
          if (line.Length > 0) text = true;
          if (line.Length > 0 && IsStructuralLine(line)) {
            break;
          }
          // With outlineStop set, any level-1 paragraph also ends the walk, even when its text is
          // not structural.
          if (outlineStop && line.Length > 0 &&
              Com.GetInt(Com.Get(paragraph, "Format"), "OutlineLevel") == 1) break;
          if (HasPicture(paragraph) || IsCaptionLine(line)) hasFigures = true;
          else if (line.Length > 0) {
            // Иллюстрацию вставляет сама программа отдельным абзацем с описанием — такое
            // подтверждает только наличие рисунка, не написанный текст.
            object next = NextParagraph(paragraph);
            while (next != null && !HasPicture(next) && CleanLine(ParagraphText(next)).Length == 0)
              next = NextParagraph(next);
            bool inherited;
            // Text counts as written unless its own paragraph format marks it as a program
            // description and the next non-blank paragraph holds a picture.
            if (!IsInsertedDescription(paragraph, out inherited) || next == null || !HasPicture(next)) {
              PerformanceLogger.Event("документ", "{0}: под заголовком есть текст, кроме рисунков " +
                "(«{1}»){2} — раздел написан", intro ? "введение" : "вывод",
                line.Length > 60 ? line.Substring(0, 60) + "…" : line,
                inherited ? " (у стиля абзаца «не разрывать абзац» — описание программы по нему " +
                "не отличить, считаю текстом)" : "");
              return SectionFill.Written;
            }
            hasFigures = true;
          }
          paragraph = NextParagraph(paragraph);
        }
      }

      // identified stays false only when no heading paragraph was found.
      SectionFill result = !identified ? SectionFill.Missing :
        (hasFigures ? SectionFill.Figures : SectionFill.Empty);
      if (result == SectionFill.Figures)
        PerformanceLogger.Event("документ", "{0}: под заголовком только рисунки, вставленные " +
          "программой, — раздел не написан", intro ? "введение" : "вывод");
      return result;
    }

    // Описание программой вставляется отдельным абзацем с keepLinesTogether и keepWithNext.
    // Эти признаки встречаются и у подписей иллюстрированных сдач, поэтому подтверждение по
    // ним делается только вместе с подтверждением «под ним есть рисунок».
    private static bool IsInsertedDescription(object paragraph) {
      object fmt = Com.Get(paragraph, "Format");
      return Com.GetInt(fmt, "KeepWithNext") != 0 && Com.GetInt(fmt, "KeepTogether") != 0;
    }

    // Если «не разрывать абзац» задано в стиле абзаца, а не в самом абзаце, описание
    // программы по этому признаку не отличить, и оно подтверждением не считается.
    private static bool IsInsertedDescription(object paragraph, out bool inherited) {
      inherited = false;
      if (!IsInsertedDescription(paragraph)) return false;
      try {
        object style = Com.Get(paragraph, "Style");
        if (style != null &&
            Com.GetInt(Com.Get(style, "ParagraphFormat"), "KeepTogether") != 0) {
          inherited = true;
          return false;
        }
      } catch (Exception e) { Log("IsInsertedDescription, стиль: " + e.Message); inherited = true; return false; }
      return true;
    }
    private static List<object> SectionHeadingParagraphs(object doc, bool intro) {
      return SectionHeadingParagraphs(doc, intro, false);
    }
    /// <summary>
    /// Searches the whole content for each name as a whole word, forward, stopping at the end.
    /// After a hit the content range is the found text, so Paragraphs.Item(1) is its paragraph, and
    /// Collapse to the end moves the next search past it. Hits are keyed by start offset, which
    /// removes duplicates across names and keeps document order. Each name is tried at most 300
    /// times.
    /// </summary>
    private static List<object> SectionHeadingParagraphs(object doc, bool intro, bool inline) {
      var found = new SortedDictionary<int, object>();
      string[] names = intro ? new[] { "Введение" } : new[] { "Заключение", "Выводы", "Вывод" };
      foreach (string name in names) {
        object content = Com.Get(doc, "Content");
        object find = Com.Get(content, "Find");
        Com.Call(find, "ClearFormatting");
        for (int guard = 0; guard < 300; guard++) {
          object hit = Com.Call(find, "Execute", name, false, true, false, false, false, true, 0, false);
          if (!(hit is bool) || !(bool)hit) break;
          object paragraph = Com.Call(Com.Get(content, "Paragraphs"), "Item", 1);
          object range = Com.Get(paragraph, "Range");
          int start = Com.GetInt(range, "Start");
          string text = Com.GetString(range, "Text");
          bool skip;
          // Information(12) is wdWithInTable, so headings inside tables are skipped, as are
          // entries in the table of contents.
          if (!found.ContainsKey(start) &&
              (IsSectionHeading(text, intro) || (inline && !intro && IsWorkInlineSection(text))) &&
              !InsideTableOfContents(doc, range))
            skip = Convert.ToBoolean(Com.Get(range, "Information", 12));
          else
            skip = true;
          if (!skip) found[start] = paragraph;
          Com.Call(content, "Collapse", 0);
        }
      }
      return new List<object>(found.Values);
    }

    /// <summary>
    /// Any heading line whose cleaned text equals the name, and whose body is written, makes the
    /// result Written. A read error also returns Written, so the caller leaves the section
    /// untouched.
    /// </summary>
    public static SectionFill LabSectionFill(object doc, string name) {
      try {
        string wanted = CleanHeading(name);
        var lines = (Com.GetString(Com.Get(doc, "Content"), "Text") ?? "").Split('\r');
        bool found = false, figures = false;
        for (int i = 0; i < lines.Length; i++) {
          if (IsContentsTextLine(lines[i])) continue;
          string line = CleanLine(lines[i]);
          if (line.Length == 0 || line.Length > 60 || CleanHeading(line) != wanted) continue;
          found = true;
          var body = new List<string>();
          for (int j = i + 1; j < lines.Length; j++) {
            string next = CleanLine(lines[j]);
            if (next.Length > 0 && IsStructuralLine(next)) break;
            body.Add(next);
          }
          SectionFill fill = SectionBody(body);
          if (fill == SectionFill.Written) return fill;
          if (fill == SectionFill.Figures) figures = true;
        }
        return !found ? SectionFill.Missing : (figures ? SectionFill.Figures : SectionFill.Empty);
      } catch (Exception e) {
        Log("LabSectionFill: " + e.Message);
        PerformanceLogger.Event("документ", "раздел «{0}» не прочитан ({1}) — не трогаю", name, e.Message);
        return SectionFill.Written;
      }
    }

    public static bool FillLabSection(object doc, string name, IList<string> paragraphs, out string problem) {
      problem = null;
      LastGuardReason = null;
      object undo = null;
      bool started = false, done = false;
      TextGuard guard = null;
      try {
        if (paragraphs == null || paragraphs.Count == 0) {
          problem = "нечего вписать";
          return false;
        }
        string wanted = CleanHeading(name);
        object heading = null;
        object content = Com.Get(doc, "Content");
        object find = Com.Get(content, "Find");
        Com.Call(find, "ClearFormatting");
        // A name with several words is searched without whole-word matching.
        bool wholeWord = name.IndexOf(' ') < 0;
        for (int attempt = 0; attempt < 200 && heading == null; attempt++) {
          object hit = Com.Call(find, "Execute", name, false, wholeWord, false, false, false, true, 0, false);
          if (!(hit is bool) || !(bool)hit) break;
          object paragraph = Com.Call(Com.Get(content, "Paragraphs"), "Item", 1);
          object range = Com.Get(paragraph, "Range");
          if (CleanHeading(Com.GetString(range, "Text")) == wanted && !InsideTableOfContents(doc, range))
            heading = paragraph;
          Com.Call(content, "Collapse", 0);
        }
        if (heading == null) problem = "заголовка «" + name + "» в документе нет";
        object firstEmpty = null;
        if (problem == null) {
          // Every paragraph up to the next structural line must be blank and without a picture;
          // the first blank one becomes the insertion point.
          for (object p = NextParagraph(heading); p != null; p = NextParagraph(p)) {
            string line = CleanLine(ParagraphText(p));
            if (line.Length > 0 && IsStructuralLine(line)) break;
            if (HasPicture(p) || line.Length > 0) {
              problem = "под «" + name + "» уже есть текст или рисунок";
              break;
            }
            if (firstEmpty == null) firstEmpty = p;
          }
        }
        if (problem != null) {
          PerformanceLogger.Event("документ", "«{0}» не заполнен: {1}", name, problem);
          return false;
        }
        // EndCustomRecord in finally must run before Undo, so that a single Undo reverses the
        // whole fill.
        undo = Com.Get(Com.Get(doc, "Application"), "UndoRecord");
        Com.Call(undo, "StartCustomRecord", "Autoformat: " + name);
        guard = TextGuard.Take(doc, "«" + name + "»", false, null);
        started = true;
        int start;
        if (firstEmpty != null) start = Com.GetInt(Com.Get(firstEmpty, "Range"), "Start");
        else {
          object range = Com.Get(heading, "Range");
          start = Com.GetInt(range, "End");
          // With no blank paragraph, start is the heading's end, which is the start of the
          // paragraph this call adds.
          Com.Call(range, "InsertParagraphAfter");
        }
        var lines = new List<string>();
        foreach (string paragraph in paragraphs) {
          // CRLF and CR become LF, runs of spaces and tabs collapse, and blank parts drop out. For
          // example ["a\r\n  b", " "] gives "a\rb", two Word paragraphs.
          string text = Regex.Replace((paragraph ?? "").Replace("\r\n", "\n").Replace('\r', '\n'), @"[ \t]+", " ").Trim();
          foreach (string part in text.Split('\n'))
            if (part.Trim().Length > 0) lines.Add(part.Trim());
        }
        string inserted = string.Join("\r", lines.ToArray());
        Com.Set(Com.Call(doc, "Range", start, start), "Text", inserted);
        // The written range takes its length from the inserted string, which assumes one document
        // position per character.
        object written = Com.Call(doc, "Range", start, start + inserted.Length);
        StyleGeneratedBody(written);
        string reason;
        // A guard failure is raised as TextGuardException, so the finally block undoes the insert
        // while problem still holds the reason.
        if (!guard.Holds(null, null, out reason)) throw new TextGuardException(reason);
        PerformanceLogger.Event("документ", "«{0}» заполнен из задания: абзацев {1}, {2} знаков",
          name, lines.Count, inserted.Length);
        done = true;
        return true;
      } catch (TextGuardException e) {
        LastGuardReason = e.Message;
        problem = e.Message;
        Log("FillLabSection: страховка — " + e.Message);
        PerformanceLogger.Event("документ", "«{0}» не заполнен: {1}", name, e.Message);
        return false;
      } catch (Exception e) {
        Log("FillLabSection: " + e.Message);
        problem = "Word не принял текст: " + e.Message;
        PerformanceLogger.Error("документ", "заполнение «" + name + "»", e);
        return false;
      } finally {
        if (undo != null) {
          try {
            Com.Call(undo, "EndCustomRecord");
            // Only an edit that started and did not finish is undone. If TextGuard reports that
            // the text was not fully restored, the user is asked to undo by hand.
            if (started && !done) {
              var watch = Stopwatch.StartNew();
              Com.Call(doc, "Undo", 1);
              if (guard != null && !guard.Restored(watch.ElapsedMilliseconds) && problem != null)
                problem = problem + ". Откат вернул не всё — отмените изменение в Word (Ctrl+Z)";
            }
          } catch (Exception e) {
            Log("FillLabSection, откат: " + e.Message);
            PerformanceLogger.Event("страховка", "«{0}»: откат не выполнен: {1}", name, e.Message);
          }
        }
      }
    }

    /// <summary>
    /// Drops \a cell marks and \f, and turns \v line breaks into spaces before trimming.
    /// </summary>
    private static string CleanLine(string raw) {
      return (raw ?? "").Replace("\u0007", "").Replace("\u000C", "").Replace("\u000B", " ").Trim();
    }

    internal static bool IsContentsTextLine(string line) {
      // A trailing \r or \a is removed first, so text from table cells matches the same patterns.
      string trimmed = (line ?? "").TrimEnd('\r', '\u0007');
      return ContentsLine.IsMatch(trimmed) || ContentsRomanPage.IsMatch(trimmed);
    }

    /// <summary>
    /// Optional numbering, a section name, then a colon, a dash, or a period followed by a capital
    /// letter (checked case-sensitively), then at least nine characters. "Выводы. Метод работает"
    /// matches; "Вывод: ok" does not.
    /// </summary>
    private static bool IsInlineSection(string line, bool intro) {
      string names = intro ? "ВВЕДЕНИЕ" : @"(?:ОБЩИЕ\s+)?ВЫВОДЫ?(?:\s+ПО\s+[^:]{2,50})?|ЗАКЛЮЧЕНИЕ";
      return Regex.IsMatch(line,
        @"^(?:\d+(?:\.\d+)*[.)]?\s*)?(?:" + names + @")\s*(?:[:—–-]|\.(?=\s+(?-i:[А-ЯЁA-Z])))\s*\S.{8,}",
        RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Any introduction or conclusion heading, a fixed front-matter or appendix heading,
    /// bibliography, questions, or a chapter line ends a section.
    /// </summary>
    private static bool IsStructuralLine(string line) {
      string heading = CleanHeading(line);
      if (IsSectionHeading(line, true) || IsSectionHeading(line, false)) return true;
      if (heading == "СОДЕРЖАНИЕ" || heading == "ОГЛАВЛЕНИЕ" || heading == "РЕФЕРАТ" ||
          heading == "АННОТАЦИЯ" || heading.StartsWith("ПРИЛОЖЕНИ") || IsBibliographyHeadingText(line) ||
          heading == WorkHeading || heading == "ЦЕЛЬ РАБОТЫ" || heading == "ЗАДАНИЕ") return true;
      if (IsQuestionsHeadingText(line)) return true;
      return IsChapterLine(line);
    }

    /// <summary>
    /// Lines over 120 characters, or ending in ';', ',' or '.', are list items, not chapters. "2.1
    /// Анализ" and "Глава IV" match; "Глава 12а" does not.
    /// </summary>
    private static bool IsChapterLine(string line) {
      string trimmed = (line ?? "").Trim();
      if (trimmed.Length > 120 || trimmed.EndsWith(";") || trimmed.EndsWith(",") || trimmed.EndsWith("."))
        return false;
      return Regex.IsMatch(trimmed, @"^\d{1,2}(\.\d{1,2})*\s+[А-ЯЁA-Z]") ||
             Regex.IsMatch(trimmed, @"^(?:ГЛАВА|Глава)\s+(?:\d{1,2}|[IVX]{1,4})(?![\dA-Za-zА-ЯЁа-яё])");
    }

    private static bool IsSectionHeading(string value, bool intro) {
      string heading = CleanHeading(value);
      if (intro) return heading == "ВВЕДЕНИЕ";
      if (heading == "ЗАКЛЮЧЕНИЕ" || heading == "ВЫВОД" || heading == "ВЫВОДЫ") return true;
      // Accepts "ВЫВОДЫ ПО РАБОТЕ №2" and similar forms up to 60 characters; longer headings are
      // rejected.
      if (heading.Length <= 60 &&
          Regex.IsMatch(heading, @"^(ОБЩИЕ )?ВЫВОДЫ?( ПО [А-ЯЁA-Z0-9 №-]{2,50})?$")) return true;
      return heading.Length <= 60 && ConclusionWithMore.IsMatch(heading);
    }

    /// <summary>
    /// A real contents field rules this out. Otherwise a «Содержание» or «Оглавление» line needs at
    /// least two ContentsLine entries within the next 40 lines.
    /// </summary>
    public static bool HasManualContents(object doc, out string heading) {
      heading = null;
      try {
        if (Com.GetInt(Com.Get(doc, "TablesOfContents"), "Count") > 0) return false;
        string text = Com.GetString(Com.Get(doc, "Content"), "Text") ?? "";
        var lines = text.Split('\r');
        for (int i = 0; i < lines.Length; i++) {
          string cleaned = CleanHeading(lines[i]);
          if (cleaned != "СОДЕРЖАНИЕ" && cleaned != "ОГЛАВЛЕНИЕ") continue;
          int entries = 0;
          for (int j = i + 1; j < lines.Length && j <= i + 40; j++)
            if (ContentsLine.IsMatch(lines[j].TrimEnd('\u0007'))) entries++;
          if (entries >= 2) {
            heading = CleanLine(lines[i]);
            return true;
          }
        }
      } catch (Exception e) {
        Log("HasManualContents: " + e.Message);
      }
      return false;
    }
  }
}
