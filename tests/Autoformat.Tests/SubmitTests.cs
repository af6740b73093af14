/*
 * Drives the ready check, its fixes, submission and the reveal of a finding's place, against
 * documents opened in the running Word through TestDocs. CourseWork builds a course work with
 * headings, two pictures captioned 2 then 1 and no contents; each test runs ReadyCheck, applies
 * the suggested fix and checks again to see the item turn Good. The submit tests first write
 * courses.json through Book, which repoints CourseStore, then call Read, Suggest, NamingRule.Build
 * and Submit in that order. The reveal test compares Word's Selection with the offsets a finding
 * records.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using WindowCapture.Integration;
using WindowCapture.Models;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// «Готово к сдаче?» and «Сдать» on a document in the Word stand-in: the ready check and its fixes, submission into
    /// «Сдача» under the naming rule, and showing a finding's place in Word. The calls are made as SubmitView makes them.
    /// </summary>
    [Collection("word")]
    public class SubmitTests
    {
        /// <summary>
        /// A GUID suffix gives each call its own folder, so one test's «Сдача» folder and
        /// courses.json never meet another's.
        /// </summary>
        static string NewFolder(string name)
        {
            string dir = Path.Combine(TestEnvironment.Root, name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Paragraphs.Item counts from 1, as in Word's object model, so i is the paragraph's
        /// position in the list given to MakeDocx.
        /// </summary>
        static object Para(object doc, int i) => Com.Get(Com.Call(Com.Get(doc, "Paragraphs"), "Item", i), "Range");

        /// <summary>
        /// Word joins paragraphs in Content.Text with \r, which the prefix and offset asserts below
        /// rely on.
        /// </summary>
        static string Text(object doc) => Com.GetString(Com.Get(doc, "Content"), "Text");

        /// <summary>
        /// A course work with headings (Heading 1) and two pictures whose captions go 2, then 1; the text refers to
        /// both; no contents. Pictures stand in the empty paragraphs above their captions.
        /// </summary>
        static object CourseWork(string dir)
        {
            // Paragraphs 4 and 6 are left empty to take the pictures, each standing above its
            // caption; the text cites figure 2 before figure 1, as the captions run.
            string path = TestDocs.MakeDocx(Path.Combine(dir, "курсовая.docx"),
                "ВВЕДЕНИЕ", "Схема показана на рисунок 2, а график — на рисунок 1.", "1 Теория", "",
                "Рисунок 2 – Схема", "", "Рисунок 1 – График", "ЗАКЛЮЧЕНИЕ", "Итоги работы.");
            string png = Path.Combine(dir, "рисунок.png");
            // Written to disk because AddPicture takes a file name, not a bitmap.
            using (var bitmap = new Bitmap(40, 30)) bitmap.Save(png, ImageFormat.Png);
            object doc = TestDocs.Open(path);
            // Paragraphs 1, 3 and 8 are ВВЕДЕНИЕ, «1 Теория» and ЗАКЛЮЧЕНИЕ.
            foreach (int i in new[] { 1, 3, 8 }) Com.Set(Para(doc, i), "Style", -2);   // wdStyleHeading1
            foreach (int i in new[] { 4, 6 })
            {
                // Start is read afresh for each paragraph, because the picture inserted into
                // paragraph 4 shifts the offsets of everything after it.
                int at = Com.GetInt(Para(doc, i), "Start");
                // The empty range at the paragraph start places the picture inline there; the two
                // booleans fill AddPicture's LinkToFile and SaveWithDocument.
                Com.Call(Com.Get(doc, "InlineShapes"), "AddPicture", png, false, true, Com.Call(doc, "Range", at, at));
            }
            return doc;
        }

        /// <summary>
        /// Every check in these tests runs as for a course work, with null as the last argument.
        /// </summary>
        static ReadyCheck.Report Check(object doc) => ReadyCheck.Run(doc, WorkKind.Course, null);

        [Fact]
        public void ReadyCheckListsMissingContentsAndInsertAndUpdateContentsMendThem()
        {
            object doc = CourseWork(NewFolder("toc"));
            ReadyCheck.Report report = Check(doc);
            // The contents item is found by its code; it must be Bad, offer the insert action and
            // appear in Auto, the list of items the program can mend.
            ReadyCheck.Item toc = report.Find(ReadyCheck.CodeToc);
            Assert.Equal(ReadyCheck.Level.Bad, toc.Level);
            Assert.Equal("В документе нет содержания", toc.Message);
            Assert.Equal(ReadyCheck.ActionInsertToc, toc.Action);
            Assert.Contains(toc, report.Auto);
            // The summary leaves what the program mends itself out of the work left to the person.
            Assert.DoesNotContain(toc, new WindowCapture.UI.SubmitView.Summary { Report = report }.Resolve().Human);
            // While a Bad item remains the summary is not the ready message.
            Assert.NotEqual("Готово к сдаче", report.Summary());

            // A null result is what a successful insert is expected to return; UpdateContents
            // below is checked the same way.
            Assert.Null(ReadyCheck.InsertContents(doc, null));
            // The contents go at the very start of the document under the СОДЕРЖАНИЕ title.
            Assert.StartsWith("СОДЕРЖАНИЕ\r", Text(doc));
            toc = Check(doc).Find(ReadyCheck.CodeToc);
            Assert.Equal(ReadyCheck.Level.Good, toc.Level);

            // A heading added after the contents were built: the contents are stale until updated.
            int at = Text(doc).LastIndexOf("ЗАКЛЮЧЕНИЕ", StringComparison.Ordinal);
            // Setting Text on an empty range just before ЗАКЛЮЧЕНИЕ inserts a new paragraph there;
            // the next check names it in its message.
            Com.Set(Com.Call(doc, "Range", at, at), "Text", "2 Практика\r");
            toc = Check(doc).Find(ReadyCheck.CodeToc);
            Assert.Equal(ReadyCheck.Level.Bad, toc.Level);
            Assert.Equal("Содержание устарело: нет «2 Практика»", toc.Message);
            Assert.Equal(ReadyCheck.ActionUpdateToc, toc.Action);

            // Once updated, the contents list the new paragraph and the item is Good again.
            Assert.Null(ReadyCheck.UpdateContents(doc));
            Assert.Equal(ReadyCheck.Level.Good, Check(doc).Find(ReadyCheck.CodeToc).Level);
        }

        [Fact]
        public void ReadyCheckListsFiguresOutOfOrderAndRenumberMendsCaptionsAndReferences()
        {
            object doc = CourseWork(NewFolder("figures"));
            // Captions running 2 then 1 raise two faults in one message: numbering does not start
            // at 1, and 1 follows 2.
            ReadyCheck.Item figures = Check(doc).Find(ReadyCheck.CodeFigures);
            Assert.Equal(ReadyCheck.Level.Bad, figures.Level);
            Assert.Equal("2 рисунка: нумерация начинается с 2; нарушен порядок: после 2 идёт 1", figures.Message);
            Assert.Equal(ReadyCheck.ActionRenumberFigures, figures.Action);
            // Places lists each caption in document order, labelled by its current number.
            Assert.Equal(new[] { "Рисунок 2", "Рисунок 1" }, figures.Places.Select(p => p.Label));

            // false selects figures; the call with true at the end of the test selects tables.
            ReadyCheck.RenumberResult renumbered = ReadyCheck.Renumber(doc, false);
            Assert.Null(renumbered.Problem);
            // Two captions found, both changed, and two references in the body text rewritten to
            // match.
            Assert.Equal(new[] { 2, 2, 2 }, new[] { renumbered.Captions, renumbered.Changed, renumbered.References });
            string text = Text(doc);
            // Each reference follows its caption: the scheme's caption became 1, so the reference
            // to it did too.
            Assert.Contains("Схема показана на рисунок 1, а график — на рисунок 2.", text);
            Assert.True(text.IndexOf("Рисунок 1 – Схема", StringComparison.Ordinal) < text.IndexOf("Рисунок 2 – График", StringComparison.Ordinal));
            figures = Check(doc).Find(ReadyCheck.CodeFigures);
            Assert.Equal(ReadyCheck.Level.Good, figures.Level);
            // A second renumber finds nothing to change and says so through Summary.
            Assert.Equal("Рисунки уже пронумерованы по порядку", ReadyCheck.Renumber(doc, false).Summary(false));

            // Tables: no captions at all, so nothing is renumbered and the reason is given.
            Assert.Equal("Подписей таблиц не нашлось", ReadyCheck.Renumber(doc, true).Problem);
        }

        /// <summary>A course book with this profile in a fresh courses.json, loaded back as SubmitView.GoSubmit loads it.</summary>
        static CourseBook Book(string dir, StudentProfile profile)
        {
            // FilePath is static, so every later CourseStore call, Submit's included, works on
            // this folder's file.
            CourseStore.FilePath = Path.Combine(dir, "courses.json");
            var book = CourseStore.Load();
            book.Profile = profile;
            book.Courses.Add(new Course { Name = "Базы данных", Short = "БД" });
            Assert.True(CourseStore.Save(book));
            // Loaded again and not returned as built, so the test uses what the file really holds.
            return CourseStore.Load();
        }

        [Fact]
        public void SubmitWritesDocxAndPdfIntoTheSubmitFolderUnderTheRuleName()
        {
            string dir = NewFolder("submit");
            // Last, first and middle name plus group fill every field the default rule asks for;
            // the profile in the next test lacks the group.
            CourseBook book = Book(dir, new StudentProfile { LastName = "Иванов", FirstName = "Иван", MiddleName = "Петрович", Group = "ИС-21" });
            object doc = TestDocs.Open(TestDocs.MakeDocx(Path.Combine(dir, "работа.docx"), "Лабораторная работа № 3", "Цель работы: изучить запросы."));
            // The course as InsertPanel writes it from the plan (InsertPanel.Insert.cs), and the number beside it.
            Assert.True(WordIntegration.WriteDocProperty(doc, "AutoformatCourseName", "Базы данных"));
            Assert.True(WordIntegration.WriteDocProperty(doc, "AutoformatNumber", "3"));

            // Writing the two properties leaves the document unsaved, while it still has the path
            // it was opened from.
            WordSubmit.Facts facts = WordSubmit.Read(doc);
            Assert.True(facts.HasPath);
            Assert.False(facts.Saved);
            // Suggest ties the course property to the book's course, so the very same Course
            // instance comes back, with the default rule for a lab.
            WordSubmit.Suggestion suggestion = WordSubmit.Suggest(facts, "", WorkKind.Lab, book);
            Assert.Same(book.Courses[0], suggestion.Course);
            Assert.Equal(CourseStore.DefaultNamingRule, suggestion.Rule);
            Assert.Empty(NamingRule.Missing(suggestion.Rule, suggestion.Values));
            string name = NamingRule.Build(suggestion.Rule, suggestion.Values, book.NamingLatin, book.NamingKeepSpaces);
            // The built name joins last name, initials, the course's short name and the kind with
            // number 3, separated by underscores.
            Assert.Equal("Иванов_ИП_БД_ЛР3", name);

            // LimitBytes is derived from the book; the plan otherwise carries only the base name.
            WordSubmit.Outcome outcome = WordSubmit.Submit(doc, new WordSubmit.Plan { BaseName = name, LimitBytes = WordSubmit.LimitBytes(book) }, null);
            Assert.True(outcome.Ok, outcome.Error);
            // The files go into a «Сдача» folder beside the document, in the order .docx then
            // .pdf.
            string folder = Path.Combine(dir, "Сдача");
            Assert.Equal(folder, outcome.Folder);
            Assert.Equal(new[] { Path.Combine(folder, name + ".docx"), Path.Combine(folder, name + ".pdf") }, outcome.Files.Select(f => f.Path));
            // Submit saves the document itself, and Word's Saved flag confirms it.
            Assert.True(outcome.SavedDocument);
            Assert.True(Convert.ToBoolean(Com.Get(doc, "Saved")));
            string reason;
            // The submitted .docx holds the document's two paragraphs; \r is dropped so the
            // compare ignores how lines end.
            Assert.Equal("Лабораторная работа № 3\nЦель работы: изучить запросы.", DocxText.Read(outcome.Files[0].Path, out reason).Replace("\r", ""));
            // The second file is checked to be a PDF by IsPdf, not only by its extension.
            Assert.True(WordSubmit.IsPdf(outcome.Files[1].Path));
            // Each reported size equals the file's length on disk.
            Assert.All(outcome.Files, f => Assert.Equal(new FileInfo(f.Path).Length, f.Bytes));

            // Again: the files made by this work are replaced, not renamed.
            WordSubmit.Outcome again = WordSubmit.Submit(doc, new WordSubmit.Plan { BaseName = name }, null);
            // The same base name is kept on the second submit: the earlier files are marked
            // Replaced and a note says so.
            Assert.Equal(name, again.BaseName);
            Assert.All(again.Files, f => Assert.True(f.Replaced));
            Assert.Contains("Прежние файлы с тем же именем заменены", again.Notes);
        }

        [Fact]
        public void SubmitReportsAMissingProfileFieldAndADocumentWithoutAFile()
        {
            string dir = NewFolder("missing");
            // Only last and first name, so the group that the course-work rule needs is missing.
            CourseBook book = Book(dir, new StudentProfile { LastName = "Петрова", FirstName = "Анна" });
            object doc = TestDocs.Open(TestDocs.MakeDocx(Path.Combine(dir, "курсовая.docx"), "Курсовая работа", "Текст."));
            WordSubmit.Suggestion suggestion = WordSubmit.Suggest(WordSubmit.Read(doc), "", WorkKind.Course, book);
            // A course work gets the major-work default rule, not the lab one.
            Assert.Equal(CourseStore.DefaultNamingRuleMajor, suggestion.Rule);
            Assert.Equal(new[] { "Группа" }, NamingRule.Missing(suggestion.Rule, suggestion.Values));
            // NeededFields takes no book, so it must read the profile from the courses.json last
            // saved; the empty profile saved next shows this.
            Assert.Equal(new[] { "Группа" }, WordSubmit.NeededFields(doc, WorkKind.Course, ""));

            book.Profile = new StudentProfile();
            Assert.True(CourseStore.Save(book));
            // The middle name is not asked for: an empty profile lacks only last name, first name
            // and group.
            Assert.Equal(new[] { "Фамилия", "Имя", "Группа" }, WordSubmit.NeededFields(doc, WorkKind.Course, ""));

            // A base name of only whitespace is refused with a message before any file is written.
            Assert.Equal("Имя файла пустое — заполните поля правила", WordSubmit.Submit(doc, new WordSubmit.Plan { BaseName = " " }, null).Error);
            // A document made with Documents.Add has never been saved, so it has no path for
            // Submit to work from.
            object unsaved = Com.Call(Com.Get(TestDocs.Word, "Documents"), "Add");
            WordSubmit.Outcome outcome = WordSubmit.Submit(unsaved, new WordSubmit.Plan { BaseName = "Петрова_А" }, null);
            Assert.False(outcome.Ok);
            Assert.Equal("Документ ещё не сохранён в файл. Сохраните его в Word (Ctrl+S) и нажмите «Сдать» снова", outcome.Error);
            // Neither failed submit created the «Сдача» folder.
            Assert.False(Directory.Exists(Path.Combine(dir, "Сдача")));
        }

        [Fact]
        public void RevealSelectsTheFindingsPlaceInWord()
        {
            string dir = NewFolder("reveal");
            object doc = TestDocs.Open(TestDocs.MakeDocx(Path.Combine(dir, "отчёт.docx"),
                "Отчёт по практике", "ВВЕДЕНИЕ", "Текст с  двойным пробелом внутри строки.", "Второй абзац работы."));
            // The first page is the title page, which norm control leaves out.
            Com.Set(Com.Get(Para(doc, 2), "ParagraphFormat"), "PageBreakBefore", true);
            // The Selection object is read once; its Start and End are read again after each
            // reveal.
            object selection = Com.Get(Com.Get(doc, "ActiveWindow"), "Selection");
            NormControl.Result result = NormControl.Check(doc, null, null);
            NormControl.Finding found = result.Findings.Single(f => f.Code == "space.double");
            // The finding's offsets cover exactly the two spaces, measured in Content.Text.
            int spaces = Text(doc).IndexOf("  ", StringComparison.Ordinal);
            Assert.Equal(new[] { spaces, spaces + 2 }, new[] { found.Start, found.End });

            // Null means the place was selected without a warning.
            Assert.Null(NormControl.Reveal(doc, found));
            Assert.Equal(new[] { found.Start, found.End }, new[] { Com.GetInt(selection, "Start"), Com.GetInt(selection, "End") });

            // The text moved since the check: the place is still selected, with a warning.
            Com.Call(Com.Call(doc, "Range", 0, 0), "InsertBefore", "Новое начало. ");
            Assert.Equal("Документ меняли после проверки — место могло сместиться. Запустите нормоконтроль ещё раз.", NormControl.Reveal(doc, found));
            // The stored offsets are selected unchanged even though the text under them has moved.
            Assert.Equal(new[] { found.Start, found.End }, new[] { Com.GetInt(selection, "Start"), Com.GetInt(selection, "End") });
            // A default Finding has no place in the text, so Reveal answers with a message.
            Assert.Equal("У этого пункта нет места в тексте — он о документе целиком", NormControl.Reveal(doc, new NormControl.Finding()));

            // A place of the ready check known only by its text is found first, then selected.
            var place = new ReadyCheck.Place { Needle = "Второй абзац работы.", Label = "абзац" };
            // Show finds the first match of Needle, writes its Start and End into the place, then
            // selects that span.
            Assert.Null(ReadyCheck.Show(doc, place));
            int start = Text(doc).IndexOf(place.Needle, StringComparison.Ordinal);
            Assert.Equal(new[] { start, start + place.Needle.Length }, new[] { place.Start, place.End });
            Assert.Equal(new[] { place.Start, place.End }, new[] { Com.GetInt(selection, "Start"), Com.GetInt(selection, "End") });
        }
    }
}
