/*
 * Looks for a newer build on the server, downloads it beside the running executable, verifies its
 * SHA-256, and later swaps it in. CheckAsync runs on the thread pool and returns early when
 * another check is running, the server is a dev server, an update was already applied, or the
 * folder cannot be written. Otherwise Check fetches and parses the version manifest, Download
 * stores the verified file as <exe>.new with a .sha256 file beside it, and the result goes to the
 * caller through UiThread.Post. Apply, called separately, re-hashes the staged file and moves it
 * over the exe, keeping the previous exe as .old; Restart then launches the new copy and exits.
 * State between these steps lives in static properties and in the staged files on disk.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Integration;
using WindowCapture.UI;

namespace WindowCapture.App {
    // Обновление не требует новых прав доступа. Файл скачивается по HTTPS и
    // проверяется отпечатком SHA-256. Затем он подменяет exe парой Move. Прошлый
    // exe остаётся рядом как .old.
    public static class Updater {
        /// <summary>
        /// Each timeout is used both for getting the response and for each read.
        /// </summary>
        const int CheckTimeoutMs = 8000;       // проверка не должна тормозить запуск
        const int DownloadTimeoutMs = 120000;  // файл может весить десятки мегабайт

        // Две проверки не идут одновременно: иначе один и тот же ``.new``
        // скачивался бы параллельно.
        static int checking;

        /// <summary>
        /// Raised on the pool thread with the stage "check", "download" or "verify" and a fraction
        /// from 0 to 1. It is -1 when the download length is unknown.
        /// </summary>
        public static event Action<string, double> ProgressChanged;

        /// <summary>
        /// Copies the handler to a local so an unsubscribe between the null check and the call
        /// cannot cause a null call. Handler exceptions are logged, so a failing progress display
        /// does not abort the check.
        /// </summary>
        static void Report(string stage, double part) {
            var handler = ProgressChanged;
            if (handler == null) return;
            try { handler(stage, part); }
            catch(Exception e) { PerformanceLogger.Error("обновление", "ход проверки", e); }
        }

        // Путь к текущему exe, который заменяется обновлением.
        public readonly static string UpdateTargetPath = Installer.CurrentExecutable;

        /// <summary>
        /// Set only after a download has passed the hash check. Nothing in this class clears it.
        /// </summary>
        public static Info Pending { get; private set; }
        /// <summary>
        /// Set only when Apply succeeds. Later checks in the same run return early.
        /// </summary>
        public static bool AppliedThisRun { get; private set; }
        // Из-за чего проверка ничего не нашла (для подсказки в подменю).
        public static string LastCheckError { get; private set; }
        // Последняя версия с сервера. Запись без версии и ссылки сюда не попадает.
        public static string LastSeenVersion { get; private set; }

        public static bool IsChecking { get { return checking != 0; } }

        // Отдаёт готовое обновление (файл уже проверен) или null, если ничего нет.
        public static void CheckAsync(Action<Info> onReady) {
            // The whole check, including network and disk work, runs on a pool thread. The
            // callback is handed back only through Complete.
            ThreadPool.QueueUserWorkItem(delegate {
                // ``Complete`` вызывается на каждом пути возврата.
                if(Interlocked.CompareExchange(ref checking, 1, 0) != 0) {
                    // This branch returns before the try, so the finally does not reset the flag
                    // owned by the check already in progress.
                    LastCheckError = "Проверка обновления уже идёт.";
                    Complete(onReady, null);
                    return;
                }
                try {
                    // Cleared at the start of each check so a message from an earlier failure does
                    // not survive a later result.
                    LastCheckError = null;
                    // С собственного сервера для проверок обновления не ставятся.
                    if(ServerBackend.IsDevServer) {
                        LastCheckError = "Своя сборка для проверок (" + ServerBackend.BaseUrl + "): обновления отключены.";
                        PerformanceLogger.Event("обновление", "пропущено: свой сервер {0}", ServerBackend.BaseUrl);
                        Complete(onReady, null); return;
                    }
                    // Обновление уже установлено и ждёт перезапуска.
                    if(AppliedThisRun) {
                        PerformanceLogger.Event("обновление", "проверка пропущена: обновление уже стоит и ждёт перезапуска");
                        Complete(onReady, null); return;
                    }
                    // Для автопроверки это молчит, но в журнал пишем всегда.
                    string complaint;
                    // The write probe runs before any network access, so nothing is downloaded
                    // into a folder that cannot take it.
                    if(!CanSelfUpdate(out complaint)) {
                        LastCheckError = complaint;
                        PerformanceLogger.Event("обновление", "нет доступа к файлу обновления: {0}", complaint);
                        Complete(onReady, null); return;
                    }
                    Report("check", 0);
                    // Returns null when the manifest is incomplete or not newer. Network and parse
                    // exceptions go to the catch below.
                    var manifest = Check();
                    if(manifest == null) {
                        PerformanceLogger.Event("обновление", "свежее не найдено, у нас {0}", ServerBackend.AppVersion);
                        Complete(onReady, null); return;
                    }
                    PerformanceLogger.Event("обновление", "доступна версия {0} (у нас {1})", manifest.Version, ServerBackend.AppVersion);
                    if(!Download(manifest)) {
                        LastCheckError = "Не удалось скачать и проверить обновление.";
                        Complete(onReady, null); return;
                    }
                    // Set before Complete so the callback can already read Pending.
                    Pending = manifest;
                    Complete(onReady, manifest);
                } catch(Exception e) {
                    // Any exception in the check ends up as this message, whatever its cause.
                    LastCheckError = "Сервер обновлений сейчас недоступен.";
                    PerformanceLogger.Error("обновление", "проверка", e);
                    Complete(onReady, null);
                }
                finally { Interlocked.Exchange(ref checking, 0); }
            });
        }

        /// <summary>
        /// A null callback is ignored. The callback is posted through UiThread.Post rather than
        /// called on the pool thread.
        /// </summary>
        static void Complete(Action<Info> callback, Info info) {
            if(callback != null) UiThread.Post(delegate { callback(info); });
        }

        // Можно ли заменить сам файл программы: частый случай — запуск из ``Program
        // Files``, где обычному пользователю запись запрещена. Проверяем заранее,
        // чтобы не качать файл, который всё равно некуда положить.
        public static bool CanSelfUpdate(out string error) {
            error = null;
            string probe = null;
            try {
                string dir = Path.GetDirectoryName(UpdateTargetPath);
                if(string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) {
                    error = "Папка программы больше не существует.";
                    return false;
                }
                // Пробуем создать файл, а не только смотрим флаг: на защищённом
                // носителе запись может не пройти и при верном флаге.
                probe = Path.Combine(dir, ".autoformat-update-" + Guid.NewGuid().ToString("N") + ".tmp");
                // CreateNew with a GUID-based name cannot collide with an existing file. The empty
                // using creates and closes the file, and it is deleted right away.
                using(new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                File.Delete(probe);
                return true;
            } catch(Exception e) {
                // Removes the probe if it was created but the first delete threw.
                try { if(!string.IsNullOrEmpty(probe) && File.Exists(probe)) File.Delete(probe); } catch { }
                error = "Папка программы защищена от записи. Перенесите Autoformat.exe, например, в «Документы», или установите программу.";
                PerformanceLogger.Error("обновление", "проверка доступа к папке", e);
                return false;
            }
        }

        // ------------------------------------------------------------------ сервер
        static Info Check() {
            // Trimming slashes makes a base URL with or without a trailing slash produce exactly
            // one slash before v1/version.
            string url = ServerBackend.BaseUrl.TrimEnd('/') + "/v1/version";
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = CheckTimeoutMs;
            req.ReadWriteTimeout = CheckTimeoutMs;
            req.UserAgent = "Autoformat/" + ServerBackend.AppVersion;
            // HttpWebRequest throws WebException for error status codes, so those failures reach
            // CheckAsync's catch rather than returning null.
            using(var resp = (HttpWebResponse)req.GetResponse())
            using(var stream = resp.GetResponseStream())
            using(var reader = new StreamReader(stream)) {
                string body = reader.ReadToEnd();
                var info = ParseInfo(body);
                if(info == null || string.IsNullOrEmpty(info.Version) || string.IsNullOrEmpty(info.Url))
                    return null;
                LastSeenVersion = info.Version;
                PerformanceLogger.Event("обновление", "манифест: {0}; установлено: {1}; новее: {2}",
                    info.Version, ServerBackend.AppVersion, IsNewer(info.Version, ServerBackend.AppVersion) ? "да" : "нет");
                // A version equal to or older than the installed one yields null, the same as
                // having no update.
                return IsNewer(info.Version, ServerBackend.AppVersion) ? info : null;
            }
        }

        // Манифест вида {"version":"1.3.0","url":"…","sha256":"…","notes":"…","mandatory":false}.
        [DataContract]
        public class Info {
            [DataMember(Name = "version")] public string Version;
            [DataMember(Name = "url")] public string Url;
            [DataMember(Name = "sha256")] public string Sha256;
            [DataMember(Name = "notes")] public string Notes;
            [DataMember(Name = "mandatory")] public bool Mandatory;
        }

        /// <summary>
        /// The serializer maps JSON keys by DataMember names, and absent keys keep their defaults.
        /// Null input is turned into an empty string before encoding. Malformed JSON throws to the
        /// caller.
        /// </summary>
        internal static Info ParseInfo(string json) {
            using(var ms = new MemoryStream(Encoding.UTF8.GetBytes(json ?? ""))) {
                var ser = new DataContractJsonSerializer(typeof(Info));
                return (Info)ser.ReadObject(ms);
            }
        }

        // Сравнение numeric: "1.10.0" новее "1.9.9" (строковое сравнение ошибается).
        public static bool IsNewer(string candidate, string current) {
            // Any unexpected failure counts as "not newer".
            try {
                var a = (candidate ?? "").Split('.');
                var b = (current ?? "").Split('.');
                // Missing parts count as 0, so "1.2" against "1.2.0" compares equal and returns
                // false.
                int n = Math.Max(a.Length, b.Length);
                for(int i = 0; i < n; i++) {
                    int x = i < a.Length ? ParseInt(a[i]) : 0;
                    int y = i < b.Length ? ParseInt(b[i]) : 0;
                    // The first differing part decides. For "1.10.0" against "1.9.9", the parts 1
                    // and 1 match, then 10 > 9 returns true.
                    if(x != y) return x > y;
                }
                return false;
            } catch { return false; }
        }

        static int ParseInt(string s) {
            // Whitespace is trimmed. A part that is not a plain integer, such as "0-beta", counts
            // as 0.
            int v; return int.TryParse(s.Trim(), out v) ? v : 0;
        }

        // --------------------------------------------------------------- файлы
        // Файлы обновления рядом с целевым exe: ``<target>.new`` и ``<target>.old``.
        // Работает без прав администратора, пока папка пишется.
        static string StagedPath { get { return UpdateTargetPath + ".new"; } }

        static bool ValidHash(string hash) {
            // \A and \z require exactly 64 hex characters with nothing around them; unlike $, \z
            // also rejects a trailing newline.
            return hash != null && Regex.IsMatch(hash, @"\A[0-9a-fA-F]{64}\z");
        }

        static bool Download(Info info) {
            // A unique temporary name, so a partial download never sits at the .new path and
            // parallel attempts do not share a file.
            string temp = StagedPath + ".download-" + Guid.NewGuid().ToString("N");
            try {
                // Требуем HTTPS и корректный SHA-256.
                Uri source;
                // An invalid hash, a non-absolute URL or a non-HTTPS scheme is rejected before any
                // network access.
                if(info == null || !ValidHash(info.Sha256) ||
                        !Uri.TryCreate(info.Url, UriKind.Absolute, out source) ||
                        source.Scheme != Uri.UriSchemeHttps)
                    throw new InvalidDataException("Неверный адрес или SHA-256 обновления.");
                string target = StagedPath;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                var req = (HttpWebRequest)WebRequest.Create(info.Url);
                // Redirects are not followed. A redirect status then fails the OK check below.
                req.AllowAutoRedirect = false;
                req.Timeout = DownloadTimeoutMs;
                req.ReadWriteTimeout = DownloadTimeoutMs;
                req.UserAgent = "Autoformat/" + ServerBackend.AppVersion;
                using(var resp = (HttpWebResponse)req.GetResponse())
                using(var stream = resp.GetResponseStream())
                using(var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) {
                    if(resp.StatusCode != HttpStatusCode.OK)
                        throw new InvalidDataException("Сервер не отдал файл обновления.");
                    byte[] buf = new byte[64 * 1024];
                    long done = 0;
                    long total = resp.ContentLength;   // -1, если длина не сообщена
                    Report("download", total > 0 ? 0 : -1);   // -1: длина неизвестна
                    int n;
                    while((n = stream.Read(buf, 0, buf.Length)) > 0) {
                        done += n;
                        // The 64 MiB limit is checked before each chunk is written, so the
                        // temporary file never grows past it.
                        if(done > 64L * 1024 * 1024)
                            throw new InvalidDataException("Файл обновления слишком большой.");
                        file.Write(buf, 0, n);
                        // Math.Min caps the fraction at 1 if the server sends more bytes than
                        // ContentLength announced.
                        if(total > 0) Report("download", Math.Min(1.0, (double)done / total));
                    }
                }
                Report("verify", 1);
                if(!string.IsNullOrEmpty(info.Sha256)) {
                    string got = Sha256Of(temp);
                    if(!string.Equals(got, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase)) {
                        PerformanceLogger.Event("обновление", "отпечаток не совпал: ждали {0}, получили {1} — файл удалён", info.Sha256, got);
                        // Returning false leaves the temporary file for the finally block to
                        // delete.
                        return false;
                    }
                } else { PerformanceLogger.Event("обновление", "сервер не прислал отпечаток — обновление отклонено"); return false; }
                // Проверенный файл встаёт на место ``.new``, рядом — его отпечаток;
                // без отпечатка ``ApplyStagedFiles`` ставить обновление откажется.
                string digestPath = target + ".sha256";
                // The old digest goes first, then the old .new, and the new digest is written
                // last. If any step is interrupted, a .new never ends up paired with a digest that
                // ApplyStagedFiles would accept for the wrong file.
                if(File.Exists(digestPath)) File.Delete(digestPath);
                if(File.Exists(target)) File.Delete(target);
                File.Move(temp, target);
                File.WriteAllText(digestPath, info.Sha256, Encoding.ASCII);
                PerformanceLogger.Event("обновление", "версия {0} скачана и проверена", info.Version);
                return true;
            } catch(Exception e) {
                PerformanceLogger.Error("обновление", "загрузка", e);
                return false;
            } finally {
                // Runs on every path. After a successful move, the temporary file no longer
                // exists.
                try { if(File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// Produces 64 lowercase hex characters. Callers compare them case-insensitively.
        /// </summary>
        static string Sha256Of(string path) {
            using(var sha = SHA256.Create())
            using(var fs = File.OpenRead(path)) {
                byte[] hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(hash.Length * 2);
                foreach(byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // Подменяет exe скачанным файлом и запоминает, что обновление ждёт
        // перезапуска. ``.old`` остаётся как запасной на случай сбоя.
        // ``out error`` — причина неудачи для показа пользователю.
        public static bool Apply(out string error) {
            if(ApplyStagedFiles(UpdateTargetPath, out error)) { AppliedThisRun = true; return true; }
            return false;
        }

        /// <summary>
        /// Takes the target path as a parameter, so it works on any exe path with .new, .old and
        /// .new.sha256 beside it.
        /// </summary>
        internal static bool ApplyStagedFiles(string target, out string error) {
            error = null;
            string staged = target + ".new";
            string backup = target + ".old";
            bool backedUp = false;
            try {
                if(!File.Exists(staged)) { error = "Обновление не скачано."; return false; } // нечего переставлять
                string digestPath = staged + ".sha256";
                // A missing digest file gives null, which fails ValidHash and leads to the catch
                // with backedUp still false, so nothing is touched.
                string expected = File.Exists(digestPath) ? File.ReadAllText(digestPath).Trim() : null;
                // Hashes the staged file again at apply time, so a .new that changed after
                // download is refused.
                if(!ValidHash(expected) ||
                        !string.Equals(Sha256Of(staged), expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Обновление неполное или не прошло проверку SHA-256. Выполните проверку обновлений заново.");
                // ``.old`` от прошлого обновления удаляем, если получится.
                try { if(File.Exists(backup)) File.Delete(backup); } catch { }
                // If an earlier .old could not be deleted, this Move throws because the
                // destination exists, before the exe has moved.
                if(File.Exists(target)) { File.Move(target, backup); backedUp = true; }
                // If this move fails after the backup, the catch below moves the backup back to
                // the target path.
                File.Move(staged, target);
                // The digest is only removed after a successful swap. Failing to delete it does
                // not undo the update.
                try { File.Delete(digestPath); } catch { }
                PerformanceLogger.Event("обновление", "установлено, вступит в силу после перезапуска");
                return true;
            } catch(Exception e) {
                // Без отката программа осталась бы без exe.
                if(backedUp && !File.Exists(target)) {
                    // A failed rollback is only logged. The original exe then stays at the .old
                    // path.
                    try { File.Move(backup, target); }
                    catch(Exception x) { PerformanceLogger.Error("обновление", "откат", x); }
                }
                // The message shown to the user is the exception's own text, including the
                // InvalidDataException message above.
                error = e.Message; PerformanceLogger.Error("обновление", "установка", e);
                return false;
            }
        }

        /// <summary>
        /// The current process exits only after LaunchExecutable reports success. Otherwise a
        /// dialog is shown and the program keeps running.
        /// </summary>
        public static void Restart() {
            try {
                PerformanceLogger.Event("обновление", "перезапуск: запускаю {0}", UpdateTargetPath);
                if(Installer.LaunchExecutable(UpdateTargetPath)) {
                    PerformanceLogger.Event("обновление", "новая копия запущена, закрываю текущую");
                    Application.Exit();
                } else DarkDialog.Say(null, "Autoformat", "Не удалось перезапустить Autoformat. Программа продолжает работать. Попробуйте открыть её заново позже.", null);
            } catch(Exception e) {
                PerformanceLogger.Error("обновление", "перезапуск", e);
            }
        }
    }
}
