/*
 * Keeps format templates as JSON files in a per-user application-data folder and records the
 * chosen template's id in a text file beside them. Listing and reading deserialize each file, take
 * its id from the file name and pass it through Usable, which moves templates without requirements
 * into a "broken" subfolder so later listings skip them. Adding writes the file under an id built
 * from the template and selects it at once. Removing clears the selection if the selected file no
 * longer loads. Most filesystem failures are swallowed and give an empty list, null or no change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;

namespace WindowCapture.Models
{
    /// <summary>Хранилище шаблонов методичек: где лежат, какой выбран.</summary>
    public static class TemplateStore
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowCapture", "templates");
        private static readonly string SelectedMark = Path.Combine(Dir, "selected.txt");

        /// <summary>Все сохранённые шаблоны, свежие — сверху.</summary>
        public static List<FormatTemplate> All()
        {
            var list = new List<FormatTemplate>();
            try
            {
                if (!Directory.Exists(Dir)) return list;
                var files = new List<string>(Directory.GetFiles(Dir, "*.json"));
                // «Новые — сверху»: по моменту последнего изменения.
                files.Sort(delegate(string a, string b)
                {
                    // b is compared with a, so the most recently written file sorts first.
                    return File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a));
                });
                foreach (string f in files)
                {
                    FormatTemplate t = ReadFile(f);
                    // Usable may move the file away as a side effect, so an empty template leaves
                    // the folder during listing.
                    if (t != null && Usable(t, f)) list.Add(t);
                }
            }
            catch { }
            return list;
        }

        /// <summary>Активный шаблон, если выбран и существует.</summary>
        public static FormatTemplate Selected()
        {
            try
            {
                if (!File.Exists(SelectedMark)) return null;
                string id = File.ReadAllText(SelectedMark, Encoding.UTF8).Trim();
                // The id is read from a plain text file, so it is checked before being used in a
                // path; the empty mark written by Select("") fails here and means nothing is
                // chosen.
                if (!SafeId(id)) return null;
                string f = Path.Combine(Dir, id + ".json");
                if (!File.Exists(f)) return null;
                FormatTemplate t = ReadFile(f);
                // Пустой — не активный: выбор снимается.
                if (t == null || !Usable(t, f)) { Select(""); return null; }
                return t;
            }
            catch { return null; }
        }

        /// <summary>Шаблон пригоден (заполнен) или перенесён в сторону?</summary>
        private static bool Usable(FormatTemplate t, string path)
        {
            // Normalize changes the caller's object and runs first so that HasRequirements judges
            // the normalized template.
            t.Normalize();
            if (t.HasRequirements) return true;
            try
            {
                string broken = Path.Combine(Dir, "broken");
                Directory.CreateDirectory(broken);
                string dest = Path.Combine(broken, Path.GetFileName(path));
                // File.Move throws if the target exists, so an earlier broken copy with the same
                // name is deleted first.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(path, dest);
                App.PerformanceLogger.Event("методичка", "шаблон без требований убран: {0}", Path.GetFileName(path));
            }
            catch (Exception ex) { App.PerformanceLogger.Error("методичка", "перенос пустого шаблона", ex); }
            return false;
        }

        public static void Select(string id)
        {
            // A null or empty id is allowed and clears the selection; any other id that fails
            // SafeId is ignored and nothing is written.
            if (!string.IsNullOrEmpty(id) && !SafeId(id)) return;
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(SelectedMark, id ?? "", Encoding.UTF8);
            }
            catch { }
        }

        public static FormatTemplate Add(FormatTemplate t)
        {
            if (t == null) return null;
            t.Normalize();
            // Пустой не сохраняем.
            if (!t.HasRequirements)
            {
                App.PerformanceLogger.Event("методичка", "пустой шаблон не сохранён");
                // The empty template is returned unsaved, with its Id unchanged, and the selection
                // is left as it was.
                return t;
            }
            try
            {
                Directory.CreateDirectory(Dir);
                // The id depends only on SourceFile or Name, so templates that map to the same id
                // share one file and WriteAllBytes replaces the earlier one.
                t.Id = MakeId(t);
                string f = Path.Combine(Dir, t.Id + ".json");
                using (var ms = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(FormatTemplate)).WriteObject(ms, t);
                    File.WriteAllBytes(f, ms.ToArray());
                }
                Select(t.Id);
            }
            catch { }
            return t;
        }

        public static void Remove(string id)
        {
            try
            {
                if (!SafeId(id)) return;
                string f = Path.Combine(Dir, id + ".json");
                if (File.Exists(f)) File.Delete(f);
                // If the removed file was the selected one, Selected now returns null and the mark
                // is cleared.
                if (Selected() == null) Select("");
            }
            catch { }
        }

        private static string MakeId(FormatTemplate t)
        {
            // Example: "My Guide v2.docx" keeps lowercased letters and digits and turns each run
            // of other characters into one hyphen, giving "my-guide-v2-docx". A leading separator
            // adds nothing because the builder is still empty.
            string basis = t.SourceFile;
            if (string.IsNullOrEmpty(basis)) basis = t.Name;
            if (string.IsNullOrEmpty(basis)) basis = "template";
            var sb = new StringBuilder();
            foreach (char c in basis)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            string id = sb.ToString().Trim('-');
            if (id.Length == 0) id = "template";
            // The cut comes after trimming, so a 60-character id can end in a hyphen.
            if (id.Length > 60) id = id.Substring(0, 60);
            return id;
        }

        internal static bool SafeId(string id)
        {
            // Rejects ids that could leave or alias the folder: "." and "..", a trailing dot or
            // space (Windows drops these from file names), more than 100 characters, rooted paths,
            // invalid file-name characters and either slash.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 100
                || id == "." || id == ".." || id.EndsWith(".") || id.EndsWith(" ")) return false;
            return !Path.IsPathRooted(id)
                && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && id.IndexOf('/') < 0 && id.IndexOf('\\') < 0;
        }

        private static FormatTemplate ReadFile(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    var t = (FormatTemplate)new DataContractJsonSerializer(typeof(FormatTemplate)).ReadObject(fs);
                    // The id comes from the file name, not the JSON, so it always matches the path
                    // that Select and Remove rebuild.
                    if (t != null) t.Id = Path.GetFileNameWithoutExtension(path);
                    return t;
                }
            }
            catch { return null; }
        }

        /// <summary>Как назвать шаблон в списке.</summary>
        public static string Title(FormatTemplate t)
        {
            // A null template gets a fixed default label; otherwise Name, then SourceFile, then a
            // generic word.
            if (t == null) return "По ГОСТ 7.32-2017";
            if (!string.IsNullOrEmpty(t.Name)) return t.Name;
            if (!string.IsNullOrEmpty(t.SourceFile)) return t.SourceFile;
            return "Методичка";
        }
    }
}
