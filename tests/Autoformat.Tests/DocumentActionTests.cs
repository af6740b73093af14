using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ServerStandIn;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Models;
using WindowCapture.Integration;
using WindowCapture.UI;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// The Word panel's paid document actions as the student runs them (WordPanel.Run → InsertPanel.RunAction),
    /// against the Word stand-in and the server stand-in set paid: «К защите», «Проверить работу», «Оформить работу».
    /// </summary>
    [Collection("settings")]
    public class DocumentActionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder.
        /// </summary>
        readonly string dir = Path.Combine(TestEnvironment.Root, "actions-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The static storage paths as they were before this test, restored in Dispose.
        /// </summary>
        readonly string courses = CourseStore.FilePath, assignment = AssignmentManager.StoragePath;
        WordPanel panel;

        public DocumentActionTests()
        {
            StandIn.Reset();
            Directory.CreateDirectory(dir);
            ServerBackend.Result start = ServerBackend.LinkStart();
            Assert.True(start.Ok, start.Message);
            StandInServer.SetPaid(true);
            Assert.Equal("approved", ServerBackend.LinkPoll(start.LinkDeviceCode).LinkState);
            WordPanel.DiagNoWord = true;
            // The student's profile and assignments of these tests stay in their own folder.
            CourseStore.FilePath = Path.Combine(dir, "courses.json");
            AssignmentManager.StoragePath = Path.Combine(dir, "assignment.json");
            // Called after each StoragePath change, here and again in Dispose; its three outputs
            // are discarded.
            AssignmentManager.ProbeState(null, null, null, out _, out _, out _);
        }

        public void Dispose()
        {
            // The panel exists only if a test opened a work, and it is closed only if it was not
            // disposed already.
            if (panel != null && !panel.IsDisposed) panel.DiagClose();
            WordPanel.DiagNoWord = false;
            CourseStore.FilePath = courses;
            AssignmentManager.StoragePath = assignment;
            AssignmentManager.ProbeState(null, null, null, out _, out _, out _);
        }

        /// <summary>Word with only this work open, and the Word panel opened on it.</summary>
        object Work(params string[] paragraphs)
        {
            // Closes every open document, always Item 1 until Count is 0, passing 0 so nothing is
            // saved. Word then holds only this work.
            object docs = Com.Get(TestDocs.Word, "Documents");
            while (Com.GetInt(docs, "Count") > 0) Com.Call(Com.Call(docs, "Item", 1), "Close", 0);
            // Cleared so a document chosen in an earlier test is not kept before the new one
            // opens.
            WordIntegration.SelectedDocument = null;
            object doc = TestDocs.Open(TestDocs.MakeDocx(Path.Combine(dir, "Отчёт.docx"), paragraphs));
            WordPanel.Open(null);
            panel = WordPanel.Current;
            return doc;
        }

        static void PumpUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            // Pumps messages every 10 ms for up to 20 s, then asserts the condition, so a stalled
            // panel fails as «timed out» instead of hanging.
            while (!done() && clock.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done(), "timed out");
        }

        /// <summary>Runs the action (or answers the open question) and waits for the next question or the end.</summary>
        void Step(Action act)
        {
            act();
            PumpUntil(() => panel.DiagAsking || panel.DiagFinished);
        }

        /// <summary>Presses the panel's button with this caption, as the student does.</summary>
        void Press(string caption) => Step(() => Controls(panel).OfType<Button>().Single(b => b.Visible && b.Text == caption).PerformClick());

        /// <summary>
        /// Every descendant control, depth first, each one listed before its children.
        /// </summary>
        static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));

        /// <summary>The texts the panel shows now.</summary>
        string[] Shown() => Controls(panel).Where(c => c.Visible && c is SmoothLabel).Select(c => c.Text).ToArray();

        /// <summary>Esc as the keyboard gives it: into the panel's loop, to the window Mono keeps the keyboard focus on.</summary>
        void Escape()
        {
            // The key goes to the window holding the focus rather than to the panel; 20 pumps of
            // 10 ms give the loop time to handle it.
            PostedKey.Down(PostedKey.Focus, Keys.Escape);
            for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>
        /// The document text split into paragraphs at \r; the trailing \r is trimmed first, so
        /// there is no empty last line.
        /// </summary>
        static string[] Lines(object doc) => Com.GetString(Com.Get(doc, "Content"), "Text").TrimEnd('\r').Split('\r');

        [Fact]
        public void DefenceOpensTheSpeechInWordThenSlidesFromTheHeadingsWithoutASecondCharge()
        {
            Work("Отчёт по практике", "ВВЕДЕНИЕ", "Цель работы — автоматизировать учёт заявок сервисной фирмы.",
                "1 Анализ предметной области", "Заявки поступают по почте и по телефону. Их учёт ведётся вручную. Часть заявок теряется.",
                "2 Проектирование базы данных", "База хранит заявки, клиентов и мастеров. Выбрана реляционная модель.",
                "ЗАКЛЮЧЕНИЕ", "Учёт заявок автоматизирован. Потери заявок устранены.");
            // Defense requests logged so far for this license key. The end of the test allows
            // exactly one more, which shows the second run reuses the ready speech.
            int asked = StandIn.Calls(LicenseInfo.Instance.Key, "/v1/defense").Count;
            InsertPanel.DiagNoOpen = true;   // no viewer for the slides here
            try
            {
                // The first run shows the speech as a question. Answering yes opens it as a new
                // Word document, which is Documents item 2, next to the work.
                Step(() => panel.DiagRun("defense"));
                Assert.Contains(Shown(), t => t.StartsWith("ДОКЛАД (≈1 мин)\r\n\r\nУважаемые члены комиссии!"));
                Step(() => panel.DiagAnswer(true));   // «Открыть доклад в Word»
                Assert.StartsWith("Открыт новый документ с докладом и вопросами", panel.DiagResult);
                Assert.Equal(new[] { "ДОКЛАД К ЗАЩИТЕ", "«Отчёт»",
                    "Уважаемые члены комиссии! Вашему вниманию представляется работа на тему «Анализ предметной области».",
                    "Цель работы — автоматизировать учёт заявок сервисной фирмы.",
                    "В разделе «Анализ предметной области» заявки поступают по почте и по телефону.",
                    "В разделе «Проектирование базы данных» база хранит заявки, клиентов и мастеров.",
                    "Учёт заявок автоматизирован.", "Потери заявок устранены.", "Доклад окончен. Спасибо за внимание!",
                    "ВОПРОСЫ И ОТВЕТЫ", "1. Какова цель работы?", "Ответ: Цель работы — автоматизировать учёт заявок сервисной фирмы.",
                    "2. Какой результат получен в разделе «Анализ предметной области»?", "Ответ: Часть заявок теряется.",
                    "3. Какой результат получен в разделе «Проектирование базы данных»?", "Ответ: Выбрана реляционная модель.",
                    "4. Какие выводы сделаны по работе?", "Ответ: Учёт заявок автоматизирован." },
                    Lines(Com.Call(Com.Get(TestDocs.Word, "Documents"), "Item", 2)));

                // Again: the ready speech is shown without a new request, and the slides are made from it.
                panel.DiagHome();
                Step(() => panel.DiagRun("defense"));
                Assert.Contains(Shown(), t => t.StartsWith("Доклад к этой работе уже готов"));
                Step(() => panel.DiagAnswer(true));   // «Показать готовый доклад»
                // The slides are made from the ready speech. The deck is written beside the work
                // as «Отчёт — презентация.pptx», which is read below.
                Press("Сделать презентацию");
                Assert.Contains(Shown(), t => t.StartsWith("Презентация сохранена рядом с работой и открыта: Отчёт — презентация.pptx."));
                Assert.Equal(asked + 1, StandIn.Calls(LicenseInfo.Instance.Key, "/v1/defense").Count);
                XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
                // Opens the pptx package, and for each of slides 1 to 4 joins its DrawingML
                // paragraphs with « | ». Each a:p is the concatenation of its a:t texts, so a
                // slide becomes one line: title first, then its bullets.
                using (Package deck = Package.Open(Path.Combine(dir, "Отчёт — презентация.pptx"), FileMode.Open, FileAccess.Read))
                    Assert.Equal(new[] { "Анализ предметной области | Отчёт по практике",
                        "Анализ предметной области | Заявки поступают по почте и по телефону | Их учёт ведётся вручную | Часть заявок теряется",
                        "Проектирование базы данных | База хранит заявки, клиентов и мастеров | Выбрана реляционная модель",
                        "Выводы | Учёт заявок автоматизирован | Потери заявок устранены" },
                        Enumerable.Range(1, 4).Select(i => string.Join(" | ", XDocument.Load(deck.GetPart(new Uri("/ppt/slides/slide" + i + ".xml", UriKind.Relative)).GetStream())
                            .Descendants(a + "p").Select(p => string.Concat(p.Descendants(a + "t").Select(t => t.Value))))));
            }
            finally { InsertPanel.DiagNoOpen = false; }
        }

        [Fact]
        public void ReviewChecksTheWorkAgainstItsSavedAssignmentAndTheAcceptedFixesGoIntoTheText()
        {
            // Saves a two-step assignment. The work below covers only the first step and repeats
            // «таблица» and «запрос», so the review has one missing step and two repeated words to
            // report.
            Assert.True(AssignmentManager.Keep(new AssignmentPlan { Title = "Лабораторная работа № 3. Работа с таблицами", Steps = new List<AssignmentStep> {
                new AssignmentStep { Title = "Таблица клиентов", Instruction = "Создайте таблицу.", Evidence = "На снимке видна таблица клиентов", Source = "Пункт 1", ScreenshotRequired = true },
                new AssignmentStep { Title = "Данные", Instruction = "Заполните таблицу.", Evidence = "Самопроверка: таблица заполнена", Source = "Пункт 2" } } }));
            object doc = Work("Лабораторная работа № 3. Работа с таблицами", "ЦЕЛЬ РАБОТЫ", "Научиться создавать таблицы и запросы.",
                "ХОД РАБОТЫ", "Создана таблица таблица клиентов. Выполнен запрос запрос к таблице клиентов.", "ВЫВОД", "Таблицы и запросы освоены.");

            Step(() => panel.DiagRun("review"));
            // The \r breaks are removed so the review text can be matched with \n line ends.
            string review = Shown().Single(t => t.StartsWith("Задание: Лабораторная работа № 3. Работа с таблицами")).Replace("\r", "");
            Assert.Contains("СТОИТ ПОПРАВИТЬ\n  • Не видно пункта задания «Данные».", review);
            Assert.Contains("  • Повтор слова: «Создана таблица таблица клиентов».\n  • Повтор слова: «Выполнен запрос запрос к».", review);
            // The first yes asks for the fixes and lists how many will be made; the second yes
            // applies them.
            Step(() => panel.DiagAnswer(true));   // «Исправить замечания»
            Assert.Contains(Shown(), t => t.StartsWith("БУДЕТ ИСПРАВЛЕНО: 2"));
            Step(() => panel.DiagAnswer(true));   // «Применить к документу»
            Assert.Equal("Исправлено: 2 из 2. Отмена — Ctrl+Z в Word", panel.DiagResult);
            // Both repeated words are removed in place, and every other paragraph is unchanged.
            Assert.Equal(new[] { "Лабораторная работа № 3. Работа с таблицами", "ЦЕЛЬ РАБОТЫ", "Научиться создавать таблицы и запросы.",
                "ХОД РАБОТЫ", "Создана таблица клиентов. Выполнен запрос к таблице клиентов.", "ВЫВОД", "Таблицы и запросы освоены." }, Lines(doc));
        }

        /// <summary>
        /// The Word panel's «Листинг кода»: code from the clipboard goes in under «Листинг 1 – …» in the listing's
        /// font, after the heading at the cursor and before the next heading, as plain text and code paragraphs
        /// (not the heading's style, so not in the contents), and Esc on the result goes back to the actions although
        /// the caption's box, now gone, had the keyboard. «Оформить работу» then looks for code typed as text:
        /// the introduction's list of tasks ending in «;» stays a list.
        /// </summary>
        [Fact]
        public void ListingPutsClipboardCodeUnderItsCaptionAndAProseListIsNotCodeThenEscGoesBack()
        {
            string[] tasks = { "Для достижения цели решаются задачи:", "— постановка задачи;", "— проектирование базы данных;",
                "— разработка интерфейса пользователя;", "— проверка на данных фирмы." };
            object doc = Work(new[] { "1 Анализ предметной области", "1.1 Постановка задачи" }.Concat(tasks).ToArray());
            object paragraphs = Com.Get(doc, "Paragraphs");
            // -2 and -3 are Word's built-in ids for the first two heading styles; the style check
            // below reads them back as «Заголовок 1» and «Заголовок 2».
            Com.Set(Com.Get(Com.Call(paragraphs, "Item", 1), "Range"), "Style", -2);
            Com.Set(Com.Get(Com.Call(paragraphs, "Item", 2), "Range"), "Style", -3);
            // Four lines of code go on the clipboard; the finally below clears it so the next test
            // does not inherit it.
            Clipboard.SetText("int Sum(int a, int b)\r\n{\r\n    return a + b;\r\n}");
            try
            {
                Step(() => panel.DiagRun("listing"));
                Assert.True(panel.DiagAsking, "the caption is asked for first");
                Step(() => panel.DiagAnswer(true));
                Assert.Equal("Листинг вставлен: 4 строки. Отмена — Ctrl+Z в Word", panel.DiagResult);
                Escape();   // the caption's box had the keyboard; Esc still goes back to the actions
                Assert.Contains("Документ: «Отчёт.docx»", Shown());
            }
            finally { Clipboard.Clear(); }

            int blocks;
            string problem;
            // Run over the whole document after the listing. A count of 0 means neither the
            // inserted code nor the tasks ending in «;» were taken for code typed as text.
            Assert.True(WordListing.ConvertPastedCode(doc, out blocks, out problem), problem);
            Assert.Equal(0, blocks);
            // Each line is trimmed, so an indent on «return a + b;» does not affect the match.
            Assert.Equal(new[] { "1 Анализ предметной области", "Листинг 1 – Исходный код программы", "int Sum(int a, int b)", "{", "return a + b;", "}",
                "1.1 Постановка задачи" }.Concat(tasks), Lines(doc).Select(l => l.Trim()));
            Func<int, object> para = i => Com.Call(Com.Get(doc, "Paragraphs"), "Item", i);
            // Style name plus outline level. Level 10 is body text and 1 and 2 are heading levels,
            // so the caption and code at 10 stay out of the contents.
            Func<int, string> style = i => Com.GetString(Com.Get(para(i), "Style"), "NameLocal") + " " + Com.GetInt(Com.Get(para(i), "Format"), "OutlineLevel");
            Func<int, string> font = i => Com.GetString(Com.Get(Com.Get(para(i), "Range"), "Font"), "Name");
            Assert.Equal(new[] { "Заголовок 1 1", "Обычный 10", "Код программы 10", "Код программы 10", "Код программы 10", "Код программы 10",
                "Заголовок 2 2", "Обычный 10" }, Enumerable.Range(1, 8).Select(style));
            // Item -1 is the built-in normal style. The caption, paragraph 2, uses its font, and
            // code paragraphs 3 to 6 use Courier New.
            string normal = Com.GetString(Com.Get(Com.Call(Com.Get(doc, "Styles"), "Item", -1), "Font"), "Name");
            Assert.Equal(new[] { normal, "Courier New", "Courier New", "Courier New", "Courier New" }, Enumerable.Range(2, 5).Select(font));
        }

        [Fact]
        public void AssembleInsertsTitleContentsIntroductionConclusionFormatsAndPutsTheFilesInSubmission()
        {
            string[] body = { "1 Анализ предметной области",
                "Заявки поступают в сервисную фирму по почте и по телефону. Сейчас их учёт ведётся вручную в общей таблице, и часть заявок теряется. Сроки выполнения никто не отслеживает, клиенты звонят повторно.",
                "Руководитель не видит загрузку мастеров и не может распределить работу. Отчёты за месяц собираются вручную и занимают два дня.",
                "2 Проектирование базы данных",
                "База данных хранит заявки, клиентов и мастеров. Для неё выбрана реляционная модель, так как связи между сущностями постоянны и хорошо известны заранее.",
                "Каждая заявка проходит статусы от приёма до закрытия, а история статусов хранится отдельно, чтобы строить отчёты о сроках и загрузке." };
            object doc = Work(body);
            Step(() => panel.DiagRun("assemble"));
            Assert.Contains("Какая это работа?", Shown());
            Press("Отчёт по практике");
            Assert.Contains(Shown(), t => t.StartsWith("Сделаю: титульный лист; содержание; введение и заключение (нейросеть"));
            // Finds each box by AccessibleName: the part before «=» names the box and the part
            // after is typed into it.
            foreach (string field in new[] { "ФИО студента=Иванов Иван Иванович", "Группа=ИС-21", "Дисциплина=Базы данных", "Тема=Учёт заявок сервисной фирмы", "Учебное заведение=Колледж связи" })
                Controls(panel).OfType<TextBox>().Single(b => b.AccessibleName == field.Split('=')[0]).Text = field.Split('=')[1];
            Press("Сделать");

            Assert.Equal("Работа оформлена — осталось за вами", panel.DiagResult);
            string[] lines = Lines(doc).Where(l => l != "").ToArray();
            // The first 16 non-empty lines: the title page ending in the current year, then a \f
            // page break. Next comes the contents, with page numbers after tabs (introduction 4,
            // both sections 5, conclusion 6, sources 7), and then the start of the generated
            // introduction.
            Assert.Equal(new[] { "Колледж связи", "ОТЧЁТ", "по практике", "на тему «Учёт заявок сервисной фирмы»", "Выполнил:", "студент группы\u00A0ИС\u001E21",
                "Иванов И.И.", DateTime.Now.Year.ToString(), "\fСОДЕРЖАНИЕ", "ВВЕДЕНИЕ\t4", body[0] + "\t5", body[3] + "\t5", "ЗАКЛЮЧЕНИЕ\t6",
                "СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ\t7", "ВВЕДЕНИЕ", "Тема работы — «Анализ предметной области». Заявки поступают в сервисную фирму по почте и по телефону." },
                lines.Take(16));
            // The conclusion's last paragraph is the line just before the sources heading.
            Assert.Equal("Таким образом, поставленные задачи решены, цель работы достигнута.", lines[Array.IndexOf(lines, "СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ") - 1]);
            // Word numbers paragraphs from 1, so the index of body[2] in Lines plus 1 is that
            // paragraph; its font and format are read after formatting.
            object paragraph = Com.Call(Com.Get(doc, "Paragraphs"), "Item", Array.IndexOf(Lines(doc), body[2]) + 1), font = Com.Get(Com.Get(paragraph, "Range"), "Font");
            // Alignment 3 is Word's justified value. The first-line indent is in points, and
            // dividing by 28.3465 points per centimetre gives 1.25 cm.
            Assert.Equal("Times New Roman 14 3 1.25", string.Join(" ", Com.GetString(font, "Name"), Com.GetFloat(font, "Size"),
                Com.GetInt(Com.Get(paragraph, "Format"), "Alignment"), Math.Round(Com.GetFloat(Com.Get(paragraph, "Format"), "FirstLineIndent") / 28.3465f, 2)));
            // The files are put in a «Сдача» folder beside the work, under a name made of kind,
            // last name, initials and group, here «Практика_Иванов_ИИ_ИС-21». Both .pdf and .docx
            // are written, and the .docx starts with the title page.
            string submitted = Path.Combine(dir, "Сдача", "Практика_Иванов_ИИ_ИС-21");
            Assert.True(File.Exists(submitted + ".pdf"));
            Assert.StartsWith("Колледж связи", DocxText.Read(submitted + ".docx", out _).Trim());
        }
    }
}
