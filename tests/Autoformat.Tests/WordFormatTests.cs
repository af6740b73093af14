/*
 * Builds small .docx files with TestDocs, opens them in the running Word, drives
 * DocumentFormatter, NormControl and WordIntegration as the panel does, then saves, reopens and
 * reads the result back through Com. The helpers address paragraphs by their 1-based Word index
 * and pages by section 1's headers and footers. Most tests end with Reopen, so the assertions see
 * what the saved file holds rather than the open document's state. Each test closes the documents
 * it opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WindowCapture.Integration;
using WindowCapture.Models;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// Formatting to a template, norm control, the title page from a .docx template and the work kind kept in the
    /// document's properties, driven as the panel calls them, on documents opened in the Word stand-in and read back
    /// from the saved .docx.
    /// </summary>
    [Collection("word")]
    public class WordFormatTests
    {
        /// <summary>
        /// Each call gets its own GUID-named folder, so two tests can use the same file name
        /// (лабораторная.docx appears twice) without one overwriting the other.
        /// </summary>
        static string NewDoc(string name, params string[] paragraphs)
        {
            string dir = Path.Combine(TestEnvironment.Root, "wordformat-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return TestDocs.MakeDocx(Path.Combine(dir, name), paragraphs);
        }

        /// <summary>
        /// Word collections are 1-based, so i = 1 is the first paragraph; each helper fetches the
        /// paragraph afresh, which keeps indexes valid after deletions shift them.
        /// </summary>
        static object Para(object doc, int i) { return Com.Call(Com.Get(doc, "Paragraphs"), "Item", i); }
        static object Font(object doc, int i) { return Com.Get(Com.Get(Para(doc, i), "Range"), "Font"); }
        static object Format(object doc, int i) { return Com.Get(Para(doc, i), "Format"); }
        static string Text(object doc) { return Com.GetString(Com.Get(doc, "Content"), "Text"); }
        /// <summary>
        /// Converts points to millimetres and rounds to 0.1 mm, so Word's float rounding does not
        /// break equality: 30 mm is about 85.04 pt, and 85.04 × 25.4 / 72 rounds back to 30.0.
        /// </summary>
        static double Mm(object setup, string side) { return Math.Round(Com.GetFloat(setup, side) * 25.4 / 72, 1); }
        /// <summary>
        /// Reads only the first section; the formatted test documents are expected to keep one
        /// section.
        /// </summary>
        static object HeaderFooter(object doc, string kind, int item) { return Com.Call(Com.Get(Com.Call(Com.Get(doc, "Sections"), "Item", 1), kind), "Item", item); }

        /// <summary>Saves the document, closes it and opens the saved file again.</summary>
        static object Reopen(object doc)
        {
            // The path is read before Close, since the document object cannot be asked for it
            // afterwards.
            string path = Com.GetString(doc, "FullName");
            Com.Call(doc, "Save");
            Com.Call(doc, "Close", 0);
            return TestDocs.Open(path);
        }

        /// <summary>Turns the empty paragraph i into a page break: what comes after it starts page 2.</summary>
        static void PageBreak(object doc, int i)
        {
            // Inserts at the paragraph's start, a collapsed range, so the paragraph's own mark
            // stays after the break.
            int at = Com.GetInt(Com.Get(Para(doc, i), "Range"), "Start");
            Com.Call(Com.Call(doc, "Range", at, at), "InsertBreak", 7);
        }

        /// <summary>Deletes paragraphs from..to with their marks; gives the text deleted.</summary>
        static string Delete(object doc, int from, int to)
        {
            // The range runs from the first paragraph's Start to the last one's End, so the
            // closing paragraph mark is deleted too and the next paragraph moves up into its
            // index.
            object range = Com.Call(doc, "Range", Com.GetInt(Com.Get(Para(doc, from), "Range"), "Start"), Com.GetInt(Com.Get(Para(doc, to), "Range"), "End"));
            string text = Com.GetString(range, "Text");
            Com.Call(range, "Delete");
            return text;
        }

        /// <summary>Puts a picture into the empty paragraph i.</summary>
        static void Picture(object doc, int i)
        {
            // One picture file per document folder, created on first use and reused by later
            // calls.
            string png = Path.Combine(Path.GetDirectoryName(Com.GetString(doc, "FullName")), "схема.png");
            if (!File.Exists(png)) using (var b = new System.Drawing.Bitmap(200, 100)) b.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            int at = Com.GetInt(Com.Get(Para(doc, i), "Range"), "Start");
            // The picture is added unlinked and saved with the document, so it survives Reopen.
            Com.Call(Com.Get(Com.Call(doc, "Range", at, at), "InlineShapes"), "AddPicture", png, false, true);
        }

        /// <summary>The «Оформить» button: options from the template (none — ГОСТ), the kind recorded in the document.</summary>
        static DocumentFormatter.Report FormatBy(object doc, FormatTemplate template)
        {
            // A null template yields the ГОСТ defaults; the kind comes from the document, so a
            // kind written earlier by WriteWorkKind changes how headings are styled.
            var options = DocumentFormatter.Options.FromTemplate(template);
            options.Kind = WordIntegration.ReadWorkKind(doc);
            return DocumentFormatter.Format(doc, options, null);
        }

        [Fact]
        public void FormattingToATemplateSetsMarginsFontsSpacingAndPageNumbers()
        {
            // The double space and the space before the full stop in the second paragraph are
            // there to be removed: the read-back text expects «компьютеры между собой.».
            object doc = TestDocs.Open(NewDoc("курсовая.docx", "ВВЕДЕНИЕ", "Сети передачи данных связывают компьютеры  между собой .",
                "ЗАКЛЮЧЕНИЕ", "Протоколы стека TCP/IP описаны в работе подробно."));
            var template = new FormatTemplate { Font = "Arial", BodySizePt = 13, LineSpacing = 1.5f, MarginRightMm = 10, PageNumberPosition = "bottom-right" };
            // No page break precedes any heading here, so the formatter finds no title page and
            // reports a warning about it.
            DocumentFormatter.Report report = FormatBy(doc, template);
            Assert.True(report.MarginsSet);
            Assert.True(report.PageNumbersSet);
            // Two body paragraphs (2 and 4) and two headings (1 and 3) are counted.
            Assert.Equal(new[] { 2, 2 }, new[] { report.Body, report.Headings });
            Assert.Contains("Титульного листа нет — первая страница оформлена как остальные", report.Warnings);

            // The margins the template does not set (left 30, top and bottom 20) are expected to
            // come from the defaults, while the right margin is the template's 10 mm.
            doc = Reopen(doc);
            object setup = Com.Get(doc, "PageSetup");
            Assert.Equal(new[] { 30.0, 10.0, 20.0, 20.0 }, new[] { Mm(setup, "LeftMargin"), Mm(setup, "RightMargin"), Mm(setup, "TopMargin"), Mm(setup, "BottomMargin") });
            Assert.Equal("ВВЕДЕНИЕ\rСети передачи данных связывают компьютеры между собой.\rЗАКЛЮЧЕНИЕ\rПротоколы стека TCP/IP описаны в работе подробно.\r", Text(doc));
            foreach (int body in new[] { 2, 4 })
            {
                Assert.Equal("Arial", Com.GetString(Font(doc, body), "Name"));
                Assert.Equal(13f, Com.GetFloat(Font(doc, body), "Size"));
                object pf = Format(doc, body);
                Assert.Equal(3, Com.GetInt(pf, "Alignment"));
                Assert.Equal(18f, Com.GetFloat(pf, "LineSpacing"));   // one and a half lines
                // FirstLineIndent is in points; dividing by 72 and multiplying by 2.54 gives
                // centimetres, so 1.25 cm is about 35.4 pt, compared to two decimals.
                Assert.Equal(1.25, Com.GetFloat(pf, "FirstLineIndent") / 72 * 2.54, 2);
            }
            // Structural headings: bold, centred, level 1; the one mid-text starts a new page, the first needs no break.
            foreach (int heading in new[] { 1, 3 })
            {
                // Word reports true as -1 in these COM properties, so -1 means bold is on.
                Assert.Equal(-1, Com.GetInt(Font(doc, heading), "Bold"));
                Assert.Equal(new[] { 1, 1 }, new[] { Com.GetInt(Format(doc, heading), "Alignment"), Com.GetInt(Format(doc, heading), "OutlineLevel") });
            }
            // The first heading already starts the document and gets no break; the mid-text
            // heading does.
            Assert.Equal(0, Com.GetInt(Format(doc, 1), "PageBreakBefore"));
            Assert.Equal(-1, Com.GetInt(Format(doc, 3), "PageBreakBefore"));
            // No title page: every page numbered, at the bottom on the right.
            Assert.Equal(0, Com.GetInt(setup, "DifferentFirstPageHeaderFooter"));
            object footer = Com.Get(HeaderFooter(doc, "Footers", 1), "Range");
            // The footer's first field is checked by its type; its alignment differs from the
            // body's justified 3 and from the centred 1 used for headings.
            Assert.Equal(33, Com.GetInt(Com.Call(Com.Get(footer, "Fields"), "Item", 1), "Type"));
            Assert.Equal(2, Com.GetInt(Com.Get(footer, "ParagraphFormat"), "Alignment"));
            Assert.Equal("", Com.GetString(Com.Get(HeaderFooter(doc, "Headers", 1), "Range"), "Text").Trim('\r'));
            Com.Call(doc, "Close", 0);
        }

        [Fact]
        public void FormattingByGostLeavesTheTitlePageAndStylesLabHeadingsByTheRecordedKind()
        {
            object doc = TestDocs.Open(NewDoc("лабораторная.docx", "Московский университет", "Лабораторная работа № 2", "",
                "ЦЕЛЬ РАБОТЫ", "Изучить работу циклов в языке C# на примерах."));
            // Paragraph 3 is the empty one; turning it into a break makes paragraphs 1 and 2 the
            // first page, which the formatter is expected to treat as a title page.
            PageBreak(doc, 3);
            Assert.True(WordIntegration.WriteWorkKind(doc, WorkKind.Lab));
            // With a title page present, the warning seen in the previous test must be absent.
            DocumentFormatter.Report report = FormatBy(doc, null);
            Assert.DoesNotContain("Титульного листа нет — первая страница оформлена как остальные", report.Warnings);

            doc = Reopen(doc);
            // The right margin of 15 mm is the ГОСТ value, since no template is given.
            Assert.Equal(15.0, Mm(Com.Get(doc, "PageSetup"), "RightMargin"));
            // The title page keeps its own look.
            Assert.Equal(10f, Com.GetFloat(Font(doc, 1), "Size"));
            // Paragraph 1's 10 pt size and paragraph 2's left alignment are what the document had
            // before formatting, so unchanged values prove the title page was skipped.
            Assert.Equal(0, Com.GetInt(Format(doc, 2), "Alignment"));
            // A lab heading: centred, capitals, 16 pt; the body by ГОСТ: Times New Roman 14, one and a half lines.
            Assert.Equal(1, Com.GetInt(Format(doc, 4), "Alignment"));
            Assert.Equal(0f, Com.GetFloat(Format(doc, 4), "FirstLineIndent"));
            Assert.Equal(16f, Com.GetFloat(Font(doc, 4), "Size"));
            Assert.Equal(-1, Com.GetInt(Font(doc, 4), "AllCaps"));
            Assert.Equal("Times New Roman", Com.GetString(Font(doc, 5), "Name"));
            Assert.Equal(new[] { 14f, 18f }, new[] { Com.GetFloat(Font(doc, 5), "Size"), Com.GetFloat(Format(doc, 5), "LineSpacing") });
            // The title page goes without a number, the rest get it in the middle of the footer.
            Assert.Equal(-1, Com.GetInt(Com.Get(doc, "PageSetup"), "DifferentFirstPageHeaderFooter"));
            object footer = Com.Get(HeaderFooter(doc, "Footers", 1), "Range");
            Assert.Equal(1, Com.GetInt(Com.Get(footer, "Fields"), "Count"));
            Assert.Equal(1, Com.GetInt(Com.Get(footer, "ParagraphFormat"), "Alignment"));
            Assert.Equal("", Com.GetString(Com.Get(HeaderFooter(doc, "Footers", 2), "Range"), "Text").Trim('\r'));
            Com.Call(doc, "Close", 0);

            // A title page whose last line ends with the break: that line starts on page one and stays as it was.
            doc = TestDocs.Open(NewDoc("реферат.docx", "Московский университет", "Реферат по дисциплине «Программирование» на тему «Циклы в языке C#».", "ВВЕДЕНИЕ", "Изучить работу циклов в языке C# на примерах."));
            // End - 1 is just before paragraph 2's mark, so the break ends that paragraph's text
            // instead of forming its own paragraph.
            int end = Com.GetInt(Com.Get(Para(doc, 2), "Range"), "End") - 1;
            Com.Call(Com.Call(doc, "Range", end, end), "InsertBreak", 7);
            FormatBy(doc, null);
            // The line that carries the break must still count as part of the title page and keep
            // its size.
            Assert.Equal(10f, Com.GetFloat(Font(doc, 2), "Size"));
            Com.Call(doc, "Close", 0);
        }

        [Fact]
        public void NormControlFindsAWrongFontAndABrokenFigureNumberAndFormattingFixesThem()
        {
            object doc = TestDocs.Open(NewDoc("отчёт.docx", "Московский университет", "", "ВВЕДЕНИЕ",
                "Сеть предприятия изображена на рисунке 1 ниже.", "Схема базы данных приведена на рисунке 2 ниже.",
                "", "Рисунок 1 – Схема сети", "", "Рисунок 2 – Структура базы данных"));
            // Paragraph 2 becomes the break, so the body starts on page 2 after the one-line title
            // page.
            PageBreak(doc, 2);
            Picture(doc, 6);
            Picture(doc, 8);
            FormatBy(doc, null);
            // The first check runs on a freshly formatted document and must find nothing, so any
            // later finding comes from the edits below.
            NormControl.Result clean = NormControl.Check(doc, null, null, WorkKind.Unknown);
            Assert.Empty(clean.Findings);

            // The first figure goes with the text about it, its number stays on the second; one paragraph gets Arial.
            Assert.Equal("Сеть предприятия изображена на рисунке 1 ниже.\r", Delete(doc, 4, 4));
            // After the first delete, paragraphs 5 and 6 are the first picture and its caption;
            // the inline picture reads as "/" in the range text.
            Assert.Equal("/\rРисунок 1 – Схема сети\r", Delete(doc, 5, 6));
            Com.Set(Font(doc, 4), "Name", "Arial");
            Com.Set(Font(doc, 6), "Name", "Arial");

            NormControl.Result report = NormControl.Check(doc, null, null, WorkKind.Unknown);
            Assert.Equal("по ГОСТ 7.32-2017", report.Rules);
            Assert.Same(doc, report.Document);
            // Codes are sorted before comparing because the order of findings is not part of the
            // contract; the two Arial paragraphs give one body finding and one caption finding,
            // and the caption now reading «Рисунок 2» first gives the gap.
            Assert.Equal(new[] { "body.font", "caption.font", "figure.gap" }, report.Findings.Select(f => f.Code).OrderBy(c => c).ToArray());
            Assert.Equal(3, report.Errors);
            NormControl.Finding font = report.Findings.Single(f => f.Code == "body.font");
            Assert.Equal("Шрифт «Arial», нужен «Times New Roman»", font.Message);
            Assert.True(font.Formatting);
            // The finding's Start and End must cover the body paragraph set to Arial, the one
            // still referring to figure 2.
            Assert.Equal("Схема базы данных приведена на рисунке 2 ниже.", Com.GetString(Com.Call(doc, "Range", font.Start, font.End), "Text").TrimEnd('\r'));
            NormControl.Finding gap = report.Findings.Single(f => f.Code == "figure.gap");
            Assert.Equal("Нумерация рисунков начинается с 2, а не с 1", gap.Message);
            Assert.Equal(NormControl.CatFigures, gap.Category);

            // «Исправить»: the document is formatted and checked again.
            DocumentFormatter.Report fixedUp = FormatBy(doc, null);
            // One figure is renumbered from 2 to 1 and one text reference follows it, the sentence
            // about «рисунке 2».
            Assert.Equal(new[] { 1, 1 }, new[] { fixedUp.FiguresRenumbered, fixedUp.ReferencesFixed });
            NormControl.Result after = NormControl.Check(doc, null, null, WorkKind.Unknown);
            Assert.Empty(after.Findings);
            doc = Reopen(doc);
            // The remaining picture, its caption and the reference all read 1 after the fix.
            Assert.Contains("Схема базы данных приведена на рисунке 1 ниже.\r/\rРисунок 1 – Структура базы данных\r", Text(doc));
            Com.Call(doc, "Close", 0);
        }

        [Fact]
        public void TitlePageFromADocxTemplateIsFilledInAndReplacedOnTheNextInsert()
        {
            // «%GR|OUP%» is split into two runs, so the insert must find a placeholder that spans
            // runs.
            string template = NewDoc("титул.docx", "Московский технический университет", "ОТЧЁТ", "о выполнении лабораторной работы № %WORKNUMBER%",
                "по дисциплине «%DISCIPLINE%»", "на тему «%TOPIC%»", "", "Выполнил: студент группы %GR|OUP%", "%STUDENT%", "Проверил:", "%TEACHER%", "", "Москва %YEAR%");
            object sample = TestDocs.Open(template);
            // The template's own look is set here, bold first line and all lines centred, to check
            // later that it travels into the document.
            Com.Set(Font(sample, 1), "Bold", -1);
            Com.Set(Com.Get(Com.Get(sample, "Content"), "ParagraphFormat"), "Alignment", 1);
            Com.Call(sample, "Save");
            Com.Call(sample, "Close", 0);

            object doc = TestDocs.Open(NewDoc("лабораторная.docx", "ЦЕЛЬ РАБОТЫ", "Изучить циклы."));
            // InsertTitlePage works on the selected document, so the test points the selection at
            // the open one.
            WordIntegration.SelectedDocument = new WordDocumentInfo { Name = "лабораторная.docx", DocumentObject = doc };
            var values = new Dictionary<string, string> { { "%WORKNUMBER%", "3" }, { "%DISCIPLINE%", "" }, { "%TOPIC%", "Циклы" },
                { "%GROUP%", "ИС-21" }, { "%STUDENT%", "Иванов Иван Иванович" }, { "%TEACHER%", "Петрова А. А." }, { "%YEAR%", "2025" } };
            // The second insert, with a new topic, must replace the first title instead of adding
            // another, as the exact text check after Reopen shows.
            Assert.True(WordIntegration.InsertTitlePage(template, values));
            values["%TOPIC%"] = "Массивы";
            Assert.True(WordIntegration.InsertTitlePage(template, values));
            // A missing template file gives false and leaves the document as the second insert
            // left it.
            Assert.False(WordIntegration.InsertTitlePage(Path.Combine(Path.GetDirectoryName(template), "нет.docx"), values));

            doc = Reopen(doc);
            // The empty discipline leaves no «по дисциплине «»» line, the group's hyphen does not break, the page ends the title.
            const string title = "Московский технический университет\rОТЧЁТ\rо выполнении лабораторной работы № 3\r\rна тему «Массивы»\r\r" +
                "Выполнил: студент группы ИС\u001E21\rИванов Иван Иванович\rПроверил:\rПетрова А. А.\r\rМосква 2025\r";
            Assert.Equal(title + "\fЦЕЛЬ РАБОТЫ\rИзучить циклы.\r", Text(doc));
            // The bookmark that marks the title for the formatter, norm control and the next insert is kept in the file.
            Assert.Equal(title + "\f", Com.GetString(Com.Get(Com.Call(Com.Get(doc, "Bookmarks"), "Item", "AF_TitlePage"), "Range"), "Text"));
            // The template's look comes along: the first line bold, all lines centred; the body keeps its own.
            Assert.Equal(new[] { -1, 0 }, new[] { Com.GetInt(Font(doc, 1), "Bold"), Com.GetInt(Font(doc, 2), "Bold") });
            Assert.Equal(new[] { 1, 1, 0 }, new[] { Com.GetInt(Format(doc, 1), "Alignment"), Com.GetInt(Format(doc, 12), "Alignment"), Com.GetInt(Format(doc, 13), "Alignment") });
            // Information with argument 3 must read 1 for the last title line and 2 for the first
            // body line, matching the break after the title.
            Assert.Equal(1, Com.GetInt(Com.Get(Para(doc, 12), "Range"), "Information", 3));
            Assert.Equal(2, Com.GetInt(Com.Get(Para(doc, 13), "Range"), "Information", 3));
            Com.Call(doc, "Close", 0);
        }

        [Fact]
        public void WorkKindAndPropertiesAreWrittenIntoTheDocumentAndReadBack()
        {
            object doc = TestDocs.Open(NewDoc("практика.docx", "Введение", "Текст отчёта о прохождении практики."));
            object props = Com.Get(doc, "CustomDocumentProperties");
            Assert.Equal(WorkKind.Unknown, WordIntegration.ReadWorkKind(doc));
            Assert.Null(WordIntegration.ReadDocProperty(doc, "AutoformatTopic"));
            // Writing Unknown is refused and adds no property, as the zero count confirms.
            Assert.False(WordIntegration.WriteWorkKind(doc, WorkKind.Unknown));
            Assert.Equal(0, Com.GetInt(props, "Count"));

            // A number property of the same name gives way to a string one; names match in any case.
            Com.Call(props, "Add", "AutoformatWorkKind", false, 1, 5);
            // The existing number property of the same name is expected to end up as a string
            // property, as the type check after Reopen shows.
            Assert.True(WordIntegration.WriteWorkKind(doc, WorkKind.Practice));
            Assert.True(WordIntegration.WriteDocProperty(doc, "AutoformatTopic", "Сети"));
            Assert.True(WordIntegration.WriteDocProperty(doc, "autoformattopic", "Сети предприятия"));
            // A null value is written as an empty string, which is what reading it back gives.
            Assert.True(WordIntegration.WriteDocProperty(doc, "AutoformatNumber", null));

            doc = Reopen(doc);
            props = Com.Get(doc, "CustomDocumentProperties");
            Assert.Equal(WorkKind.Practice, WordIntegration.ReadWorkKind(doc));
            Assert.Equal("Сети предприятия", WordIntegration.ReadDocProperty(doc, "AUTOFORMATTOPIC"));
            // The differently cased writes updated one property: exactly three names remain, and
            // «AutoformatTopic» keeps its first spelling.
            Assert.Equal("", WordIntegration.ReadDocProperty(doc, "AutoformatNumber"));
            Assert.Equal(new[] { "AutoformatTopic", "AutoformatNumber", "AutoformatWorkKind" }.OrderBy(n => n),
                Enumerable.Range(1, Com.GetInt(props, "Count")).Select(i => Com.GetString(Com.Get(props, "Item", i), "Name")).OrderBy(n => n));
            // All three properties, including the one first added as a number, read back with the
            // same type.
            Assert.All(Enumerable.Range(1, 3), i => Assert.Equal(4, Com.GetInt(Com.Get(props, "Item", i), "Type")));

            // The recorded kind words the standard title page: a practice report, its kind from the discipline.
            WordIntegration.SelectedDocument = new WordDocumentInfo { Name = "практика.docx", DocumentObject = doc };
            // No %WORKNUMBER% or %TOPIC% is given; the practice kind recorded above decides the
            // wording, turning the discipline into «по учебной практике» and the teacher line into
            // «Руководитель практики».
            Assert.True(WordIntegration.InsertStandardTitlePage(new Dictionary<string, string> {
                { "%DISCIPLINE%", "Учебная практика" }, { "%STUDENT%", "Иванов И. И." }, { "%TEACHER%", "Петрова А. А." }, { "%YEAR%", "2025" } }));
            string text = Text(doc);
            Assert.Contains("ОТЧЁТ\rпо учебной практике\r", text);
            Assert.Contains("Руководитель практики: Петрова А. А.\r", text);
            Assert.DoesNotContain("по дисциплине", text);
            Com.Call(doc, "Close", 0);
        }
    }
}
