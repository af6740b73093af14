/*
 * Runs the program as a hidden form that owns the tray icon, its context menu and a Controller,
 * and listens for requests from later launches. Three named auto-reset events, one per request
 * kind, are watched on thread-pool threads; each callback passes its handler to the form's thread
 * with BeginInvoke. The form is never really shown, but creating its handle posts Started, which
 * opens a deferred new-work wizard, syncs the shell menu item and arms a one-shot update check. A
 * second process calls SendNewWork to write the folder to a shared file and set an event; the
 * first instance reads and deletes that file in TakeNewWork. The exiting flag is shared by the
 * signal callbacks, the update callback, ExitApp and Dispose, so nothing new is posted once
 * shutdown has begun.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Models;
using WindowCapture.UI;

namespace WindowCapture.App
{
    /// <summary>
    /// Экземпляр программы в области уведомлений: значок с меню, клавиша снимка (через
    /// <see cref="Controller"/>), сигналы от повторных запусков (показаться, сделать снимок,
    /// открыть мастер новой работы) и уведомления. Окно самой формы никогда не показывается: оно
    /// держит цикл сообщений и служит потоку окон точкой входа.
    /// </summary>
    public sealed class TrayApp : Form
    {
        /// <summary>Один экземпляр на пользователя: имя мьютекса в пространстве сеанса.</summary>
        public const string InstanceMutexName = @"Local\WindowCapture.TrayInstance";
        /// <summary>Повторный запуск без аргументов просит первый экземпляр показаться.</summary>
        public const string ShowSignalName = @"Local\Autoformat.Show";
        /// <summary>Запуск с --capture просит первый экземпляр сделать снимок.</summary>
        public const string CaptureSignalName = @"Local\Autoformat.Capture";
        /// <summary>Запуск с --new-work передаёт папку первому экземпляру через файл и это событие.</summary>
        private const string NewWorkSignalName = @"Local\Autoformat.NewWork";

        /// <summary>
        /// Both processes use this path: the sender writes the folder as text, and an empty text
        /// means no folder. The receiver reads the file and then deletes it.
        /// </summary>
        private static readonly string NewWorkFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowCapture", "new-work.txt");

        /// <summary>Первая задержка фоновой проверки обновлений: запуск ей не мешает.</summary>
        private const int UpdateCheckDelayMs = 20000;

        /// <summary>
        /// Set first thing in the constructor. Dispose clears it only if it still points at this
        /// form.
        /// </summary>
        public static TrayApp Instance { get; private set; }

        /// <summary>
        /// Мастер новой работы, который первый экземпляр откроет после старта: папка из Проводника,
        /// "" — без папки, null — не нужен.
        /// </summary>
        public static string PendingNewWork;

        private readonly NotifyIcon icon;
        private readonly ContextMenuStrip menu;
        private readonly ToolStripMenuItem seriesItem, installItem, updateItem;
        private readonly Controller controller;
        private readonly EventWaitHandle showSignal, captureSignal, newWorkSignal;
        /// <summary>
        /// Slots 0, 1 and 2 belong to the show, capture and new-work signals through the slot
        /// argument of Signal. A slot stays null when its event could not be created.
        /// </summary>
        private readonly RegisteredWaitHandle[] waits = new RegisteredWaitHandle[3];
        /// <summary>
        /// This is a Forms timer, so Tick runs on the form's thread. Tick stops it right away, so
        /// the check runs once, 20 seconds after Started.
        /// </summary>
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer { Interval = UpdateCheckDelayMs };
        /// <summary>
        /// exiting makes ExitApp run only once and stops late signals and update results. loaded
        /// lets SetVisibleCore really show the form only on its first call.
        /// </summary>
        private bool exiting, loaded;

        public TrayApp()
        {
            Instance = this;
            AppIcon.Apply(this);
            Text = "Autoformat";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // The form is 1×1 and placed far off screen, so the one real show in SetVisibleCore
            // cannot be seen.
            Bounds = new Rectangle(-32000, -32000, 1, 1);

            menu = new ContextMenuStrip();
            // The capture is posted to the message loop, so it runs after the Click handler
            // returns instead of inside it.
            Item("Сделать снимок", delegate { BeginInvoke(new Action(delegate { controller.Capture(true); })); });
            seriesItem = Item("Серия снимков…", ToggleSeries);
            Item("Последние снимки…", HistoryForm.ShowWindow);
            Item("Работа с документом…", delegate { WordPanel.Open(null); });
            Item("Работа по заданию…", delegate { AssignmentManager.OpenPlan(); });
            menu.Items.Add(new ToolStripSeparator());
            Item("Подписка", delegate { ShowDialog<SubscriptionForm>(() => new SubscriptionForm()); });
            Item("Настройки", delegate { ShowDialog<SettingsDialog>(() => new SettingsDialog()); });
            Item("Как пользоваться", delegate { if (!Dialogs.RaiseOpen<GuideForm>()) new GuideForm().Show(); });
            menu.Items.Add(new ToolStripSeparator());
            installItem = Item("Установить на этот компьютер…", Install);
            updateItem = Item("Проверить обновления", CheckUpdates);
            Item("Выход", ExitApp);
            // These are refreshed each time the menu opens. The series item shows the finish key
            // while a series is collecting, and the install item is hidden once the program is
            // installed.
            menu.Opening += delegate
            {
                seriesItem.Text = SeriesManager.Collecting
                    ? "Закончить серию (" + KeyBindings.GetKeyName(KeyBindings.SeriesFinish) + ")" : "Серия снимков…";
                installItem.Visible = !Installer.IsInstalled;
            };
            DarkMenu.Apply(menu);
            MenuReveal.Attach(menu);

            icon = new NotifyIcon { Icon = AppIcon.Instance, Text = "Autoformat", ContextMenuStrip = menu };
            // controller is assigned further down, but the lambda reads the field only when it
            // fires, after the constructor has finished.
            icon.DoubleClick += delegate { controller.Capture(true); };
            // If showing the icon fails, the error is logged and start-up goes on without a
            // visible icon.
            try { icon.Visible = true; }
            catch (Exception ex) { PerformanceLogger.Error("лоток", "значок", ex); }

            controller = new Controller();

            // The signals are created after controller because the capture handler uses it. No
            // handler runs before the form has a handle, because the callback checks
            // IsHandleCreated.
            showSignal = Signal(ShowSignalName, 0, ShowRunning);
            captureSignal = Signal(CaptureSignalName, 1, delegate { controller.Capture(true); });
            newWorkSignal = Signal(NewWorkSignalName, 2, TakeNewWork);

            updateTimer.Tick += delegate
            {
                updateTimer.Stop();
                // A null result and any result that arrives after exit has started are both
                // ignored.
                Updater.CheckAsync(info => { if (info != null && !exiting) UpdateCard.Announce(info); });
            };
            HandleCreated += delegate { BeginInvoke(new Action(Started)); };
            PerformanceLogger.Event("лоток", "значок в области уведомлений, клавиша снимка: {0}", Settings.ActivationKeyName);
        }

        /// <summary>
        /// Items are added in call order, so the order of these calls is the menu order. An
        /// exception in an action is logged and shown as a toast titled with the item text, so it
        /// never leaves the Click handler.
        /// </summary>
        private ToolStripMenuItem Item(string text, Action click)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += delegate
            {
                try { click(); }
                catch (Exception ex)
                {
                    PerformanceLogger.Error("лоток", text, ex);
                    ToastNotification.Show(text, "Не получилось: " + ex.Message, true);
                }
            };
            menu.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Именованное событие для сигнала повторного запуска; обработчик идёт в поток окон.
        /// </summary>
        private EventWaitHandle Signal(string name, int slot, Action handler)
        {
            try
            {
                // The event starts unsignalled. With AutoReset, each Set wakes one wait and then
                // resets. If another process already created an event with this name, the existing
                // one is opened.
                var signal = new EventWaitHandle(false, EventResetMode.AutoReset, name);
                // executeOnlyOnce is false, so the callback fires for every Set. Timeout.Infinite
                // means the wait never times out.
                waits[slot] = ThreadPool.RegisterWaitForSingleObject(signal, delegate
                {
                    // The handle can be destroyed between the check and BeginInvoke; the
                    // InvalidOperationException that follows is dropped.
                    try { if (!exiting && IsHandleCreated) BeginInvoke(handler); }
                    catch (InvalidOperationException) { }
                }, null, Timeout.Infinite, false);
                return signal;
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("лоток", "сигнал " + name, ex);
                // Returning null leaves this request kind unavailable. Dispose skips null signals
                // and slots.
                return null;
            }
        }

        /// <summary>
        /// Окно формы пользователь не видит: оно показывается один раз за краем экрана, чтобы
        /// прошла загрузка (Mono до неё не запускает таймеры потока), и сразу прячется.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            // Creating the handle here raises HandleCreated, which posts Started even though the
            // form is never shown.
            if (!IsHandleCreated) CreateHandle();
            // Every later call, whatever its value, only hides the form.
            if (!loaded) { loaded = true; base.SetVisibleCore(true); }
            base.SetVisibleCore(false);
        }

        /// <summary>Дела после старта: отложенный мастер, пункт Проводника, проверка обновлений.</summary>
        private void Started()
        {
            // The field is cleared before the wizard opens, and an empty string becomes a wizard
            // with no folder.
            if (PendingNewWork != null)
            {
                string folder = PendingNewWork;
                PendingNewWork = null;
                OpenNewWork(folder.Length == 0 ? null : folder);
            }
            // A shell menu failure is only logged; the update timer still starts.
            try { ShellMenu.SyncFromSettings(); } catch (Exception ex) { PerformanceLogger.Error("лоток", "пункт Проводника", ex); }
            updateTimer.Start();
        }

        // ------------------------------------------------------------ сигналы

        /// <summary>Повторный запуск: значок мог спрятаться среди скрытых, поэтому говорим прямо.</summary>
        private void ShowRunning()
        {
            PerformanceLogger.Event("лоток", "повторный запуск: показываюсь");
            ToastNotification.Show("Autoformat уже работает",
                "Снимок — " + Settings.ActivationKeyName + ". Меню — значок Autoformat в области уведомлений, рядом с часами.", false, 6000);
        }

        /// <summary>
        /// Передаёт папку --new-work работающему экземпляру. false — экземпляр не ответил, и
        /// окно открывает сам второй запуск.
        /// </summary>
        public static bool SendNewWork(string newWorkBase)
        {
            try
            {
                // OpenExisting throws when no instance has created the event. The catch returns
                // false, and the file is written only after the open succeeds.
                using (var signal = EventWaitHandle.OpenExisting(NewWorkSignalName))
                {
                    // A null folder is sent as an empty text, which the receiver turns back into
                    // no folder.
                    AtomicFile.WriteText(NewWorkFile, newWorkBase ?? "", new UTF8Encoding(false), false);
                    bool sent = signal.Set();
                    PerformanceLogger.Event("новая работа", "папка передана работающему экземпляру: {0}", newWorkBase ?? "(без папки)");
                    return sent;
                }
            }
            catch (Exception ex)
            {
                PerformanceLogger.Event("новая работа", "работающий экземпляр не найден ({0})", ex.Message);
                return false;
            }
        }

        private void TakeNewWork()
        {
            // If the file is missing or cannot be read, folder stays null and the wizard still
            // opens, just without a folder.
            string folder = null;
            try
            {
                if (File.Exists(NewWorkFile))
                {
                    // Trim means a file holding only whitespace also counts as no folder.
                    folder = File.ReadAllText(NewWorkFile, Encoding.UTF8).Trim();
                    File.Delete(NewWorkFile);
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("новая работа", "папка от второго запуска", ex); }
            OpenNewWork(string.IsNullOrEmpty(folder) ? null : folder);
        }

        private static void OpenNewWork(string folder)
        {
            try
            {
                Form wizard = NewWorkForm.Open(folder);
                wizard.Show();
                Dialogs.ToFront(wizard, true);
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("новая работа", "мастер", ex);
                ToastNotification.Show("Новая работа", "Мастер не открылся: " + ex.Message, true);
            }
        }

        // ------------------------------------------------------------ меню

        private static void ShowDialog<T>(Func<T> make) where T : Form
        {
            // If RaiseOpen reports true, no new dialog is made. Otherwise the new dialog is
            // disposed when Dialogs.Show returns.
            if (Dialogs.RaiseOpen<T>()) return;
            using (T dialog = make()) Dialogs.Show(dialog, null);
        }

        private void ToggleSeries()
        {
            if (SeriesManager.Collecting) SeriesManager.Finish();
            else SeriesForm.ShowWindow();
        }

        private void Install()
        {
            // The installed copy is started by OfferInstall; this one then leaves the tray to it.
            if (Program.OfferInstall()) ExitApp();
        }

        private void CheckUpdates()
        {
            Rectangle item = Rectangle.Empty;
            // If the screen position cannot be read, the rectangle stays Empty.
            try { item = menu.RectangleToScreen(updateItem.Bounds); } catch (Exception) { }
            UpdateCard.Check(item, null);
        }

        /// <summary>Выход: задание на паузу, перехват снят, значок убран.</summary>
        private void ExitApp()
        {
            if (exiting) return;
            // The flag is set before shutdown work begins, so signals that arrive during shutdown
            // are ignored.
            exiting = true;
            PerformanceLogger.Event("лоток", "выход");
            try { AssignmentManager.Shutdown(); } catch (Exception ex) { PerformanceLogger.Error("лоток", "задание при выходе", ex); }
            controller.Dispose();
            icon.Visible = false;
            Application.Exit();
        }

        /// <summary>Уведомление у часов; предупреждение и ошибка отмечаются цветом.</summary>
        public void ShowNotification(string title, string text, ToolTipIcon icon, int timeoutMs)
        {
            // Only Warning and Error set the toast's warning flag; Info and None show a plain
            // toast.
            ToastNotification.Show(title, text, icon == ToolTipIcon.Warning || icon == ToolTipIcon.Error, timeoutMs);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The flag is set first so a pool callback that is still running posts nothing.
                // The waits are unregistered before their events are disposed.
                exiting = true;
                foreach (RegisteredWaitHandle wait in waits) if (wait != null) wait.Unregister(null);
                foreach (EventWaitHandle signal in new[] { showSignal, captureSignal, newWorkSignal }) if (signal != null) signal.Dispose();
                updateTimer.Dispose();
                controller.Dispose();
                icon.Visible = false;
                icon.Dispose();
                menu.Dispose();
                if (Instance == this) Instance = null;
            }
            base.Dispose(disposing);
        }
    }
}
