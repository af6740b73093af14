using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using WindowCapture.App;
using WindowCapture.Integration;

namespace WindowCapture.Models
{
    /// <summary>
    /// Запомненное для титула и описаний — <c>%APPDATA%\WindowCapture\titlepage.json</c>:
    /// преподаватели по дисциплинам и настройки отправки снимков модели. Нет файла или он
    /// испорчен — значения по умолчанию.
    /// </summary>
    [DataContract]
    public class TitlePageData
    {
        /// <summary>Преподаватель по названию дисциплины, как его вписали на титул.</summary>
        [DataMember] public Dictionary<string, string> Teachers { get; set; }

        [DataMember] public GeminiSettings Gemini { get; set; }

        internal static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowCapture", "titlepage.json");

        private static readonly object Gate = new object();
        private static TitlePageData instance;

        /// <summary>Данные, прочитанные при первом обращении.</summary>
        public static TitlePageData Instance
        {
            get
            {
                lock (Gate) return instance ?? (instance = Load());
            }
        }

        /// <summary>Преподаватель дисциплины без учёта регистра и лишних пробелов; нет — "".</summary>
        public string TeacherFor(string course)
        {
            string key = Key(course);
            if (key.Length == 0 || Teachers == null) return "";
            foreach (KeyValuePair<string, string> pair in Teachers)
                if (Key(pair.Key) == key && !string.IsNullOrWhiteSpace(pair.Value)) return pair.Value.Trim();
            return "";
        }

        private static string Key(string name)
        {
            return Regex.Replace(name ?? "", @"\s+", " ").Trim().ToLowerInvariant();
        }

        private static TitlePageData Load()
        {
            TitlePageData data = null;
            try
            {
                if (File.Exists(FilePath))
                    using (var stream = File.OpenRead(FilePath))
                        data = new DataContractJsonSerializer(typeof(TitlePageData)).ReadObject(stream) as TitlePageData;
            }
            catch (Exception e)
            {
                PerformanceLogger.Event("титул", "titlepage.json не прочитан ({0}) — значения по умолчанию", e.Message);
            }
            if (data == null) data = new TitlePageData();
            // ReadObject does not run constructors, so members missing from the file are filled here.
            if (data.Teachers == null) data.Teachers = new Dictionary<string, string>();
            if (data.Gemini == null) data.Gemini = new GeminiSettings();
            return data;
        }
    }
}
