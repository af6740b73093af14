// Plain stand-in for the product's server: not the real service. Shared reading of what a
// request carries: lines, headings, sentences and parts of a text, quotes, PDF text, image measures.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ServerStandIn
{
    /// <summary>The text under one heading; Heading is null for what stands before the first one.</summary>
    public sealed class Part
    {
        public string Heading;
        public List<string> Paragraphs = new List<string>();
        public List<string> Sentences { get { return Paragraphs.Where(p => !Text.IsCaption(p)).SelectMany(Text.Sentences).ToList(); } }
        public string Name { get { return Heading == null ? null : Text.HeadingName(Heading); } }
        public bool Structural { get { return Heading != null && Text.StructuralRe.IsMatch(Name); } }
    }

    /// <summary>A sent text split into its parts, with the topic read from the title page.</summary>
    public sealed class Doc
    {
        public List<string> Lines;
        public List<Part> Parts = new List<Part>();
        public string Topic;

        /// <summary>Parts under headings of their own (not the introduction, contents, list of sources...).</summary>
        public List<Part> Body { get { return Parts.Where(p => p.Heading != null && !p.Structural).ToList(); } }
        public List<string> Headings { get { return Parts.Where(p => p.Heading != null).Select(p => p.Heading).ToList(); } }
        public List<string> Sentences { get { return Parts.SelectMany(p => p.Sentences).ToList(); } }

        public Part Find(string pattern)
        {
            return Parts.FirstOrDefault(p => p.Heading != null && Regex.IsMatch(p.Name, pattern, RegexOptions.IgnoreCase));
        }

        public static Doc Read(string text)
        {
            var doc = new Doc { Lines = Text.Lines(text) };
            // With a structural heading present, everything before it is the title page.
            int start = doc.Lines.FindIndex(l => Text.IsHeading(l) && Text.StructuralRe.IsMatch(Text.HeadingName(l)));
            var part = new Part();
            doc.Parts.Add(part);
            var contents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool inContents = false;
            for (int i = 0; i < doc.Lines.Count; i++)
            {
                string line = doc.Lines[i];
                bool heading = i >= start && Text.IsHeading(line);
                if (inContents)
                {
                    string next = i + 1 < doc.Lines.Count ? doc.Lines[i + 1] : "";
                    // The contents ends where a listed heading comes again or a heading is followed by prose.
                    if (heading && (contents.Contains(Text.HeadingName(line)) || next.Length > 120)) inContents = false;
                    else { contents.Add(Text.HeadingName(Regex.Replace(line, @"(\.{2,}|…|\s)+\d{1,3}$", ""))); part.Paragraphs.Add(line); continue; }
                }
                if (heading)
                {
                    part = new Part { Heading = line };
                    doc.Parts.Add(part);
                    inContents = Regex.IsMatch(part.Name, "^(содержание|оглавление)$", RegexOptions.IgnoreCase);
                }
                else part.Paragraphs.Add(line);
            }
            doc.Topic = Text.Topic(doc);
            return doc;
        }
    }

    public static class Text
    {
        public const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        public static readonly Regex StructuralRe = new Regex(@"^(титульный лист|содержание|оглавление|введение|заключение|выводы?|список\b.*|библиографи.*|приложени[ея]\b.*|цель( работы)?|ход работы|задание|аннотация)$", I);
        private static readonly Regex NumberRe = new Regex(@"^(?:(?:глава|раздел|часть)\s+)?\d{1,2}(?:\.\d{1,2})*\.?\s+", I);
        private static readonly Regex CaptionRe = new Regex(@"^(Рисунок|Рис\.|Таблица|Листинг)\s*\d", I);
        public static readonly Regex FigureRe = new Regex(@"^Рисунок\s+(?<n>\d{1,3}(?:\.\d{1,3})*)\s*[–—-]\s*(?<t>.+)$", I);

        public static List<string> Lines(string text)
        {
            return (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\v', '\n').Replace('\a', '\n').Split('\n')
                .Select(l => Regex.Replace(l, @"[ \t\u00A0]+", " ").Trim()).Where(l => l.Length > 0).ToList();
        }

        /// <summary>A heading without its number: «1.2 Обзор» -> «Обзор».</summary>
        public static string HeadingName(string line) { return NumberRe.Replace(line ?? "", "").Trim(); }

        public static bool IsCaption(string line) { return CaptionRe.IsMatch(line); }

        public static bool IsHeading(string line)
        {
            string name = HeadingName(line);
            if (line.Length > 100 || name.Length < 3 || CaptionRe.IsMatch(line) || Regex.IsMatch(line, @"(\.{2,}|…|\s)\d{1,3}$")) return false;
            if (StructuralRe.IsMatch(name)) return true;
            if (".,;:!?".IndexOf(line[line.Length - 1]) >= 0) return false;
            int words = name.Split(' ').Length;
            if (NumberRe.IsMatch(line) && words <= 12 && char.IsUpper(name[0])) return true;
            return words <= 10 && name.Count(char.IsLetter) >= 3 && name == name.ToUpperInvariant();
        }

        public static List<string> Sentences(string paragraph)
        {
            return Regex.Split(paragraph ?? "", @"(?<=[.!?…])\s+(?=[«""(\p{Lu}\d])")
                .Select(s => s.Trim()).Where(s => s.Count(char.IsLetter) >= 2).ToList();
        }

        public static int Words(string s) { return Regex.Matches(s ?? "", @"[\p{L}\d]+").Count; }

        /// <summary>The topic: «на тему …» or «Тема: …» on the title page, else the first heading of the body.</summary>
        internal static string Topic(Doc doc)
        {
            for (int i = 0; i < doc.Lines.Count; i++)
            {
                Match m = Regex.Match(doc.Lines[i], @"(?:на\s+тему|^тема(?:\s+работы)?)\s*[:—–-]?\s*(?<t>.*)$", I);
                if (!m.Success) continue;
                string t = m.Groups["t"].Value.Trim().Trim('«', '»', '"', '“', '”', ' ', '.');
                if (t.Length < 3 && i + 1 < doc.Lines.Count) t = doc.Lines[i + 1].Trim('«', '»', '"', '“', '”', ' ', '.');
                if (t.Length >= 3) return Clip(t, 200);
            }
            Part first = doc.Body.FirstOrDefault();
            return first != null ? first.Name : null;
        }

        /// <summary>Text quoted in «», "" or “”.</summary>
        public static List<string> Quotes(string s)
        {
            return Regex.Matches(s ?? "", @"«(?<q>[^«»]{2,})»|""(?<q>[^""]{2,})""|“(?<q>[^“”]{2,})”")
                .Cast<Match>().Select(m => m.Groups["q"].Value).ToList();
        }

        public static string Clip(string s, int n)
        {
            s = (s ?? "").Trim();
            return s.Length <= n ? s : s.Substring(0, n - 1).TrimEnd(' ', ',', ';', ':') + "…";
        }

        public static string Lower(string s) { return string.IsNullOrEmpty(s) || (s.Length > 1 && char.IsUpper(s[1])) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1); }
        public static string Upper(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }
        public static string NoStop(string s) { return (s ?? "").Trim().TrimEnd('.', ' '); }

        /// <summary>«a», «a и b», «a, b и c».</summary>
        public static string List(IEnumerable<string> items)
        {
            var l = items.ToList();
            return l.Count <= 1 ? string.Join("", l) : string.Join(", ", l.Take(l.Count - 1)) + " и " + l[l.Count - 1];
        }

        /// <summary>Text of the literal strings drawn in a PDF's content streams (plain or Flate).</summary>
        public static string PdfText(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return "";
            byte[] pdf;
            try { pdf = Convert.FromBase64String(base64); } catch { return ""; }
            Encoding latin = Encoding.GetEncoding(28591);
            string raw = latin.GetString(pdf);
            // Glyphs named /uniXXXX in an encoding's /Differences give the bytes' characters.
            var glyphs = new Dictionary<int, char>();
            foreach (Match d in Regex.Matches(raw, @"/Differences\s*\[(.*?)\]", RegexOptions.Singleline))
            {
                int code = 0;
                foreach (Match t in Regex.Matches(d.Groups[1].Value, @"\d+|/[^\s/\[\]]+"))
                    if (char.IsDigit(t.Value[0])) code = int.Parse(t.Value);
                    else { Match u = Regex.Match(t.Value, "^/uni([0-9A-Fa-f]{4})$"); if (u.Success) glyphs[code] = (char)Convert.ToInt32(u.Groups[1].Value, 16); code++; }
            }
            var sb = new StringBuilder();
            foreach (Match m in Regex.Matches(raw, @"stream\r?\n(.*?)endstream", RegexOptions.Singleline))
            {
                string content = m.Groups[1].Value;
                int head = Math.Max(0, raw.LastIndexOf(" obj", m.Index, StringComparison.Ordinal));
                if (raw.IndexOf("/FlateDecode", head, m.Index - head, StringComparison.Ordinal) >= 0)
                    try
                    {
                        using (var z = new DeflateStream(new MemoryStream(latin.GetBytes(content), 2, content.Length - 2), CompressionMode.Decompress))
                        using (var r = new StreamReader(z, latin)) content = r.ReadToEnd();
                    }
                    catch { }
                foreach (Match t in Regex.Matches(content, @"\((?<s>(?:\\.|[^\\)])*)\)|(?<!\w)(?:T\*|Td|TD|ET)(?!\w)", RegexOptions.Singleline))
                {
                    if (!t.Groups["s"].Success) { sb.Append('\n'); continue; }
                    string s = Regex.Replace(t.Groups["s"].Value, @"\\([0-7]{1,3}|.)", e =>
                    {
                        string x = e.Groups[1].Value;
                        return char.IsDigit(x[0]) ? ((char)Convert.ToInt32(x, 8)).ToString() : x == "n" ? "\n" : x == "r" ? "" : x == "t" ? " " : x;
                    }, RegexOptions.Singleline);
                    byte[] b = latin.GetBytes(s);
                    sb.Append(b.Length > 1 && b[0] == 0xFE && b[1] == 0xFF ? Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2)
                        : glyphs.Count > 0 ? new string(b.Select(x => glyphs.TryGetValue(x, out char c) ? c : (char)x).ToArray()) : Utf8OrLatin(b));
                }
            }
            return Regex.Replace(sb.ToString(), @"\n{2,}", "\n").Trim();
        }

        private static string Utf8OrLatin(byte[] b)
        {
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch { return Encoding.GetEncoding(28591).GetString(b); }
        }

        /// <summary>Size and tone of a sent picture, measured on a grid of up to 64×64 points.</summary>
        public sealed class Picture
        {
            public int Width, Height;
            public double Brightness, Contrast, Colour;
            public string Orientation { get { return Width > Height * 1.25 ? "горизонтальный" : Height > Width * 1.25 ? "вертикальный" : "почти квадратный"; } }
            public string Tone { get { return Brightness < 90 ? "тёмном" : Brightness > 170 ? "светлом" : "смешанном"; } }
        }

        public static Picture Measure(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return null;
            try
            {
                using (var ms = new MemoryStream(Convert.FromBase64String(base64)))
                using (var bmp = new Bitmap(ms))
                {
                    var p = new Picture { Width = bmp.Width, Height = bmp.Height };
                    var values = new List<double>();
                    double colour = 0;
                    int stepX = Math.Max(1, bmp.Width / 64), stepY = Math.Max(1, bmp.Height / 64);
                    for (int y = stepY / 2; y < bmp.Height; y += stepY)
                        for (int x = stepX / 2; x < bmp.Width; x += stepX)
                        {
                            Color c = bmp.GetPixel(x, y);
                            values.Add(0.299 * c.R + 0.587 * c.G + 0.114 * c.B);
                            colour += Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B));
                        }
                    p.Brightness = values.Average();
                    p.Contrast = Math.Sqrt(values.Average(v => (v - p.Brightness) * (v - p.Brightness)));
                    p.Colour = colour / values.Count;
                    return p;
                }
            }
            catch { return null; }
        }
    }
}
