/*
 * Writes text so that the target is either fully old or fully new. The data goes to a uniquely
 * named temporary file in the same folder and is flushed to disk. That file then replaces the
 * target, optionally keeping a .bak copy, or is moved into place if no target exists. One shared
 * lock serialises all writes in the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace WindowCapture.Helpers
{
    // Запись через временный файл и замену: сбой посреди записи не оставляет
    // обрезанный файл на месте прежнего.
    internal static class AtomicFile
    {
        /// <summary>
        /// Shared by every writer in this process; it does not coordinate with other processes.
        /// </summary>
        internal static readonly Object Gate = new Object();

        // Файл занят или заменяемый файл не удалось убрать — стоит повторить.
        internal static bool IsTransientReplaceError(int code)
        {
            return code == 32 || code == 33 || code == 1175;
        }
        private static void ReplaceWithRetry(string temporary, string full, string backup)
        {
            var clock = Stopwatch.StartNew();
            for (;;)
            {
                try { File.Replace(temporary, full, backup); return; }
                catch (IOException ex)
                {
                    // The low 16 bits of HResult hold the Win32 error code. Retries run every 25
                    // ms for up to 1.5 s and stop at once if either file has vanished.
                    if (!IsTransientReplaceError(ex.HResult & 65535) || clock.ElapsedMilliseconds >= 1500 ||
                        !File.Exists(temporary) || !File.Exists(full)) throw;
                    Thread.Sleep(25);
                }
            }
        }

        internal static void WriteText(string path, string text, Encoding encoding, bool keepPrevious = true)
        {
            lock (Gate)
            {
                var full = Path.GetFullPath(path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                var folder = Path.GetDirectoryName(full);
                // For example, data.json gets a temporary file named data.json.<32 hex digits>.tmp
                // beside it.
                var temporary = Path.Combine(folder, Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    // CreateNew fails instead of overwriting if that name already exists.
                    using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var preamble = encoding.GetPreamble();
                        var bytes = encoding.GetBytes(text);
                        file.Write(preamble, 0, preamble.Length);
                        file.Write(bytes, 0, bytes.Length);
                        // Данные сбрасываются на устройство до замены.
                        file.Flush(true);
                    }
                    // При keepPrevious прежний файл остаётся копией .bak.
                    if (File.Exists(full)) ReplaceWithRetry(temporary, full, keepPrevious ? full + ".bak" : null);
                    else File.Move(temporary, full);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
    }
}
