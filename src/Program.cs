using System;
using System.Diagnostics;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;
using WindowCapture.Native;
using WindowCapture.UI;

namespace WindowCapture
{
    /// <summary>
    /// Entry point: parses command-line switches, then runs as the tray instance, a file viewer, a
    /// diagnostics run or a signal sender to the instance already running.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Handlers are kept in static fields, so they stay reachable for the life of the process.
        /// </summary>
        static UnhandledExceptionEventHandler unhandledException;
        static ThreadExceptionEventHandler threadException;
        static EventHandler applicationExited;

        /// <summary>
        /// Предлагает установить программу в папку пользователя.
        ///
        /// Возвращает true, когда установка выполнена и запущена установленная копия.
        /// </summary>
        internal static bool OfferInstall()
        {
            // DefaultDesktopOnly puts the box on the default desktop even though no window exists
            // yet.
            var answer = MessageBox.Show(
                "Установить Autoformat?" + Environment.NewLine + Environment.NewLine
                + "Программа переедет в папку пользователя, появится в меню «Пуск» и сможет запускаться вместе с Windows. Права администратора не нужны."
                + Environment.NewLine + Environment.NewLine
                + "Без установки программа работает портативно и тоже обновляется сама — просто оставьте файл в папке, где разрешена запись.",
                "Autoformat",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
            if (answer != DialogResult.Yes) return false;

            string note;
            // Install(true, ...) can fail with a note; the current copy then keeps running from
            // where it is.
            if (!Installer.Install(true, out note))
            {
                MessageBox.Show("Не удалось установить: " + note + Environment.NewLine + Environment.NewLine + "Программа продолжит работать отсюда.", "Autoformat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // True comes back only when the installed copy has been both written and started, so
            // the caller may exit.
            if (!Installer.LaunchInstalled())
            {
                // Установленная копия уже записана; работа продолжается в текущем процессе.
                MessageBox.Show("Установка завершена, но новую копию запустить не удалось. Текущая программа продолжит работать. Позже откройте Autoformat из меню «Пуск».", "Autoformat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Системная осведомлённость о масштабе включается до создания любого окна.
            bool dpiAware = false;
            try
            {
                // Only a return of 0 counts as success; any other value falls back to the older
                // SetProcessDPIAware call.
                dpiAware = WinApi.SetProcessDpiAwareness(2) == 0;
                if (!dpiAware) dpiAware = WinApi.SetProcessDPIAware();
            }
            catch
            {
                // If the newer call throws, for example because the entry point is missing, the
                // older call gets one more attempt.
                try { dpiAware = WinApi.SetProcessDPIAware(); } catch { /* На ранних системах просто масштабируется система. */ }
            }

            // Журнал стартует первым: всё дальнейшее уже его замеряет.
            PerformanceLogger.Start();
            PerformanceLogger.Event("app", "старт, аргументов: {0}", args == null ? 0 : args.Length);
            PerformanceLogger.Event("app", "DPI awareness до инициализации окон: {0}",
                dpiAware ? "включена" : "не подтверждена");
            PerformanceLogger.Event("app", "масштаб окон {0:0.##}, системный DPI {1}, шрифты {2}",
                Dpi.UiScale, Dpi.SystemDpi, Dpi.Legacy ? "в пунктах (100%)" : "в пикселях");

            // The log is stopped here because the process may be about to terminate and the log
            // should be ended first.
            unhandledException = (s, e) =>
            {
                PerformanceLogger.Error("app", "необработанное исключение", e.ExceptionObject as Exception);
                PerformanceLogger.Stop();
            };
            AppDomain.CurrentDomain.UnhandledException += unhandledException;
            threadException = (s, e) =>
            {
                PerformanceLogger.Error("app", "исключение в потоке окон", e.Exception);
            };
            Application.ThreadException += threadException;
            applicationExited = (sender, e) => PerformanceLogger.Stop();
            Application.ApplicationExit += applicationExited;

            // Обновление скачивается по https. Windows 7 по умолчанию
            // разговаривает по SSL3/TLS1.0, Windows 8.1 — по TLS1.2: одно и то же
            // обращение даёт разный результат на разных машинах. TLS1.1 и 1.2
            // объявляются здесь, TLS1.3 берётся, если система его знает.
            try
            {
                // TLS1.3 (12288) | TLS1.2 (3072) | TLS1.1 (768): числами, потому что
                // в .NET 4.5 у перечисления нет всех этих членов.
                ServicePointManager.SecurityProtocol =
                    (SecurityProtocolType)(12288 | 3072 | 768);
            }
            catch
            {
                // Fallback for a system that rejects the combined mask: only TLS 1.2 is requested.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                catch { /* Без привязки ServicePointManager выбирает сам. */ }
            }

            // Both calls have to come before any form is created, or Windows Forms throws.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Разбор ключей до любой обработки: --wait-for <pid> задерживает
            // старт копии обновления, пока pid не завершится.
            if (args != null && args.Length >= 2 && args[0] == "--wait-for")
            {
                int pid;
                // The own pid is rejected, otherwise the process would wait on itself until the
                // timeout ran out.
                if (int.TryParse(args[1], out pid) && pid > 0 && pid != Process.GetCurrentProcess().Id)
                {
                    try
                    {
                        using (var p = Process.GetProcessById(pid))
                        {
                            PerformanceLogger.Event("app", "ожидаю завершения процесса {0}", pid);
                            // The wait is capped at 15 s, so a hung predecessor cannot block
                            // startup for ever.
                            p.WaitForExit(15000);
                        }
                    }
                    catch (ArgumentException) { /* Уже завершился. */ }
                    catch (Exception ex) { PerformanceLogger.Error("app", "ожидание предыдущего процесса", ex); }
                }
                // The switch and its pid are dropped, so the later checks treat this as a plain
                // start.
                args = new string[0];
            }

            // Фильтр OLE повторяет отклонённые обращения к Word с паузой, а не
            // считает их ошибкой. Регистрация — до первого обращения к Word.
            OleMessageFilter.Register();

            // When leftovers were cleaned and there are no arguments, control passes to the update
            // target, and this process exits only if that launch succeeded.
            if (Installer.CleanLeftovers() && (args == null || args.Length == 0)
                && Installer.LaunchExecutable(Updater.UpdateTargetPath))
            {
                PerformanceLogger.Stop();
                return;
            }

            // Settings and key bindings are loaded before any mode that might use them.
            using (PerformanceLogger.Time("app", "Settings.Load")) Settings.Load();
            using (PerformanceLogger.Time("app", "KeyBindings.Load")) KeyBindings.Load();
            if (args != null && args.Length > 0 && args[0] == "--capture")
            {
                // Работающий экземпляр получает сигнал через событие
                // и делает снимок обычным порядком.
                try
                {
                    // OpenExisting throws when no instance has created the event, and that case is
                    // only logged.
                    using (var capture = EventWaitHandle.OpenExisting(TrayApp.CaptureSignalName))
                    {
                        capture.Set();
                    }
                    PerformanceLogger.Event("app", "--capture: сигнал отправлен");
                }
                catch (Exception ex)
                {
                    PerformanceLogger.Event("app", "--capture: экземпляр не найден ({0})", ex.Message);
                }
                PerformanceLogger.Stop();
                return;
            }
            bool newWork = false;
            string newWorkBase = null;
            if (args != null && args.Length > 0 && args[0] == "--new-work")
            {
                newWork = true;
                // A missing folder argument passes null, which the log shows as "(без папки)".
                newWorkBase = ShellMenu.NormalizeFolder(args.Length > 1 ? args[1] : null);
                PerformanceLogger.Event("новая работа", "запуск с --new-work: {0}", newWorkBase ?? "(без папки)");
                args = new string[0];
            }
            // --diag has to come before the file branch, which would otherwise treat "--diag" as a
            // file path.
            if (args != null && args.Length > 0 && args[0] == "--diag")
            {
                Diagnostics.Run(args.Length > 1 ? args[1] : "all");
                PerformanceLogger.Stop();
                // Some checks leave the Word thread busy for good (CheckWordThread). Windows ends
                // such background threads with the process; Mono waits for them, so the exit is
                // explicit, with the code the checks set.
                Environment.Exit(Environment.ExitCode);
                return;
            }
            if (args != null && args.Length > 0)
            {
                // Открытие файла изображения («Открыть в Autoformat»).
                var file = args[0];
                // The existence check comes first, so a missing file gets its own message rather
                // than a format error.
                if (!File.Exists(file))
                {
                    MessageBox.Show("Файл не найден или недоступен. Проверьте, что он не был перемещён или удалён, и откройте его снова.",
                        "Autoformat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    PerformanceLogger.Event("app", "режим просмотра: файл недоступен");
                    PerformanceLogger.Stop();
                    return;
                }
                PerformanceLogger.Event("app", "режим просмотра: {0}", file);
                if (!EditorForm.IsSupportedImageFile(file))
                {
                    MessageBox.Show("Этот формат не поддерживается. Откройте PNG, JPEG, BMP, GIF, TIFF или ICO.",
                        "Autoformat", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    PerformanceLogger.Event("app", "режим просмотра: неподдерживаемый формат");
                    PerformanceLogger.Stop();
                    return;
                }
                EditorForm view;
                try
                {
                    // The constructor can throw on a damaged or mislabeled image, and the catch
                    // below turns that into a message.
                    using (PerformanceLogger.Time("app", "EditorForm(файл)")) view = new EditorForm(file);
                }
                catch (Exception ex)
                {
                    // Битый PNG или возражение GDI+ — норма для присланного файла.
                    PerformanceLogger.Error("app", "открытие изображения", ex);
                    MessageBox.Show("Не удалось открыть изображение. Файл может быть повреждён или иметь неверное расширение.", "Autoformat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    PerformanceLogger.Stop();
                    return;
                }
                Application.Run(view);
                // Ctrl+Space leaves the insertion to the Word thread, a background thread that the
                // process would end with: the viewer waits for it, then the exit is explicit for Mono.
                while (BackgroundInsert.Pending > 0) Thread.Sleep(100);
                PerformanceLogger.Stop();
                Environment.Exit(Environment.ExitCode);
                return;
            }

            PerformanceLogger.Event("app", "режим: лоток; установлена: {0}; папка: {1}",
                Installer.IsInstalled ? "да" : "нет", Application.ExecutablePath);
            bool createdNew;
            // The mutex, opened with initial ownership, marks the single tray instance for the
            // session. Disposal at the end of the using block releases the handle.
            using (var single = new Mutex(true, TrayApp.InstanceMutexName, out createdNew))
            {
                // A second start with --new-work hands the folder over; if that fails, it shows
                // the window itself.
                if (!createdNew && newWork)
                {
                    // Папка передаётся первому экземпляру — иначе второй
                    // экземпляр показал бы только «уже запущен».
                    if (TrayApp.SendNewWork(newWorkBase)) { PerformanceLogger.Stop(); return; }
                    // Первый экземпляр, возможно, закрывается (выход из лотка): окно
                    // открывается прямо здесь, без трея.
                    PerformanceLogger.Event("новая работа", "окно открывается во втором запуске, без трея");
                    try { Application.Run(NewWorkForm.Open(newWorkBase)); }
                    catch (Exception ex) { PerformanceLogger.Error("новая работа", "окно во втором запуске", ex); }
                    PerformanceLogger.Stop();
                    return;
                }
                // The first instance keeps the request, using "" to mean new work with no folder,
                // so the tray can open it after startup.
                if (createdNew && newWork) TrayApp.PendingNewWork = newWorkBase ?? "";
                if (!createdNew)
                {
                    // Значок может прятаться среди скрытых значков: если первый
                    // экземпляр не отозвался, пользователю нужно сказать прямо.
                    bool shown = false;
                    try
                    {
                        using (var signal = EventWaitHandle.OpenExisting(TrayApp.ShowSignalName))
                        {
                            // Set's return value decides whether the fallback message is needed.
                            shown = signal.Set();
                        }
                    }
                    catch { shown = false; }
                    // This return skips PerformanceLogger.Stop, so the log is ended only by the
                    // ApplicationExit handler, if at all.
                    if (!shown) MessageBox.Show("Autoformat уже запущен — значок находится в области уведомлений, рядом с часами.", "Autoformat", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                GeminiIntegration.RemoveStaleDebugLog();
                if (!Installer.IsInstalled) PerformanceLogger.Event("app", "портативный режим; установка доступна из меню в трее");
                TrayApp tray;
                using (PerformanceLogger.Time("app", "TrayApp()")) tray = new TrayApp();
                // Time is measured from the process start, so the figure also covers runtime
                // startup before Main.
                PerformanceLogger.Event("app", "готов к работе за {0} мс от старта процесса",
                    (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds);
                Application.Run(tray);
                PerformanceLogger.Stop();
            }
        }
    }
}
