/*
 * Checks the course store's save and load through a temporary courses.json, its recovery from a
 * damaged file, the naming rule that builds submitted-file names from profile tags, and reading
 * the work kind, number, topic and course from title-page text. Each store test first points the
 * static CourseStore.FilePath at a new folder, so no test reads a file another test left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WindowCapture.Models;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>courses.json, the naming rule of submitted files and work-kind detection from a title page.</summary>
    [Collection("word")]
    public class CourseTests
    {
        /// <summary>
        /// Points the static CourseStore.FilePath at courses.json inside a new GUID-named folder
        /// under the test root and returns that path. The file itself is not created, so the first
        /// Load sees no file. The path stays set for later tests until something changes it again.
        /// </summary>
        static string FreshCoursesFile()
        {
            string dir = Path.Combine(TestEnvironment.Root, "courses-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return CourseStore.FilePath = Path.Combine(dir, "courses.json");
        }

        [Fact]
        public void CourseBookIsSavedAndLoadedBack()
        {
            string path = FreshCoursesFile();
            // With no file yet, Load yields a default book: both submit formats on, no damage, no
            // courses and a non-null profile.
            CourseBook book = CourseStore.Load();
            Assert.True(book.SubmitDocx && book.SubmitPdf);
            Assert.False(book.Unreadable);
            Assert.Null(book.DamagedCopy);
            Assert.Empty(book.Courses);
            Assert.NotNull(book.Profile);

            book.Profile.LastName = "Иванов";
            book.Courses.Add(new Course { Name = "Основы алгоритмизации и программирования", Short = "ОАиП" });
            book.SubmitPdf = false;
            // A whitespace-only rule is set here and comes back null after the round trip, so a
            // blank rule is not kept as text.
            book.NamingRule = "  ";
            Assert.True(CourseStore.Save(book));

            CourseBook back = CourseStore.Load();
            Assert.Equal("Иванов", back.Profile.LastName);
            Assert.Equal("ОАиП", Assert.Single(back.Courses).Short);
            // The course was added without an Id, yet the loaded one has one. Find matches the
            // short name regardless of case («оаип» against «ОАиП»).
            Assert.False(string.IsNullOrEmpty(back.Courses[0].Id));
            Assert.Same(back.Courses[0], back.Find("оаип"));
            Assert.False(back.SubmitPdf);
            Assert.Null(back.NamingRule);

            // The first Save wrote where no file existed, so there is no backup yet. The second
            // Save, over the existing file, leaves a .bak beside it.
            Assert.False(File.Exists(path + ".bak"));
            Assert.True(CourseStore.Save(back));
            Assert.True(File.Exists(path + ".bak"));
        }

        [Fact]
        public void DamagedCoursesFileIsKeptAsideAndAnUnreadableBookIsNotWritten()
        {
            string path = FreshCoursesFile();
            byte[] damaged = Encoding.UTF8.GetBytes("{ это не json");
            File.WriteAllBytes(path, damaged);

            // The damaged file loads as an empty book that is not marked Unreadable. DamagedCopy
            // points to a sibling path ending in .damaged- and eight hex digits, holding the same
            // bytes.
            CourseBook book = CourseStore.Load();
            Assert.Empty(book.Courses);
            Assert.False(book.Unreadable);
            Assert.Matches("^" + System.Text.RegularExpressions.Regex.Escape(path) + @"\.damaged-[0-9a-f]{8}$", book.DamagedCopy);
            Assert.Equal(damaged, File.ReadAllBytes(book.DamagedCopy));

            // A book whose file could not be read must not overwrite it; a fresh one restores courses.json.
            book.Unreadable = true;
            Assert.False(CourseStore.Save(book));
            Assert.Equal(damaged, File.ReadAllBytes(path));
            book.Unreadable = false;
            Assert.True(CourseStore.Save(book));
            // After the good save, the next Load finds valid JSON and reports no damaged copy.
            Assert.Null(CourseStore.Load().DamagedCopy);
        }

        /// <summary>
        /// Lab-work values from a full profile, with the course and number that the default rule
        /// asks for.
        /// </summary>
        static NamingRule.Values Ivanov()
        {
            var profile = new StudentProfile { LastName = "Иванов", FirstName = "Иван", MiddleName = "Петрович", Group = "ИС-21" };
            NamingRule.Values v = NamingRule.Values.From(profile, WorkKind.Lab);
            v.Course = "ОАиП";
            v.Number = "3";
            return v;
        }

        [Fact]
        public void NamingRuleBuildsCyrillicAndLatinNames()
        {
            NamingRule.Values v = Ivanov();
            // The default rule gives last name, initials, course short name and a kind code with
            // the number. The third argument, true on the next line, transliterates Cyrillic to
            // Latin: Иванов → Ivanov, ОАиП → OAiP.
            Assert.Equal("Иванов_ИП_ОАиП_ЛР3", NamingRule.Build(CourseStore.DefaultNamingRule, v, false, false));
            Assert.Equal("Ivanov_IP_OAiP_LR3", NamingRule.Build(CourseStore.DefaultNamingRule, v, true, false));

            // The fourth argument decides whether spaces inside a value become underscores (false)
            // or stay (true).
            v.Topic = "Циклы и массивы";
            Assert.Equal("Иванов_Циклы_и_массивы", NamingRule.Build("{Фамилия}_{Тема}", v, false, false));
            Assert.Equal("Иванов_Циклы и массивы", NamingRule.Build("{Фамилия}_{Тема}", v, false, true));
        }

        [Fact]
        public void MissingTagsAreReportedAndDroppedWithTheirSeparator()
        {
            var v = NamingRule.Values.From(new StudentProfile { LastName = "Щукин", FirstName = "Юрий" }, WorkKind.Lab);
            // Missing lists, in rule order, the tags that have no value; this profile has neither
            // a course nor a number.
            Assert.Equal(new List<string> { "Дисциплина", "Номер" }, NamingRule.Missing(CourseStore.DefaultNamingRule, v));
            // An empty tag is dropped with its separator. The default rule gives Щукин_Ю_ЛР, and
            // with an empty group the leading «{Группа}_» goes too.
            Assert.Equal("Щукин_Ю_ЛР", NamingRule.Build(CourseStore.DefaultNamingRule, v, false, false));
            Assert.Equal("Щукин", NamingRule.Build("{Группа}_{Фамилия}", v, false, false));

            // Problem returns null for a valid rule and a message for an unknown tag or unbalanced
            // braces.
            Assert.Null(NamingRule.Problem(CourseStore.DefaultNamingRule));
            Assert.Equal("Нет такой метки: {Отдел}", NamingRule.Problem("{Отдел}_{Фамилия}"));
            Assert.Equal("Фигурные скобки не парные", NamingRule.Problem("{Фамилия_{ИО}"));
        }

        [Fact]
        public void WorkKindNumberTopicAndCourseAreReadFromATitlePage()
        {
            // Paragraphs are joined with \r as in Word text. The \v inside the topic is a manual
            // line break, which DetectTopic turns into a space.
            string title = string.Join("\r", "Колледж информатики", "ОТЧЁТ", "о выполнении практической работы № 4",
                "по дисциплине «Основы алгоритмизации и программирования»", "на тему «Обработка\vдвумерных массивов»",
                "Выполнил: студент группы ИС-21", "г. Москва, ул. Ленина, пр. Мира", "2025");
            // The page says «практической работы», yet the detected kind is Lab, while IsPractical
            // still reports the work as practical.
            Assert.Equal(WorkKind.Lab, WorkKinds.Detect(title));
            Assert.Equal("4", WorkKinds.DetectNumber(title));
            Assert.Equal("Обработка двумерных массивов", NamingRule.DetectTopic(title));
            Assert.Equal("Основы алгоритмизации и программирования", NamingRule.DetectCourse(title));
            Assert.True(NamingRule.IsPractical(title));

            // The kind named first in the text wins.
            Assert.Equal(WorkKind.Course, WorkKinds.Detect("КУРСОВАЯ РАБОТА\rкак часть выпускной квалификационной работы"));
            Assert.Equal(WorkKind.Thesis, WorkKinds.Detect("ВЫПУСКНАЯ КВАЛИФИКАЦИОННАЯ РАБОТА"));
            Assert.Equal(WorkKind.Practice, WorkKinds.Detect("ОТЧЁТ\nпо производственной практике"));
            // «пр.» in an address is an avenue, not a practical work.
            Assert.Equal(WorkKind.Unknown, WorkKinds.Detect("ул. Ленина, пр. Мира"));
            Assert.Null(WorkKinds.DetectNumber("ул. Ленина, пр. Мира"));
        }
    }
}
