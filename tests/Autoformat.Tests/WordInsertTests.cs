/*
 * Checks what WordIntegration inserts into a document open in Word: pictures with captions, a
 * generated introduction and conclusion, lab sections, contents and a bibliography. Each test
 * builds its own .docx with Docx, opens it through Select so that WordIntegration's selected
 * document points at it, makes the insert call and inspects Word's text, formats or bookmarks.
 * Most tests end with Saved, which saves, closes and reads the file back from disk, so the result
 * is checked as written. Failures are checked through the LastConnectError and LastGuardReason
 * values the calls leave behind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using WindowCapture.Integration;
using WindowCapture.Models;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// What the insert panel puts into a Word document (pictures with captions, introduction and conclusion,
    /// lab sections, contents, bibliography), driven through WordIntegration against the Word stand-in.
    /// WordIntegration keeps the selected document in static state and there is one running Word per process,
    /// so every Word test class shares the "word" collection.
    /// </summary>
    [Collection("word")]
    public class WordInsertTests
    {
        /// <summary>
        /// A .docx with one paragraph per string: a leading "\f" starts it on a new page, then "# " makes it a
        /// level-1 heading; "{n}" in the text is a SEQ Рисунок field showing n.
        /// </summary>
        static string Docx(string name, params string[] paragraphs)
        {
            const string main = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            // A fresh folder per document keeps repeated names apart between tests and runs.
            string dir = Path.Combine(TestEnvironment.Root, "word-insert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name + ".docx");
            string body = string.Concat(paragraphs.Select(p =>
            {
                // Only leading form feeds count; any number of them gives a single page break.
                string text = p.TrimStart('\f');
                // The "# " test runs after the form feeds are trimmed, so "\f# " gives both a page
                // break and a heading.
                bool newPage = text.Length < p.Length, heading = text.StartsWith("# ");
                if (heading) text = text.Substring(2);
                // SecurityElement.Escape leaves braces alone, so {n} still matches; the
                // replacement closes the open run, adds a simple SEQ Рисунок field whose shown
                // result is n, and reopens a run for the rest of the text.
                string inner = Regex.Replace(SecurityElement.Escape(text), @"\{(\d+)\}", m =>
                    "</w:t></w:r><w:fldSimple w:instr=\" SEQ Рисунок \\* ARABIC \"><w:r><w:t>" + m.Groups[1].Value
                    + "</w:t></w:r></w:fldSimple><w:r><w:t xml:space=\"preserve\">");
                // A heading is marked by outlineLvl 0, not by a style; Word reports such a
                // paragraph as outline level 1, as the asserts further down read it.
                return "<w:p><w:pPr>" + (newPage ? "<w:pageBreakBefore/>" : "") + (heading ? "<w:outlineLvl w:val=\"0\"/>" : "")
                    + "</w:pPr><w:r><w:t xml:space=\"preserve\">" + inner + "</w:t></w:r></w:p>";
            }));
            // The same package layout as TestDocs.MakeDocx: one main document part and the
            // officeDocument relationship pointing at it.
            using (Package package = Package.Open(path, FileMode.Create))
            {
                PackagePart part = package.CreatePart(new Uri("/word/document.xml", UriKind.Relative),
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
                package.CreateRelationship(part.Uri, TargetMode.Internal,
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
                using (var w = new StreamWriter(part.GetStream(FileMode.Create)))
                    w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"" + main + "\"><w:body>" + body + "</w:body></w:document>");
            }
            return path;
        }

        /// <summary>Opens the file in Word and makes it the document the panel works on.</summary>
        static object Select(string path)
        {
            object doc = TestDocs.Open(path);
            // The insert calls work on SelectedDocument, which is static, so each test points it
            // at the document it just opened.
            WordIntegration.SelectedDocument = new WordDocumentInfo { Name = Path.GetFileName(path), FullPath = path, DocumentObject = doc };
            return doc;
        }

        /// <summary>Saves and closes the document, then reads the paragraphs of the saved .docx.</summary>
        static string[] Saved(object doc, string path)
        {
            // Saved and closed before reading, so DocxText sees the file as Word wrote it.
            Com.Call(doc, "Save");
            Com.Call(doc, "Close", 0);
            string reason;
            // Dropping \r and splitting on \n yields one string per paragraph of the saved file.
            return DocxText.Read(path, out reason).Replace("\r", "").Split('\n');
        }

        static string Text(object doc) => Com.GetString(Com.Get(doc, "Content"), "Text");

        /// <summary>
        /// Matches the whole text without its paragraph mark; First throws when nothing matches,
        /// which fails the test.
        /// </summary>
        static object Paragraph(object doc, string text) =>
            Enumerable.Range(1, Com.GetInt(Com.Get(doc, "Paragraphs"), "Count")).Select(i => Com.Call(Com.Get(doc, "Paragraphs"), "Item", i))
                .First(p => Com.GetString(Com.Get(p, "Range"), "Text").TrimEnd('\r') == text);

        static string Mark(object doc, string name)
        {
            object marks = Com.Get(doc, "Bookmarks");
            // Exists is asked first, and null then stands for a bookmark that is not there.
            return (bool)Com.Call(marks, "Exists", name) ? Com.GetString(Com.Get(Com.Call(marks, "Item", name), "Range"), "Text").TrimEnd('\r') : null;
        }

        static int PageOf(object doc, string paragraph)
        {
            int start = Com.GetInt(Com.Get(Paragraph(doc, paragraph), "Range"), "Start");
            // The page is read from an empty range at the paragraph's start, through
            // Range.Information.
            return Convert.ToInt32(Com.Get(Com.Call(doc, "Range", start, start), "Information", 3));
        }

        /// <summary>
        /// The text of the first table of contents, its entries separated by \r.
        /// </summary>
        static string TocText(object doc) =>
            Com.GetString(Com.Get(Com.Call(Com.Get(doc, "TablesOfContents"), "Item", 1), "Range"), "Text").TrimEnd('\r');

        // ===== Рисунки =====

        [Fact]
        public void PictureGoesInWithItsDescriptionAndGostCaptionAndTheNumberingContinues()
        {
            // The document already has figure 1, so the new picture must take number 2.
            string path = Docx("рисунок", "# 1 ОСНОВНАЯ ЧАСТЬ", "Текст работы про стенд.", "Рисунок {1} – Схема стенда", "Последний абзац работы.");
            object doc = Select(path);
            bool ok;
            using (var image = new Bitmap(1200, 500))
                ok = WordIntegration.InsertImageWithCaption(image, "На рисунке %PICNUM% показан результат измерений.", "Результат измерений", "autoformat:42");
            Assert.True(ok, WordIntegration.LastConnectError);

            object shape = Com.Call(Com.Get(doc, "InlineShapes"), "Item", 1);
            Assert.Equal("autoformat:42", Com.GetString(shape, "Title"));
            float width = Com.GetFloat(shape, "Width"), height = Com.GetFloat(shape, "Height");
            object page = Com.Get(doc, "PageSetup");
            // A 1200-pixel-wide image is scaled down to fit between the margins; the extra half
            // point allows for rounding.
            Assert.True(width <= Com.GetFloat(page, "PageWidth") - Com.GetFloat(page, "LeftMargin") - Com.GetFloat(page, "RightMargin") + 0.5f, width.ToString());
            // The 1200 by 500 image keeps its 2.4 aspect ratio to two decimals after scaling.
            Assert.Equal(1200f / 500f, width / height, 2);

            // The description is looked up with its number already filled in.
            object description = Com.Get(Paragraph(doc, "На рисунке 2 показан результат измерений."), "Format");
            Assert.Equal(new[] { 3, 10 }, new[] { Com.GetInt(description, "Alignment"), Com.GetInt(description, "OutlineLevel") });
            Assert.Equal(1, Com.GetInt(Com.Get(Com.Get(shape, "Range"), "ParagraphFormat"), "Alignment"));
            object caption = Paragraph(doc, "Рисунок 2 – Результат измерений");
            Assert.Equal(1, Com.GetInt(Com.Get(caption, "Format"), "Alignment"));
            object font = Com.Get(Com.Get(caption, "Range"), "Font");
            Assert.Equal("Times New Roman", Com.GetString(font, "Name"));
            Assert.Equal(12f, Com.GetFloat(font, "Size"));
            // The caption holds exactly one field, its number.
            Assert.Equal(1, Com.GetInt(Com.Get(Com.Get(caption, "Range"), "Fields"), "Count"));

            // This document has no conclusion, so the description and caption land after the last
            // paragraph.
            Assert.Equal(new[] { "1 ОСНОВНАЯ ЧАСТЬ", "Текст работы про стенд.", "Рисунок 1 – Схема стенда", "Последний абзац работы.",
                "На рисунке 2 показан результат измерений.", "Рисунок 2 – Результат измерений" }, Saved(doc, path));
        }

        [Fact]
        public void PictureAtTheCursorTakesTheNumberThereAndShiftsReferencesToLaterFigures()
        {
            string path = Docx("ссылки", "# 1 ОСНОВНАЯ ЧАСТЬ", "Схема на рисунке 1, итог на рисунке 2.", "Рисунок {1} – Схема",
                "Далее итог, см. рис. 2.", "Рисунок {2} – Итог", "Последний абзац.");
            object doc = Select(path);
            // The cursor goes right after the first caption, so a picture inserted there must
            // become number 2.
            int at = Text(doc).IndexOf("Рисунок 1 – Схема") + "Рисунок 1 – Схема".Length;
            Com.Call(Com.Call(doc, "Range", at, at), "Select");
            bool ok;
            // The service numbered the new figure as the last one (3); at the cursor it becomes 2.
            using (var image = new Bitmap(300, 200))
                ok = WordIntegration.InsertImageWithCaption(image, "Рисунок 3 показывает новый стенд.", "Новый стенд");
            Assert.True(ok, WordIntegration.LastConnectError);

            // The old figure 2 became 3, and both body references to it moved from 2 to 3 with it.
            Assert.Equal(new[] { "1 ОСНОВНАЯ ЧАСТЬ", "Схема на рисунке 1, итог на рисунке 3.", "Рисунок 1 – Схема",
                "Рисунок 2 показывает новый стенд.", "Рисунок 2 – Новый стенд",
                "Далее итог, см. рис. 3.", "Рисунок 3 – Итог", "Последний абзац." }, Saved(doc, path));
        }

        /// <summary>
        /// The description is asked about the text before the picture's place: with no cursor place the picture goes
        /// before the conclusion, so the context ends with section 2 and never reaches the appendix; with the cursor
        /// inside a paragraph the picture goes after that paragraph, which is read whole.
        /// </summary>
        [Fact]
        public void DescriptionContextIsTheTextBeforeThePlaceWhereThePictureGoes()
        {
            // Each section after the first starts a new page under a level-1 heading, so the
            // conclusion, the sources and the appendix are told apart from section 2.
            string path = Docx("курсовая-приложение", "# 1 АНАЛИЗ ПРЕДМЕТНОЙ ОБЛАСТИ", "Заявки поступают в фирму по почте и по телефону.",
                "\f# 2 ПРОЕКТИРОВАНИЕ БАЗЫ ДАННЫХ", "Схема состоит из трёх таблиц, связанных внешними ключами.",
                "\f# ЗАКЛЮЧЕНИЕ", "База данных спроектирована и проверена.", "\f# СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ",
                "1. Дейт К. Дж. Введение в системы баз данных. – М. : Вильямс, 2006. – 1328 с.", "\f# ПРИЛОЖЕНИЕ А", "Копии экранных форм приложения.");
            object doc = Select(path);
            // Headings come without their \f and # markup, and paragraphs are joined by \n.
            Assert.Equal("1 АНАЛИЗ ПРЕДМЕТНОЙ ОБЛАСТИ\nЗаявки поступают в фирму по почте и по телефону.\n2 ПРОЕКТИРОВАНИЕ БАЗЫ ДАННЫХ\n"
                + "Схема состоит из трёх таблиц, связанных внешними ключами.", WordIntegration.GetRecentContext(3));
            using (var image = new Bitmap(400, 300))
                Assert.True(WordIntegration.InsertImageWithCaption(image, "Схема данных показана на рисунке %PICNUM%.", "Схема данных"), WordIntegration.LastConnectError);
            // Word's text split on \r: the picture's own paragraph reads as "/".
            string[] lines = Text(doc).Split('\r');
            // After section 2's last paragraph come the description, the picture, its caption and
            // an empty paragraph, and only then ЗАКЛЮЧЕНИЕ.
            Assert.Equal(new[] { "Схема состоит из трёх таблиц, связанных внешними ключами.", "Схема данных показана на рисунке 1.", "/", "Рисунок 1 – Схема данных", "", "ЗАКЛЮЧЕНИЕ" },
                lines.Skip(Array.IndexOf(lines, "Схема состоит из трёх таблиц, связанных внешними ключами.")).Take(6));

            // A cursor inside the first body paragraph: the context ends with that paragraph
            // whole, not at the cursor.
            int inside = Text(doc).IndexOf("по почте");
            Com.Call(Com.Call(doc, "Range", inside, inside), "Select");
            Assert.Equal("1 АНАЛИЗ ПРЕДМЕТНОЙ ОБЛАСТИ\nЗаявки поступают в фирму по почте и по телефону.", WordIntegration.GetRecentContext(3));
            // Closed unsaved, since nothing on disk is checked here.
            Com.Call(doc, "Close", 0);
        }

        [Fact]
        public void PictureIsRefusedWithoutADocumentOrAnImage()
        {
            // With no document selected the insert is refused and the message is left in
            // LastConnectError.
            WordIntegration.SelectedDocument = null;
            using (var image = new Bitmap(10, 10))
                Assert.False(WordIntegration.InsertImageWithCaption(image, "Описание.", "Подпись"));
            Assert.Equal("Документ для вставки не выбран.", WordIntegration.LastConnectError);

            Select(Docx("без-снимка", "Текст."));
            // A disposed Bitmap can no longer be read, which the insert must catch and report.
            var gone = new Bitmap(10, 10);
            gone.Dispose();
            Assert.False(WordIntegration.InsertImageWithCaption(gone, "Описание.", "Подпись"));
            Assert.Equal("Изображение недоступно. Откройте снимок заново.", WordIntegration.LastConnectError);
        }

        // ===== Введение и заключение =====

        /// <summary>A work of unknown kind closes with «ВЫВОД», the heading the layout self-check (--diag layout) writes and looks for.</summary>
        [Fact]
        public void IntroductionAndConclusionGoUnderTheirBookmarksAndAreReplacedThere()
        {
            // No introduction or conclusion yet; the conclusion is inserted before the
            // introduction, and the saved order shows each still lands in its own place.
            string path = Docx("разделы", "# 1 ОСНОВНАЯ ЧАСТЬ",
                "В работе рассмотрена сортировка массивов и измерено время работы трёх алгоритмов на разных данных.",
                "# СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ", "1. Кнут Д. Искусство программирования. – М., 2019.");
            object doc = Select(path);
            // With WorkKind.Unknown the conclusion's heading is ВЫВОД.
            Assert.True(WordIntegration.InsertOrReplaceGeneratedSectionWithTemplate(doc, "conclusion", "Первый вывод.\nВторой абзац вывода.", null, WorkKind.Unknown), WordIntegration.LastConnectError);
            Assert.True(WordIntegration.InsertOrReplaceGeneratedSectionWithTemplate(doc, "intro", "Цель работы — сравнить сортировки.", null, WorkKind.Unknown), WordIntegration.LastConnectError);
            // Each bookmark spans its heading and the paragraphs under it; Mark trims only the
            // final paragraph mark.
            Assert.Equal("ВЫВОД\rПервый вывод.\rВторой абзац вывода.", Mark(doc, "AF_Conclusion"));
            Assert.Equal("ВВЕДЕНИЕ\rЦель работы — сравнить сортировки.", Mark(doc, "AF_Intro"));
            object heading = Com.Get(Paragraph(doc, "ВЫВОД"), "Format");
            // The conclusion heading gets outline level 1 and a page break before it, -1 being
            // COM's value for true.
            Assert.Equal(new[] { 1, -1 }, new[] { Com.GetInt(heading, "OutlineLevel"), Com.GetInt(heading, "PageBreakBefore") });
            // Contents were added along with the sections, and the saved file starts with their
            // title.
            Assert.Equal(1, Com.GetInt(Com.Get(doc, "TablesOfContents"), "Count"));
            Saved(doc, path);

            // Reopened: the sections are found again by their bookmarks and replaced in place.
            doc = Select(path);
            Assert.True(WordIntegration.InsertOrReplaceGeneratedSectionWithTemplate(doc, "conclusion", "Новый вывод.", null, WorkKind.Unknown), WordIntegration.LastConnectError);
            Assert.True(WordIntegration.InsertOrReplaceGeneratedSectionWithTemplate(doc, "intro", "Другая цель.", null, WorkKind.Unknown), WordIntegration.LastConnectError);
            // Replacing text inside the program's own bookmarks raises no guard.
            Assert.Null(WordIntegration.LastGuardReason);
            Assert.Equal("ВЫВОД\rНовый вывод.", Mark(doc, "AF_Conclusion"));
            string[] lines = Saved(doc, path);
            // Only paragraphs from ВВЕДЕНИЕ on are compared, because the contents come first.
            Assert.Equal(new[] { "ВВЕДЕНИЕ", "Другая цель.", "1 ОСНОВНАЯ ЧАСТЬ",
                "В работе рассмотрена сортировка массивов и измерено время работы трёх алгоритмов на разных данных.",
                "ВЫВОД", "Новый вывод.", "СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ", "1. Кнут Д. Искусство программирования. – М., 2019." },
                lines.SkipWhile(l => l != "ВВЕДЕНИЕ").ToArray());
            Assert.Equal("СОДЕРЖАНИЕ", lines[0]);
        }

        [Fact]
        public void StudentsOwnConclusionIsRolledBackWithoutAgreementAndReplacedWithIt()
        {
            string path = Docx("страховка", "# 1 ОСНОВНАЯ ЧАСТЬ",
                "В работе рассмотрена сортировка массивов и измерено время работы трёх алгоритмов на разных данных.",
                "# ЗАКЛЮЧЕНИЕ", "Я сделал вывод, что сортировка слиянием быстрее.", "# СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ", "1. Кнут Д. Искусство программирования. – М., 2019.");
            object doc = Select(path);
            // Kept to prove the refused call leaves the document unchanged.
            string before = Text(doc);

            // The existing conclusion holds the student's sentence, so without agreement the call
            // refuses and rolls back.
            Assert.False(WordIntegration.InsertOrReplaceGeneratedSectionWithTemplate(doc, "conclusion", "Вывод программы.", null, WorkKind.Course));
            Assert.Equal("иначе изменился бы ваш текст («Я сделал вывод, что сортировка слиянием быстрее.»)", WordIntegration.LastGuardReason);
            // LastConnectError puts the name of the section not inserted before the guard reason.
            Assert.Equal("Заключение не вставлено: " + WordIntegration.LastGuardReason, WordIntegration.LastConnectError);
            Assert.Equal(before, Text(doc));
            // The original heading keeps its level, and no bookmark is left behind.
            Assert.Equal(1, Com.GetInt(Com.Get(Paragraph(doc, "ЗАКЛЮЧЕНИЕ"), "Format"), "OutlineLevel"));
            Assert.Null(Mark(doc, "AF_Conclusion"));

            // With the student's agreement the same call replaces the section.
            Assert.True(WordIntegration.InsertOrReplaceGeneratedSectionWithTemplate(doc, "conclusion", "Вывод программы.", null, WorkKind.Course, true), WordIntegration.LastConnectError);
            Assert.Null(WordIntegration.LastGuardReason);
            // Only the paragraph under ЗАКЛЮЧЕНИЕ changed; the sources still follow it.
            Assert.Equal(new[] { "1 ОСНОВНАЯ ЧАСТЬ", "В работе рассмотрена сортировка массивов и измерено время работы трёх алгоритмов на разных данных.",
                "ЗАКЛЮЧЕНИЕ", "Вывод программы.", "СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ", "1. Кнут Д. Искусство программирования. – М., 2019." }, Saved(doc, path));

            // A section name such as summary is refused.
            Assert.False(WordIntegration.InsertOrReplaceGeneratedSectionWithTemplate(doc, "summary", "Текст.", null, WorkKind.Course));

            // A numbered conclusion written on its heading's line is the student's own too.
            Assert.Equal(WordIntegration.SectionFill.Written, WordIntegration.SectionFillIn("1 ОСНОВНАЯ ЧАСТЬ\rТекст работы.\r2. Вывод: сортировка слиянием быстрее пузырька.", false));
        }

        // ===== Лабораторная =====

        [Fact]
        public void LabSectionsAreArrangedFromTheAssignment()
        {
            // No lab headings yet: only a title and two paragraphs of body text.
            string path = Docx("лабораторная", "Лабораторная работа № 3",
                "Программа вычисляет значения функции на отрезке и выводит их таблицей на экран.", "Результаты совпали с ручным расчётом.");
            object doc = Select(path);
            // The \n inside the task becomes two paragraphs in the saved text.
            WordIntegration.LabArrangement arranged = WordIntegration.ArrangeLab(doc, new[] { "Изучить циклы." },
                new[] { "Написать программу табулирования.\nВывести таблицу." }, null);
            Assert.Null(arranged.Problem);
            // Inserted lists the headings in the order they were added, the reverse of their order
            // in the document.
            Assert.Equal(new[] { "Ход работы", "Задание", "Цель работы" }, arranged.Inserted);
            Assert.Equal(3, arranged.Styled);
            foreach (string heading in arranged.Inserted)
            {
                object format = Com.Get(Paragraph(doc, heading), "Format");
                Assert.Equal(new[] { 1, 1 }, new[] { Com.GetInt(format, "Alignment"), Com.GetInt(format, "OutlineLevel") });
            }
            // The existing body text ends up under «Ход работы», after the assignment's
            // paragraphs.
            Assert.Equal(new[] { "Лабораторная работа № 3", "Цель работы", "Изучить циклы.", "Задание", "Написать программу табулирования.",
                "Вывести таблицу.", "Ход работы", "Программа вычисляет значения функции на отрезке и выводит их таблицей на экран.",
                "Результаты совпали с ручным расчётом." }, Saved(doc, path));
        }

        [Fact]
        public void LabHeadingWithNothingToFillItIsRemovedAndTheRestKept()
        {
            // The empty paragraph is all that stands under «Цель работы», so that heading has
            // nothing to keep.
            string path = Docx("лабораторная-пустая", "Лабораторная работа № 3", "# Цель работы", "", "# Ход работы",
                "Программа вычисляет значения функции на отрезке и выводит их таблицей на экран.");
            object doc = Select(path);
            // Null goals and tasks, so the empty heading cannot be filled.
            WordIntegration.LabArrangement arranged = WordIntegration.ArrangeLab(doc, null, null, null);
            Assert.Null(arranged.Problem);
            Assert.Equal(new[] { "Цель работы" }, arranged.Removed);
            Assert.Empty(arranged.Inserted);
            // Existing lists both headings found before arranging, including the one then removed.
            Assert.Equal(new[] { "Цель работы", "Ход работы" }, arranged.Existing);
            Assert.Equal(new[] { "Лабораторная работа № 3", "Ход работы",
                "Программа вычисляет значения функции на отрезке и выводит их таблицей на экран." }, Saved(doc, path));

            // A null document yields a Problem message and no exception.
            Assert.Equal("документ не открыт", WordIntegration.ArrangeLab(null, null, null, null).Problem);
        }

        // ===== Содержание =====

        [Fact]
        public void TableOfContentsIsInsertedThenRefreshedAndKeptOnSave()
        {
            // Every heading after ВВЕДЕНИЕ starts a new page, so each entry's page number differs.
            string path = Docx("содержание", "# ВВЕДЕНИЕ", "Текст введения.", "\f# 1 ТЕОРИЯ", "Текст теории.", "\f# ЗАКЛЮЧЕНИЕ", "Текст вывода.");
            object doc = Select(path);
            // With no contents yet, the call inserts one at the start, under its own title.
            Assert.True(WordIntegration.InsertOrUpdateTableOfContentsWithTemplate(doc, null), WordIntegration.LastConnectError);
            object title = Com.Get(Com.Get(doc, "Paragraphs"), "First");
            Assert.Equal("СОДЕРЖАНИЕ\r", Com.GetString(Com.Get(title, "Range"), "Text"));
            // The title's outline level is 10, not 1, and the entries checked below do not include
            // it.
            Assert.Equal(10, Com.GetInt(Com.Get(title, "Format"), "OutlineLevel"));
            // ВВЕДЕНИЕ now starts a new page after the contents; -1 is COM's true.
            Assert.Equal(-1, Com.GetInt(Com.Get(Paragraph(doc, "ВВЕДЕНИЕ"), "Format"), "PageBreakBefore"));
            // Each entry shows the page its heading ends up on, the text behind the contents starting a new page.
            Assert.Equal(string.Join("\r", new[] { "ВВЕДЕНИЕ", "1 ТЕОРИЯ", "ЗАКЛЮЧЕНИЕ" }.Select(h => h + "\t" + PageOf(doc, h))), TocText(doc));
            // The contents fill page 1, so the first heading is on page 2.
            Assert.Equal(2, PageOf(doc, "ВВЕДЕНИЕ"));

            object content = Com.Get(doc, "Content");
            // A heading appended at the end as the user would add one: new paragraph, text, level
            // 1 and a page break.
            Com.Call(content, "InsertParagraphAfter");
            Com.Call(content, "InsertAfter", "2 ПРАКТИКА");
            object added = Com.Get(Com.Get(Com.Get(doc, "Paragraphs"), "Last"), "Format");
            Com.Set(added, "OutlineLevel", 1);
            Com.Set(added, "PageBreakBefore", -1);
            // The refresh adds the new heading as the last entry, with its page.
            Assert.True(WordIntegration.RefreshTableOfContents(doc));
            Assert.EndsWith("\r2 ПРАКТИКА\t" + PageOf(doc, "2 ПРАКТИКА"), TocText(doc));

            // A second run updates the contents it finds instead of adding another.
            Assert.True(WordIntegration.InsertOrUpdateTableOfContentsWithTemplate(doc, null));
            // Still a single contents after the second call.
            Assert.Equal(1, Com.GetInt(Com.Get(doc, "TablesOfContents"), "Count"));
            string[] lines = Saved(doc, path);
            // Saved pages run 2 to 5, one per heading, each heading starting its own page.
            Assert.Equal(new[] { "СОДЕРЖАНИЕ", "ВВЕДЕНИЕ\t2", "1 ТЕОРИЯ\t3", "ЗАКЛЮЧЕНИЕ\t4", "2 ПРАКТИКА\t5", "ВВЕДЕНИЕ" }, lines.Take(6));
            // Reopened from disk, the document still has exactly one table of contents.
            Assert.Equal(1, Com.GetInt(Com.Get(Select(path), "TablesOfContents"), "Count"));
        }

        [Fact]
        public void TypedContentsGetTheirPageNumbersRefreshed()
        {
            // Contents typed as plain paragraphs, each with a tab and a wrong page, 7 and 9.
            string path = Docx("содержание-руками", "СОДЕРЖАНИЕ", "Введение\t7", "1 Теория\t9", "\f# ВВЕДЕНИЕ", "Текст введения.", "\f# 1 ТЕОРИЯ", "Текст теории.");
            object doc = Select(path);
            // The refresh finds the typed list and rewrites its pages to 2 and 3.
            Assert.True(WordIntegration.RefreshTableOfContents(doc));
            Assert.Equal(new[] { "СОДЕРЖАНИЕ", "Введение\t2", "1 Теория\t3" }, Saved(doc, path).Take(3));

            // A document with no contents at all gives false.
            Assert.False(WordIntegration.RefreshTableOfContents(Select(Docx("без-содержания", "Текст."))));
            // A null document fails and leaves the message in LastConnectError.
            Assert.False(WordIntegration.InsertOrUpdateTableOfContentsWithTemplate(null, null));
            Assert.Equal("Документ для вставки не выбран.", WordIntegration.LastConnectError);
        }

        // ===== Список литературы =====

        const string MergeSort = "Сортировка слиянием подробно описана в классических трудах по алгоритмам.";
        const string QuickSort = "Быстрая сортировка в среднем выполняет порядка n log n сравнений.";
        const string Knuth = "Кнут Д. Э. Искусство программирования. Т. 3. Сортировка и поиск. – М. : Вильямс, 2019. – 832 с.";

        /// <summary>
        /// Entries carry only their text here.
        /// </summary>
        static List<BibliographyEntry> Entries(params string[] texts) => texts.Select(t => new BibliographyEntry { Text = t }).ToList();
        /// <summary>
        /// Entry indexes the entry list passed with it; Paragraph is the text of the paragraph that
        /// cites it.
        /// </summary>
        static BibliographyCitation Cite(int entry, string paragraph) => new BibliographyCitation { Entry = entry, Paragraph = paragraph };

        /// <summary>
        /// Four sources; the third, Knuth, is the one already listed in the first document.
        /// </summary>
        static List<BibliographyEntry> Found() => Entries(
            "Седжвик Р. Алгоритмы на C++. – М. : Вильямс, 2016. – 1056 с.",
            "Кормен Т. Алгоритмы: построение и анализ. – М. : Вильямс, 2013. – 1328 с.",
            Knuth,
            "Вирт Н. Алгоритмы и структуры данных. – М. : ДМК Пресс, 2010. – 272 с.");

        [Fact]
        public void BibliographyIsPlannedThenAppendedWithCitationsNumberedInTextOrder()
        {
            // Knuth already stands as source 1, so the third entry found is a duplicate.
            string path = Docx("источники", "# 1 ОСНОВНАЯ ЧАСТЬ", MergeSort, QuickSort, "# СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ", "1. " + Knuth);
            object doc = Select(path);
            List<BibliographyEntry> found = Found();
            // Entries 0 and 2 cite the quick-sort paragraph, entry 1 the merge-sort one; entry 3
            // is cited nowhere.
            var citations = new List<BibliographyCitation> { Cite(0, QuickSort), Cite(1, MergeSort), Cite(2, QuickSort) };

            string before = Text(doc);
            BibliographyPlan plan = WordIntegration.PlanBibliography(doc, found, citations);
            // Planning leaves the document text as it was.
            Assert.Equal(before, Text(doc));
            Assert.True(plan.SectionExists);
            Assert.Equal(1, plan.ExistingEntries);
            // Cited sources are numbered by where the text first cites them, uncited ones follow; Knuth is already no. 1.
            Assert.Equal(new[] { "Кормен 2 1", "Седжвик 3 1", "Вирт 4 0", "Кнут 1 1" },
                plan.Items.Select(i => i.Entry.Text.Split(' ')[0] + " " + i.Number + " " + i.Citations));
            // Three new entries and one duplicate; all three citations find their paragraphs.
            Assert.Equal(new[] { 3, 1, 3, 0 }, new[] { plan.NewCount, plan.DuplicateCount, plan.CitationsPlaced, plan.CitationsMissed });

            // Inserting applies the same plan: new numbers run 2 to 4 after the existing 1.
            BibliographyInsertResult result = WordIntegration.InsertBibliography(doc, found, citations);
            Assert.NotNull(result);
            Assert.Equal(new[] { 3, 2, 4, 1, 3, 0 }, new[] { result.Added, result.FirstNumber, result.LastNumber, result.Duplicates, result.CitationsPlaced, result.CitationsMissed });
            Assert.False(result.CreatedSection);

            // A later pick continues the numbering and joins an existing mark: "[2; 5]".
            var more = Entries("Ахо А. Компиляторы: принципы, технологии и инструментарий. – М. : Вильямс, 2008. – 1184 с.", found[3].Text);
            // One new source, numbered 5, and one already listed as 4, both cited from the
            // merge-sort paragraph.
            result = WordIntegration.InsertBibliography(doc, more, new List<BibliographyCitation> { Cite(0, MergeSort), Cite(1, MergeSort) });
            Assert.Equal(new[] { 1, 5, 1, 2 }, new[] { result.Added, result.FirstNumber, result.Duplicates, result.CitationsPlaced });

            // The merge-sort mark now holds 2, 4 and 5 in one bracket; the quick-sort mark holds 1
            // and 3.
            Assert.Equal(new[] { "1 ОСНОВНАЯ ЧАСТЬ",
                "Сортировка слиянием подробно описана в классических трудах по алгоритмам [2; 4; 5].",
                "Быстрая сортировка в среднем выполняет порядка n log n сравнений [1; 3].",
                "СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ", "1. " + Knuth,
                "2. Кормен Т. Алгоритмы: построение и анализ. – М. : Вильямс, 2013. – 1328 с.",
                "3. Седжвик Р. Алгоритмы на C++. – М. : Вильямс, 2016. – 1056 с.",
                "4. Вирт Н. Алгоритмы и структуры данных. – М. : ДМК Пресс, 2010. – 272 с.",
                "5. Ахо А. Компиляторы: принципы, технологии и инструментарий. – М. : Вильямс, 2008. – 1184 с." }, Saved(doc, path));
        }

        [Fact]
        public void NewBibliographySectionGoesBeforeTheAppendixInAlphabeticalOrder()
        {
            string path = Docx("источники-приложение", "# 1 ОСНОВНАЯ ЧАСТЬ", MergeSort, QuickSort, "# ПРИЛОЖЕНИЕ А", "Код программы.");
            object doc = Select(path);
            List<BibliographyEntry> found = Found();
            // The fourth citation names a paragraph missing from the text, so it is counted as
            // missed.
            var citations = new List<BibliographyCitation> { Cite(0, QuickSort), Cite(1, MergeSort), Cite(2, QuickSort), Cite(3, "Абзаца с таким началом в работе нет.") };

            // The extra true orders new entries alphabetically, as the saved list below shows.
            BibliographyPlan plan = WordIntegration.PlanBibliography(doc, found, citations, true);
            Assert.False(plan.SectionExists);
            // There is no source section yet, and the new one is planned before the appendix.
            Assert.True(plan.BeforeAppendix);
            Assert.Equal(new[] { 3, 1 }, new[] { plan.CitationsPlaced, plan.CitationsMissed });

            BibliographyInsertResult result = WordIntegration.InsertBibliography(doc, found, citations, null, true);
            Assert.True(result.CreatedSection && result.BeforeAppendix);
            // All four are new and numbered 1 to 4 in alphabetical order; three citations placed,
            // one missed.
            Assert.Equal(new[] { 4, 1, 4, 3, 1 }, new[] { result.Added, result.FirstNumber, result.LastNumber, result.CitationsPlaced, result.CitationsMissed });
            // The appendix heading now has a page break before it, so it starts after the new
            // section.
            Assert.Equal(-1, Com.GetInt(Com.Get(Paragraph(doc, "ПРИЛОЖЕНИЕ А"), "Format"), "PageBreakBefore"));
            // Marks follow the alphabetical numbers: merge sort cites entry 3, quick sort cites 2
            // and 4.
            Assert.Equal(new[] { "1 ОСНОВНАЯ ЧАСТЬ",
                "Сортировка слиянием подробно описана в классических трудах по алгоритмам [3].",
                "Быстрая сортировка в среднем выполняет порядка n log n сравнений [2; 4].",
                "СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ",
                "1. Вирт Н. Алгоритмы и структуры данных. – М. : ДМК Пресс, 2010. – 272 с.",
                "2. " + Knuth,
                "3. Кормен Т. Алгоритмы: построение и анализ. – М. : Вильямс, 2013. – 1328 с.",
                "4. Седжвик Р. Алгоритмы на C++. – М. : Вильямс, 2016. – 1056 с.",
                "ПРИЛОЖЕНИЕ А", "Код программы." }, Saved(doc, path));

            // An empty entry list returns null and leaves a message.
            Assert.Null(WordIntegration.InsertBibliography(Select(Docx("пусто", "Текст.")), new List<BibliographyEntry>(), null));
            Assert.Equal("Нет записей для списка.", WordIntegration.LastConnectError);
        }
    }
}
