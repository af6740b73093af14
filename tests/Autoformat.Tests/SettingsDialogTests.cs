/*
 * Drives the settings window, the key guide and the study forms modally on the test thread, then
 * checks Settings, KeyBindings, the ini files and CourseStore once they are closed. FormDriver.Run
 * shows a form with ShowDialog and runs the test's steps from its Shown event, when the message
 * loop is running. When and Dismiss arm 50 ms timers that answer the next nested dialog. They must
 * be armed before the click that opens that dialog, because the click blocks in its own modal
 * loop. Guard catches any exception inside the loop and closes the open forms so ShowDialog
 * returns, and Run then rethrows it wrapped. Private fields and methods are reached through
 * reflection by Field and Call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WindowCapture.Integration;
using WindowCapture.Models;
using WindowCapture.UI;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// Drives the program's modal forms on this thread: steps run once a form is shown, a dialog its click opens is
    /// answered from a timer, and a failure inside the message loop closes the forms and is thrown after ShowDialog.
    /// </summary>
    static class FormDriver
    {
        /// <summary>
        /// Lets Field and Call reach private and protected members as well as public ones.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// The first exception caught during the current Run. Run clears it at the start, and Guard
        /// never overwrites it.
        /// </summary>
        static Exception failure;
        /// <summary>
        /// Timers armed by When that have not yet found their form. Run disposes them at the end.
        /// </summary>
        static readonly List<Timer> pending = new List<Timer>();

        /// <summary>
        /// GetField returns null for an unknown name, so a wrong name fails here with a
        /// NullReferenceException.
        /// </summary>
        internal static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Hidden).GetValue(owner);

        /// <summary>
        /// Chooses the first method with the given name and parameter count without looking at
        /// parameter types, so overloads with equal counts are not told apart.
        /// </summary>
        internal static object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethods(Hidden).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);

        /// <summary>
        /// Depth-first: each control comes before its own descendants.
        /// </summary>
        internal static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>
        /// First throws if nothing matches, which fails the step that called it.
        /// </summary>
        internal static T Find<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().First(match);

        internal static void Click(Control root, string caption) => Find<Button>(root, b => b.Text == caption).PerformClick();

        static void Guard(Action action)
        {
            // Closing every form on this thread unwinds all nested modal loops, so the outer
            // ShowDialog returns and the failure can be rethrown. ToArray is needed because
            // closing changes OpenForms.
            try { action(); }
            catch (Exception ex)
            {
                failure = failure ?? ex;
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired).Reverse().ToArray()) f.Close();
            }
        }

        /// <summary>Answers the next form of type T to be shown (one that a click is about to open modally).</summary>
        internal static void When<T>(Action<T> answer) where T : Form
        {
            // Windows Forms timers tick through the message pump, so this one keeps firing inside
            // whichever modal loop the triggering click has entered.
            var timer = new Timer { Interval = 50 };
            pending.Add(timer);
            timer.Tick += delegate
            {
                // Only a visible form counts; one that exists but is hidden is skipped.
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null) return;
                // The timer is disposed before answering, so it fires only once even if the answer
                // opens another modal loop.
                timer.Dispose();
                pending.Remove(timer);
                Guard(() => answer(form));
            };
            timer.Start();
        }

        /// <summary>Closes the next message box and hands back its text.</summary>
        internal static void Dismiss(Action<string> said) =>
            When<DarkDialog>(m => { said(string.Join(" ", All(m).Select(c => c.Text))); m.Close(); });

        /// <summary>
        /// Shows the form modally, runs the steps once it is up; after 15 s whatever is still open is closed.
        /// Answers still waiting when it ends are dropped, so they cannot catch a later test's dialog.
        /// </summary>
        internal static DialogResult Run(Form form, Action steps)
        {
            // Starts the watchdog only once the form is shown. If it fires, the TimeoutException
            // goes through Guard, so open forms are closed and the failure is reported after
            // ShowDialog.
            failure = null;
            var watchdog = new Timer { Interval = 15000 };
            watchdog.Tick += delegate { watchdog.Stop(); Guard(() => throw new TimeoutException(form.Text + " left open")); };
            form.Shown += delegate { watchdog.Start(); Guard(steps); };
            try
            {
                DialogResult result = form.ShowDialog();
                // The caught failure becomes the inner exception, so its stack survives the modal
                // loop.
                if (failure != null) throw new Exception("failed inside " + form.Text, failure);
                return result;
            }
            finally
            {
                watchdog.Dispose();
                // Run disposes the form it was given, so callers must not use the form after Run
                // returns.
                form.Dispose();
                foreach (Timer t in pending) t.Dispose();
                pending.Clear();
            }
        }
    }

    /// <summary>The settings window: save, cancel, reset of one tab, the colour picker and the editor keys.</summary>
    [Collection("settings")]
    public class SettingsDialogTests : IDisposable
    {
        /// <summary>
        /// The settings file under the test AppData folder. Dispose deletes it, along with
        /// keybindings.ini, so no saved state reaches the next test.
        /// </summary>
        static string Ini => Path.Combine(TestEnvironment.AppData, "settings.ini");

        /// <summary>
        /// Starting from defaults makes 38, the default marker size, the expected value after a
        /// cancel.
        /// </summary>
        public SettingsDialogTests() { Settings.ResetDefaults(); KeyBindings.ResetDefaults(); }
        public void Dispose()
        {
            Settings.ResetDefaults();
            KeyBindings.ResetDefaults();
            // File.Delete does nothing for a missing file. The folder made by the failed-save test
            // is removed in that test's own finally block before this runs.
            File.Delete(Ini);
            File.Delete(Path.Combine(TestEnvironment.AppData, "keybindings.ini"));
        }

        /// <summary>
        /// Finds a control whose Name is the setting's name.
        /// </summary>
        static T Bound<T>(SettingsDialog d, string setting) where T : Control => FormDriver.Find<T>(d, c => c.Name == setting);

        [Fact]
        public void SaveWritesTheChangedValuesOfEveryTab()
        {
            var d = new SettingsDialog();
            Assert.Equal(DialogResult.OK, FormDriver.Run(d, () =>
            {
                // Tab 4 holds ArrowWidth and tab 5 holds ShowHints. Their controls are looked up
                // after switching to the tab.
                FormDriver.Field<DarkNumeric>(d, "nudMarkerSize").Value = 50;
                d.ShowTab(4);
                Bound<DarkFloatNumeric>(d, "ArrowWidth").Value = 7.5f;
                d.ShowTab(5);
                Bound<CheckBox>(d, "ShowHints").Checked = false;
                FormDriver.Click(d, "Сохранить");
            }));
            Assert.Equal(50, Settings.MarkerSize);
            Assert.False(Settings.ShowHints);
            string ini = File.ReadAllText(Ini);
            Assert.Contains("MarkerSize=50", ini);
            Assert.Contains("ArrowWidth=7.5", ini);
            // Resetting and loading again proves the values came from the file and not from
            // memory.
            Settings.ResetDefaults();
            Settings.Load();
            Assert.Equal(7.5f, Settings.ArrowWidth);
            Assert.False(Settings.ShowHints);
        }

        [Fact]
        public void CancelChangesNeitherSettingsNorTheFile()
        {
            // Writes the defaults so there is a file to compare byte for byte after the cancel.
            Assert.True(Settings.Save());
            byte[] before = File.ReadAllBytes(Ini);
            var d = new SettingsDialog();
            Assert.Equal(DialogResult.Cancel, FormDriver.Run(d, () =>
            {
                FormDriver.Field<DarkNumeric>(d, "nudMarkerSize").Value = 20;
                d.ShowTab(1);
                // Neither the edit nor the tab reset may reach Settings or the file once the
                // dialog is cancelled.
                FormDriver.Click(d, "Сбросить раздел");
                FormDriver.Click(d, "Отмена");
            }));
            Assert.Equal(38, Settings.MarkerSize);
            Assert.Equal(before, File.ReadAllBytes(Ini));
        }

        [Fact]
        public void AFailedSaveKeepsTheWindowOpenAndCancelThenRollsBack()
        {
            File.Delete(Ini);
            Directory.CreateDirectory(Ini);   // settings.ini cannot be written over a folder
            string said = null;
            try
            {
                var d = new SettingsDialog();
                Assert.Equal(DialogResult.Cancel, FormDriver.Run(d, () =>
                {
                    FormDriver.Field<DarkNumeric>(d, "nudMarkerSize").Value = 60;
                    // Armed before the click, because the error message box opens modally inside
                    // the save click.
                    FormDriver.Dismiss(text => said = text);
                    FormDriver.Click(d, "Сохранить");
                    // A failed save must leave the dialog open.
                    Assert.True(d.Visible);
                    FormDriver.Click(d, "Отмена");
                }));
                Assert.Contains("не удалось сохранить", said);
                // Cancel after the failed save puts back the default 38, not the 60 entered.
                Assert.Equal(38, Settings.MarkerSize);
            }
            finally { Directory.Delete(Ini, true); }
        }

        [Fact]
        public void ResetTabRestoresDefaultsOnThatTabOnly()
        {
            // BlurRadius and MotionBlurDistance sit on tab 1. MarkerSize and ArrowWidth are
            // elsewhere, so a reset of tab 1 must return only the first two to their defaults, 5
            // and 15.
            Settings.MarkerSize = 50;
            Settings.BlurRadius = 8f;
            Settings.MotionBlurDistance = 30;
            Settings.ArrowWidth = 9f;
            var d = new SettingsDialog();
            bool studyResettable = true;
            Assert.Equal(DialogResult.OK, FormDriver.Run(d, () =>
            {
                d.ShowTab(1);
                FormDriver.Click(d, "Сбросить раздел");
                d.ShowTab(6);
                // Find takes the first button with this caption and reads its Enabled state while
                // tab 6 is showing.
                studyResettable = FormDriver.Find<Button>(d, b => b.Text == "Сбросить раздел").Enabled;
                FormDriver.Click(d, "Сохранить");
            }));
            Assert.Equal(5f, Settings.BlurRadius);
            Assert.Equal(15, Settings.MotionBlurDistance);
            Assert.Equal(50, Settings.MarkerSize);
            Assert.Equal(9f, Settings.ArrowWidth);
            Assert.False(studyResettable, "the study tab holds no Settings and must not offer a reset");
        }

        [Fact]
        public void ColourChosenInThePickerBecomesTheSetting()
        {
            var d = new SettingsDialog();
            bool openAfterBadCode = false;
            Assert.Equal(DialogResult.OK, FormDriver.Run(d, () =>
            {
                // Armed before btnArrowColor is clicked. A five-digit code must leave the picker
                // open, and "#80112233" is then accepted as ARGB with alpha 0x80.
                FormDriver.When<DarkColorPicker>(p =>
                {
                    TextBox hex = FormDriver.Field<TextBox>(p, "txtHex");
                    hex.Text = "#12345";
                    FormDriver.Click(p, "Выбрать");
                    openAfterBadCode = p.Visible;
                    hex.Text = "#80112233";
                    FormDriver.Click(p, "Выбрать");
                });
                FormDriver.Field<Button>(d, "btnArrowColor").PerformClick();
                FormDriver.Click(d, "Сохранить");
            }));
            Assert.True(openAfterBadCode, "a five-digit code closed the picker");
            // The unchecked cast is needed because 0x80112233 is above int.MaxValue.
            Assert.Equal(unchecked((int)0x80112233), Settings.ArrowColor.ToArgb());
            Assert.Contains("ArrowColor=#80112233", File.ReadAllText(Ini));
        }

        [Fact]
        public void EditorKeyIsCapturedAndATakenKeyIsRefused()
        {
            var d = new SettingsDialog();
            string said = null;
            Assert.Equal(DialogResult.OK, FormDriver.Run(d, () =>
            {
                d.ShowTab(2);
                // Key rows are buttons tagged with an int. The test treats tag 2 as the row for
                // Cancel, whose default key is Escape.
                Button close = FormDriver.Find<Button>(FormDriver.Field<Panel>(d, "keysListPanel"), b => b.Tag is int && (int)b.Tag == 2);
                FormDriver.When<KeyCaptureDialog>(k =>
                {
                    // Armed inside the capture answer, before the key, so it catches the message
                    // box that the refused Space opens.
                    FormDriver.Dismiss(text => said = text);
                    FormDriver.Call(k, "OnKeyDown", new KeyEventArgs(Keys.Space));
                });
                close.PerformClick();
                // After the refusal the row still shows the old key.
                Assert.Equal("Escape", close.AccessibleDescription);
                // Q is free, so it is accepted and saved as the Cancel key.
                FormDriver.When<KeyCaptureDialog>(k => FormDriver.Call(k, "OnKeyDown", new KeyEventArgs(Keys.Q)));
                close.PerformClick();
                FormDriver.Click(d, "Сохранить");
            }));
            Assert.Contains("уже назначена", said);
            Assert.Equal(Keys.Q, KeyBindings.Cancel);
            Assert.Contains("Cancel=Q", File.ReadAllText(Path.Combine(TestEnvironment.AppData, "keybindings.ini")));
        }
    }

    /// <summary>The guide of editor commands follows the user's key bindings.</summary>
    [Collection("settings")]
    public class GuideFormTests : IDisposable
    {
        /// <summary>
        /// Puts the two rebound keys back for later tests.
        /// </summary>
        public void Dispose() => KeyBindings.ResetDefaults();

        [Fact]
        public void EditorGuideListsTheCommandsWithTheBoundKeys()
        {
            KeyBindings.ResetDefaults();
            // Rebinding two commands forces the guide text to follow the bindings, not fixed
            // defaults.
            KeyBindings.CopyAndClose = Keys.Enter;
            KeyBindings.Undo = Keys.Y;
            GuideForm guide = GuideForm.ForEditor();
            var shown = new List<string>();
            FormDriver.Run(guide, () =>
            {
                // Finds the step buttons by the type name StepButton, in tree order.
                Assert.Equal(new[] { "Рамка, стрелка, номер", "Размытие и акценты", "В документ", "Правки и отмена" },
                    FormDriver.All(guide).Where(c => c.GetType().Name == "StepButton").Select(c => c.Text));
                Control keys = FormDriver.Field<Control>(guide, "keys");
                // Records the keys text after each of four Down presses. shown[1] is the second
                // command and shown[3] wraps back to the first.
                foreach (Keys k in new[] { Keys.Down, Keys.Down, Keys.Down, Keys.Down })
                {
                    FormDriver.Call(guide, "OnKeyDown", new KeyEventArgs(k));
                    shown.Add(keys.Text);
                }
                // The key that opens the guide in the editor closes it (else the watchdog fails the test).
                Assert.Equal(true, FormDriver.Call(guide, "ProcessCmdKey", new Message(), KeyBindings.HintsKey));
            });
            Assert.Contains("Enter — копировать и закрыть", shown[1]);
            Assert.Contains("Ctrl+Y — отменить", shown[2]);
            Assert.Contains("ЛКМ — номер", shown[3]);   // Down on the last command wraps to the first
        }
    }

    /// <summary>Study: a course added in the settings goes to courses.json; the new-work wizard makes the work.</summary>
    [Collection("word")]
    public class StudyFormTests
    {
        /// <summary>
        /// Each call gets its own folder under Root. CourseStore.FilePath is a shared setting
        /// pointed at the new courses.json, which is also the return value, and the created "Учёба"
        /// folder is handed back through root.
        /// </summary>
        static string FreshBook(out string root)
        {
            string dir = Path.Combine(TestEnvironment.Root, "study-" + Guid.NewGuid().ToString("N"));
            root = Path.Combine(dir, "Учёба");
            Directory.CreateDirectory(root);
            return CourseStore.FilePath = Path.Combine(dir, "courses.json");
        }

        [Fact]
        public void CourseAddedOnTheStudyTabIsSavedThroughCourseStore()
        {
            FreshBook(out string root);
            var d = new SettingsDialog();
            string emptyNameError = null;
            Assert.Equal(DialogResult.OK, FormDriver.Run(d, () =>
            {
                d.ShowTab(6);
                // The first profile field is expected to become Profile.LastName.
                d.StudyProfileFields[0].Text = "Иванов";
                FormDriver.When<CourseEditor>(e =>
                {
                    // A name of spaces alone must be refused with an error. The valid name
                    // contains a double space that the saved course must not keep.
                    e.FillForTest("   ", null);
                    emptyNameError = FormDriver.Field<Control>(e, "error").Text;
                    e.FillForTest("Основы  алгоритмизации и программирования", "Петров П. П.");
                });
                FormDriver.Click(d, "Добавить дисциплину");
                // The course is in the dialog's list before Save writes it out.
                Assert.Single(d.StudyCourses);
                FormDriver.Click(d, "Сохранить");
            }));
            Assert.Equal("Впишите название дисциплины.", emptyNameError);
            CourseBook book = CourseStore.Load();
            Course course = Assert.Single(book.Courses);
            Assert.Equal("Основы алгоритмизации и программирования", course.Name);
            Assert.Equal("ОАиП", course.Short);
            Assert.Equal("Петров П. П.", course.Teacher);
            Assert.Equal("Иванов", book.Profile.LastName);
        }

        [Fact]
        public void NewWorkMakesTheFolderAndADocumentThatWordOpensWithItsProperties()
        {
            FreshBook(out string root);
            CourseBook book = CourseStore.Load();
            // Gives the wizard a root folder and one course to file the new work under.
            book.RootFolder = root;
            book.Courses.Add(new Course { Id = CourseStore.NewId(), Name = "Основы алгоритмизации и программирования", Short = "ОАиП" });
            Assert.True(CourseStore.Save(book));
            // The expected layout: root, then a folder named after the course, then a folder for
            // the work, holding a .docx of the same name.
            string folder = Path.Combine(root, "Основы алгоритмизации и программирования", "ПР3 — Циклы и массивы");
            string document = Path.Combine(folder, "ПР3 — Циклы и массивы.docx");

            Form wizard = NewWorkForm.Open(null);
            var errors = new List<string>();
            Assert.Equal(DialogResult.OK, FormDriver.Run(wizard, () =>
            {
                Control error = FormDriver.Field<Control>(wizard, "error");
                DarkComboBox kind = FormDriver.Field<DarkComboBox>(wizard, "kind");
                // Clicking with nothing filled in gives the first error. Kind 2 with no topic
                // gives the second, and neither attempt may create the course folder.
                FormDriver.Click(wizard, "Создать");
                errors.Add(error.Text);
                kind.SelectedIndex = 2;   // курсовая: без темы нельзя
                FormDriver.Click(wizard, "Создать");
                errors.Add(error.Text);
                Assert.False(Directory.Exists(Path.GetDirectoryName(folder)));
                kind.SelectedIndex = 1;   // практическая работа
                // The "№ 3" prefix and the extra spaces in the topic are expected to be dropped,
                // as the document properties checked below show.
                FormDriver.Field<Control>(wizard, "number").Text = "№ 3";
                FormDriver.Field<Control>(wizard, "topic").Text = "  Циклы и   массивы ";
                FormDriver.Click(wizard, "Создать");
            }));
            // Closes any ToastNotification left open by the creation. ToArray is needed because
            // closing changes OpenForms.
            foreach (Form toast in Application.OpenForms.OfType<ToastNotification>().ToArray()) toast.Close();
            Assert.Equal(new[] { "Впишите номер или тему работы.", "Впишите тему работы." }, errors);

            // Word must already have the new document open. It is found by full path, and its COM
            // object is closed without saving in the finally block.
            WordDocumentInfo opened = WordIntegration.GetOpenDocuments().FirstOrDefault(x => x.FullPath == document);
            Assert.NotNull(opened);
            object doc = opened.DocumentObject;
            try
            {
                // Kind index 1 in the wizard is expected to be stored as WorkKind.Lab.
                Assert.Equal(WorkKind.Lab, WordIntegration.ReadWorkKind(doc));
                Assert.Equal("3", WordIntegration.ReadDocProperty(doc, "AutoformatNumber"));
                Assert.Equal("Циклы и массивы", WordIntegration.ReadDocProperty(doc, "AutoformatTopic"));
                Assert.Equal("Основы алгоритмизации и программирования", WordIntegration.ReadDocProperty(doc, "AutoformatCourseName"));
            }
            finally { Com.Call(doc, "Close", false); }
        }
    }
}
