// Plain stand-in for the product's server: not the real service. HttpListener on 127.0.0.1 with
// the API that ServerBackend calls: subscription (unpaid unless a test's own in-process call sets it paid),
// device slot with takeover, rate limit, quota and the idempotency journal; the AI endpoints are
// answered by Handlers from the request itself, and /v1beta/... by GeminiPlain.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ServerStandIn
{
    public static class StandInServer
    {
        /// <summary>One request as the stand-in saw it, for a test to look at.</summary>
        public sealed class Call
        {
            public string Method, Path, DeviceId, IdempotencyKey, Key, Error;
            public int Status;
            public bool Replayed, Charged;
        }

        internal sealed class Reply
        {
            public int Status = 200;
            public byte[] Body;
            public string Type = "application/json; charset=utf-8";
            public string Error;
            public bool Lose;
        }

        private sealed class Account
        {
            public string Key, Holder, HolderLabel, ValidUntil;
            public int Used;
            public DateTime Seen;
            public readonly Queue<DateTime> Recent = new Queue<DateTime>();
        }

        private sealed class Link { public string DeviceCode, UserCode, DeviceId, Label, Key; public DateTime Expires; }

        private sealed class Operation { public string Key, Path, Hash; public bool Done, Acked; public Reply Answer; }

        /// <summary>Paths that are charged and journaled (as the client's PendingRequests.IsPaid).</summary>
        private static readonly HashSet<string> Charged = new HashSet<string>
        {
            "/v1/describe", "/v1/rephrase", "/v1/template", "/v1/title-template", "/v1/review", "/v1/section",
            "/v1/assignment", "/v1/assignment-check", "/v1/defense", "/v1/bibliography", "/v1/presentation"
        };

        public const int QuotaLimit = 300, SlotSeconds = 600, LinkSeconds = 600;
        private static readonly object Gate = new object();
        private static HttpListener listener;
        private static string versionFile;
        private static List<string> templatePaths = new List<string>();
        private static bool paid, loseNext;
        private static int rateCount = 30, rateWindow = 60;
        private static Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private static Dictionary<string, Link> links = new Dictionary<string, Link>();
        private static Dictionary<string, Operation> operations = new Dictionary<string, Operation>();

        /// <summary>Every request answered since Start, in order.</summary>
        public static readonly List<Call> Calls = new List<Call>();
        public static string BaseUrl { get; private set; }

        /// <summary>
        /// Starts listening on http://127.0.0.1:port/ with a fresh state (unpaid, no keys, empty journal).
        /// versionFile is served as GET /v1/version; titleTemplates are .docx files or folders of them.
        /// </summary>
        public static void Start(int port, string versionFile = null, IEnumerable<string> titleTemplates = null)
        {
            Stop();
            lock (Gate)
            {
                StandInServer.versionFile = versionFile;
                templatePaths = (titleTemplates ?? new string[0]).ToList();
                paid = loseNext = false;
                rateCount = 30; rateWindow = 60;
                accounts = new Dictionary<string, Account>();
                links = new Dictionary<string, Link>();
                operations = new Dictionary<string, Operation>();
                lock (Calls) Calls.Clear();
                BaseUrl = "http://127.0.0.1:" + port;
                listener = new HttpListener();
                listener.Prefixes.Add(BaseUrl + "/");
                listener.Start();
            }
            HttpListener own = listener;
            var thread = new Thread(() =>
            {
                while (own.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = own.GetContext(); } catch { break; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
                }
            }) { IsBackground = true, Name = "server stand-in" };
            thread.Start();
        }

        public static void Stop()
        {
            lock (Gate)
            {
                if (listener == null) return;
                try { listener.Close(); } catch { }
                listener = null;
            }
        }

        /// <summary>The subscription is paid (link/poll approves and hands a key) or not (license_missing, denied).</summary>
        public static void SetPaid(bool value) { lock (Gate) paid = value; }

        /// <summary>At most <paramref name="requests"/> charged calls per key within <paramref name="windowSeconds"/>.</summary>
        public static void SetRateLimit(int requests, int windowSeconds) { lock (Gate) { rateCount = requests; rateWindow = windowSeconds; } }

        /// <summary>The next journaled answer is computed, stored and charged, then the connection is dropped.</summary>
        public static void LoseNextAnswer() { lock (Gate) loseNext = true; }

        /// <summary>Units used on a key (-1 for an unknown key).</summary>
        public static int Used(string key) { lock (Gate) return accounts.TryGetValue(key ?? "", out Account a) ? a.Used : -1; }

        // ------------------------------------------------------------------ transport

        private static void Serve(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string auth = req.Headers["Authorization"] ?? "";
            var call = new Call
            {
                Method = req.HttpMethod, Path = req.Url.AbsolutePath, DeviceId = req.Headers["X-Device-Id"],
                IdempotencyKey = req.Headers["Idempotency-Key"], Key = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : null
            };
            Reply reply;
            try { reply = Route(req, call); }
            catch (Exception ex) { reply = Error(500, "internal", "Сбой заглушки: " + ex.Message); }
            call.Status = reply.Status;
            call.Error = reply.Error;
            lock (Calls) Calls.Add(call);
            try
            {
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.ContentType = reply.Type;
                ctx.Response.ContentLength64 = reply.Body.Length;
                // A lost answer: the connection breaks after half of the body.
                ctx.Response.OutputStream.Write(reply.Body, 0, reply.Lose ? reply.Body.Length / 2 : reply.Body.Length);
                if (reply.Lose) ctx.Response.Abort(); else ctx.Response.Close();
            }
            catch { }
        }

        internal static Reply Json(object value, int status = 200)
        {
            return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(ServerStandIn.Json.Write(value)) };
        }

        private static Reply Error(int status, string code, string message, Obj extra = null)
        {
            var body = new Obj { { "error", code }, { "message", message } };
            if (extra != null) body.AddRange(extra);
            Reply r = Json(body, status);
            r.Error = code;
            return r;
        }

        private static Reply Page(string html)
        {
            return new Reply { Body = Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>Заглушка сервера</title><p>" + html), Type = "text/html; charset=utf-8" };
        }

        private static Obj Quota(Account a)
        {
            DateTime now = DateTime.Now;
            return new Obj
            {
                { "used", a.Used }, { "limit", QuotaLimit },
                { "resets", new DateTime(now.Year, now.Month, 1).AddMonths(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                { "plan", "month" }, { "plan_title", "Подписка на месяц" }, { "valid_until", a.ValidUntil }
            };
        }

        private static Reply Route(HttpListenerRequest req, Call call)
        {
            string path = req.Url.AbsolutePath.TrimEnd('/');
            if (req.HttpMethod == "GET") return Get(path, req);
            if (req.HttpMethod != "POST") return Error(405, "method_not_allowed", "Только GET и POST.");
            byte[] data;
            using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); data = ms.ToArray(); }
            Dictionary<string, object> json;
            try { json = ServerStandIn.Json.Parse(data) as Dictionary<string, object>; } catch { json = null; }
            if (json == null) return Error(400, "bad_request", "Тело запроса — не объект JSON.");
            if (path.StartsWith("/v1beta/")) return GeminiPlain.Generate(path, req, json);
            if (path == "/v1/link/start") return LinkStart(json, req);
            if (path == "/v1/link/poll") return LinkPoll(json);
            bool known = Handlers.Table.ContainsKey(path) || path == "/v1/status" || path == "/v1/release" || path == "/v1/operation-ack";
            if (!known) return Error(404, "not_found", "Нет такого адреса: " + path);
            return Keyed(path, req, json, data, call);
        }

        private static Reply Get(string path, HttpListenerRequest req)
        {
            if (path == "/v1/version")
                return versionFile != null && File.Exists(versionFile) ? new Reply { Body = File.ReadAllBytes(versionFile) }
                    : Error(404, "not_found", "Манифест обновления не задан.");
            if (path == "/v1/title-templates")
                return Json(new Obj { { "templates", TemplateFiles().Select(f => new Obj
                {
                    { "id", Id(f) }, { "name", Path.GetFileNameWithoutExtension(f) },
                    { "description", "Шаблон титульного листа, " + (new FileInfo(f).Length + 1023) / 1024 + " КБ" },
                    { "sha256", Sha256(File.ReadAllBytes(f)) }
                }).ToList() } });
            if (path.StartsWith("/v1/title-templates/"))
            {
                string id = Uri.UnescapeDataString(path.Substring("/v1/title-templates/".Length));
                string file = TemplateFiles().FirstOrDefault(f => Id(f) == id);
                return file == null ? Error(404, "not_found", "Нет шаблона «" + id + "».")
                    : new Reply { Body = File.ReadAllBytes(file), Type = "application/vnd.openxmlformats-officedocument.wordprocessingml.document" };
            }
            if (path == "/subscribe")
                return Page(paid ? "Подписка оплачена (так её отметил тест)." : "Это заглушка сервера: оплату она не принимает, подписку включает только тест.");
            if (path == "/link")
                return Page("Код устройства: " + WebUtility.HtmlEncode(req.QueryString["code"] ?? "") + ". " + (paid ? "Подписка оплачена — устройство будет подключено." : "Подписка не оплачена — подключение будет отклонено."));
            return Error(404, "not_found", "Нет такого адреса: " + path);
        }

        private static IEnumerable<string> TemplateFiles()
        {
            return templatePaths.SelectMany(p => Directory.Exists(p) ? Directory.GetFiles(p, "*.docx").OrderBy(f => f, StringComparer.Ordinal).ToArray()
                : File.Exists(p) ? new[] { p } : new string[0]);
        }

        private static string Id(string file) { return Path.GetFileNameWithoutExtension(file).ToLowerInvariant().Replace(' ', '-'); }

        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        // ------------------------------------------------------------------ device link

        private static Reply LinkStart(Dictionary<string, object> json, HttpListenerRequest req)
        {
            var link = new Link
            {
                DeviceCode = Guid.NewGuid().ToString("N"), DeviceId = req.Headers["X-Device-Id"],
                Label = json.S("device_label") ?? Uri.UnescapeDataString(req.Headers["X-Device-Label"] ?? ""),
                Expires = DateTime.UtcNow.AddSeconds(LinkSeconds)
            };
            string hex = link.DeviceCode.ToUpperInvariant();
            link.UserCode = hex.Substring(0, 4) + "-" + hex.Substring(4, 4);
            lock (Gate) links[link.DeviceCode] = link;
            return Json(new Obj
            {
                { "device_code", link.DeviceCode }, { "user_code", link.UserCode }, { "verify_url", BaseUrl + "/link?code=" + link.UserCode },
                { "interval", 2 }, { "expires_in", LinkSeconds }
            });
        }

        private static Reply LinkPoll(Dictionary<string, object> json)
        {
            lock (Gate)
            {
                if (!links.TryGetValue(json.S("device_code") ?? "", out Link link) || link.Expires < DateTime.UtcNow)
                    return Json(new Obj { { "state", "expired" } });
                if (!paid) return Json(new Obj { { "state", "denied" } });
                if (link.Key == null)
                {
                    link.Key = "sk-standin-" + Guid.NewGuid().ToString("N");
                    accounts[link.Key] = new Account
                    {
                        Key = link.Key, Holder = link.DeviceId, HolderLabel = link.Label, Seen = DateTime.UtcNow,
                        ValidUntil = DateTime.Now.AddDays(30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    };
                }
                return Json(new Obj { { "state", "approved" }, { "key", link.Key }, { "quota", Quota(accounts[link.Key]) } });
            }
        }

        // ------------------------------------------------------------------ keyed calls

        private static Reply Keyed(string path, HttpListenerRequest req, Dictionary<string, object> json, byte[] data, Call call)
        {
            string device = req.Headers["X-Device-Id"] ?? "";
            string label = Uri.UnescapeDataString(req.Headers["X-Device-Label"] ?? "");
            string idem = Charged.Contains(path) ? call.IdempotencyKey : null;
            Account acc;
            Operation op = null;
            Obj action = new Obj { { "action_url", BaseUrl + "/subscribe" } };
            lock (Gate)
            {
                accounts.TryGetValue(call.Key ?? "", out acc);
                if (!paid) return acc != null ? Error(402, "license_expired", "Подписка закончилась.", action)
                    : Error(401, "license_missing", "Подписка не оплачена. Оформите её на сайте.", action);
                if (acc == null) return Error(401, "license_invalid", "Ключ не найден. Подключите устройство заново.", action);
                if (path == "/v1/status") return Json(new Obj { { "quota", Quota(acc) } });
                if (path == "/v1/release") { if (acc.Holder == device) acc.Holder = null; return Json(new Obj()); }
                if (path == "/v1/operation-ack")
                {
                    if (operations.TryGetValue(json.S("operation_id") ?? "", out Operation done) && done.Key == acc.Key) done.Acked = true;
                    return Json(new Obj());
                }
                string hash = Sha256(data);
                if (idem != null && operations.TryGetValue(idem, out op))
                {
                    if (op.Key != acc.Key || op.Path != path || op.Hash != hash)
                        return Error(409, "operation_conflict", "Этот ключ повтора уже использован для другого запроса.");
                    if (!op.Done) return Error(409, "operation_pending", "Запрос ещё выполняется.", new Obj { { "retry_after", 2 } });
                    if (op.Acked) return Error(409, "operation_already_completed", "Запрос уже выполнен, и ответ получен.");
                    call.Replayed = true;
                    return op.Answer;
                }
                DateTime now = DateTime.UtcNow;
                if (path != "/v1/work-type")
                {
                    int idle = (int)(now - acc.Seen).TotalSeconds;
                    if (acc.Holder != null && acc.Holder != device && idle < SlotSeconds && !json.B("takeover"))
                        return Error(409, "device_busy", "Подписка сейчас используется на «" + acc.HolderLabel + "».", new Obj
                        {
                            { "can_takeover", true },
                            { "busy", new Obj { { "device_label", acc.HolderLabel }, { "idle_seconds", idle }, { "free_in_seconds", SlotSeconds - idle } } }
                        });
                    acc.Holder = device; acc.HolderLabel = label; acc.Seen = now;
                }
                // A takeover with nothing to rephrase only moves the device slot.
                if (path == "/v1/rephrase" && json.A("texts").Count == 0)
                    return Json(new Obj { { "texts", new List<object>() }, { "quota", Quota(acc) } });
                if (Charged.Contains(path))
                {
                    while (acc.Recent.Count > 0 && acc.Recent.Peek() <= now.AddSeconds(-rateWindow)) acc.Recent.Dequeue();
                    if (acc.Recent.Count >= rateCount)
                        return Error(429, "rate_limited", "Слишком много запросов подряд.", new Obj
                            { { "retry_after", Math.Max(1, (int)Math.Ceiling((acc.Recent.Peek().AddSeconds(rateWindow) - now).TotalSeconds)) } });
                    if (acc.Used >= QuotaLimit) return Error(402, "quota_exceeded", "Лимит AI-единиц на этот период исчерпан.", action);
                    acc.Recent.Enqueue(now);
                    if (idem != null) operations[idem] = op = new Operation { Key = acc.Key, Path = path, Hash = hash };
                }
            }

            Reply reply;
            try
            {
                Obj answer = Handlers.Table[path](json);
                if (path != "/v1/work-type") answer.Add("model", "stand-in");
                lock (Gate)
                {
                    if (Charged.Contains(path)) { acc.Used++; call.Charged = true; answer.Add("quota", Quota(acc)); }
                    reply = Json(answer);
                }
            }
            catch (Refusal r) { reply = Error(422, r.Code, r.Message); }
            lock (Gate)
            {
                if (op != null && reply.Status == 200) { op.Done = true; op.Answer = reply; }
                else if (op != null) operations.Remove(idem);
                if (op != null && reply.Status == 200 && loseNext) { loseNext = false; return new Reply { Status = 200, Body = reply.Body, Lose = true }; }
            }
            return reply;
        }
    }
}
