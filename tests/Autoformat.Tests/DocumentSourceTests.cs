/*
 * Tests four parts through their public static members: snapshot history (save, list and load),
 * reading text from .docx files and assignments, analysing a title page and building a template
 * from it, and the Explorer shell menu entry. Before each test uses a part, it points that part's
 * static location (SnapshotHistory.Dir, StorageDirectory or ClassesRoot) at a fresh folder or
 * registry key. This way no run sees files or entries left by another. The sample documents come
 * from TestDocs.MakeDocx, one paragraph per string.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security;
using Microsoft.Win32;
using WindowCapture.App;
using WindowCapture.Integration;
using WindowCapture.Models;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>Snapshot history, .docx readers, the title page template builder and the Explorer menu entry.</summary>
    public class DocumentSourceTests
    {
        /// <summary>
        /// A Guid in "N" format is 32 hex digits with no hyphens, so every call gives a new folder
        /// under TestEnvironment.Root and repeated runs never share one.
        /// </summary>
        static string NewFolder(string name)
        {
            string dir = Path.Combine(TestEnvironment.Root, name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void SnapshotHistorySavesListsAndLoadsAnEntry()
        {
            SnapshotHistory.Dir = NewFolder("history");
            var shape = new[] { new PointF(0, 0), new PointF(40, 0), new PointF(40, 30), new PointF(0, 30) };
            SnapshotHistory.Save(new SnapshotHistory.Snapshot
            {
                Source = new Bitmap(40, 30), Result = new Bitmap(20, 10),
                PathPoints = shape, PathTypes = new byte[] { 0, 1, 1, 129 }, FillMode = FillMode.Winding, Rectangular = true,
                MarksJson = "{\"Crop\":[1,2,30,20]}", MarkCount = 2, Captured = DateTime.Now, Saved = DateTime.Now
            });
            // The assertion expects WaitIdle to return true within 10000 ms before List is read,
            // so the saved entry is in place when the test checks for it.
            Assert.True(SnapshotHistory.WaitIdle(10000));

            SnapshotHistory.Entry entry = Assert.Single(SnapshotHistory.List());
            Assert.True(SnapshotHistory.IsValidId(entry.Id));
            // Width and Height come from the 40×30 source, ResultWidth and ResultHeight from the
            // 20×10 result, and Marks from MarkCount 2.
            Assert.Equal(new[] { 40, 30, 20, 10, 2 }, new[] { entry.Width, entry.Height, entry.ResultWidth, entry.ResultHeight, entry.Marks });
            Assert.True(File.Exists(entry.ResultPath));

            // A Record is disposable and holds the loaded source bitmap, so it is released when
            // the block ends.
            using (SnapshotHistory.Record record = SnapshotHistory.Load(entry.Id))
            {
                // The crop comes back as the array stored in MarksJson.
                Assert.Equal(new[] { 1, 2, 30, 20 }, record.Marks.Crop);
                Assert.Equal(shape, record.Shape.PathPoints);
                Assert.Equal(FillMode.Winding, record.Shape.FillMode);
                Assert.Equal(new Size(40, 30), record.Source.Size);
            }
            // An id with a parent-folder prefix is refused with ArgumentException, even though the
            // plain id loads.
            Assert.Throws<ArgumentException>(() => SnapshotHistory.Load("../" + entry.Id));
        }

        [Fact]
        public void DocxTextReadsTheParagraphsOfADocx()
        {
            string dir = NewFolder("docx");
            // The pipe does not show up in the text read back, as the assertion below shows.
            string path = TestDocs.MakeDocx(Path.Combine(dir, "методичка.docx"), "Лабораторная работа № 1", "", "Цель: изучить| циклы.");
            string reason;
            // The empty middle paragraph is dropped, and the rest are joined by line breaks once
            // "\r" is removed.
            Assert.Equal("Лабораторная работа № 1\nЦель: изучить циклы.", DocxText.Read(path, out reason).Replace("\r", ""));
            Assert.Null(reason);

            Assert.Null(DocxText.Read(Path.Combine(dir, "нет.docx"), out reason));
            Assert.Equal("Файл не найден.", reason);
            // A document whose only paragraph is a single space counts as having no text.
            Assert.Null(DocxText.Read(TestDocs.MakeDocx(Path.Combine(dir, "пустой.docx"), " "), out reason));
            Assert.Equal("В документе не нашлось текста.", reason);
        }

        [Fact]
        public void AssignmentSourceReadsADocxAndRefusesOneWithoutATask()
        {
            string dir = NewFolder("assignment");
            string path = TestDocs.MakeDocx(Path.Combine(dir, "задание.docx"), "Задание: напишите программу,", "которая сортирует массив.");
            AssignmentSource source = AssignmentSource.Read(path);
            Assert.Equal("Задание: напишите программу,\nкоторая сортирует массив.", source.Text.Replace("\r", "").Trim());
            Assert.Empty(source.Images);

            // A heading alone ("Задание 1") is not enough, so Read throws IOException with the
            // message checked below.
            var error = Assert.Throws<IOException>(() => AssignmentSource.Read(TestDocs.MakeDocx(Path.Combine(dir, "мало.docx"), "Задание 1")));
            Assert.Equal("В документе не найдено задание.", error.Message);
        }

        [Fact]
        public void TitlePageTemplateIsAnalysedAndMarkedUp()
        {
            string[] lines = { "№ 3", "по дисциплине «Основы программирования»", "Тема: Циклы", "Выполнил: студент группы ИС-21",
                               "Иванов Иван Иванович", "Проверил: Петрова Анна Андреевна", "Москва 2025" };
            // The lines are joined with "\r", the paragraph separator the analyser splits on.
            TitlePageTemplateAnalysis analysis = TitlePageTemplateBuilder.AnalyzeLocally(string.Join("\r", lines));
            // Fields() lists the student before the group, although the group's line comes first
            // in the page.
            Assert.Equal(new[] { "3", "Основы программирования", "Циклы", "Иванов Иван Иванович", "ИС-21", "Петрова Анна Андреевна", "2025" },
                analysis.Fields().Select(f => f.Slot.Value).ToArray());
            // Student.Line keeps the whole line, while the slot value holds only the name.
            Assert.Equal("Иванов Иван Иванович", analysis.Student.Line);
            // A label followed by the name without a colon gives the name alone.
            Assert.Equal("Петрова А.А.", TitlePageTemplateBuilder.AnalyzeLocally("Проверил Петрова А.А.\rМосква 2025").Teacher.Value);

            TitlePageTemplateBuilder.StorageDirectory = NewFolder("title-templates");
            string dir = NewFolder("title-sample");
            // The sample now has a pipe inside the student's name, yet it must still be matched
            // and replaced as one value.
            lines[4] = "Ива|нов Иван Иванович";   // Word often splits a name across runs
            string sample = TestDocs.MakeDocx(Path.Combine(dir, "титул.docx"), lines);
            string template, error;
            System.Collections.Generic.List<string> missed;
            // Create writes into StorageDirectory; missed names the fields it could not place, and
            // error is shown if the call fails.
            Assert.True(TitlePageTemplateBuilder.Create(sample, analysis, out template, out missed, out error), error);
            Assert.Empty(missed);
            string reason;
            // Each found value becomes its placeholder, and the text around it is kept.
            Assert.Equal("№ %WORKNUMBER%\nпо дисциплине «%DISCIPLINE%»\nТема: %TOPIC%\nВыполнил: студент группы %GROUP%\n%STUDENT%\n" +
                "Проверил: %TEACHER%\nМосква %YEAR%", DocxText.Read(template, out reason).Replace("\r", ""));

            // Nothing found in the sample: no template, and no half-made copy left in storage.
            Assert.False(TitlePageTemplateBuilder.Create(sample, new TitlePageTemplateAnalysis(), out template, out missed, out error));
            Assert.NotNull(error);
            // After the failed call, storage still holds only the template from the first Create.
            Assert.Single(Directory.GetFiles(TitlePageTemplateBuilder.StorageDirectory));
        }

        [Fact]
        public void ShellMenuIsEnabledAndDisabled()
        {
            // Mono keeps HKCU under $HOME/.mono/registry, read once at start-up, so the entry goes to a
            // throwaway key there and the whole key is removed afterwards.
            string root = @"Software\AutoformatTests-" + Guid.NewGuid().ToString("N");
            ShellMenu.ClassesRoot = root + @"\Classes";
            // The path contains a space, so every command built from it must quote it.
            const string exe = "/opt/Autoformat Test/Autoformat.exe";
            try
            {
                Assert.True(ShellMenu.Enable(exe));
                Assert.True(ShellMenu.IsInstalled);
                // The installed command for true must match exactly what Command builds for the
                // same exe.
                Assert.Equal(ShellMenu.Command(exe, true), ShellMenu.InstalledCommand(true));
                // The false form is the quoted exe, then --new-work, then the quoted "%1".
                Assert.Equal("\"" + exe + "\" --new-work \"%1\"", ShellMenu.InstalledCommand(false));

                Assert.True(ShellMenu.Disable());
                Assert.False(ShellMenu.IsInstalled);
                // Once the entry is disabled, there is no command to read back, and the result is
                // null.
                Assert.Null(ShellMenu.InstalledCommand(true));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(root, false); }
        }
    }
}
