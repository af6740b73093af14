/*
 * Keeps a local history of finished snapshots, one folder per entry holding source.png,
 * result.png, shape.json, marks.json and meta.json. Save only queues a Snapshot. A single
 * foreground worker thread is created on demand and ends when the queue empties. It writes each
 * snapshot into a dot-prefixed temporary folder, renames that folder to the entry id, prunes old
 * entries to MaxEntries and MaxBytes and raises Changed. List, Load, Delete and Prune work
 * directly on Dir, and folders whose names start with a dot are never treated as entries, which
 * hides unfinished writes and pending deletions. queueGate guards the queue and worker, diskGate
 * serializes renames and deletions between the worker and Delete callers, and idle lets a caller
 * wait for the queue to drain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.App
{
    // История снимков на этом ПК. Каждый окончательный снимок сохраняется в свою папку: исходник
    // (PNG без масштабирования), форма окна и пометки, результат. Запись идет в фоне.
    //
    // При замке настроек и базовом хранилище запись выключена.

    internal static class SnapshotHistory
    {
        /// <summary>
        /// The field is readonly, so Enabled always compares Dir against this same path under the
        /// user's local application data.
        /// </summary>
        private static readonly string DefaultDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WindowCapture", "history");

        /// <summary>
        /// Read at each call rather than captured, so every operation uses the current value; every
        /// valid id names a direct child folder of it.
        /// </summary>
        internal static string Dir = DefaultDir;
        internal static int MaxEntries = 30;
        /// <summary>
        /// Prune keeps the running total of each kept entry's top-level files within this cap of
        /// 500 × 1024 × 1024 = 524,288,000 bytes, though the newest entry is always kept.
        /// </summary>
        internal static long MaxBytes = 500L * 1024 * 1024;

        /// <summary>
        /// With settings unlocked history is always on. When locked it is on only if Dir resolves
        /// to another full path than DefaultDir, compared case-insensitively after trimming a
        /// trailing backslash so that "…\history" and "…\history\" count as equal. A path that
        /// cannot be resolved turns it off.
        /// </summary>
        internal static bool Enabled
        {
            get
            {
                if (!Settings.Locked) return true;
                try
                {
                    string a = Path.GetFullPath(Dir).TrimEnd('\\');
                    string b = Path.GetFullPath(DefaultDir).TrimEnd('\\');
                    return !string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }

        private const string NameFormat = "yyyyMMdd_HHmmss_fff";
        /// <summary>
        /// Prune treats dot-prefixed folders whose last write is older than this as abandoned,
        /// leaving recently touched ones alone.
        /// </summary>
        private static readonly TimeSpan StaleTemp = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Guards queue and worker together.
        /// </summary>
        private static readonly object queueGate = new object();
        /// <summary>
        /// Serializes choosing or renaming entry folders and deleting them, between the worker,
        /// Delete and Prune.
        /// </summary>
        private static readonly object diskGate = new object();
        private static readonly Queue<Snapshot> queue = new Queue<Snapshot>();
        /// <summary>
        /// Starts signaled because the queue starts empty; Save resets it and the worker sets it
        /// only when it finds the queue empty.
        /// </summary>
        private static readonly ManualResetEvent idle = new ManualResetEvent(true);

        /// <summary>
        /// Save takes ownership: the worker disposes both bitmaps after writing, so the caller must
        /// not use them afterwards. Source, Result, PathPoints and PathTypes must all be set, the
        /// two path arrays being parallel; a null makes Write throw, which is logged and its
        /// temporary folder removed.
        /// </summary>
        internal sealed class Snapshot : IDisposable
        {
            /// <summary>
            /// Becomes the folder name only if it matches IdPattern; otherwise the name comes from
            /// Saved.
            /// </summary>
            public string Id;
            public Bitmap Source, Result;
            public PointF[] PathPoints;
            public byte[] PathTypes;
            public FillMode FillMode;
            public bool Rectangular;
            public string MarksJson;
            public int MarkCount;
            public DateTime Captured;
            public DateTime Saved;

            public void Dispose()
            {
                if (Source != null) { Source.Dispose(); Source = null; }
                if (Result != null) { Result.Dispose(); Result = null; }
            }
        }

        /// <summary>
        /// Listing data for one folder: Id is the folder name, and sizes and mark count come from
        /// meta.json, staying zero when that file is missing or unreadable.
        /// </summary>
        internal sealed class Entry
        {
            public string Id, Folder;
            public DateTime Saved;
            public int Width, Height, ResultWidth, ResultHeight;
            public int Marks;
            public long Bytes;
            public string ResultPath { get { return Path.Combine(Folder, "result.png"); } }
        }

        /// <summary>
        /// Returned by Load or FromImage; the caller owns it and disposing it frees Source and
        /// Shape. Entry stays null for a record from FromImage, and the result image is not loaded,
        /// only reachable through Entry.ResultPath.
        /// </summary>
        internal sealed class Record : IDisposable
        {
            public Entry Entry;
            public Bitmap Source;
            public GraphicsPath Shape;
            public bool Rectangular;
            public SnapshotMarks Marks;

            public void Dispose()
            {
                if (Source != null) { Source.Dispose(); Source = null; }
                if (Shape != null) { Shape.Dispose(); Shape = null; }
            }
        }

        // Вызывается из главного потока. Ставит снимок в очередь записи и сразу возвращает управление.
        // Запись идет на параллельном потоке: дожидаться ее имеет смысл только у окна истории, когда
        // нужно показать новый снимок сразу после закрытия редактора (WaitIdle).
        internal static void Save(Snapshot snapshot)
        {
            if (snapshot == null) return;
            lock (queueGate)
            {
                queue.Enqueue(snapshot);
                // Reset inside the same lock as the enqueue, so WaitIdle cannot report idle
                // between queuing and the worker taking the item.
                idle.Reset();
                // At most one worker exists; the worker clears this field under queueGate when the
                // queue empties, so a later Save starts a fresh thread instead of stranding its
                // item.
                if (worker == null)
                {
                    // A foreground thread, so the process does not exit while queued snapshots are
                    // still being written.
                    worker = new Thread(Work) { IsBackground = false, Name = "История снимков", Priority = ThreadPriority.BelowNormal };
                    worker.Start();
                }
            }
        }

        /// <summary>
        /// True once the worker has found the queue empty within the timeout; by then each snapshot
        /// queued earlier has been written or has failed, and Changed has fired for it.
        /// </summary>
        internal static bool WaitIdle(int timeoutMs) { return idle.WaitOne(timeoutMs); }

        private static Thread worker;
        private static Action changed;
        /// <summary>
        /// Handlers run on the worker thread after each queued snapshot, whether its write
        /// succeeded or not, and on the calling thread after Delete.
        /// </summary>
        internal static event Action Changed { add { changed += value; } remove { changed -= value; } }

        private static void Work()
        {
            for (;;)
            {
                Snapshot next;
                lock (queueGate)
                {
                    if (queue.Count == 0)
                    {
                        // Clearing worker and setting idle inside the lock, before returning, is
                        // what lets a Save enqueued just after this check see no worker and start
                        // a new one.
                        worker = null;
                        idle.Set();
                        return;
                    }
                    next = queue.Dequeue();
                }
                // The new id goes to Prune so the entry just written survives even when its name
                // does not sort first; the finally disposes the snapshot whatever the outcome,
                // freeing both bitmaps after a failure too.
                try
                {
                    var clock = Stopwatch.StartNew();
                    string id = Write(next);
                    long ms = clock.ElapsedMilliseconds;
                    int removed = Prune(id);
                    PerformanceLogger.Event("история", "записан снимок {0}: {1}x{2}, пометок {3}, {4} мс; удалено старых {5}",
                        id, next.Source.Width, next.Source.Height, next.MarkCount, ms, removed);
                }
                catch (Exception ex) { PerformanceLogger.Error("история", "запись снимка", ex); }
                finally { next.Dispose(); }
                // Raised after failures too, so listeners refresh even when no new entry appeared.
                RaiseChanged();
            }
        }

        private static void RaiseChanged()
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot leave a null to invoke.
            Action handlers = changed;
            if (handlers == null) return;
            // Сбой подписчика не должен прерывать запись.
            try { handlers(); }
            catch (Exception ex) { PerformanceLogger.Error("история", "оповещение об изменении", ex); }
        }

        // Папка во временном имени, файлы запишутся в нее, затем папка переименовывается в номер записи.
        // Переименование внутри одного раздела атомарно: окно истории никогда не увидит недописанную
        // запись, а сбой посреди записи оставляет папку с точкой, которую подберет уборка.
        private static string Write(Snapshot s)
        {
            // Creates the root on first use; the temporary folder lives inside Dir so the final
            // Directory.Move stays within one volume.
            Directory.CreateDirectory(Dir);
            string temp = Path.Combine(Dir, ".tmp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                SavePng(s.Source, Path.Combine(temp, "source.png"));
                SavePng(s.Result, Path.Combine(temp, "result.png"));
                // Points are flattened to x,y pairs: point i becomes elements 2i and 2i+1, so
                // three points give six floats, the length Load checks for.
                var points = new float[s.PathPoints.Length * 2];
                for (int i = 0; i < s.PathPoints.Length; i++) { points[i * 2] = s.PathPoints[i].X; points[i * 2 + 1] = s.PathPoints[i].Y; }
                // Path types are widened from byte to int for the JSON file and narrowed back in
                // Load.
                var types = new int[s.PathTypes.Length];
                for (int i = 0; i < types.Length; i++) types[i] = s.PathTypes[i];
                WriteText(Path.Combine(temp, "shape.json"), ToJson(new ShapeFile
                {
                    Width = s.Source.Width, Height = s.Source.Height,
                    PathPoints = points, PathTypes = types,
                    FillMode = s.FillMode.ToString(), Rectangular = s.Rectangular
                }));
                // Marks text is stored as given; null writes an empty file.
                WriteText(Path.Combine(temp, "marks.json"), s.MarksJson);
                WriteText(Path.Combine(temp, "meta.json"), ToJson(new MetaFile
                {
                    Saved = Iso(s.Saved), Captured = Iso(s.Captured),
                    Width = s.Source.Width, Height = s.Source.Height,
                    ResultWidth = s.Result.Width, ResultHeight = s.Result.Height,
                    Marks = s.MarkCount, App = ServerBackend.AppVersion
                }));
                // Choosing the name and renaming happen under diskGate, so a concurrent Delete or
                // Prune sees either no entry or a complete one.
                lock (diskGate)
                {
                    // A valid Snapshot.Id is used as given; otherwise the name is Saved in
                    // NameFormat, which has millisecond precision.
                    string id = IsValidId(s.Id) ? s.Id : s.Saved.ToString(NameFormat, CultureInfo.InvariantCulture);
                    string final = Path.Combine(Dir, id);
                    // On a clash the name gets _2, _3 and so on until a free one is found; the
                    // returned id is the final folder name, suffix included.
                    for (int n = 2; Directory.Exists(final); n++) final = Path.Combine(Dir, id + "_" + n);
                    MoveWithRetry(temp, final);
                    return Path.GetFileName(final);
                }
            }
            catch
            {
                // On any failure the temporary folder is removed, and a failed removal is only
                // logged so the original exception is rethrown; anything left keeps its dot and is
                // later cleared by Prune.
                try { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
                catch (Exception ex) { PerformanceLogger.Error("история", "уборка недописанной записи", ex); }
                throw;
            }
        }

        // Переименование может не удаться сразу после записи, пока файлы еще заняты: ждем и повторяем
        // несколько раз.
        private static void MoveWithRetry(string from, string to)
        {
            // Only IOException and UnauthorizedAccessException are retried, up to 12 attempts. The
            // pause is min(400, 25·n²) ms, giving 25, 100 and 225 ms, then 400 ms, about 3.5
            // seconds of waiting before the twelfth failure is thrown.
            for (int attempt = 1; ; attempt++)
            {
                try { Directory.Move(from, to); if (attempt > 1) PerformanceLogger.Event("история", "папка записи переименована с {0}-й попытки", attempt); return; }
                catch (Exception ex)
                {
                    if (!(ex is IOException || ex is UnauthorizedAccessException) || attempt >= 12) throw;
                    Thread.Sleep(Math.Min(400, 25 * attempt * attempt));
                }
            }
        }

        // Номер записи — одно имя папки: дата-время и необязательный хвост до восьми знаков.
        private static readonly Regex IdPattern = new Regex(@"^\d{8}_\d{6}_\d{3}(?:_[0-9a-z]{1,8})?\z");

        /// <summary>
        /// The pattern admits exactly NameFormat output plus an optional tail of one to eight
        /// lowercase letters or digits, with no dots or separators, so a valid id always names a
        /// direct child of Dir and never a dot-prefixed folder.
        /// </summary>
        internal static bool IsValidId(string id) { return id != null && IdPattern.IsMatch(id); }

        internal static string NewId()
        {
            // Six lowercase hex characters from a new Guid form the tail, so two ids made in the
            // same millisecond almost always differ; the result passes IsValidId.
            return DateTime.Now.ToString(NameFormat, CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        internal static bool Exists(string id)
        {
            // Any exception, such as one from an unusable Dir, reports the entry as absent.
            try { return IsValidId(id) && Directory.Exists(Path.Combine(Dir, id)); }
            catch { return false; }
        }

        /// <summary>
        /// Takes ownership of image, since disposing the Record disposes it. The shape is a
        /// rectangle over the whole image and the crop spans it, so an 800×600 image gets crop {0,
        /// 0, 800, 600}.
        /// </summary>
        internal static Record FromImage(Bitmap image)
        {
            var shape = new GraphicsPath();
            shape.AddRectangle(new Rectangle(0, 0, image.Width, image.Height));
            return new Record
            {
                Source = image,
                Shape = shape,
                Rectangular = true,
                Marks = new SnapshotMarks { Crop = new[] { 0, 0, image.Width, image.Height } }
            };
        }

        private static string Iso(DateTime time)
        {
            // An Unspecified time is taken as local; the "o" text then carries the offset, for
            // example +03:00 for local time three hours ahead of UTC, or +00:00 for a UTC time.
            if (time.Kind == DateTimeKind.Unspecified) time = DateTime.SpecifyKind(time, DateTimeKind.Local);
            return new DateTimeOffset(time).ToString("o", CultureInfo.InvariantCulture);
        }

        private static void SavePng(Bitmap image, string path)
        {
            // CreateNew fails if the file exists; Flush(true) pushes the data to disk before the
            // folder is renamed into place.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                image.Save(stream, ImageFormat.Png);
                stream.Flush(true);
            }
        }

        private static void WriteText(string path, string text)
        {
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // UTF-8 without a byte order mark; null text gives an empty file.
                byte[] bytes = new UTF8Encoding(false).GetBytes(text ?? "");
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        #region Чтение и уборка

        internal static List<Entry> List()
        {
            var result = new List<Entry>();
            try
            {
                // A missing Dir means an empty list, not an error; any exception while enumerating
                // is logged and the entries read so far are still returned.
                if (!Directory.Exists(Dir)) return result;
                foreach (string folder in Directory.GetDirectories(Dir))
                {
                    string id = Path.GetFileName(folder);
                    if (id.StartsWith(".")) continue;       // недописанные и удаляемые записи
                    result.Add(ReadEntry(id, folder));
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("история", "список записей", ex); }
            // Descending ordinal order of names; since names begin with the fixed-width NameFormat
            // timestamp, that puts the newest first.
            result.Sort(delegate(Entry a, Entry b) { return string.CompareOrdinal(b.Id, a.Id); });
            return result;
        }

        private static Entry ReadEntry(string id, string folder)
        {
            var entry = new Entry { Id = id, Folder = folder };
            DateTime fromName;
            // NameFormat is 19 characters, so the time is parsed from the first 19 characters of
            // the name and any suffix ignored; this value stays when meta.json lacks a usable
            // Saved.
            if (DateTime.TryParseExact(id.Length >= NameFormat.Length ? id.Substring(0, NameFormat.Length) : id,
                NameFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out fromName)) entry.Saved = fromName;
            // A missing or unreadable meta.json leaves the name-derived time and zero sizes, and
            // the failure is only logged.
            try
            {
                string metaPath = Path.Combine(folder, "meta.json");
                if (File.Exists(metaPath))
                {
                    var meta = FromJson<MetaFile>(File.ReadAllText(metaPath, Encoding.UTF8));
                    DateTimeOffset parsed;
                    // A parsed meta time replaces the name time, converted to local.
                    if (meta.Saved != null && DateTimeOffset.TryParse(meta.Saved, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal, out parsed)) entry.Saved = parsed.LocalDateTime;
                    entry.Width = meta.Width; entry.Height = meta.Height;
                    entry.ResultWidth = meta.ResultWidth; entry.ResultHeight = meta.ResultHeight;
                    entry.Marks = meta.Marks;
                }
            }
            catch (Exception ex) { PerformanceLogger.Event("история", "meta.json записи {0} не прочитан: {1}", id, ex.Message); }
            // Summed apart from the meta read, so the size is filled even when meta.json fails.
            entry.Bytes = FolderBytes(folder);
            return entry;
        }

        internal static Record Load(string id)
        {
            // Invalid or absent ids throw rather than return null.
            if (!IsValidId(id)) throw new ArgumentException("Неверный номер записи истории.");
            string folder = Path.Combine(Dir, id);
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Записи " + id + " нет в истории.");
            var record = new Record { Entry = ReadEntry(id, folder) };
            try
            {
                var shape = FromJson<ShapeFile>(File.ReadAllText(Path.Combine(folder, "shape.json"), Encoding.UTF8));
                // The shape needs at least one point and exactly two floats per type, so four
                // types need eight floats.
                if (shape.PathPoints == null || shape.PathTypes == null || shape.PathPoints.Length != shape.PathTypes.Length * 2
                    || shape.PathTypes.Length == 0) throw new InvalidDataException("Контур снимка записан неверно.");
                record.Marks = SnapshotMarks.FromJson(File.ReadAllText(Path.Combine(folder, "marks.json"), Encoding.UTF8));
                record.Source = ReadPng(Path.Combine(folder, "source.png"));
                // source.png and shape.json must agree on size, since the path coordinates refer
                // to the source.
                if (record.Source.Width != shape.Width || record.Source.Height != shape.Height)
                    throw new InvalidDataException(string.Format("Размер исходника {0}x{1} не совпадает с контуром {2}x{3}.",
                        record.Source.Width, record.Source.Height, shape.Width, shape.Height));
                var points = new PointF[shape.PathTypes.Length];
                var types = new byte[shape.PathTypes.Length];
                for (int i = 0; i < points.Length; i++)
                {
                    points[i] = new PointF(shape.PathPoints[i * 2], shape.PathPoints[i * 2 + 1]);
                    types[i] = (byte)shape.PathTypes[i];
                }
                // FillMode is stored by name, with Alternate passed as the fallback value.
                record.Shape = new GraphicsPath(points, types, SnapshotMarks.Parse(shape.FillMode, FillMode.Alternate));
                record.Rectangular = shape.Rectangular;
                return record;
            }
            catch
            {
                // Any failure disposes what was already loaded and rethrows, so the caller gets
                // either a complete Record or nothing to clean up.
                record.Dispose();
                throw;
            }
        }

        // PNG читается в память целиком, чтобы файл не оставался занятым.
        internal static Bitmap ReadPng(string path)
        {
            // ReadAllBytes closes the file before decoding starts.
            byte[] bytes = File.ReadAllBytes(path);
            using (var ms = new MemoryStream(bytes))
            using (var decoded = new Bitmap(ms)) return CopyPixels(decoded);
        }

        // Bitmap из потока держит поток декодера, поэтому пиксели копируются в новый рисунок 32bpp ARGB.
        internal static Bitmap CopyPixels(Bitmap source)
        {
            // Locking both bitmaps as 32bpp ARGB makes GDI+ convert the source to that layout
            // whatever its stored format, so each row is width × 4 bytes.
            var copy = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            var rect = new Rectangle(0, 0, source.Width, source.Height);
            BitmapData src = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                BitmapData dst = copy.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    var row = new byte[source.Width * 4];
                    // Rows are copied one at a time because each bitmap's Stride may include
                    // padding and differ from width × 4; a 10-pixel-wide image copies 40 bytes per
                    // row.
                    for (int y = 0; y < source.Height; y++)
                    {
                        Marshal.Copy(new IntPtr(src.Scan0.ToInt64() + (long)y * src.Stride), row, 0, row.Length);
                        Marshal.Copy(row, 0, new IntPtr(dst.Scan0.ToInt64() + (long)y * dst.Stride), row.Length);
                    }
                }
                finally { copy.UnlockBits(dst); }
            }
            finally { source.UnlockBits(src); }
            return copy;
        }

        internal static bool Delete(string id)
        {
            bool removed;
            // Holding diskGate keeps this from racing a worker rename or a prune; Changed is
            // raised on the calling thread whether removal succeeded or not.
            lock (diskGate) removed = RemoveFolder(Path.Combine(Dir, id));
            PerformanceLogger.Event("история", removed ? "запись {0} удалена" : "запись {0} удалить не удалось", id);
            RaiseChanged();
            return removed;
        }

        /// <summary>
        /// Returns true when the folder is gone, including when it never existed.
        /// </summary>
        private static bool RemoveFolder(string folder)
        {
            try
            {
                if (!Directory.Exists(folder)) return true;
                // The new dot-prefixed name sits beside the entry, so List and Prune stop seeing
                // it once the rename succeeds; if deletion then fails, the leftover is later
                // cleared as an abandoned folder.
                string doomed = Path.Combine(Path.GetDirectoryName(folder), ".del-" + Guid.NewGuid().ToString("N"));
                Directory.Move(folder, doomed);        // папка уходит из списка до удаления
                Directory.Delete(doomed, true);
                return true;
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("история", "удаление " + Path.GetFileName(folder), ex);
                // After a failure the result tells whether the original name is gone, so a rename
                // that succeeded before a failed delete still counts as removed.
                return !Directory.Exists(folder);
            }
        }

        // Доводка до лимитов: старые записи удаляются первыми, при этом keep (запись, только что
        // созданная в фоне) не трогается. Брошенные папки с точкой старше десяти минут убираются.
        internal static int Prune(string keep)
        {
            lock (diskGate)
            {
                if (!Directory.Exists(Dir)) return 0;
                var names = new List<string>();
                foreach (string folder in Directory.GetDirectories(Dir))
                {
                    string name = Path.GetFileName(folder);
                    if (name.StartsWith("."))
                    {
                        try
                        {
                            // Age is measured from the folder's last write time in local time;
                            // failures are logged and the next folder is tried.
                            if (DateTime.Now - Directory.GetLastWriteTime(folder) > StaleTemp && RemoveFolderQuiet(folder))
                                PerformanceLogger.Event("история", "убрана брошенная папка {0}", name);
                        }
                        catch (Exception ex) { PerformanceLogger.Error("история", "уборка " + name, ex); }
                        continue;
                    }
                    names.Add(name);
                }
                names.Sort(delegate(string a, string b) { return string.CompareOrdinal(b, a); });   // новые первыми
                // The newest name always fits because count starts at zero; after that an entry
                // fits while fewer than MaxEntries are kept and the total stays within MaxBytes.
                // With a 500 MB cap and entries of 300, 150, 100 and 10 MB from newest, the first
                // two are kept at 450 MB, the third would make 550 MB and is removed, and the
                // fourth goes too because blocked is set.
                long bytes = 0; int count = 0; bool blocked = false;
                int removed = 0;
                foreach (string name in names)
                {
                    string folder = Path.Combine(Dir, name);
                    long size = FolderBytes(folder);
                    bool fits = count == 0 || count < MaxEntries && !(bytes + size > MaxBytes);
                    // keep is never removed and still adds to count and bytes.
                    if (!blocked && fits || name == keep) { count++; bytes += size; continue; }
                    blocked = true;                    // после первой лишней записи удаляются и все более старые
                    if (RemoveFolder(folder)) removed++;
                }
                return removed;
            }
        }

        private static bool RemoveFolderQuiet(string folder)
        {
            // Deletes in place without renaming and hides failures; used only for dot-prefixed
            // folders, which List already skips.
            try { Directory.Delete(folder, true); return true; }
            catch { return false; }
        }

        private static long FolderBytes(string folder)
        {
            long total = 0;
            // Only files directly in the folder count, not subfolders; on an error the sum so far
            // is returned, so Prune may treat an unreadable folder as small.
            try { foreach (var file in new DirectoryInfo(folder).GetFiles()) total += file.Length; }
            catch (Exception ex) { PerformanceLogger.Event("история", "размер {0} не прочитан: {1}", Path.GetFileName(folder), ex.Message); }
            return total;
        }

        #endregion

        #region Форматы файлов

        /// <summary>
        /// Layout of shape.json: the source width and height, points as flat x,y floats, one int
        /// per path type and FillMode as the enum name. Version is written as 1 and Load does not
        /// check it.
        /// </summary>
        [DataContract]
        internal sealed class ShapeFile
        {
            [DataMember] public int Version = 1;
            [DataMember] public int Width, Height;
            [DataMember] public float[] PathPoints;
            [DataMember] public int[] PathTypes;
            [DataMember] public string FillMode;
            [DataMember] public bool Rectangular;
        }

        /// <summary>
        /// Layout of meta.json, read by ReadEntry for listings; Marks is the mark count and App
        /// comes from ServerBackend.AppVersion.
        /// </summary>
        [DataContract]
        internal sealed class MetaFile
        {
            [DataMember] public int Version = 1;
            [DataMember] public string Saved, Captured;       // ISO 8601 со смещением: даты без него чужой пояс искажает
            [DataMember] public int Width, Height, ResultWidth, ResultHeight;
            [DataMember] public int Marks;
            [DataMember] public string App;
        }

        private static string ToJson<T>(T value)
        {
            // The serializer writes UTF-8 bytes, decoded here to a string that WriteText encodes
            // again without a BOM.
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static T FromJson<T>(string json) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            // Null text is treated as empty; a null result becomes InvalidDataException naming the
            // type, so callers never receive null.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "")))
            {
                T value = serializer.ReadObject(stream) as T;
                if (value == null) throw new InvalidDataException(typeof(T).Name + ": пустой файл.");
                return value;
            }
        }

        #endregion
    }
}
