/*
 * Keeps a JSON journal of unfinished paid service requests, so that resending an identical request
 * reuses its earlier id. Begin computes an HMAC fingerprint of device, path and body. Then, under
 * an in-process lock and an exclusive lock file, it reads the journal, drops entries older than a
 * week, and returns the matching ticket or appends a new one. Complete removes a ticket by id
 * under the same two locks. The file is rewritten through AtomicFile without a backup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using WindowCapture.Helpers;

namespace WindowCapture.Integration
{
    // Журнал незавершённых платных запросов: повтор того же запроса получает
    // прежний идентификатор, пока запрос не завершён.
    internal static class PendingRequests
    {
        [DataContract]
        internal sealed class Ticket
        {
            [DataMember] public string Fingerprint;
            [DataMember] public string Id;
            [DataMember] public long Created;
        }

        /// <summary>
        /// Assignable location; the lock file sits beside it with a .lock suffix.
        /// </summary>
        internal static string DataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WindowCapture", "pending-ai.json");
        /// <summary>
        /// Guards threads in this process, while the lock file guards against other processes.
        /// </summary>
        private static readonly object Gate = new object();
        internal static bool IsPaid(string path)
        {
            // Exact string match: any other path, including one with a trailing slash or a query
            // string, counts as unpaid.
            return path == "/v1/describe" || path == "/v1/rephrase" || path == "/v1/template" ||
                path == "/v1/title-template" || path == "/v1/review" || path == "/v1/section" ||
                path == "/v1/assignment" || path == "/v1/assignment-check" || path == "/v1/defense" || path == "/v1/bibliography" ||
                path == "/v1/presentation";
        }
        /// <summary>
        /// Whole seconds since the Unix epoch, in UTC.
        /// </summary>
        private static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }
        private static FileStream AcquireJournalLock(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var wait = Stopwatch.StartNew();
            for (;;)
            {
                // FileShare.None makes the open exclusive. The caller holds the stream for the
                // critical section, and disposing it releases the lock. Sharing and lock
                // violations are retried every 20 ms for up to 10 s, and other errors propagate.
                try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException ex)
                {
                    var code = ex.HResult & 65535;
                    if (code != 32 && code != 33) throw;
                    if (wait.ElapsedMilliseconds >= 10000) throw new IOException("Журнал AI занят другим экземпляром. Повторите запрос позже; новый запрос не отправлен.", ex);
                    Thread.Sleep(20);
                }
            }
        }
        private static List<Ticket> Read(string path)
        {
            // A missing journal means there are no pending tickets.
            if (!File.Exists(path)) return new List<Ticket>();
            using (var stream = File.OpenRead(path))
            {
                var tickets = (List<Ticket>)new DataContractJsonSerializer(typeof(List<Ticket>)).ReadObject(stream);
                // A null list or any entry without Id or Fingerprint aborts the request instead of
                // silently dropping entries.
                if (tickets == null || tickets.Exists(x => x == null || string.IsNullOrEmpty(x.Id) || string.IsNullOrEmpty(x.Fingerprint)))
                    throw new IOException("Журнал повторов повреждён. Обратитесь в поддержку до нового AI-запроса.");
                return tickets;
            }
        }
        private static void Write(string path, List<Ticket> list)
        {
            using (var memory = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(List<Ticket>)).WriteObject(memory, list);
                // Written as UTF-8 without BOM, and no .bak copy of the previous journal is kept.
                AtomicFile.WriteText(path, Encoding.UTF8.GetString(memory.ToArray()), new UTF8Encoding(false), false);
            }
        }
        // Отпечаток — HMAC от устройства, пути и тела запроса.
        internal static Ticket Begin(string key, string device, string path, byte[] body)
        {
            string fingerprint;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                // Newlines separate device and path before the body is hashed. For example, device
                // d and path /v1/describe feed d, newline, /v1/describe, newline, then the body
                // bytes.
                var head = Encoding.UTF8.GetBytes(device + "\n" + path + "\n");
                hmac.TransformBlock(head, 0, head.Length, null, 0);
                hmac.TransformFinalBlock(body, 0, body.Length);
                // The hex digest without dashes gives 64 uppercase characters for SHA-256.
                fingerprint = BitConverter.ToString(hmac.Hash).Replace("-", "");
            }
            lock (Gate)
            {
                var file = Path.GetFullPath(DataPath);
                using (AcquireJournalLock(file))
                {
                    var list = Read(file);
                    var now = Now();
                    // Записи старше недели отбрасываются.
                    list.RemoveAll(x => x.Created < now - 604800);
                    var found = list.Find(x => x.Fingerprint == fingerprint);
                    // An identical request returns the stored ticket without rewriting the
                    // journal.
                    if (found != null) return found;
                    // The limit is checked after pruning, so expired entries never count toward
                    // the 512.
                    if (list.Count >= 512) throw new IOException("Слишком много незавершённых AI-запросов. Обратитесь в поддержку.");
                    // The id combines a prefix, the creation second and a random GUID, as in
                    // af1-<seconds>-<32 hex digits>.
                    found = new Ticket { Fingerprint = fingerprint, Id = "af1-" + now + "-" + Guid.NewGuid().ToString("N"), Created = now };
                    list.Add(found);
                    Write(file, list);
                    return found;
                }
            }
        }

        internal static void Complete(Ticket ticket)
        {
            // A null ticket is ignored.
            if (ticket == null) return;
            lock (Gate)
            {
                var file = Path.GetFullPath(DataPath);
                using (AcquireJournalLock(file))
                {
                    var list = Read(file);
                    // Removes by Id, and the journal is rewritten even when nothing matched.
                    list.RemoveAll(x => x.Id == ticket.Id);
                    Write(file, list);
                }
            }
        }
    }
}
