/*
 * Turns a sample title page into a reusable Word template. AnalyzeLocally scans plain text line by
 * line with Russian label patterns and records, for each field, the value found and the line it
 * came from. Create copies the .docx into a per-user folder, loads its main document part and
 * swaps each recorded value in the matching paragraph for its marker. The swap works on the w:t
 * text runs, so a value split across several runs is merged into the first of them. Other helpers
 * score whether text looks like a title page, guess the organisation and city, and wrap late-bound
 * COM calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Runtime.Serialization.Json;

namespace WindowCapture.Integration
{
    public static class TitlePageTemplateBuilder
    {
        /// <summary>
        /// WordprocessingML namespace; paragraphs (p) and text runs (t) are looked up by local name
        /// inside it.
        /// </summary>
        private const string WordNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        public static readonly string[] Markers = { "%WORKNUMBER%", "%DISCIPLINE%", "%TOPIC%", "%STUDENT%", "%GROUP%", "%TEACHER%", "%YEAR%" };
        /// <summary>
        /// Not readonly, so the folder can be reassigned; by default it sits under the user's
        /// roaming AppData.
        /// </summary>
        internal static string StorageDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowCapture", "title_templates");

        public static bool HasMarkers(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (string marker in Markers) if (text.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// On success returns true with templatePath set; missed collects the display names of
        /// fields whose value could not be placed. On any failure after copying, the copy is
        /// deleted and error holds the message.
        /// </summary>
        public static bool Create(string sourcePath, Models.TitlePageTemplateAnalysis analysis, out string templatePath, out List<string> missed, out string error)
        {
            templatePath = null; error = null; missed = new List<string>();
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath)) { error = "Файл образца не найден."; return false; }
            if (!string.Equals(Path.GetExtension(sourcePath), ".docx", StringComparison.OrdinalIgnoreCase))
            {
                error = "Автоматическое создание шаблона работает с .docx. Сохраните старый .doc через Word как .docx.";
                return false;
            }
            if (analysis == null || analysis.FoundCount() == 0) { error = "В образце не удалось уверенно определить изменяемые данные."; return false; }

            string folder = StorageDirectory;
            string name = SafeFileName(Path.GetFileNameWithoutExtension(sourcePath));
            // A timestamp plus six hex characters of a new GUID keep two calls in the same second
            // apart; File.Copy with overwrite false throws if a name still collides, which ends in
            // the catch.
            string target = Path.Combine(folder, name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" +
                Guid.NewGuid().ToString("N").Substring(0, 6) + ".docx");
            try
            {
                Directory.CreateDirectory(folder);
                File.Copy(sourcePath, target, false);
                using (System.IO.Packaging.Package package = System.IO.Packaging.Package.Open(target, FileMode.Open, FileAccess.ReadWrite))
                {
                    Uri uri = new Uri("/word/document.xml", UriKind.Relative);
                    if (!package.PartExists(uri)) throw new InvalidDataException("В .docx нет основной части документа.");
                    System.IO.Packaging.PackagePart part = package.GetPart(uri);
                    XmlDocument xml = new XmlDocument();
                    xml.XmlResolver = null;
                    // Keeps the spaces inside text runs so saving does not alter the document's
                    // spacing.
                    xml.PreserveWhitespace = true;
                    using (Stream s = part.GetStream(FileMode.Open, FileAccess.Read))
                    using (XmlReader reader = XmlReader.Create(s, DocxText.SafeXmlSettings()))
                        xml.Load(reader);
                    // Value-to-marker pairs already applied, in order; ReplaceScoped uses them to
                    // rewrite later expected lines so they match paragraphs that already hold
                    // earlier markers.
                    var replaced = new List<KeyValuePair<string, string>>();
                    foreach (Models.TitlePageField field in analysis.Fields())
                    {
                        // Fields with no slot or a blank value are skipped without being added to
                        // missed.
                        if (field.Slot == null || string.IsNullOrWhiteSpace(field.Slot.Value)) continue;
                        if (!ReplaceScoped(xml, field.Slot.Line, field.Slot.Value, field.Marker, replaced))
                            missed.Add(field.DisplayName);
                        else replaced.Add(new KeyValuePair<string, string>(field.Slot.Value, field.Marker));
                    }
                    // When missed equals FoundCount, nothing was placed, so throwing lets the
                    // catch delete the useless copy.
                    if (analysis.FoundCount() == missed.Count) throw new InvalidDataException("Ни одно найденное поле не совпало с текстом Word.");
                    // FileMode.Create truncates the part before writing, so no bytes of the old
                    // XML remain after a shorter save.
                    using (Stream s = part.GetStream(FileMode.Create, FileAccess.Write)) xml.Save(s);
                }
                templatePath = target;
                return true;
            }
            catch (Exception ex)
            {
                // Delete errors are swallowed so the original exception's message is the one
                // reported.
                try { File.Delete(target); } catch { }
                error = "Не удалось подготовить копию шаблона: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Searches paragraphs that contain the value, ignoring case. A paragraph whose normalised
        /// text equals the expected line wins at once; otherwise the first paragraph whose text
        /// contains, or is contained in, that line is used, or any containing paragraph when the
        /// line is empty. Example: after "ИВТ-21" became %GROUP%, the line "Студент группы ИВТ-21
        /// Петров" turns into "студент группы %group% петров", which matches the already-edited
        /// paragraph.
        /// </summary>
        private static bool ReplaceScoped(XmlDocument xml, string expectedLine, string value, string marker, List<KeyValuePair<string,string>> done)
        {
            if (xml == null || string.IsNullOrWhiteSpace(value)) return false;
            XmlNodeList paragraphs = xml.GetElementsByTagName("p", WordNs);
            XmlElement fallback = null;
            string line = expectedLine ?? "";
            if (done != null)
                foreach (var old in done)
                {
                            // Only the first case-insensitive occurrence of each earlier value is
                            // rewritten.
                            int idx = line.IndexOf(old.Key, StringComparison.OrdinalIgnoreCase);
                            if (idx >= 0) line = line.Substring(0, idx) + old.Value + line.Substring(idx + old.Key.Length);
                }
            string wanted = Normal(line);
            foreach (XmlNode node in paragraphs)
            {
                XmlElement p = node as XmlElement;
                if (p == null) continue;
                string text = ParagraphText(p);
                if (text.IndexOf(value, StringComparison.OrdinalIgnoreCase) < 0) continue;
                string found = Normal(text);
                if (found == wanted) return ReplaceValue(p, value, marker);
                if (fallback == null && (wanted.Length == 0 || found.Contains(wanted) || wanted.Contains(found))) fallback = p;
            }
            return fallback != null && ReplaceValue(fallback, value, marker);
        }

        /// <summary>
        /// Joins the text of all t descendants in document order; tabs and breaks add nothing, so
        /// positions here line up with those in ReplaceValue.
        /// </summary>
        private static string ParagraphText(XmlElement paragraph)
        {
            StringBuilder b = new StringBuilder();
            foreach (XmlNode node in paragraph.GetElementsByTagName("t", WordNs)) b.Append(node.InnerText);
            return b.ToString();
        }

        /// <summary>
        /// Finds the value in the joined run text, trying an exact match before a case-insensitive
        /// one, then marks the first and last runs overlapping it. Example: runs "Иван" and "ов
        /// И.И." start at 0 and 4; "Иванов" spans 0 to 6, so first=0, last=1, left=0, right=2. Run
        /// 0 becomes the marker and run 1 keeps " И.И.".
        /// </summary>
        private static bool ReplaceValue(XmlElement paragraph, string value, string marker)
        {
            XmlNodeList nodes = paragraph.GetElementsByTagName("t", WordNs);
            List<XmlElement> parts = new List<XmlElement>();
            List<int> starts = new List<int>();
            StringBuilder all = new StringBuilder();
            foreach (XmlNode node in nodes)
            {
                XmlElement t = node as XmlElement;
                if (t == null) continue;
                starts.Add(all.Length); parts.Add(t); all.Append(t.InnerText);
            }
            string s = all.ToString();
            int index = s.IndexOf(value, StringComparison.Ordinal);
            if (index < 0) index = s.IndexOf(value, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return false;
            int end = index + value.Length;
            int first = -1, last = -1;
            for (int i = 0; i < parts.Count; i++)
            {
                int a = starts[i], b = a + parts[i].InnerText.Length;
                if (first < 0 && index < b && end > a) first = i;
                if (index < b && end > a) last = i;
            }
            if (first < 0 || last < 0) return false;
            int left = index - starts[first];
            int right = end - starts[last];
            string head = parts[first].InnerText.Substring(0, Math.Max(0, left));
            string tail = parts[last].InnerText.Substring(Math.Min(parts[last].InnerText.Length, right));
            // The text after the value belongs in the first run only when the value lies inside a
            // single run.
            parts[first].InnerText = head + marker + (first == last ? tail : "");
            PreserveSpaces(parts[first]);
            // Middle runs are emptied rather than removed, so the run elements and their
            // formatting stay in place.
            for (int i = first + 1; i < last; i++) parts[i].InnerText = "";
            if (last != first)
            {
                parts[last].InnerText = tail;
                PreserveSpaces(parts[last]);
            }
            return true;
        }

        /// <summary>
        /// Without xml:space="preserve", leading or trailing spaces in a w:t may be dropped when
        /// the text is displayed.
        /// </summary>
        private static void PreserveSpaces(XmlElement node)
        {
            string v = node.InnerText ?? "";
            if (v.StartsWith(" ") || v.EndsWith(" "))
                node.SetAttribute("space", "http://www.w3.org/XML/1998/namespace", "preserve");
        }

        /// <summary>
        /// Collapses whitespace runs to one space, trims and lowercases; used only to compare
        /// lines.
        /// </summary>
        private static string Normal(string value) { return Regex.Replace(value ?? "", @"\s+", " ").Trim().ToLowerInvariant(); }
        /// <summary>
        /// Blank names become "title"; invalid characters turn into underscores and the result is
        /// cut to 48 characters.
        /// </summary>
        private static string SafeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "title";
            foreach (char c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
            return value.Length > 48 ? value.Substring(0, 48) : value;
        }

        /// <summary>
        /// Works on trimmed non-empty lines, and each field keeps its first match. next is the
        /// following line unless that line starts with a label, so a lone "Выполнил:" takes the
        /// name from the line below but never from a following "Проверил".
        /// </summary>
        public static Models.TitlePageTemplateAnalysis AnalyzeLocally(string text)
        {
            Models.TitlePageTemplateAnalysis a = new Models.TitlePageTemplateAnalysis();
            if (string.IsNullOrWhiteSpace(text)) return a;
            string[] lines = TextLines(text);
            List<string> values = new List<string>();
            foreach (string raw in lines) { string t = raw.Trim(); if (t.Length > 0) values.Add(t); }
            for (int i = 0; i < values.Count; i++)
            {
                string line = values[i];
                string next = i + 1 < values.Count && !IsTitleLabel(values[i + 1]) ? values[i + 1] : null;
                // Number after "№" or a standalone N, e.g. "Лабораторная работа № 3" gives "3".
                if (a.WorkNumber == null) a.WorkNumber = Match(line, @"(?:№|\bN)\s*([\p{L}\d.-]+)");
                // First whole-word four-digit year starting with 19 or 20.
                if (a.Year == null) a.Year = Match(line, @"\b((?:19|20)\d{2})\b");
                if (a.Group == null && Regex.IsMatch(line, "групп", RegexOptions.IgnoreCase))
                    a.Group = Match(line, "групп(?:а|ы|е)?\\s*[:№-]?\\s*([\\p{L}\\d][\\p{L}\\d._/-]{1,24})");
                if (a.Discipline == null && Regex.IsMatch(line, "дисциплин", RegexOptions.IgnoreCase)) a.Discipline = LabelValue(line, "дисциплин(?:а|е|ы)?");
                // The gate needs "тема", "теме" or "темы" as a whole word, so words that only
                // begin with "тем" are ignored.
                if (a.Topic == null && Regex.IsMatch(line, @"\bтем[аеы]\b", RegexOptions.IgnoreCase)) a.Topic = LabelValue(line, "тем(?:а|е|ы)");
                // A name on the label's own line is preferred over one on the next line.
                if (a.Student == null && Regex.IsMatch(line, "выполнил|студент|обучающ", RegexOptions.IgnoreCase)) a.Student = Person(line) ?? (next != null ? Person(next) : null);
                if (a.Teacher == null && Regex.IsMatch(line, "проверил|принял|руководител|преподавател", RegexOptions.IgnoreCase)) a.Teacher = Person(line) ?? (next != null ? Person(next) : null);
            }
            return a;
        }

        /// <summary>
        /// CRLF, lone CR, vertical tab and bell characters each become a line break before
        /// splitting.
        /// </summary>
        internal static string[] TextLines(string text)
        {
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\v', '\n').Replace('\a', '\n').Split('\n');
        }

        /// <summary>
        /// Anchored at the start of the line, so a label later in the line does not count.
        /// </summary>
        private static bool IsTitleLabel(string line)
        {
            return Regex.IsMatch(line, "^(выполнил|проверил|принял|руководител|преподавател|оценка|дата|подпись)", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Each of the five keyword groups adds at most one point. At least three points and a year
        /// are needed, e.g. text with "Выполнил", "группа", "отчёт" and "2023" scores 3 and passes.
        /// </summary>
        public static bool LooksLikeTitlePage(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            int score = 0;
            foreach (string rx in new[] { @"выполнил|студент|обучающ", @"проверил|принял|руководител|преподавател", "групп", @"работ|отч[её]т|реферат", @"университет|институт|колледж|академи|техникум|училищ" })
                if (Regex.IsMatch(text, rx, RegexOptions.IgnoreCase)) score++;
            return score >= 3 && Regex.IsMatch(text, @"\b(?:19|20)\d{2}\b");
        }

        /// <summary>
        /// The organisation is the first line of at most 200 characters that names a type of
        /// institution or one of the listed abbreviations without mentioning a ministry. The city
        /// is taken from a line made only of one or two capitalised words, a year and an optional
        /// "г.", e.g. "Нижний Новгород, 2023 г." gives "Нижний Новгород"; a later such line
        /// overwrites an earlier one.
        /// </summary>
        public static void GuessPlace(string text, out string organisation, out string city)
        {
            organisation = null; city = null;
            if (string.IsNullOrWhiteSpace(text)) return;
            foreach (string raw in TextLines(text))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (organisation == null && line.Length <= 200 &&
                    Regex.IsMatch(line, "университет|институт|колледж|академи|техникум|училищ|ФГБОУ|ГБПОУ|ГАПОУ|ГБОУ", RegexOptions.IgnoreCase) &&
                    !Regex.IsMatch(line, "министерств", RegexOptions.IgnoreCase))
                    organisation = line;
                Match m = Regex.Match(line, @"^([А-ЯЁ][а-яё]+(?:[- ][А-ЯЁа-яё][а-яё]+)?)\s*,?\s*(?:19|20)\d{2}\s*(?:г\.?)?$");
                if (m.Success) city = m.Groups[1].Value;
            }
        }

        private static Models.TitlePageSlot Match(string line, string pattern)
        {
            Match m = Regex.Match(line, pattern, RegexOptions.IgnoreCase);
            // Needs a capture group; the slot keeps the whole line so Create can find the
            // paragraph later.
            return m.Success && m.Groups.Count > 1 ? new Models.TitlePageSlot { Line = line, Value = m.Groups[1].Value.Trim() } : null;
        }
        private static Models.TitlePageSlot LabelValue(string line, string labelPattern)
        {
            // The lazy capture runs to the end of the line, leaving out an optional closing quote;
            // values shorter than two characters after trimming are rejected.
            Match m = Regex.Match(line, labelPattern + "\\s*[:\"«]?\\s*(.+?)\\s*[\"»]?$", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            string v = m.Groups[1].Value.Trim(' ', ':', '"', '«', '»');
            return v.Length > 1 ? new Models.TitlePageSlot { Line = line, Value = v } : null;
        }
        /// <summary>
        /// Candidates are runs of up to three capitalised Cyrillic words plus optional initials.
        /// They are checked from the last one back; a leading role word is stripped and a candidate
        /// that is only a role word is skipped. Example: "Выполнил студент Петров П.П." gives
        /// "Выполнил" and "Петров П.П.", and the latter is returned because lowercase "студент"
        /// breaks the run.
        /// </summary>
        private static Models.TitlePageSlot Person(string line)
        {
            MatchCollection all = Regex.Matches(line, @"[А-ЯЁ][а-яё]+(?:-[А-ЯЁ]?[а-яё]+)?(?:\s+[А-ЯЁ][а-яё]+(?:-[А-ЯЁ]?[а-яё]+)?){0,2}(?:\s+[А-ЯЁ]\.[А-ЯЁ]\.)?", RegexOptions.CultureInvariant);
            for (int i = all.Count - 1; i >= 0; i--)
            {
                string v = all[i].Value.Trim();
                v = Regex.Replace(v, "^(?:Выполнила?|Студентка|Студент|Проверила?|Приняла?|Руководитель|Преподаватель|Обучающийся|Обучающаяся)\\s+", "", RegexOptions.IgnoreCase);
                if (Regex.IsMatch(v, "^(Выполнила?|Студентка|Студент|Проверила?|Приняла?|Руководитель|Преподаватель|Обучающийся|Обучающаяся)$", RegexOptions.IgnoreCase)) continue;
                return new Models.TitlePageSlot { Line = line, Value = v };
            }
            return null;
        }
    }

    /// <summary>
    /// Late-bound access through InvokeMember. Get, Set and Call do nothing for a null target, and
    /// the typed getters and TrySet turn any exception into 0, "" or false. Mm and Cm convert to
    /// points at 72 per inch, e.g. Cm(2) = 144 / 2.54 ≈ 56.69.
    /// </summary>
    internal static class Com
    {
        public static object Get(object target, string name, params object[] args)
        {
            if (target == null) return null;
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, args);
        }
        public static void Set(object target, string name, params object[] args)
        {
            if (target == null) return;
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, args);
        }
        public static object Call(object target, string name, params object[] args)
        {
            if (target == null) return null;
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args);
        }
        public static int GetInt(object target, string name, params object[] args) { try { return Convert.ToInt32(Get(target, name, args)); } catch { return 0; } }
        public static float GetFloat(object target, string name, params object[] args) { try { return Convert.ToSingle(Get(target, name, args)); } catch { return 0; } }
        public static string GetString(object target, string name, params object[] args) { try { object v = Get(target, name, args); return v == null ? "" : v.ToString(); } catch { return ""; } }
        public static bool TrySet(object target, string name, params object[] args) { try { Set(target, name, args); return true; } catch { return false; } }
        public static float Mm(float mm) { return mm * 72f / 25.4f; }
        public static float Cm(float cm) { return cm * 72f / 2.54f; }
    }

    public class WordDocumentInfo
    {
        public string Name;
        public string FullPath;
        public object DocumentObject;
        /// <summary>
        /// List controls that display items through ToString show the document name.
        /// </summary>
        public override string ToString() { return Name; }
    }

    public class DocumentTextItem
    {
        public int ParagraphIndex;
        public string OriginalText;
        public string TextToRephrase;
        public bool IsCaption;
        public string CaptionPrefix;
        public string NewText;
        /// <summary>
        /// Starts true for every new item.
        /// </summary>
        public bool Accepted = true;
    }
}
