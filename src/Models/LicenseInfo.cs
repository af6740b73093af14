/*
 * Keeps the subscription key, a device identifier and the quota data returned by the server in a
 * JSON file under the user's application data folder. The file name differs when
 * ServerBackend.IsDevServer is set. The shared Instance loads the file once, and on any access
 * where the device id is empty it derives one from machine data and saves it. ApplyQuota and Clear
 * change fields and save at once. Save writes a ".bak" copy and then the main file, and Load tries
 * the main file before the copy.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using WindowCapture.Helpers;
using WindowCapture.Integration;

namespace WindowCapture.Models
{
    /// <summary>
    /// Данные о подключенной подписке. Хранятся отдельно от настроек программы:
    /// настройки можно сбросить, а ключ и учет расходов - нельзя.
    /// </summary>
    [DataContract]
    public class LicenseInfo
    {
        /// <summary>
        /// Computed once per process, so the file name follows the value of
        /// ServerBackend.IsDevServer at class initialization.
        /// </summary>
        private static readonly string DataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WindowCapture", ServerBackend.IsDevServer ? "license-dev.json" : "license.json");

        [DataMember] public string Key { get; set; }
        [DataMember] public string DeviceId { get; set; }
        /// <summary>
        /// Not a data member, so it is never stored; it is recomputed from the machine name on each
        /// read.
        /// </summary>
        public string DeviceLabel { get { return DefaultDeviceLabel(); } }

        // Данные, которые пришли с сервера при проверке ключа.
        [DataMember] public string Plan { get; set; }
        [DataMember] public string PlanTitle { get; set; }
        [DataMember] public int QuotaUsed { get; set; }
        [DataMember] public int QuotaLimit { get; set; }     // 0 - сервер не вернул квоту
        [DataMember] public string QuotaResetsOn { get; set; }
        [DataMember] public string ValidUntil { get; set; }
        /// <summary>
        /// Written by ApplyQuota in round-trip "o" format, which LastSync parses back; empty means
        /// no server check has happened yet.
        /// </summary>
        [DataMember] public string LastSyncUtc { get; set; }

        // Ниже этой доли счетчик не показывается.
        private const double ShowCounterAbove = 0.75;

        /// <summary>
        /// Sets every string to empty; the JSON serializer does not run this constructor, so
        /// members absent from a loaded file stay null, which the IsNullOrEmpty checks tolerate.
        /// </summary>
        public LicenseInfo()
        {
            Key = "";
            DeviceId = "";
            Plan = "";
            PlanTitle = "";
            QuotaUsed = 0;
            QuotaLimit = 0;
            QuotaResetsOn = "";
            ValidUntil = "";
            LastSyncUtc = "";
        }

        private static LicenseInfo instance;

        public static LicenseInfo Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = Load();
                }
                // Первый запуск: создаем идентификатор и сразу сохраняем,
                // чтобы он не менялся при следующих запусках.
                if (String.IsNullOrEmpty(instance.DeviceId))
                {
                    instance.DeviceId = BuildDeviceId();
                    instance.Save();
                }
                return instance;
            }
        }

        public bool HasKey { get { return !String.IsNullOrEmpty(Key); } }

        public bool WasSynced { get { return !String.IsNullOrEmpty(LastSyncUtc); } }

        public DateTime? LastSync
        {
            get
            {
                if (!WasSynced) return null;
                DateTime d;
                // RoundtripKind keeps the UTC kind carried by the "o" string; text that does not
                // parse yields null instead of throwing.
                if (DateTime.TryParse(LastSyncUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)) return d;
                return null;
            }
        }

        /// <summary>Сколько AI-операций осталось по квоте; -1, если квота не задана.</summary>
        public int QuotaLeft
        {
            get
            {
                if (QuotaLimit <= 0) return -1;
                // A limit of 100 with 120 used gives -20 here, which is clamped to 0 below.
                int left = QuotaLimit - QuotaUsed;
                return left < 0 ? 0 : left;
            }
        }

        // Строка состояния для экрана подписки.
        public string StatusLine()
        {
            if (!HasKey) return "Подписка не подключена";
            if (!WasSynced) return "Подписка не проверена";

            string plan = String.IsNullOrEmpty(PlanTitle) ? "Подписка" : PlanTitle;
            if (QuotaLimit <= 0) return plan;
            if (QuotaUsed >= QuotaLimit) return plan + " · лимит исчерпан";
            // With a limit of 100, 74 used shows only the plan name, while 80 used adds the
            // remaining 20.
            if (QuotaUsed < QuotaLimit * ShowCounterAbove) return plan;
            return plan + " · осталось " + QuotaLeft + " AI-ед.";
        }

        /// <summary>
        /// Used and limit are always overwritten, but each string argument replaces its field only
        /// when it is not null, so null keeps the stored value. The sync time is stamped and the
        /// file saved on every call.
        /// </summary>
        public void ApplyQuota(int used, int limit, string resets, string plan, string planTitle, string validUntil)
        {
            QuotaUsed = used;
            QuotaLimit = limit;
            if (resets != null) QuotaResetsOn = resets;
            if (plan != null) Plan = plan;
            if (planTitle != null) PlanTitle = planTitle;
            if (validUntil != null) ValidUntil = validUntil;
            LastSyncUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            Save();
        }

        /// <summary>
        /// Resets everything the server supplied but keeps DeviceId, so the device identity
        /// survives removing the key.
        /// </summary>
        public void Clear()
        {
            Key = "";
            Plan = "";
            PlanTitle = "";
            QuotaUsed = 0;
            QuotaLimit = 0;
            QuotaResetsOn = "";
            ValidUntil = "";
            LastSyncUtc = "";
            Save();
        }

        public static LicenseInfo Load()
        {
            // Takes the same AtomicFile.Gate lock that Save holds around its writes, so a read
            // does not interleave with them.
            lock (AtomicFile.Gate)
            {
                // Если основной файл поврежден, берем запасную копию «.bak».
                foreach (string path in new[] { DataPath, DataPath + ".bak" })
                {
                    try
                    {
                        if (!File.Exists(path)) continue;
                        string json = File.ReadAllText(path, Encoding.UTF8);
                        DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(LicenseInfo));
                        using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                        {
                            LicenseInfo info = (LicenseInfo)s.ReadObject(ms);
                            // A read or parse error lands in the catch and falls through to
                            // ".bak"; if both fail, an empty object is returned.
                            if (info != null) return info;
                        }
                    }
                    catch (Exception) { /* следующий файл */ }
                }
                return new LicenseInfo();
            }
        }

        public bool Save()
        {
            try
            {
                string folder = Path.GetDirectoryName(DataPath);
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                // Serializes into memory first, so a serialization error returns false before
                // either file is touched.
                DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(LicenseInfo));
                using (MemoryStream ms = new MemoryStream())
                {
                    s.WriteObject(ms, this);
                    string json = Encoding.UTF8.GetString(ms.ToArray());
                    // The ".bak" copy is written before the main file, so if writing the main file
                    // fails, Load can still read the new data from the backup.
                    lock (AtomicFile.Gate) { AtomicFile.WriteText(DataPath + ".bak", json, Encoding.UTF8, false); AtomicFile.WriteText(DataPath, json, Encoding.UTF8, false); }
                }
                // Any exception, including one from folder creation, yields false; ApplyQuota and
                // Clear ignore this result.
                return true;
            }
            catch (Exception) { return false; }
        }

        private static string DefaultDeviceLabel()
        {
            // По умолчанию имя компьютера.
            try
            {
                string name = Environment.MachineName;
                return String.IsNullOrEmpty(name) ? "Этот компьютер" : name;
            }
            catch { return "Этот компьютер"; }
        }

        private static string BuildDeviceId()
        {
            // Берем стабильные сведения о компьютере и делаем из них один ключ.
            string basis = null;
            try
            {
                // Prefers the Windows MachineGuid registry value; any failure leaves basis null so
                // the drive-based fallback runs.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (k != null)
                    {
                        object g = k.GetValue("MachineGuid");
                        if (g != null) basis = g.ToString();
                    }
                }
            }
            catch { /* ниже возьмем другой источник */ }

            if (String.IsNullOrEmpty(basis))
            {
                try
                {
                    string drv = Path.GetPathRoot(Environment.SystemDirectory);
                    DriveInfo di = new DriveInfo(drv);
                    // The fallback basis is the system drive root and its total size joined by
                    // "|"; if that also throws, the machine name is used.
                    basis = di.Name + "|" + di.TotalSize;
                }
                catch { basis = Environment.MachineName; }
            }

            // Пользователь тоже часть ключа, чтобы два аккаунта на одном ПК
            // считались разными устройствами.
            basis += "|" + Environment.UserName + "|WindowCapture";

            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(basis));
                StringBuilder sb = new StringBuilder(32);
                // Keeps only the first 16 of the 32 hash bytes, giving a 32-character lowercase
                // hex id.
                for (int i = 0; i < 16; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
