/*
 * Runs a self-check of how pictures are laid out when inserted into Word, using a hidden Word
 * instance and a throwaway A4 document. Six test bitmaps of different shapes go in through
 * WordIntegration.InsertImageWithCaption. Their pages, sizes, scales and caption positions are
 * then read back over COM. Later stages build the conclusion and introduction sections, including
 * over a deliberately stretched AF_Conclusion bookmark, and check that pictures and captions
 * survive. Each result goes through LayoutCheck, and the finally block closes Word, counts
 * leftover WINWORD processes and logs the RESULT line from layoutFails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using WindowCapture.Integration;

namespace WindowCapture.App {
  public static partial class Diagnostics {
    /// <summary>Автопроверка вёрстки вставки (режим -check). Живой Word
    /// собирает пробный документ с рисунками разной формы – и альбомными,
    /// и высокими, – а затем проверяется документ: рисунок не оторван от
    /// подписи, высокий рисунок занимает свою страницу, альбомный растянут
    /// до ширины текста, мелкий не раздут выше своего размера, сборка
    /// вывода и введения не трогает рисунки и их описания, быстрый подсчёт
    /// рисунков сходится с полным. Итог пишется в журнал строкой RESULT.</summary>
    static void CheckInsertLayout() {
      // layoutFails is static, so it is reset here; otherwise failures from an earlier run would
      // change this run's PASS/FAIL verdict.
      layoutFails = 0;
      Type word = null;
      // A lookup error is only logged, leaving word null; the early return below then leaves
      // before the try/finally, so no RESULT line is written when Word is missing.
      try { word = Native.ComActivation.TypeFromProgID("Word.Application"); }
      catch (Exception ex) { PerformanceLogger.Error("вёрстка", "поиск Word", ex); }
      if (word == null) {
        PerformanceLogger.Event("вёрстка", "Word не установлен — вёрстку вставки проверить нечем");
        return;
      }
      object app = null, doc = null;
      HashSet<int> before = new HashSet<int>();
      // Snapshot of the WINWORD process ids that already exist, so the finally block counts only
      // processes this check started.
      foreach (Process p in Process.GetProcessesByName("WINWORD")) before.Add(p.Id);
      try {
        // The instance is kept hidden and DisplayAlerts is set to 0 (wdAlertsNone) so no dialog
        // can block the automated run.
        app = Activator.CreateInstance(word);
        Com.TrySet(app, "Visible", false);
        Com.TrySet(app, "DisplayAlerts", 0);
        doc = Com.Call(Com.Get(app, "Documents"), "Add");
        object page = Com.Get(doc, "PageSetup");
        // A4 page (595.3 x 841.9 pt) with 56.7 pt top and bottom, 85 pt left and 42.5 pt right
        // margins.
        Com.TrySet(page, "PageWidth", 595.3f);
        Com.TrySet(page, "PageHeight", 841.9f);
        Com.TrySet(page, "TopMargin", 56.7f);
        Com.TrySet(page, "BottomMargin", 56.7f);
        Com.TrySet(page, "LeftMargin", 85f);
        Com.TrySet(page, "RightMargin", 42.5f);
        // Derived from the margins above: 595.3 - 85 - 42.5 = 467.8 pt of text width, and 841.9 -
        // 2 x 56.7 = 728.5 pt of text height.
        const float textWidthPt = 467.8f;
        const float pageHeightPt = 728.5f;
        try {
          // Has its own try so that failing to switch the view is only logged and the check
          // continues.
          object view = Com.Get(Com.Get(doc, "ActiveWindow"), "View");
          Com.TrySet(view, "Type", 3);  // ViewType.wdPrintView
        } catch (Exception ex) { PerformanceLogger.Error("вёрстка", "режим разметки", ex); }
        // Gives WordIntegration this app and document for the inserts below; the finally block
        // passes nulls to undo it.
        WordIntegration.UseForProbe(app, doc, "проверка вёрстки");
        // One caption text is used for every picture, and later stages count its opening words to
        // track how many captions exist.
        string caption = "Проверочное описание рисунка, набранное настолько длинным, чтобы занять пару строк и дать вёрстке настоящую работу.";
        bool a;
        // The bitmap is disposed as soon as its insert call returns.
        using (Bitmap wide = TestPicture(1200, 500, Color.FromArgb(60, 90, 140)))
          a = WordIntegration.InsertImageWithCaption(wide, caption, "широкий снимок");
        // The detail text is filled from LastConnectError only when the insert failed.
        LayoutCheck("вставлен широкий рисунок", a, a ? "" : WordIntegration.LastConnectError ?? "");
        bool b;
        using (Bitmap tall = TestPicture(700, 1100, Color.FromArgb(120, 70, 60)))
          b = WordIntegration.InsertImageWithCaption(tall, caption, "вертикальный снимок");
        LayoutCheck("вставлен вертикальный рисунок", b, b ? "" : WordIntegration.LastConnectError ?? "");
        bool c;
        using (Bitmap small = TestPicture(320, 200, Color.FromArgb(60, 120, 80)))
          c = WordIntegration.InsertImageWithCaption(small, caption, "мелкий снимок");
        LayoutCheck("вставлен мелкий рисунок", c, c ? "" : WordIntegration.LastConnectError ?? "");
        bool d;
        using (Bitmap small2 = TestPicture(360, 220, Color.FromArgb(120, 110, 60)))
          d = WordIntegration.InsertImageWithCaption(small2, caption, "второй мелкий снимок");
        LayoutCheck("вставлен второй мелкий рисунок", d, d ? "" : WordIntegration.LastConnectError ?? "");
        bool e;
        using (Bitmap tall2 = TestPicture(640, 1000, Color.FromArgb(70, 60, 120)))
          e = WordIntegration.InsertImageWithCaption(tall2, caption, "второй вертикальный снимок");
        LayoutCheck("вставлен вертикальный рисунок после занятой страницы", e, e ? "" : WordIntegration.LastConnectError ?? "");
        bool f;
        // 375x592 pixels; at 0.75 pt per pixel this is 281x444 pt, the limit checked further down.
        using (Bitmap narrow = TestPicture(375, 592, Color.FromArgb(90, 90, 110)))
          f = WordIntegration.InsertImageWithCaption(narrow, caption, "узкий снимок из отчёта");
        LayoutCheck("вставлен узкий снимок 375x592", f, f ? "" : WordIntegration.LastConnectError ?? "");
        // This return is inside the try, so the finally block still closes Word and writes RESULT.
        if (!(a && b && c && d && e && f)) return;
        // Страницы и размеры рисунков.
        object shapes = Com.Get(Com.Get(doc, "Content"), "InlineShapes");
        int count = Com.GetInt(shapes, "Count");
        LayoutCheck("в документе шесть рисунков", count == 6, count.ToString());
        if (count != 6) return;
        // Arrays have seven slots so index i matches Word's 1-based InlineShapes.Item(i); slot 0
        // stays unused.
        int[] pages = new int[7];
        float[] widths = new float[7], heights = new float[7], scales = new float[7];
        for (int i = 1; i <= 6; i++) {
          object shape = Com.Call(shapes, "Item", i);
          // A collapsed range at the picture's start position, so Information(3), which is
          // wdActiveEndPageNumber, reports the page where the picture begins.
          object range = Com.Call(doc, "Range", Com.GetInt(Com.Get(shape, "Range"), "Start"), Com.GetInt(Com.Get(shape, "Range"), "Start"));
          pages[i] = Convert.ToInt32(Com.Get(range, "Information", 3));
          widths[i] = Convert.ToSingle(Com.Get(shape, "Width"));
          heights[i] = Convert.ToSingle(Com.Get(shape, "Height"));
          // ScaleWidth is a percentage of the picture's own size, so 100 means not enlarged.
          scales[i] = Convert.ToSingle(Com.Get(shape, "ScaleWidth"));
          PerformanceLogger.Event("вёрстка", "рисунок {0}: стр. {1}, {2:0}x{3:0} pt, {4:0}% от своего размера",
            i, pages[i], widths[i], heights[i], scales[i]);
        }
        LayoutCheck("вертикальный рисунок ушёл на свою страницу", pages[2] > pages[1],
          string.Format("широкий на стр. {0}, вертикальный на стр. {1}", pages[1], pages[2]));
        // Picture 2 counts as alone only if pictures 1, 3 and 4 all report other page numbers.
        LayoutCheck("на странице вертикального рисунка он один",
          pages[1] != pages[2] && pages[3] != pages[2] && pages[4] != pages[2],
          string.Format("стр. {0}, {1}, {2}, {3}", pages[1], pages[2], pages[3], pages[4]));
        // Half the text height is 728.5 x 0.5 = 364.25 pt; a tall picture below that did not fill
        // its page.
        LayoutCheck("вертикальный рисунок занял страницу, а не половину", heights[2] > pageHeightPt * 0.5f,
          string.Format("{0:0} pt из {1:0}", heights[2], pageHeightPt));
        // The 6 pt margin allows for rounding: any width above 461.8 pt passes.
        LayoutCheck("широкий рисунок растянут до ширины текста", widths[1] > textWidthPt - 6f,
          string.Format("{0:0} pt при ширине текста {1:0}", widths[1], textWidthPt));
        // 100.5 rather than 100 lets rounding in ScaleWidth pass while catching real enlargement.
        LayoutCheck("мелкий рисунок не раздут выше своего разрешения", scales[3] <= 100.5f && scales[4] <= 100.5f,
          string.Format("{0:0}% и {1:0}% от своего размера, {2:0} и {3:0} pt", scales[3], scales[4], widths[3], widths[4]));
        // Подписи на страницах своих рисунков.
        for (int i = 1; i <= 6; i++) {
          object shape = Com.Call(shapes, "Item", i);
          object para = Com.Get(Com.Get(shape, "Range"), "Paragraphs");
          // The paragraph right after the picture's paragraph is taken as its caption; if there is
          // none the picture is skipped.
          object next = Com.Call(Com.Call(para, "Item", 1), "Next");
          if (next == null) continue;
          object nr = Com.Get(next, "Range");
          int end = Com.GetInt(nr, "End");
          int picPage = Convert.ToInt32(Com.Get(Com.Call(doc, "Range", Com.GetInt(Com.Get(shape, "Range"), "Start"), Com.GetInt(Com.Get(shape, "Range"), "Start")), "Information", 3));
          // end - 1 is the caption's last character, its paragraph mark; using End itself would
          // point at the start of the next paragraph, which may already be on the next page.
          int capPage = Convert.ToInt32(Com.Get(Com.Call(doc, "Range", end - 1, end - 1), "Information", 3));
          LayoutCheck("подпись рисунка " + i + " на его же странице", picPage == capPage,
            string.Format("рисунок на стр. {0}, подпись на {1}", picPage, capPage));
        }
        // 282 and 445 are the 281x444 pt own size, rounded up by one point.
        LayoutCheck("узкий снимок не растянут выше своего размера",
          widths[6] <= 282f && heights[6] <= 445f,
          string.Format("{0:0}x{1:0} pt, свой размер 281x444", widths[6], heights[6]));
        string text = Com.GetString(Com.Get(doc, "Content"), "Text");
        int formFeeds = 0;
        // In Word's Content.Text a page or section break shows up as '\f', so counting them counts
        // breaks; at most two are allowed.
        foreach (char ch in text) if (ch == '\f') formFeeds++;
        LayoutCheck("лишних разрывов страницы нет", formFeeds <= 2, formFeeds + " шт.");
        LayoutCheck("вертикальный после занятой страницы тоже один на листе",
          pages[5] > pages[4] && pages[5] != pages[3],
          string.Format("стр. {0} при занятой {1}", pages[5], pages[4]));
        LayoutCheck("вертикальный после занятой страницы занял её целиком", heights[5] > pageHeightPt * 0.5f,
          string.Format("{0:0} pt из {1:0}", heights[5], pageHeightPt));
        object stats = Com.Get(doc, "Content");
        // ComputeStatistics(2) is wdStatisticPages; if the last picture is not on the last page, a
        // trailing empty page was created.
        int totalPages = Convert.ToInt32(Com.Call(stats, "ComputeStatistics", 2));
        LayoutCheck("пустых страниц не появилось", totalPages == pages[6] && totalPages >= 4,
          string.Format("{0} страниц, последний рисунок на {1}", totalPages, pages[6]));
        // Вставка рисунков при уже собранном выводе.
        try {
          bool wrote = WordIntegration.InsertOrReplaceGeneratedSection(doc, "conclusion",
            "Проверочный вывод. Он занимает несколько предложений, чтобы раздел был настоящим.");
          LayoutCheck("вывод собран", wrote, wrote ? "" : WordIntegration.LastConnectError ?? "");
          // Pictures are inserted and checked only if the conclusion was actually built.
          if (wrote) {
            bool done = InsertProbePictures(caption, "при готовом выводе", 3);
            LayoutCheck("три рисунка вставлены при готовом выводе", done,
              done ? "" : WordIntegration.LastConnectError ?? "");
            if (done) {
              CheckProbeOrder(doc, "при готовом выводе", 3);
              CheckConclusionLast(doc, "при готовом выводе");
              CheckConclusionMark(doc, "после вставки при готовом выводе");
            }
          }
        } catch (Exception conclEx) { LayoutCheck("рисунки при готовом выводе", false, conclEx.Message); }
        // Вставка рисунка при сломанной закладке вывода: закладка
        // растянута от второго рисунка до конца документа.
        try {
          // Picture and caption counts are taken before the bookmark is broken, so later stages
          // can see whether anything was lost.
          int shapesExpected = ProbeShapeCount(doc);
          int descriptionsExpected = CountOccurrences(ProbeText(doc), "Проверочное описание");
          // The bookmark is made to start two positions before picture 2, clamped to 0, and to run
          // to Content.End - 1, just before the final paragraph mark, so it wrongly swallows
          // pictures and captions.
          int bookmarkStart = Com.GetInt(Com.Get(Com.Call(shapes, "Item", 2), "Range"), "Start") - 2;
          int to = Com.GetInt(Com.Get(doc, "Content"), "End") - 1;
          Com.Call(Com.Get(doc, "Bookmarks"), "Add", "AF_Conclusion", Com.Call(doc, "Range", Math.Max(0, bookmarkStart), to));
          bool broken = InsertProbePictures(caption, "при сломанной закладке", 1);
          LayoutCheck("рисунок вставлен при сломанной закладке", broken,
            broken ? "" : WordIntegration.LastConnectError ?? "");
          if (broken) {
            CheckProbeOrder(doc, "при сломанной закладке", 1);
            // The expected counts grow only when the insert succeeded, so a failed insert does not
            // also show up as lost pictures.
            shapesExpected++; descriptionsExpected++;
          }
          // Сборка вывода при сломанной закладке обязана переписать вывод
          // и не тронуть ни рисунки, ни их описания.
          bool regenerated = WordIntegration.InsertOrReplaceGeneratedSection(doc, "conclusion",
            "Проверочный вывод из нескольких предложений для замены раздела.");
          // Counted right after the rebuild, before anything else changes the document.
          int shapesAfter = ProbeShapeCount(doc);
          LayoutCheck("вывод собирается при сломанной закладке", regenerated,
            regenerated ? "" : WordIntegration.LastConnectError ?? "");
          LayoutCheck("сборка вывода не удаляет рисунки", shapesAfter == shapesExpected,
            string.Format("рисунков было {0}, стало {1}", shapesExpected, shapesAfter));
          LayoutCheck("сборка вывода не удаляет описания",
            CountOccurrences(ProbeText(doc), "Проверочное описание") == descriptionsExpected,
            string.Format("описаний было {0}, стало {1}", descriptionsExpected,
              CountOccurrences(ProbeText(doc), "Проверочное описание")));
          CheckConclusionLast(doc, "после сборки при сломанной закладке");
          CheckConclusionMark(doc, "после сборки при сломанной закладке");
          // И дальше обычная вставка после пересборки вывода.
          bool after = InsertProbePictures(caption, "после починки закладки", 2);
          LayoutCheck("рисунки вставлены после починки закладки", after,
            after ? "" : WordIntegration.LastConnectError ?? "");
          if (after) {
            CheckProbeOrder(doc, "после починки закладки", 2);
            CheckConclusionLast(doc, "после починки закладки");
          }
        } catch (Exception cfEx) { LayoutCheck("сломанная закладка вывода", false, cfEx.ToString()); }
        // Вставка за выводом без закладки, затем при закладке вывода,
        // захватившей рисунки, и пересборка вывода поверх неё.
        try {
          object conclBook = Com.Get(doc, "Bookmarks");
          // Item throws if the bookmark does not exist; the catch below then reports this whole
          // stage as one failure.
          Com.Call(Com.Call(conclBook, "Item", "AF_Conclusion"), "Delete");
          bool extra = InsertProbePictures(caption, "за выводом", 1);
          LayoutCheck("рисунок вставлен за выводом без закладки", extra,
            extra ? "" : WordIntegration.LastConnectError ?? "");
          // The new bookmark runs from the conclusion heading to the end of the text, so it also
          // covers the picture just inserted after the conclusion.
          int start = ConclusionHeadingStart(doc);
          int conclEnd = Com.GetInt(Com.Get(doc, "Content"), "End") - 1;
          Com.Call(conclBook, "Add", "AF_Conclusion", Com.Call(doc, "Range", start, conclEnd));
          extra = InsertProbePictures(caption, "за выводом", 1);
          LayoutCheck("рисунок вставлен при выводе с рисунками в закладке", extra,
            extra ? "" : WordIntegration.LastConnectError ?? "");
          // Two probe pictures now carry this label: the one inserted without the bookmark and the
          // one inserted with it.
          if (extra) CheckProbeOrder(doc, "за выводом", 2);
          int shapesBefore = ProbeShapeCount(doc);
          int probeBefore = CountOccurrences(ProbeText(doc), "Проверочное описание");
          bool replaced = WordIntegration.InsertOrReplaceGeneratedSection(doc, "conclusion",
            "Проверочный вывод, собранный заново поверх разросшейся закладки.");
          LayoutCheck("вывод собирается при рисунках в его закладке", replaced,
            replaced ? "" : WordIntegration.LastConnectError ?? "");
          LayoutCheck("сборка вывода не трогает рисунки за ним",
            ProbeShapeCount(doc) == shapesBefore,
            string.Format("рисунков было {0}, стало {1}", shapesBefore, ProbeShapeCount(doc)));
          LayoutCheck("сборка вывода не трогает описания за ним",
            CountOccurrences(ProbeText(doc), "Проверочное описание") == probeBefore,
            string.Format("описаний было {0}, стало {1}", probeBefore,
              CountOccurrences(ProbeText(doc), "Проверочное описание")));
          string concl = ProbeText(doc);
          // The new conclusion text must be present and the text from the previous rebuild must be
          // gone, so a duplicate section left beside the new one fails.
          LayoutCheck("прежний вывод заменён, а не оставлен рядом",
            concl.IndexOf("собранный заново", StringComparison.Ordinal) >= 0 &&
            concl.IndexOf("из нескольких предложений для замены", StringComparison.Ordinal) < 0, "");
          CheckConclusionLast(doc, "после сборки поверх разросшейся закладки");
          CheckConclusionMark(doc, "после сборки поверх разросшейся закладки");
        } catch (Exception conEx) { LayoutCheck("вывод с рисунками в закладке", false, conEx.ToString()); }
        // Сборка введения дважды: раздел должен остаться один, а пустых
        // абзацев с уровнем заголовка быть не должно.
        try {
          bool intro = WordIntegration.InsertOrReplaceGeneratedSection(doc, "intro",
            "Проверочное введение. Цель работы — проверить вёрстку. Задачи перечислены ниже.");
          LayoutCheck("введение собрано", intro, intro ? "" : WordIntegration.LastConnectError ?? "");
          bool again = WordIntegration.InsertOrReplaceGeneratedSection(doc, "intro",
            "Проверочное введение, собранное повторно поверх прежнего.");
          LayoutCheck("введение собрано повторно", again, again ? "" : WordIntegration.LastConnectError ?? "");
          const string heading = "ВВЕДЕНИЕ";
          // The heading is counted when it stands as a whole paragraph between two '\r' marks,
          // plus one if the text starts with it; the total must be exactly one.
          LayoutCheck("введение в документе одно",
            CountOccurrences(ProbeText(doc), "\r" + heading + "\r") + (ProbeText(doc).StartsWith(heading + "\r") ? 1 : 0) == 1, "");
          object paras = Com.Get(doc, "Paragraphs");
          int paraCount = Com.GetInt(paras, "Count");
          int leftover = 0;
          string first = "";
          for (int i = 1; i <= paraCount; i++) {
            object p = Com.Call(paras, "Item", i);
            object pr = Com.Get(p, "Range");
            // Only paragraphs with no text after trimming paragraph marks, form feeds, spaces and
            // tabs are inspected.
            if ((Com.GetString(pr, "Text") ?? "").Trim('\r', '\f', ' ', '\t').Length != 0) continue;
            if (Com.GetInt(Com.Get(pr, "InlineShapes"), "Count") > 0) continue;  // абзац с рисунком
            if (WordIntegration.InsideTableOfContents(doc, pr)) continue;  // оглавление
            int level = Com.GetInt(Com.Get(p, "Format"), "OutlineLevel");
            // Outline level 10 is body text, so an empty body paragraph is harmless; any other
            // level is an empty heading.
            if (level == 10) continue;  // wdOutlineLevelBodyText
            leftover++;
            // Every empty heading is counted, but context is collected only for the first one.
            if (first.Length > 0) continue;
            first = "абзац " + i + ", уровень " + level + "; рядом:";
            // Context covers paragraphs i-3 to i+2, clamped to the document, with '\r' and '\f'
            // shown as visible marks.
            for (int j = Math.Max(1, i - 3); j <= Math.Min(paraCount, i + 2); j++) {
              object near = Com.Call(paras, "Item", j);
              object cr = Com.Get(near, "Range");
              first += string.Format(" [{0}: «{1}» ур.{2} стиль={3}]",
                j,
                Short((Com.GetString(cr, "Text") ?? "").Replace("\r", "¶").Replace("\f", "↡")),
                Com.GetInt(Com.Get(near, "Format"), "OutlineLevel"),
                Com.GetString(Com.Get(near, "Style"), "NameLocal"));
            }
          }
          LayoutCheck("пустых абзацев с уровнем заголовка нет", leftover == 0,
            leftover == 0 ? "" : leftover + " шт., первый: " + first);
          CheckNoOrphanCaptions(doc);
          CheckConclusionLast(doc, "после сборки введения");
        } catch (Exception introEx) { LayoutCheck("сборка введения", false, introEx.ToString()); }
        // Быстрый подсчёт рисунков обязан сходиться с полным пересчётом.
        int cheap, full;
        // FigureCountsAgree fills both counts; the check also requires the fast count to equal the
        // actual number of pictures.
        bool cheapAgrees = WordIntegration.FigureCountsAgree(doc, out cheap, out full);
        LayoutCheck("быстрый подсчёт рисунков совпадает с полным",
          cheapAgrees && cheap == ProbeShapeCount(doc),
          string.Format("быстро {0}, полностью {1}, рисунков {2}", cheap, full, ProbeShapeCount(doc)));
        CheckNoOrphanCaptions(doc);
      } catch (Exception ex) {
        // Any exception outside the staged try blocks becomes one failed check, so the RESULT line
        // still reports FAIL.
        LayoutCheck("вёрстка вставки", false, ex.ToString());
      } finally {
        // Clears the probe target set at the start before Word is closed.
        WordIntegration.UseForProbe(null, null, null);
        WordIntegration.Forget();
        // Close(0) and Quit(0) pass wdDoNotSaveChanges, so the test document is discarded without
        // a save prompt.
        try { if (doc != null) Com.Call(doc, "Close", 0); } catch (Exception ex) { PerformanceLogger.Error("вёрстка", "закрытие пробного документа", ex); }
        try { if (app != null) Com.Call(app, "Quit", 0); } catch (Exception ex) { PerformanceLogger.Error("вёрстка", "закрытие пробного Word", ex); }
        doc = null;
        app = null;
        // Runs the finalizers of the COM wrappers still held in this method so Word can actually
        // exit before processes are counted.
        try { GC.Collect(); GC.WaitForPendingFinalizers(); } catch { }
        int leaked = 0;
        foreach (Process p in Process.GetProcessesByName("WINWORD"))
          if (!before.Contains(p.Id)) leaked++;
        PerformanceLogger.Event("вёрстка", "пробных процессов Word осталось: {0}", leaked);
        // The verdict comes only from layoutFails; a leftover Word process is logged but does not
        // change it.
        PerformanceLogger.Event("вёрстка", "RESULT: {0}; FAIL={1}", layoutFails == 0 ? "PASS" : "FAIL", layoutFails);
      }
    }
  }
}
