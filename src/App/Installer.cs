/*
 * Copies the running executable into a per-user folder under LocalAppData, adds a Start menu
 * shortcut and can register autostart in the per-user Run key. Install refuses when the process
 * already runs from InstalledExe, moves any existing installed copy aside to a .old file, copies
 * itself over, then creates the shortcut and sets autostart. CleanLeftovers runs at startup: it
 * deletes the current exe's .old sibling and, when a .new sibling exists and no tray instance is
 * running, hands over to Updater.Apply. LaunchExecutable starts another copy and passes this
 * process's ID so the new copy can wait for this one to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using WindowCapture.Integration;

namespace WindowCapture.App
{
    /// <summary>
    /// Установка: копия exe в LocalAppData, ярлык в «Пуске», автозапуск;
    /// уборка остатков обновления при старте.
    /// </summary>
    public static class Installer
    {
        public const string AppName = "Autoformat";
        /// <summary>
        /// Subkey of HKEY_CURRENT_USER, so autostart is set for the current user only.
        /// </summary>
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        /// <summary>
        /// Resolved on each read, so it follows the current user's LocalAppData folder.
        /// </summary>
        public static string InstallDir
        {
            get
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, AppName);
            }
        }

        public static string InstalledExe
        {
            get { return Path.Combine(InstallDir, "Autoformat.exe"); }
        }

        public static string CurrentExecutable
        {
            // If GetFullPath throws, the raw ExecutablePath is returned instead.
            get { try { return Path.GetFullPath(Application.ExecutablePath); } catch { return Application.ExecutablePath; } }
        }

        private static string ShortcutPath
        {
            get
            {
                // SpecialFolder.Programs is the current user's Start menu Programs folder.
                string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                return Path.Combine(startMenu, "Autoformat.lnk");
            }
        }

        public static bool IsInstalled
        {
            get
            {
                try
                {
                    string exe = Application.ExecutablePath;
                    // True only when this process runs from InstalledExe; case is ignored as in
                    // Windows paths, and any failure while resolving a path counts as not
                    // installed.
                    return string.Equals(Path.GetFullPath(exe),
                        Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Returns false with error set when already running from the install location or when a
        /// step throws; shortcut and autostart failures are logged inside their own methods and do
        /// not fail the install.
        /// </summary>
        public static bool Install(bool autostart, out string error)
        {
            error = null;
            try
            {
                string source = Application.ExecutablePath;
                if (IsInstalled) { error = "Программа уже установлена."; return false; }
                Directory.CreateDirectory(InstallDir);

                // Запущенную уже установленную версию перезаписать нельзя (файл занят) —
                // переименовываем.
                if (File.Exists(InstalledExe))
                {
                    // An earlier .old is deleted first because File.Move throws when the target
                    // file already exists.
                    string old = InstalledExe + ".old";
                    try { if (File.Exists(old)) File.Delete(old); } catch { }
                    // If the rename fails, the copy below still tries to overwrite, and a locked
                    // file then throws into the outer catch.
                    try { File.Move(InstalledExe, old); }
                    catch { /* поставим поверх */ }
                }
                File.Copy(source, InstalledExe, true);
                CreateShortcut();
                // Also called with false, so reinstalling without autostart removes an earlier Run
                // value.
                SetAutostart(autostart);
                PerformanceLogger.Event("установка", "поставлено в {0}", InstallDir);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                PerformanceLogger.Error("установка", "установка", ex);
                return false;
            }
        }

        /// <summary>Запускает установленную программу.</summary>
        public static bool LaunchInstalled()
        {
            return LaunchExecutable(InstalledExe);
        }

        public static bool LaunchExecutable(string executable)
        {
            try
            {
                var start = new ProcessStartInfo();
                start.FileName = executable;
                /* Передаём свой PID, чтобы новая копия дождалась нашего выхода. */
                start.Arguments = "--wait-for " + Process.GetCurrentProcess().Id;
                // With UseShellExecute, Process.Start can return null when no new process is
                // started; that counts as failure.
                start.UseShellExecute = true;
                using (var p = Process.Start(start))
                    return p != null;
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("установка", "запуск после установки", ex);
                return false;
            }
        }

        /// <summary>Ярлык в «Пуске» через WScript.Shell (без ссылки на COM-библиотеку).</summary>
        private static void CreateShortcut()
        {
            try
            {
                // Late-bound COM: if the ProgID cannot be resolved, no shortcut is made and the
                // install still succeeds.
                Type t = Native.ComActivation.TypeFromProgID("WScript.Shell");
                if (t == null) return;
                object shell = Activator.CreateInstance(t);
                object link = Com.Call(shell, "CreateShortcut", ShortcutPath);
                if (link == null) return;
                Com.Set(link, "TargetPath", InstalledExe);
                Com.Set(link, "WorkingDirectory", InstallDir);
                Com.Set(link, "Description", "Autoformat — снимки экрана в отчёт");
                Com.Call(link, "Save");
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("установка", "ярлык", ex);
            }
        }

        public static void SetAutostart(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    // A missing Run key is left alone; nothing is created.
                    if (k == null) return;
                    // The path is quoted so a folder with spaces is read as one command.
                    if (on) k.SetValue(AppName, "\"" + InstalledExe + "\"");
                    else k.DeleteValue(AppName, false);
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("установка", "автозапуск", ex); }
        }

        public static bool AutostartEnabled
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                        return k != null && k.GetValue(AppName) != null;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Returns true only when Updater.Apply reports success.
        /// </summary>
        public static bool CleanLeftovers()
        {
            bool restarted = false;
            string self = CurrentExecutable;
            // Failures are ignored so startup continues even if the .old file is still locked.
            try { string old = self + ".old"; if (File.Exists(old)) File.Delete(old); } catch { }

            try
            {
                if (File.Exists(self + ".new"))
                {
                    Mutex m;
                    // An existing tray-instance mutex means another copy is running, so the .new
                    // file is left for a later start and false is returned.
                    if (Mutex.TryOpenExisting("Local\\WindowCapture.TrayInstance", out m))
                    {
                        // Only the mutex's existence mattered, so the handle is released at once.
                        m.Dispose();
                        PerformanceLogger.Event("обновление", "отложенное обновление ждёт: программа уже запущена");
                        return false;
                    }
                    string err;
                    if (Updater.Apply(out err))
                    {
                        PerformanceLogger.Event("обновление", "отложенное обновление применено, перезапуск в новую версию");
                        restarted = true;
                    }
                    else PerformanceLogger.Event("обновление", "отложенное обновление не встало: {0}", err);
                }
            }
            catch { }
            return restarted;
        }
    }
}
