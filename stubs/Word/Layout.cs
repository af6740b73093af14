// A plain stand-in for Microsoft Word (not Word): a crude pagination of the main text, and the PDF written from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WordStandIn
{
    /// <summary>
    /// Lines and pages of the main text, estimated: an average character is half the font size wide, a single
    /// line 1.15 times the font size high; words wrap at spaces; pictures take their own height; page breaks,
    /// PageBreakBefore, KeepTogether and KeepWithNext move text to the next page. Paragraphs are placed lazily,
    /// as far as a question needs, and an edit invalidates only the paragraphs from a little before it.
    /// </summary>
    internal sealed class Layout
    {
        internal sealed class Line
        {
            public int From, To, Page, Align;
            public float Y, H, X, Size;
            public bool BreakAfter;
        }

        readonly Document doc;
        readonly List<List<Line>> placed = new List<List<Line>>();
        readonly List<int> pageAfter = new List<int>();
        readonly List<float> yAfter = new List<float>();
        readonly Dictionary<int, List<Line>> ahead = new Dictionary<int, List<Line>>();
        int dirty;

        public Layout(Document d) { doc = d; }

        /// <summary>The text changed at pos: paragraphs from a few before it are placed again.</summary>
        public void Invalidate(int pos) { if (pos < dirty) dirty = pos; }

        void Refresh()
        {
            if (dirty == int.MaxValue) return;
            int keep = dirty == 0 ? 0 : Math.Max(0, doc.main.ParaIndex(dirty) - 6);
            if (keep < placed.Count)
            {
                placed.RemoveRange(keep, placed.Count - keep);
                pageAfter.RemoveRange(keep, pageAfter.Count - keep);
                yAfter.RemoveRange(keep, yAfter.Count - keep);
            }
            ahead.Clear();
            dirty = int.MaxValue;
        }

        ParaFormat Format(int k) { return doc.main.Chars[doc.main.MarkOf(k)].P ?? doc.Normal.P; }

        List<Line> Broken(int k)
        {
            List<Line> lines;
            if (!ahead.TryGetValue(k, out lines))
            {
                Story st = doc.main;
                PageSetup ps = doc.pageSetup;
                ahead[k] = lines = Break(st, st.ParaStart(k), st.MarkOf(k), st.ParaEnd(k), Format(k), Math.Max(72f, ps.width - ps.left - ps.right), ps.left);
            }
            return lines;
        }

        /// <summary>Places the paragraphs up to index upto (all of them for int.MaxValue).</summary>
        void Ensure(int upto)
        {
            Refresh();
            Story st = doc.main;
            PageSetup ps = doc.pageSetup;
            float usable = Math.Max(72f, ps.height - ps.top - ps.bottom);
            int count = st.ParaCount;
            upto = Math.Min(upto, count - 1);
            int page = placed.Count == 0 ? 1 : pageAfter[placed.Count - 1];
            float y = placed.Count == 0 ? 0 : yAfter[placed.Count - 1];
            for (int k = placed.Count; k <= upto; k++)
            {
                var p = Format(k);
                var lines = Broken(k);
                if (p.PageBreakBefore && y > 0) { page++; y = 0; }
                float before = y > 0 ? p.SpaceBefore : 0;
                float need = before + (p.KeepTogether || p.KeepWithNext ? lines.Sum(l => l.H) : lines[0].H);
                for (int j = k + 1, n = 0; p.KeepWithNext && j < count && n < 5; j++, n++)
                {
                    bool chain = Format(j - 1).KeepWithNext && Format(j).KeepWithNext;
                    need += Format(j).SpaceBefore + (chain ? Broken(j).Sum(l => l.H) : Broken(j)[0].H);
                    if (!chain) break;
                }
                if (y > 0 && y + need > usable && need <= usable) { page++; y = 0; before = 0; }
                y += before;
                // Lines go to the page one after another, with no widow or orphan control. Word
                // turns that control on by default and would not leave a single line of a
                // paragraph alone at the foot or head of a page.
                foreach (var l in lines)
                {
                    if (y > 0 && y + l.H > usable) { page++; y = 0; }
                    l.Page = page; l.Y = y;
                    y += l.H;
                    if (l.BreakAfter) { page++; y = 0; }
                }
                y += p.SpaceAfter;
                ahead.Remove(k);
                placed.Add(lines);
                pageAfter.Add(page);
                yAfter.Add(y);
            }
        }

        Line LineAt(int pos)
        {
            int k = doc.main.ParaIndex(pos);
            Ensure(k);
            var lines = placed[k];
            Line hit = lines[0];
            foreach (var l in lines) if (l.From <= pos) hit = l;
            return hit;
        }

        public int Pages { get { Ensure(int.MaxValue); return pageAfter[pageAfter.Count - 1]; } }
        public int PageOf(int pos) { return LineAt(pos).Page; }
        public float YOf(int pos) { return LineAt(pos).Y; }

        public int FirstPos(int page)
        {
            for (int k = 0; k < doc.main.ParaCount; k++)
            {
                Ensure(k);
                foreach (var l in placed[k]) if (l.Page >= page) return l.From;
            }
            return 0;
        }

        /// <summary>Lines that [s, e) spans.</summary>
        public int Lines(int s, int e)
        {
            Line first = LineAt(s), last = LineAt(Math.Max(s, e - 1));
            int n = 0;
            bool inside = false;
            foreach (var l in AllUpTo(doc.main.ParaIndex(Math.Max(s, e - 1))))
            {
                if (l == first) inside = true;
                if (inside) n++;
                if (l == last) break;
            }
            return Math.Max(1, n);
        }

        IEnumerable<Line> AllUpTo(int k)
        {
            Ensure(k);
            for (int i = 0; i <= k && i < placed.Count; i++) foreach (var l in placed[i]) yield return l;
        }

        public IEnumerable<Line> All { get { return AllUpTo(int.MaxValue); } }

        static float LineHeight(ParaFormat p, float size)
        {
            float single = size * 1.15f;
            switch (p.LineSpacingRule)
            {
                case 0: return single;
                case 1: return single * 1.5f;
                case 2: return single * 2f;
                case 3: return Math.Max(p.LineSpacing, single);
                case 4: return p.LineSpacing;
                default: return single * p.LineSpacing / 12f;
            }
        }

        /// <summary>Breaks the paragraph [s, mark) into lines; the last line runs to the paragraph end.</summary>
        static List<Line> Break(Story st, int s, int mark, int end, ParaFormat p, float width, float left)
        {
            var lines = new List<Line>();
            float size = st.Chars[s < mark ? s : mark].F.Size;
            float lh = LineHeight(p, size), cw = size * 0.5f;
            float avail = Math.Max(36f, width - p.LeftIndent - p.RightIndent);
            Line cur = null;
            float used = 0;
            int lastSpace = -1;
            Func<int, Line> open = at =>
            {
                var l = new Line { From = at, H = lh, Size = size, Align = p.Alignment, X = left + p.LeftIndent + (lines.Count == 0 ? p.FirstLineIndent : 0) };
                lines.Add(l);
                used = 0; lastSpace = -1;
                return l;
            };
            cur = open(s);
            for (int i = s; i < mark; i++)
            {
                Ch c = st.Chars[i];
                float room = avail - (lines.Count == 1 ? p.FirstLineIndent : 0);
                if (c.Pic != null)
                {
                    if (used > 0 && used + c.Pic.Width > room) { cur.To = i; cur = open(i); }
                    cur.H = Math.Max(cur.H, c.Pic.Height + lh - size);
                    used += c.Pic.Width;
                    continue;
                }
                if (c.C == '\v' || c.C == '\f')
                {
                    cur.To = i + 1;
                    cur.BreakAfter = c.C == '\f';
                    cur = open(i + 1);
                    continue;
                }
                // A tab runs to the next 36-point step of the width already used on the line.
                // Word's default stop is 36 points, but stops set on a paragraph, which Word
                // honours, are not modelled here.
                float w = c.C == '\t' ? 36f - used % 36f : cw;
                if (used + w > room && used > 0)
                {
                    int at = lastSpace > cur.From ? lastSpace + 1 : i;
                    cur.To = at;
                    cur = open(at);
                    for (int j = at; j < i; j++) used += cw;
                }
                if (c.C == ' ') lastSpace = i;
                used += w;
            }
            cur.To = end;
            return lines;
        }
    }

    /// <summary>
    /// A minimal PDF of the document text: the laid-out lines in Times (bold and italic by their first character),
    /// pictures as frames, and the primary header and footer with page numbers. Non-Latin letters are mapped
    /// through an encoding of uniXXXX glyph names, so the text can be extracted; no font is embedded.
    /// </summary>
    internal static class Pdf
    {
        public static void Write(Document doc, string path)
        {
            Layout layout = doc.Layout();
            PageSetup ps = doc.pageSetup;
            var map = new Dictionary<char, byte>();
            var pages = new List<MemoryStream>();
            int count = layout.Pages;
            for (int i = 0; i < count; i++) pages.Add(new MemoryStream());
            Story st = doc.main;
            foreach (var l in layout.All)
            {
                var sb = new StringBuilder();
                float picX = l.X;
                var content = pages[l.Page - 1];
                for (int i = l.From; i < l.To && i < st.Length; i++)
                {
                    Ch c = st.Chars[i];
                    if (c.Pic != null)
                    {
                        float top = ps.height - ps.top - l.Y;
                        Emit(content, string.Format(CultureInfo.InvariantCulture, "0.6 G {0:0.##} {1:0.##} {2:0.##} {3:0.##} re S\n",
                            picX, top - c.Pic.Height, c.Pic.Width, c.Pic.Height));
                        picX += c.Pic.Width;
                        continue;
                    }
                    sb.Append(Plain(c.C));
                }
                var f = st.Chars[Math.Min(l.From, st.Length - 1)].F;
                Text(content, map, sb.ToString().TrimEnd(), l, ps.height - ps.top - l.Y - l.Size, f, ps);
            }
            for (int n = 1; n <= count; n++)
            {
                bool first = n == 1 && ps.differentFirst;
                Story header, footer;
                doc.hf.TryGetValue(first ? 10 : 7, out header);
                doc.hf.TryGetValue(first ? 11 : 9, out footer);
                // The header baseline sits at half the top margin and the footer's at half the
                // bottom margin. Word places them by the section's header and footer distances
                // instead.
                if (header != null) Band(pages[n - 1], map, header, n, ps.height - ps.top / 2, ps, doc);
                if (footer != null) Band(pages[n - 1], map, footer, n, ps.bottom / 2, ps, doc);
            }
            Save(path, pages, map, ps);
        }

        static string Plain(char c)
        {
            switch (c)
            {
                case '\r': case '\a': case '\f': case '\v': return "";
                case '\t': return "    ";
                case '\u001E': return "-";
                case '\u001F': return "";
                case '\u00A0': return " ";
                default: return c < ' ' ? "" : c.ToString();
            }
        }

        /// <summary>A header or footer: its text with PAGE fields showing the page number.</summary>
        static void Band(MemoryStream content, Dictionary<char, byte> map, Story s, int page, float y, PageSetup ps, Document doc)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                var f = s.Fields.FirstOrDefault(x => x.Kind == "PAGE" && x.result.start == i);
                if (f != null) { sb.Append(page.ToString(CultureInfo.InvariantCulture)); i = Math.Max(i, f.result.end - 1); continue; }
                if (f == null && s.Fields.Any(x => x.Kind == "PAGE" && i >= x.result.start && i < x.result.end)) continue;
                // Paragraph marks become spaces, so a header or footer of several paragraphs is
                // drawn as one line. Word gives each paragraph its own line.
                sb.Append(s.Chars[i].C == '\r' ? " " : Plain(s.Chars[i].C));
            }
            string text = sb.ToString().Trim();
            if (text.Length == 0) return;
            var p = s.Chars[s.MarkOf(0)].P ?? doc.Normal.P;
            var l = new Layout.Line { X = ps.left + p.LeftIndent, Size = s.Chars[0].F.Size, Align = p.Alignment };
            Text(content, map, text, l, y, s.Chars[0].F, ps);
        }

        static void Text(MemoryStream content, Dictionary<char, byte> map, string text, Layout.Line l, float baseline, CharFormat f, PageSetup ps)
        {
            if (text.Length == 0) return;
            float w = text.Length * l.Size * 0.5f, x = l.X;
            float right = ps.width - ps.right;
            // Only centred (1) and right-aligned (2) text moves. A justified paragraph (3 in
            // Word's alignment numbering) is drawn flush left here, while Word stretches its lines
            // to both margins.
            if (l.Align == 1) x = Math.Max(l.X, (l.X + right - w) / 2);
            else if (l.Align == 2) x = Math.Max(l.X, right - w);
            // Only Bold and Italic pick the face. The character's Name, Color, Underline and
            // Highlight are not drawn, though Word's PDF export shows them.
            string font = f.Bold ? (f.Italic ? "F4" : "F2") : f.Italic ? "F3" : "F1";
            Emit(content, string.Format(CultureInfo.InvariantCulture, "BT /{0} {1:0.##} Tf 1 0 0 1 {2:0.##} {3:0.##} Tm (", font, l.Size, x, baseline));
            foreach (char c in text)
            {
                byte b;
                if (c >= ' ' && c < 127) b = (byte)c;
                else if (!map.TryGetValue(c, out b))
                {
                    // Across the whole file, at most 128 distinct characters outside printable
                    // ASCII get their own code. Any later ones print as '?', whereas Word's export
                    // keeps every character.
                    if (map.Count >= 128) b = (byte)'?';
                    else map[c] = b = (byte)(128 + map.Count);
                }
                if (b == '(' || b == ')' || b == '\\') content.WriteByte((byte)'\\');
                content.WriteByte(b);
            }
            Emit(content, ") Tj ET\n");
        }

        static void Emit(Stream s, string text) { var b = Encoding.ASCII.GetBytes(text); s.Write(b, 0, b.Length); }

        static void Save(string path, List<MemoryStream> pages, Dictionary<char, byte> map, PageSetup ps)
        {
            var objects = new List<byte[]>();
            Func<string, int> add = body => { objects.Add(Encoding.ASCII.GetBytes(body)); return objects.Count; };
            var diff = new StringBuilder("[128");
            foreach (var kv in map.OrderBy(k => k.Value)) diff.Append(" /uni").Append(((int)kv.Key).ToString("X4"));
            diff.Append("]");
            add("<< /Type /Catalog /Pages 2 0 R >>");
            add("");
            int enc = add("<< /Type /Encoding /BaseEncoding /WinAnsiEncoding /Differences " + diff + " >>");
            var fonts = new List<int>();
            foreach (string face in new[] { "Times-Roman", "Times-Bold", "Times-Italic", "Times-BoldItalic" })
                fonts.Add(add("<< /Type /Font /Subtype /Type1 /BaseFont /" + face + " /Encoding " + enc + " 0 R >>"));
            string resources = "<< /Font << /F1 " + fonts[0] + " 0 R /F2 " + fonts[1] + " 0 R /F3 " + fonts[2] + " 0 R /F4 " + fonts[3] + " 0 R >> >>";
            var kids = new List<int>();
            foreach (var page in pages)
            {
                byte[] data = page.ToArray();
                var head = Encoding.ASCII.GetBytes("<< /Length " + data.Length + " >>\nstream\n");
                var tail = Encoding.ASCII.GetBytes("\nendstream");
                objects.Add(head.Concat(data).Concat(tail).ToArray());
                int contentId = objects.Count;
                kids.Add(add(string.Format(CultureInfo.InvariantCulture,
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Resources {2} /Contents {3} 0 R >>",
                    ps.width, ps.height, resources, contentId)));
            }
            objects[1] = Encoding.ASCII.GetBytes("<< /Type /Pages /Count " + kids.Count + " /Kids [" + string.Join(" ", kids.Select(k => k + " 0 R")) + "] >>");
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                var offsets = new List<long>();
                Emit(fs, "%PDF-1.4\n");
                fs.Write(new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' }, 0, 6);
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(fs.Position);
                    Emit(fs, (i + 1) + " 0 obj\n");
                    fs.Write(objects[i], 0, objects[i].Length);
                    Emit(fs, "\nendobj\n");
                }
                long xref = fs.Position;
                var sb = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
                sb.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                Emit(fs, sb.ToString());
            }
        }
    }
}
