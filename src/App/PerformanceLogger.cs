/*
 * Collects timings, event counts, amounts and text events from any thread, and appends them as
 * lines to a per-user log file. Callers only enqueue formatted strings or update an in-memory
 * statistics table under a lock. A single background thread started by Start wakes every 200 ms,
 * turns that table into a summary at most once a second, and appends queued lines to the file in
 * batches. Start must run first, because every recording entry point returns early while running
 * is false. Stop queues the last summary and flushes what is left. Scope objects time using blocks
 * and either write one line each or feed the summary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WindowCapture.App {
    // Журнал в %LocalAppData%\WindowCapture\performance.log. Записи только кладутся в очередь,
    // в файл их пишет один фоновый поток. Если файл при запуске больше 8 МБ, он уходит
    // в соседний performance.log.1, чтобы журнал не забил диск.
    public static class PerformanceLogger {
        /// <summary>
        /// Computed once at type initialization from the local application data folder. Start
        /// creates its directory, and each Drain batch reopens the file for append.
        /// </summary>
        public readonly static string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WindowCapture", "performance.log");

        /// <summary>
        /// 8 × 1024 × 1024 = 8,388,608 bytes. Only Roll checks it, once per Start, so the file can
        /// grow past this during a single session.
        /// </summary>
        const long MaxBytes = 8L * 1024 * 1024;

        // Писать сводку каждую секунду, даже если никто не вышел за бюджет.
        public static bool Verbose;

        /// <summary>
        /// Any thread can enqueue without a lock. Only Drain removes items: on the writer thread,
        /// and once more in Stop.
        /// </summary>
        static readonly ConcurrentQueue<string> queue = new ConcurrentQueue<string>();
        static Thread writer;
        /// <summary>
        /// Volatile, so the writer loop and the early-return checks on other threads see Stop's
        /// change promptly.
        /// </summary>
        static volatile bool running;
        /// <summary>
        /// A monotonic millisecond base for the one-second summary interval that is unaffected by
        /// wall-clock changes.
        /// </summary>
        static readonly Stopwatch session = Stopwatch.StartNew();
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. For example, if Frequency were 10,000,000,
        /// this would be 10,000, and 25,000 ticks would print as 2.50 ms.
        /// </summary>
        static readonly double TicksPerMs = Stopwatch.Frequency / 1000d;

        // Накопительная статистика частых замеров и величин: раз в секунду из неё
        // собирается сводка (число, среднее, худшее, выходы за бюджет).
        sealed class Stat {
            /// <summary>
            /// For amounts, TotalTicks and MaxTicks hold the summed and largest raw values rather
            /// than ticks. For pure counts, both stay zero.
            /// </summary>
            public long Count, TotalTicks, MaxTicks, OverBudget;
            public double BudgetMs;
            public bool IsAmount;
        }
        static readonly object statsLock = new object();
        /// <summary>
        /// Shared by Add and Amount on caller threads and by DumpStats on the writer thread or in
        /// Stop. Every access goes through statsLock.
        /// </summary>
        static readonly Dictionary<string, Stat> stats = new Dictionary<string, Stat>();
        // Время последней сводки, мс от начала сессии.
        static long lastStatsDump;

        /// <summary>
        /// Sets running before creating the thread so WriterLoop's loop condition holds from its
        /// first pass. Directory or roll failures are swallowed: entries still queue, and each
        /// Drain write then fails quietly. Repeated calls return early.
        /// </summary>
        public static void Start() {
            if(running) return;
            running = true;
            try {
                string dir = Path.GetDirectoryName(LogPath);
                if(!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                Roll();
            } catch { }
            writer = new Thread(WriterLoop);
            writer.IsBackground = true;        // окно уже закрыто, дожидаться писателя не нужно
            writer.Name = "log-writer";
            writer.Priority = ThreadPriority.BelowNormal;
            writer.Start();
            // The banner is queued after the writer starts, so it reaches the file at the next
            // Drain pass.
            Banner();
        }

        // Перед остановкой пишем накопленную сводку и хвост очереди.
        public static void Stop() {
            // Event is ignored once running is false, so the closing summary and closing line are
            // queued before the flag is cleared.
            if(!running) return;
            DumpStats(true);              // сводка до того, как писатель остановится
            Event("app", "журнал закрыт");
            running = false;
            // Gives the loop up to 700 ms to see running turn false. The loop sleeps 200 ms
            // between passes.
            try { if(writer != null) writer.Join(700); } catch { }
            Drain();                      // вдруг писатель уже вышел, не успев забрать хвост
        }

        /// <summary>
        /// Keeps exactly one previous file. An existing .1 is deleted first because File.Move fails
        /// when the destination exists. Any error is ignored, and logging continues into the
        /// current file.
        /// </summary>
        static void Roll() {
            try {
                var info = new FileInfo(LogPath);
                if(info.Exists && info.Length > MaxBytes) {
                    string old = LogPath + ".1";
                    if(File.Exists(old)) File.Delete(old);
                    File.Move(LogPath, old);
                }
            } catch { }
        }

        /// <summary>
        /// Built as a single queue item so its lines stay together in the file. A failing system
        /// query stops the details early, but the closing rule is still appended.
        /// </summary>
        static void Banner() {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("========================================================================");
            sb.AppendLine("  Запуск: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            try {
                sb.AppendLine("  ОС: " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64-бит)" : " (32-бит)"));
                sb.AppendLine("  .NET: " + Environment.Version + ", ядер: " + Environment.ProcessorCount);
                sb.AppendLine("  Экранов: " + Screen.AllScreens.Length);
                for(int i = 0; i < Screen.AllScreens.Length; i++) {
                    var s = Screen.AllScreens[i];
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "    #{0} {1}x{2} @ {3},{4}{5}",
                        i, s.Bounds.Width, s.Bounds.Height, s.Bounds.X, s.Bounds.Y, s.Primary ? " (основной)" : ""));
                }
                // A device context for the whole screen (null window handle), used only to read
                // DPI and disposed immediately.
                using(var dc = Graphics.FromHwnd(IntPtr.Zero)) {
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  DPI: {0}x{1}", dc.DpiX, dc.DpiY));
                }
                sb.AppendLine("  Точность секундомера: " + (Stopwatch.IsHighResolution ? "высокая" : "НИЗКАЯ — замеры грубые"));
            } catch { }
            sb.Append("========================================================================");
            queue.Enqueue(sb.ToString());
        }

        public static void Event(string category, string message) {
            if(!running) return;
            // A ticks value of -1 tells Format to leave the duration column blank.
            queue.Enqueue(Format(category, message, -1));
        }

        public static void Event(string category, string format, params object[] args) {
            if(!running) return;
            // Formats with the invariant culture so numbers read the same under any locale. A
            // malformed format string throws to the caller.
            queue.Enqueue(Format(category, string.Format(CultureInfo.InvariantCulture, format, args), -1));
        }

        // Ошибка пишется строкой с типом и сообщением исключения, затем трейс.
        public static void Error(string category, string where, Exception ex) {
            if(!running) return;
            string head = "ОШИБКА в " + where + ": " + (ex == null ? "(нет данных)" : ex.GetType().Name + " — " + ex.Message);
            queue.Enqueue(Format(category, head, -1));
            // Each stack-trace line is indented by eight spaces under the header line. TrimEnd
            // drops trailing whitespace so no empty indented line follows.
            if(ex != null && ex.StackTrace != null)
                queue.Enqueue("        " + ex.StackTrace.Replace("\n", "\n        ").TrimEnd());
        }

        /// <summary>
        /// Converts elapsedMs to ticks so that Format converts it back. For example, 15 ms becomes
        /// 15 × TicksPerMs and prints as 15.00 ms. The default of -1 means no duration.
        /// </summary>
        public static void Log(string action, long elapsedMs = -1, string details = "") {
            if(!running) return;
            string msg = action;
            if(!string.IsNullOrEmpty(details)) msg += " | " + details;
            queue.Enqueue(Format("прочее", msg, elapsedMs >= 0 ? elapsedMs * TicksPerMs : -1));
        }

        /// <summary>
        /// Layout is time, then "п" with the thread id left-aligned to 3 characters, then a
        /// 12-character cost column (a space, 8 digits, then " мс", or 12 spaces), then the
        /// category padded to 10 in brackets. For example, 3.5 ms renders as "     3.50 мс".
        /// </summary>
        static string Format(string category, string message, double ticks) {
            string time = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
            string cost = ticks >= 0 ? string.Format(CultureInfo.InvariantCulture, " {0,8:F2} мс", ticks / TicksPerMs) : new string(' ', 12);
            return string.Format(CultureInfo.InvariantCulture, "{0} п{1,-3}{2}  [{3,-10}] {4}",
                time, Thread.CurrentThread.ManagedThreadId, cost, category, message);
        }

        // Замер блока в using: при выходе время пишется строкой журнала
        // или уходит в сводку.
        sealed class Scope : IDisposable {
            /// <summary>
            /// Holds what Dispose needs. The start timestamp is taken in the constructor, so the
            /// measured span runs from Time, Measure or Tick until the end of the using block.
            /// </summary>
            readonly string category, name, details;
            readonly bool aggregate;
            readonly double budgetMs;
            readonly long start;
            public Scope(string category, string name, string details, bool aggregate, double budgetMs) {
                this.category = category; this.name = name; this.details = details;
                this.aggregate = aggregate; this.budgetMs = budgetMs;
                start = Stopwatch.GetTimestamp();
            }
            public void Dispose() {
                // Elapsed time is computed before the running check, but a block that finishes
                // after Stop records nothing.
                long elapsed = Stopwatch.GetTimestamp() - start;
                if(!running) return;
                // Частый замер не уходит отдельной строкой, а копится в сводке.
                if(aggregate) Add(name, elapsed, budgetMs);
                else queue.Enqueue(PerformanceLogger.Format(category, details == null ? name : name + " | " + details, elapsed));
            }
        }

        /// <summary>
        /// Time without details passes null, so the line carries just the name.
        /// </summary>
        public static IDisposable Time(string category, string name) { return new Scope(category, name, null, false, 0); }
        public static IDisposable Time(string category, string name, string details) { return new Scope(category, name, details, false, 0); }
        public static IDisposable Measure(string action, string details = "") { return new Scope("прочее", action, details, false, 0); }

        // Частый замер с бюджетом: попадает только в сводку.
        public static IDisposable Tick(string name, double budgetMs) { return new Scope("частое", name, null, true, budgetMs); }

        /// <summary>
        /// The summary's BudgetMs comes from the first call for a name. Each call's over-budget
        /// test uses the budget passed to that call. A budget of 0 or less never counts as
        /// exceeded.
        /// </summary>
        public static void Add(string name, long ticks, double budgetMs) {
            Stat s;
            lock(statsLock) {
                if(!stats.TryGetValue(name, out s)) { s = new Stat { BudgetMs = budgetMs }; stats[name] = s; }
                s.Count++;
                s.TotalTicks += ticks;
                if(ticks > s.MaxTicks) s.MaxTicks = ticks;
                // For example, with a 16 ms budget, a sample of 20 ms increments OverBudget and 12
                // ms does not.
                if(budgetMs > 0 && ticks / TicksPerMs > budgetMs) s.OverBudget++;
            }
        }

        // Счёт событий: только количество, без времени.
        public static void Count(string name) { Add(name, 0, 0); }

        // Величина (например, байты), а не время: в сводке без перевода в мс.
        public static void Amount(string name, long value) {
            Stat s;
            lock(statsLock) {
                if(!stats.TryGetValue(name, out s)) { s = new Stat(); s.IsAmount = true; stats[name] = s; }
                // Also marks an entry created earlier by Add, so the summary prints raw numbers
                // for that name.
                s.IsAmount = true;
                s.Count++;
                s.TotalTicks += value;
                if(value > s.MaxTicks) s.MaxTicks = value;
            }
        }

        /// <summary>
        /// The writer calls this every pass with force false, so it acts at most once a second;
        /// Stop forces it. The table is cleared on every dump, so each summary covers only the time
        /// since the previous one. Lines are built under the lock and enqueued outside it.
        /// </summary>
        static void DumpStats(bool force) {
            long now = session.ElapsedMilliseconds;
            if(!force && now - lastStatsDump < 1000) return;
            lastStatsDump = now;
            List<string> lines = null;
            lock(statsLock) {
                // lastStatsDump is already updated, so an empty table still restarts the
                // one-second wait.
                if(stats.Count == 0) return;
                // Без Verbose сводка пишется, только если кто-то вышел за бюджет.
                if(!Verbose) {
                    bool overBudget = false;
                    foreach(var kv in stats) if(kv.Value.OverBudget > 0) { overBudget = true; break; }
                    // Without Verbose, a second in which nothing exceeded its budget is thrown
                    // away, counts and amounts included.
                    if(!overBudget) { stats.Clear(); return; }
                }
                lines = new List<string>(stats.Count);
                foreach(var kv in stats) {
                    var s = kv.Value;
                    if(s.Count == 0) continue;
                    if(s.IsAmount)
                        lines.Add(string.Format(CultureInfo.InvariantCulture, "    {0,-34} {1,6} раз  сред {2,12:N0}  худш {3,12:N0}",
                            kv.Key, s.Count, (double)s.TotalTicks / s.Count, s.MaxTicks));
                    else if(s.TotalTicks == 0 && s.MaxTicks == 0)
                        lines.Add(string.Format(CultureInfo.InvariantCulture, "    {0,-34} {1,6} раз", kv.Key, s.Count));
                    else {
                        // Example: TotalTicks 300,000 over Count 10, with TicksPerMs 10,000, gives
                        // an average of 3.00 ms. MaxTicks 80,000 gives a worst of 8.00 ms.
                        double avg = s.TotalTicks / TicksPerMs / s.Count, worst = s.MaxTicks / TicksPerMs;
                        string tail = s.OverBudget > 0 ? string.Format(CultureInfo.InvariantCulture, "  ЗА БЮДЖЕТ {0} из {1} (>{2:F0} мс)", s.OverBudget, s.Count, s.BudgetMs) : "";
                        lines.Add(string.Format(CultureInfo.InvariantCulture, "    {0,-34} {1,6} раз  сред {2,7:F2} мс  худш {3,7:F2} мс{4}",
                            kv.Key, s.Count, avg, worst, tail));
                    }
                }
                stats.Clear();
            }
            if(lines == null || lines.Count == 0) return;
            // Ordinal sort orders lines by name, since each line starts with the same four spaces
            // followed by the name.
            lines.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder();
            // The header and the lines form one queue item with no trailing newline, because Drain
            // adds one after each item.
            sb.AppendLine(Format("сводка", "за последнюю секунду:", -1));
            for(int i = 0; i < lines.Count; i++) {
                sb.Append(lines[i]);
                if(i < lines.Count - 1) sb.AppendLine();
            }
            queue.Enqueue(sb.ToString());
        }

        static void WriterLoop() {
            while(running) {
                // Exceptions are swallowed so one failed pass does not end the thread.
                try { DumpStats(false); Drain(); } catch { }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Takes up to 4000 items per call and opens the file once per batch. FileShare.ReadWrite
        /// lets other processes read the log while it is open. UTF-8 without a BOM keeps BOM bytes
        /// from appearing in the middle of the file on every append. If the write fails, that batch
        /// is already dequeued and is lost.
        /// </summary>
        static void Drain() {
            if(queue.IsEmpty) return;
            var sb = new StringBuilder();
            string item;
            int count = 0;
            while(count < 4000 && queue.TryDequeue(out item)) { sb.AppendLine(item); count++; }
            // The queue can be emptied between the IsEmpty check and the dequeue loop.
            if(sb.Length == 0) return;
            try {
                using(var stream = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 64 * 1024))
                using(var writer = new StreamWriter(stream, new UTF8Encoding(false))) {
                    writer.Write(sb.ToString());
                }
            } catch { }
        }
    }
}
