using System;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using WindowCapture.Models;

namespace WindowCapture.App
{
    /// <summary>
    /// Пункт в контекстном меню Проводника: «Новая работа Autoformat» — по нажатию на папку
    /// дела запускается мастер приёма прямо с этим путём.
    /// </summary>
    internal static class ShellMenu
    {
        internal static string ClassesRoot = @"Software\Classes";
        // Куст для каждого вида объекта свой: фон окна папки и сама папка.
        private static string BackgroundKey { get { return ClassesRoot + @"\Directory\Background\shell\" + VerbKey; } }
        private static string FolderKey { get { return ClassesRoot + @"\Directory\shell\" + VerbKey; } }

        internal const string VerbKey = "AutoformatNewWork";
        internal const string Caption = "Новая работа Autoformat";

        // Команда одна и та же; %V — открытая папка, %1 — выделенная.
        internal static string Command(string exe, bool background)
        {
            // %V gives the folder whose background was clicked, %1 the selected folder; quoting
            // keeps paths with spaces as a single argument.
            return "\"" + exe + "\" --new-work \"" + (background ? "%V" : "%1") + "\"";
        }

        /// <summary>
        /// Пункт ставится под текущую учётку — HKCU.
        /// </summary>
        internal static bool Enable(string exe)
        {
            // An empty exe falls back to the running executable so the entry points at the current
            // location.
            if (string.IsNullOrEmpty(exe)) exe = Application.ExecutablePath;
            try
            {
                Write(BackgroundKey, exe, true);
                Write(FolderKey, exe, false);
                PerformanceLogger.Event("проводник", "пункт «{0}» поставлен: {1}", Caption, exe);
                return true;
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("проводник", "пункт меню Проводника не поставлен", ex);
                return false;
            }
        }

        private static void Write(string path, string exe, bool background)
        {
            // CreateSubKey opens the key if it already exists, so repeated Enable calls overwrite
            // values rather than fail.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                key.SetValue("MUIVerb", Caption, RegistryValueKind.String);
                // ",0" selects the first icon resource in the exe.
                key.SetValue("Icon", exe + ",0", RegistryValueKind.String);
                using (RegistryKey cmd = key.CreateSubKey("command"))
                    cmd.SetValue("", Command(exe, background), RegistryValueKind.String);
            }
        }

        internal static bool Disable()
        {
            try
            {
                // The false argument makes a missing key a no-op, so Disable succeeds even when
                // only one entry or none is present.
                Registry.CurrentUser.DeleteSubKeyTree(BackgroundKey, false);
                Registry.CurrentUser.DeleteSubKeyTree(FolderKey, false);
                PerformanceLogger.Event("проводник", "пункт «{0}» убран", Caption);
                return true;
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("проводник", "пункт меню Проводника не убран", ex);
                return false;
            }
        }

        /// <summary>Что сейчас записано под текущей учёткой, или null, если пункта нет.</summary>
        internal static string InstalledCommand(bool background)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey((background ? BackgroundKey : FolderKey) + @"\command"))
                    return key == null ? null : key.GetValue("") as string;
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("проводник", "чтение пункта меню", ex);
                return null;
            }
        }

        /// <summary>
        /// True if either entry is present, so a half-installed state still counts and gets removed
        /// by Sync.
        /// </summary>
        internal static bool IsInstalled { get { return InstalledCommand(true) != null || InstalledCommand(false) != null; } }

        /// <summary>
        /// Сверка при запуске: пишем то, чего хочет настройка, и подтягиваем путь, если файл
        /// переехал, — иначе пункт молча ведёт в никуда.
        /// </summary>
        internal static void Sync(bool wanted, string exe)
        {
            if (string.IsNullOrEmpty(exe)) exe = Application.ExecutablePath;
            try
            {
                if (wanted)
                {
                    // Both entries must match exactly, including the exe path, or the pair is
                    // rewritten; a moved exe therefore repairs itself at the next start.
                    if (InstalledCommand(true) == Command(exe, true) && InstalledCommand(false) == Command(exe, false))
                    { PerformanceLogger.Event("проводник", "пункт меню на месте"); return; }
                    PerformanceLogger.Event("проводник", "пункт меню вёл на другой файл или пропал — обновляю");
                    Enable(exe);
                }
                else if (IsInstalled)
                {
                    PerformanceLogger.Event("проводник", "пункт меню выключен в настройках, но остался в реестре — убираю");
                    Disable();
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("проводник", "сверка пункта меню", ex); }
        }

        internal static void SyncFromSettings()
        {
            Sync(CourseStore.Load().ShellMenu, Application.ExecutablePath);
        }

        /// <summary>
        /// Папка, с которой запустили мастер из пункта Проводника. Проверяем, что это существующая
        /// папка на диске, чтобы не завести мастер на «::{…}».
        /// </summary>
        internal static string NormalizeFolder(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg)) return null;
            // Quotes are stripped because the command line wraps the path in quotes, and a
            // trailing backslash before the closing quote can leave one in the argument.
            string path = arg.Trim().Trim('"').Trim();
            // A bare drive such as "C:" means the current directory on that drive, so a backslash
            // is added to make it the drive root "C:\".
            if (path.Length == 2 && path[1] == ':') path += @"\";
            try
            {
                // Shell namespace items like "::{…}" arrive as %V/%1 for virtual folders; they are
                // rejected before Directory.Exists, and anything not on disk returns null.
                if (path.StartsWith("::") || !Directory.Exists(path)) { PerformanceLogger.Event("проводник", "--new-work: папки нет или это не папка на диске ({0})", path); return null; }
                return Path.GetFullPath(path);
            }
            catch (Exception ex) { PerformanceLogger.Event("проводник", "--new-work: папка не разобрана ({0}): {1}", path, ex.Message); return null; }
        }
    }
}
