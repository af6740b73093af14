// A plain stand-in for Microsoft Word (not Word): reads a .docx into the in-memory document and writes it back
// as plain WordprocessingML (every format written out directly) through System.IO.Packaging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Xml;

namespace WordStandIn
{
    internal static class Docx
    {
        internal const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        internal const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        internal const string WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        internal const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        internal const string PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        internal const string M = "http://schemas.openxmlformats.org/officeDocument/2006/math";
        internal const string V = "urn:schemas-microsoft-com:vml";
        internal const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        internal const string CustomNs = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
        internal const string VT = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
        internal const string Ct = "application/vnd.openxmlformats-officedocument.wordprocessingml.";

        public static void Read(Document doc, string path) { new DocxReader(doc).Run(File.ReadAllBytes(path)); }
        public static void Write(Document doc, string path) { new DocxWriter(doc).Run(path); }

        static readonly Dictionary<string, string> LocalNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Normal", "Обычный" }, { "caption", "Название объекта" }, { "Title", "Заголовок" }, { "Subtitle", "Подзаголовок" },
            { "List Paragraph", "Абзац списка" }, { "header", "Верхний колонтитул" }, { "footer", "Нижний колонтитул" },
            { "TOC Heading", "Заголовок оглавления" }, { "No Spacing", "Без интервала" }, { "Quote", "Цитата" },
            { "table of figures", "Список иллюстраций" }, { "footnote text", "Текст сноски" }, { "Body Text", "Основной текст" }
        };

        /// <summary>The name Russian Word shows for a built-in style name; other names stay as they are.</summary>
        public static string Localize(string name)
        {
            string local;
            // Only the names in the table and "heading"/"toc" 1–9 are translated here. Russian
            // Word also shows its own names for the other built-in styles, which this stub leaves
            // in English.
            if (name == null) return "Обычный";
            if (LocalNames.TryGetValue(name, out local)) return local;
            var m = System.Text.RegularExpressions.Regex.Match(name, @"^(heading|toc)\s+(\d)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success) return (m.Groups[1].Value.ToLowerInvariant() == "heading" ? "Заголовок " : "Оглавление ") + m.Groups[2].Value;
            return name;
        }

        internal static float Twips(string v) { return v == null ? 0 : float.Parse(v, CultureInfo.InvariantCulture) / 20f; }
        internal static string Tw(float pt) { return ((int)Math.Round(pt * 20)).ToString(CultureInfo.InvariantCulture); }
        internal static string Emu(float pt) { return ((long)Math.Round(pt * 12700)).ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>Reads document.xml, styles, numbering, settings, headers and footers, and the document properties.</summary>
    internal sealed class DocxReader
    {
        const string W = Docx.W;
        readonly Document doc;
        Package pkg;
        PackagePart part;
        readonly Dictionary<string, XmlElement> styleEls = new Dictionary<string, XmlElement>();
        string defaultParaStyle;
        XmlElement rDefaults, pDefaults;
        readonly Dictionary<string, CharFormat> runCache = new Dictionary<string, CharFormat>();
        // what the story being read collects
        List<Ch> chars;
        readonly List<Tuple<int, int, string>> fields = new List<Tuple<int, int, string>>();
        readonly Stack<Tuple<StringBuilder, int[]>> open = new Stack<Tuple<StringBuilder, int[]>>();
        readonly Dictionary<string, int> markStart = new Dictionary<string, int>(), commentStart = new Dictionary<string, int>();
        readonly Dictionary<string, string> markName = new Dictionary<string, string>();
        readonly List<Tuple<string, int, int>> marks = new List<Tuple<string, int, int>>();
        readonly List<Tuple<int, int>> commentSpans = new List<Tuple<int, int>>(), revisionSpans = new List<Tuple<int, int>>(), mathSpans = new List<Tuple<int, int>>();
        readonly List<Tuple<int, int, int[]>> tableSpans = new List<Tuple<int, int, int[]>>();
        bool mainStory = true;

        public DocxReader(Document d) { doc = d; }

        static XmlElement El(XmlNode n, string name, string ns = W) { return n == null ? null : n[name, ns]; }
        static string Val(XmlElement e, string attr = "val") { return e == null ? null : e.HasAttribute(attr, W) ? e.GetAttribute(attr, W) : null; }
        static bool On(XmlElement e) { if (e == null) return false; string v = Val(e); return v == null || v == "1" || v == "true" || v == "on"; }
        static IEnumerable<XmlElement> Kids(XmlNode n) { return n == null ? Enumerable.Empty<XmlElement>() : n.ChildNodes.OfType<XmlElement>(); }

        XmlDocument Load(PackagePart p)
        {
            var x = new XmlDocument();
            using (var s = p.GetStream(FileMode.Open, FileAccess.Read)) x.Load(s);
            return x;
        }

        PackagePart Related(PackagePart from, string type)
        {
            var rel = from.GetRelationshipsByType(Docx.Rel + type).FirstOrDefault();
            return rel == null ? null : Target(from, rel);
        }

        PackagePart Target(PackagePart from, PackageRelationship rel)
        {
            if (rel.TargetMode == TargetMode.External) return null;
            var uri = PackUriHelper.ResolvePartUri(from.Uri, rel.TargetUri);
            return pkg.PartExists(uri) ? pkg.GetPart(uri) : null;
        }

        public void Run(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            using (pkg = Package.Open(ms, FileMode.Open, FileAccess.Read))
            {
                var rel = pkg.GetRelationshipsByType(Docx.Rel + "officeDocument").FirstOrDefault();
                if (rel == null) throw new InvalidDataException("В файле нет основного документа Word");
                var main = pkg.GetPart(PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), rel.TargetUri));
                var st = Related(main, "styles");
                if (st != null) ReadStyles(Load(st));
                var num = Related(main, "numbering");
                if (num != null) ReadNumbering(num);
                var set = Related(main, "settings");
                if (set != null) ReadSettings(Load(set));

                part = main;
                var body = El(Load(main).DocumentElement, "body");
                chars = new List<Ch>();
                ReadBlocks(body);
                Finish(doc.main);
                foreach (var m in marks) doc.bookmarks[m.Item1] = new Range(doc.main, m.Item2, m.Item3);
                foreach (var t in tableSpans) doc.tables.Add(new TableData { range = new Range(doc.main, t.Item1, t.Item2), cells = t.Item3 });
                foreach (var c in commentSpans) doc.comments.Add(new Range(doc.main, c.Item1, c.Item2));
                foreach (var c in revisionSpans) doc.revisions.Add(new Range(doc.main, c.Item1, c.Item2));
                foreach (var c in mathSpans) doc.maths.Add(new Range(doc.main, c.Item1, c.Item2));

                // Only the last section's page setup and its headers and footers are read, so a
                // document with several sections ends up with one. Word keeps each section's setup
                // and headers apart.
                var sect = El(body, "sectPr") ?? body.GetElementsByTagName("sectPr", W).OfType<XmlElement>().LastOrDefault();
                if (sect != null) ReadSection(sect, main);
                ReadProperties();
            }
        }

        /// <summary>Sets the collected characters and fields on a story (always ending with a paragraph mark).</summary>
        void Finish(Story story)
        {
            if (chars.Count == 0 || chars[chars.Count - 1].C != '\r') chars.Add(new Ch('\r', doc.Normal.F, doc.Normal.P));
            story.Chars = chars;
            story.Reset();
            story.Fields.Clear();
            foreach (var f in fields.OrderBy(f => f.Item1)) doc.AddField(story, f.Item1, f.Item2, f.Item3);
            fields.Clear();
        }

        // ---- styles and formats ----

        void ReadStyles(XmlDocument x)
        {
            var defaults = El(x.DocumentElement, "docDefaults");
            rDefaults = El(El(defaults, "rPrDefault"), "rPr");
            pDefaults = El(El(defaults, "pPrDefault"), "pPr");
            foreach (var s in Kids(x.DocumentElement).Where(e => e.LocalName == "style"))
            {
                string id = s.GetAttribute("styleId", W);
                styleEls[id] = s;
                string dflt = s.GetAttribute("default", W);
                if (s.GetAttribute("type", W) == "paragraph" && (dflt == "1" || dflt == "true" || dflt == "on")) defaultParaStyle = id;
            }
            doc.styles.Clear();
            // Only paragraph styles enter the style list. Character, table and list styles are
            // used as lookups while reading, then dropped, unlike Word, whose Styles collection
            // holds every type.
            foreach (var kv in styleEls.Where(kv => kv.Value.GetAttribute("type", W) == "paragraph"))
            {
                string name = Val(El(kv.Value, "name")) ?? kv.Key;
                var def = new StyleDef { Id = kv.Key, Name = name, NameLocal = Docx.Localize(name) };
                def.P = Para(kv.Key, null);
                def.F = Run(kv.Key, null);
                doc.styles[def.NameLocal] = def;
            }
            doc.BuiltIn(-1);
        }

        IEnumerable<XmlElement> Chain(string id)
        {
            var list = new List<XmlElement>();
            XmlElement s;
            for (int guard = 0; id != null && guard < 20 && styleEls.TryGetValue(id, out s); guard++)
            {
                list.Insert(0, s);
                id = Val(El(s, "basedOn"));
            }
            return list;
        }

        string LocalOf(string id)
        {
            XmlElement s;
            return id != null && styleEls.TryGetValue(id, out s) ? Docx.Localize(Val(El(s, "name")) ?? id) : "Обычный";
        }

        /// <summary>The paragraph format: defaults, then the style chain, then the paragraph's own properties.</summary>
        ParaFormat Para(string styleId, XmlElement pPr)
        {
            var p = new ParaFormat { SpaceAfter = 0, LineSpacing = 12, LineSpacingRule = 0 };
            bool outline = false;
            ApplyPara(p, pDefaults, ref outline);
            foreach (var s in Chain(styleId ?? defaultParaStyle)) ApplyPara(p, El(s, "pPr"), ref outline);
            ApplyPara(p, pPr, ref outline);
            p.Style = LocalOf(styleId ?? defaultParaStyle);
            if (!outline && p.Style.StartsWith("Заголовок ") && p.Style.Length == 11 && char.IsDigit(p.Style[10])) p.OutlineLevel = p.Style[10] - '0';
            return p;
        }

        static void ApplyPara(ParaFormat p, XmlElement pPr, ref bool outline)
        {
            if (pPr == null) return;
            foreach (var e in Kids(pPr))
            {
                switch (e.LocalName)
                {
                    case "keepNext": p.KeepWithNext = On(e); break;
                    case "keepLines": p.KeepTogether = On(e); break;
                    case "pageBreakBefore": p.PageBreakBefore = On(e); break;
                    case "outlineLvl": p.OutlineLevel = Math.Min(10, int.Parse(Val(e)) + 1); outline = true; break;
                    // A "distribute" paragraph is read as justified (3) here, whereas Word reports
                    // it as its own distribute alignment (4).
                    case "jc":
                        string jc = Val(e);
                        p.Alignment = jc == "center" ? 1 : jc == "right" || jc == "end" ? 2 : jc == "both" || jc == "distribute" ? 3 : 0;
                        break;
                    case "ind":
                        string l = Val(e, "left") ?? Val(e, "start"), r = Val(e, "right") ?? Val(e, "end");
                        if (l != null) p.LeftIndent = Docx.Twips(l);
                        if (r != null) p.RightIndent = Docx.Twips(r);
                        if (Val(e, "firstLine") != null) p.FirstLineIndent = Docx.Twips(Val(e, "firstLine"));
                        if (Val(e, "hanging") != null) p.FirstLineIndent = -Docx.Twips(Val(e, "hanging"));
                        break;
                    case "spacing":
                        if (Val(e, "before") != null) p.SpaceBefore = Docx.Twips(Val(e, "before"));
                        if (Val(e, "after") != null) p.SpaceAfter = Docx.Twips(Val(e, "after"));
                        string line = Val(e, "line"), rule = Val(e, "lineRule") ?? "auto";
                        if (line != null)
                        {
                            float v = float.Parse(line, CultureInfo.InvariantCulture);
                            if (rule == "exact") { p.LineSpacingRule = 4; p.LineSpacing = v / 20f; }
                            else if (rule == "atLeast") { p.LineSpacingRule = 3; p.LineSpacing = v / 20f; }
                            else { p.LineSpacing = v / 20f; p.LineSpacingRule = v == 240 ? 0 : v == 360 ? 1 : v == 480 ? 2 : 5; }
                        }
                        break;
                    case "numPr":
                        string id = Val(El(e, "numId")), lvl = Val(El(e, "ilvl"));
                        if (id != null) p.NumId = int.Parse(id);
                        if (lvl != null) p.NumLevel = int.Parse(lvl);
                        break;
                }
            }
        }

        /// <summary>The character format: defaults, the paragraph style chain, the character style chain, then the run's own.</summary>
        CharFormat Run(string paraStyle, XmlElement rPr)
        {
            string key = paraStyle + "|" + (rPr == null ? "" : rPr.OuterXml);
            CharFormat f;
            if (runCache.TryGetValue(key, out f)) return f;
            f = new CharFormat { Name = "Times New Roman", Size = 10 };
            ApplyRun(f, rDefaults);
            foreach (var s in Chain(paraStyle ?? defaultParaStyle)) ApplyRun(f, El(s, "rPr"));
            string rStyle = Val(El(rPr, "rStyle"));
            if (rStyle != null) foreach (var s in Chain(rStyle)) ApplyRun(f, El(s, "rPr"));
            ApplyRun(f, rPr);
            return runCache[key] = f;
        }

        static void ApplyRun(CharFormat f, XmlElement rPr)
        {
            if (rPr == null) return;
            foreach (var e in Kids(rPr))
            {
                switch (e.LocalName)
                {
                    case "rFonts":
                        string name = Val(e, "ascii") ?? Val(e, "hAnsi") ?? Val(e, "cs");
                        // Theme fonts are not looked up in the document's theme. Any major theme
                        // font becomes Calibri Light and any other becomes Calibri, whereas Word
                        // uses the fonts the theme actually names.
                        string theme = Val(e, "asciiTheme") ?? Val(e, "hAnsiTheme");
                        if (name != null) f.Name = name;
                        else if (theme != null) f.Name = theme.StartsWith("major") ? "Calibri Light" : "Calibri";
                        break;
                    case "sz": f.Size = float.Parse(Val(e), CultureInfo.InvariantCulture) / 2f; break;
                    case "b": f.Bold = On(e); break;
                    case "i": f.Italic = On(e); break;
                    case "caps": f.AllCaps = On(e); break;
                    case "smallCaps": f.SmallCaps = On(e); break;
                    case "spacing": f.Spacing = Docx.Twips(Val(e)); break;
                    // Only none, double and thick are kept apart. Every other underline style,
                    // such as dotted or wavy, reads as single, unlike Word, which keeps each
                    // style.
                    case "u": f.Underline = Val(e) == "none" ? 0 : Val(e) == "double" ? 3 : Val(e) == "thick" ? 6 : 1; break;
                    // Any highlight colour is read as yellow (7), and the writer writes every
                    // highlight as yellow, whereas Word keeps the actual colour.
                    case "highlight": f.Highlight = Val(e) == "none" ? 0 : 7; break;
                    case "color":
                        string c = Val(e);
                        if (c == null || c == "auto") f.Color = CharFormat.ColorAuto;
                        else { int rgb = int.Parse(c, NumberStyles.HexNumber); f.Color = ((rgb >> 16) & 255) | (rgb & 0xFF00) | ((rgb & 255) << 16); }
                        break;
                }
            }
        }

        void ReadNumbering(PackagePart p)
        {
            using (var s = p.GetStream(FileMode.Open, FileAccess.Read))
            using (var ms = new MemoryStream()) { s.CopyTo(ms); doc.numbering.Raw = ms.ToArray(); }
            var x = new XmlDocument();
            x.Load(new MemoryStream(doc.numbering.Raw));
            var abs = new Dictionary<string, XmlElement>();
            foreach (var a in Kids(x.DocumentElement).Where(e => e.LocalName == "abstractNum")) abs[a.GetAttribute("abstractNumId", W)] = a;
            foreach (var n in Kids(x.DocumentElement).Where(e => e.LocalName == "num"))
            {
                XmlElement a;
                if (!abs.TryGetValue(Val(El(n, "abstractNumId")) ?? "", out a)) continue;
                int id = int.Parse(n.GetAttribute("numId", W));
                var fmt = new string[9]; var text = new string[9]; var start = Enumerable.Repeat(1, 9).ToArray();
                foreach (var lvl in Kids(a).Where(e => e.LocalName == "lvl"))
                {
                    int i = int.Parse(lvl.GetAttribute("ilvl", W));
                    if (i < 0 || i > 8) continue;
                    fmt[i] = Val(El(lvl, "numFmt"));
                    text[i] = Val(El(lvl, "lvlText"));
                    if (Val(El(lvl, "start")) != null) start[i] = int.Parse(Val(El(lvl, "start")));
                }
                doc.numbering.Formats[id] = fmt; doc.numbering.Texts[id] = text; doc.numbering.Starts[id] = start;
            }
        }

        void ReadSettings(XmlDocument x)
        {
            var root = x.DocumentElement;
            doc.pageSetup.mirror = On(El(root, "mirrorMargins"));
            doc.trackRevisions = On(El(root, "trackRevisions"));
            foreach (var v in Kids(El(root, "docVars")))
                doc.variables.Add(new Variable(doc, v.GetAttribute("name", W), v.GetAttribute("val", W)));
        }

        void ReadSection(XmlElement sect, PackagePart main)
        {
            var ps = doc.pageSetup;
            var sz = El(sect, "pgSz");
            if (sz != null)
            {
                if (Val(sz, "w") != null) ps.width = Docx.Twips(Val(sz, "w"));
                if (Val(sz, "h") != null) ps.height = Docx.Twips(Val(sz, "h"));
                ps.orientation = Val(sz, "orient") == "landscape" ? 1 : 0;
            }
            var mar = El(sect, "pgMar");
            if (mar != null)
            {
                if (Val(mar, "top") != null) ps.top = Math.Abs(Docx.Twips(Val(mar, "top")));
                if (Val(mar, "bottom") != null) ps.bottom = Math.Abs(Docx.Twips(Val(mar, "bottom")));
                if ((Val(mar, "left") ?? Val(mar, "start")) != null) ps.left = Docx.Twips(Val(mar, "left") ?? Val(mar, "start"));
                if ((Val(mar, "right") ?? Val(mar, "end")) != null) ps.right = Docx.Twips(Val(mar, "right") ?? Val(mar, "end"));
            }
            ps.differentFirst = On(El(sect, "titlePg"));
            foreach (var r in Kids(sect).Where(e => e.LocalName == "headerReference" || e.LocalName == "footerReference"))
            {
                bool header = r.LocalName == "headerReference";
                string type = Val(r, "type") ?? "default";
                int story = header ? (type == "first" ? 10 : type == "even" ? 6 : 7) : (type == "first" ? 11 : type == "even" ? 8 : 9);
                string id = r.GetAttribute("id", Docx.R);
                if (!main.RelationshipExists(id)) continue;
                var p = Target(main, main.GetRelationship(id));
                if (p == null) continue;
                part = p;
                chars = new List<Ch>();
                mainStory = false;
                ReadBlocks(Load(p).DocumentElement);
                Finish(doc.HeaderFooter(story));
            }
            part = main;
        }

        void ReadProperties()
        {
            var pp = pkg.PackageProperties;
            // Only six core properties are read. The last author, creation and save times and the
            // revision number, which Word also exposes as built-in properties, are not kept.
            var values = new[] { pp.Title, pp.Subject, pp.Creator, pp.Keywords, pp.Description, pp.Category };
            for (int i = 0; i < values.Length; i++) if (!string.IsNullOrEmpty(values[i])) doc.builtIn[DocumentProperties.BuiltInNames[i]] = values[i];
            var rel = pkg.GetRelationshipsByType(Docx.Rel + "custom-properties").FirstOrDefault();
            if (rel == null) return;
            var uri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), rel.TargetUri);
            if (!pkg.PartExists(uri)) return;
            foreach (var p in Kids(Load(pkg.GetPart(uri)).DocumentElement))
            {
                var v = Kids(p).FirstOrDefault();
                if (v == null) continue;
                int type = v.LocalName == "i4" || v.LocalName == "int" ? 1 : v.LocalName == "bool" ? 2 : v.LocalName == "filetime" ? 3 : v.LocalName == "r8" ? 5 : 4;
                object value = v.InnerText;
                if (type == 1) value = int.Parse(v.InnerText, CultureInfo.InvariantCulture);
                else if (type == 2) value = v.InnerText == "true" || v.InnerText == "1";
                else if (type == 3) value = DateTime.Parse(v.InnerText, CultureInfo.InvariantCulture);
                else if (type == 5) value = double.Parse(v.InnerText, CultureInfo.InvariantCulture);
                doc.custom.Add(new DocumentProperty(doc, p.GetAttribute("name"), type, value));
            }
        }

        // ---- text ----

        bool InCode { get { return open.Any(f => f.Item2[1] < 0); } }

        void Add(char c, CharFormat f, Picture pic = null) { if (!InCode) chars.Add(new Ch(c, f, null, pic)); }

        void Mark(XmlElement e)
        {
            if (!mainStory) return;
            string id = e.GetAttribute("id", W);
            switch (e.LocalName)
            {
                case "bookmarkStart":
                    string name = e.GetAttribute("name", W);
                    if (name == "_GoBack") return;
                    markStart[id] = chars.Count; markName[id] = name;
                    break;
                case "bookmarkEnd":
                    if (markStart.ContainsKey(id)) { marks.Add(Tuple.Create(markName[id], markStart[id], chars.Count)); markStart.Remove(id); }
                    break;
                // Only the span a comment covers is kept. The comment's text and author are never
                // read from the comments part, unlike Word's Comments collection.
                case "commentRangeStart": commentStart[id] = chars.Count; break;
                case "commentRangeEnd":
                    if (commentStart.ContainsKey(id)) { commentSpans.Add(Tuple.Create(commentStart[id], chars.Count)); commentStart.Remove(id); }
                    break;
            }
        }

        void ReadBlocks(XmlNode container)
        {
            foreach (var e in Kids(container))
            {
                switch (e.LocalName)
                {
                    case "p": ReadParagraph(e); break;
                    case "tbl": ReadTable(e); break;
                    case "sdt": ReadBlocks(El(e, "sdtContent")); break;
                    case "customXml": case "ins": ReadBlocks(e); break;
                    case "bookmarkStart": case "bookmarkEnd": case "commentRangeStart": case "commentRangeEnd": Mark(e); break;
                }
            }
        }

        void ReadParagraph(XmlElement p)
        {
            var pPr = El(p, "pPr");
            string style = Val(El(pPr, "pStyle"));
            var pf = Para(style, pPr);
            ReadInline(p, style);
            Add('\r', Run(style, El(pPr, "rPr")));
            if (!InCode) chars[chars.Count - 1] = chars[chars.Count - 1].With(pf);
        }

        void ReadTable(XmlElement tbl)
        {
            int start = chars.Count;
            var cells = new List<int>();
            foreach (var tr in Kids(tbl).Where(e => e.LocalName == "tr"))
            {
                int n = 0;
                foreach (var tc in Kids(tr).Where(e => e.LocalName == "tc" || e.LocalName == "sdt"))
                {
                    var cell = tc.LocalName == "sdt" ? El(El(tc, "sdtContent"), "tc") : tc;
                    if (cell == null) continue;
                    int before = chars.Count;
                    ReadBlocks(cell);
                    if (chars.Count == before) chars.Add(new Ch('\r', doc.Normal.F, doc.Normal.P));
                    chars.Add(new Ch('\a', chars[chars.Count - 1].F));
                    n++;
                }
                chars.Add(new Ch('\r', doc.Normal.F, doc.Normal.P));
                chars.Add(new Ch('\a', doc.Normal.F));
                cells.Add(n);
            }
            if (mainStory) tableSpans.Add(Tuple.Create(start, chars.Count, cells.ToArray()));
        }

        void ReadInline(XmlNode container, string style)
        {
            foreach (var e in Kids(container))
            {
                switch (e.LocalName)
                {
                    case "r": ReadRun(e, style); break;
                    // Hyperlinks are read as plain runs, so their targets are lost and the writer
                    // writes none, unlike Word's Hyperlinks collection.
                    case "hyperlink": case "smartTag": case "customXml": case "dir": case "bdo": ReadInline(e, style); break;
                    case "sdt": ReadInline(El(e, "sdtContent"), style); break;
                    case "ins": { int s = chars.Count; ReadInline(e, style); if (mainStory) revisionSpans.Add(Tuple.Create(s, chars.Count)); break; }
                    // Deleted and moved-away text is skipped and leaves only an empty revision
                    // range, while Word keeps the deleted text in the document as part of the
                    // revision.
                    case "del": case "moveFrom": if (mainStory) revisionSpans.Add(Tuple.Create(chars.Count, chars.Count)); break;
                    case "fldSimple":
                    {
                        int s = chars.Count;
                        ReadInline(e, style);
                        fields.Add(Tuple.Create(s, chars.Count, e.GetAttribute("instr", W)));
                        break;
                    }
                    case "oMathPara": ReadInline(e, style); break;
                    case "oMath":
                    {
                        int s = chars.Count;
                        var f = Run(style, null);
                        // Equations keep only their plain text, so structure such as fractions is
                        // lost. The writer puts this text back as ordinary runs, unlike Word,
                        // which keeps the equation.
                        foreach (XmlNode t in e.GetElementsByTagName("t", Docx.M)) foreach (char c in t.InnerText) Add(c, f);
                        if (mainStory) mathSpans.Add(Tuple.Create(s, chars.Count));
                        break;
                    }
                    case "bookmarkStart": case "bookmarkEnd": case "commentRangeStart": case "commentRangeEnd": Mark(e); break;
                }
            }
        }

        void ReadRun(XmlElement r, string style)
        {
            var f = Run(style, El(r, "rPr"));
            foreach (var e in Kids(r))
            {
                switch (e.LocalName)
                {
                    case "t": foreach (char c in e.InnerText) Add(c, f); break;
                    case "tab": Add('\t', f); break;
                    case "br": Add(Val(e, "type") == "page" ? '\f' : '\v', f); break;
                    case "cr": Add('\v', f); break;
                    case "noBreakHyphen": Add('\u001E', f); break;
                    case "softHyphen": Add('\u001F', f); break;
                    case "sym":
                        string code = Val(e, "char");
                        if (code != null) Add((char)int.Parse(code, NumberStyles.HexNumber), f);
                        break;
                    case "instrText": if (open.Count > 0) open.Peek().Item1.Append(e.InnerText); break;
                    case "fldChar":
                        string type = Val(e, "fldCharType");
                        if (type == "begin") open.Push(Tuple.Create(new StringBuilder(), new[] { chars.Count, -1 }));
                        else if (type == "separate" && open.Count > 0) open.Peek().Item2[1] = chars.Count;
                        else if (type == "end" && open.Count > 0)
                        {
                            var fs = open.Pop();
                            int s = fs.Item2[1] < 0 ? chars.Count : fs.Item2[1];
                            if (!InCode) fields.Add(Tuple.Create(s, chars.Count, fs.Item1.ToString()));
                        }
                        break;
                    case "drawing": Drawing(e, f); break;
                    case "pict": case "object": Vml(e, f); break;
                }
            }
        }

        void Drawing(XmlElement drawing, CharFormat f)
        {
            var inline = El(drawing, "inline", Docx.WP);
            if (inline == null)
            {
                var anchor = El(drawing, "anchor", Docx.WP);
                // A floating drawing keeps only a shape type in doc.floating. Its size, position,
                // picture and text are dropped, and the writer writes nothing for it, unlike
                // Word's Shapes.
                if (anchor != null)
                    doc.floating.Add(anchor.GetElementsByTagName("pic", Docx.PIC).Count > 0 ? 13
                        : anchor.GetElementsByTagName("txbx", "http://schemas.microsoft.com/office/word/2010/wordprocessingShape").Count > 0 ? 17 : 1);
                return;
            }
            var ext = El(inline, "extent", Docx.WP);
            var blip = inline.GetElementsByTagName("blip", Docx.A).OfType<XmlElement>().FirstOrDefault();
            var docPr = El(inline, "docPr", Docx.WP);
            var pic = new Picture { Title = docPr == null ? "" : docPr.GetAttribute("title") };
            if (ext != null)
            {
                pic.Width = long.Parse(ext.GetAttribute("cx"), CultureInfo.InvariantCulture) / 12700f;
                pic.Height = long.Parse(ext.GetAttribute("cy"), CultureInfo.InvariantCulture) / 12700f;
            }
            Image(pic, blip == null ? null : blip.GetAttribute("embed", Docx.R));
            Add('/', f, pic);
        }

        void Vml(XmlElement e, CharFormat f)
        {
            var data = e.GetElementsByTagName("imagedata", Docx.V).OfType<XmlElement>().FirstOrDefault();
            if (data == null) { doc.floating.Add(1); return; }
            var pic = new Picture();
            var shape = data.ParentNode as XmlElement;
            string css = shape == null ? "" : shape.GetAttribute("style");
            foreach (string part in css.Split(';'))
            {
                var kv = part.Split(':');
                if (kv.Length != 2 || !kv[1].Trim().EndsWith("pt")) continue;
                float v;
                if (!float.TryParse(kv[1].Trim().TrimEnd('p', 't'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                if (kv[0].Trim() == "width") pic.Width = v;
                if (kv[0].Trim() == "height") pic.Height = v;
            }
            Image(pic, data.GetAttribute("id", Docx.R));
            Add('/', f, pic);
        }

        void Image(Picture pic, string id)
        {
            if (!string.IsNullOrEmpty(id) && part.RelationshipExists(id))
            {
                var p = Target(part, part.GetRelationship(id));
                if (p != null)
                {
                    using (var s = p.GetStream(FileMode.Open, FileAccess.Read))
                    using (var ms = new MemoryStream()) { s.CopyTo(ms); pic.Data = ms.ToArray(); }
                    pic.Ext = Path.GetExtension(p.Uri.OriginalString).TrimStart('.').ToLowerInvariant();
                }
            }
            if (pic.Data != null) InlineShapes.SizeOf(pic.Data, out pic.BaseWidth, out pic.BaseHeight);
            if (pic.BaseWidth <= 0) { pic.BaseWidth = pic.Width; pic.BaseHeight = pic.Height; }
            if (pic.Width <= 0) { pic.Width = pic.BaseWidth; pic.Height = pic.BaseHeight; }
        }
    }

    /// <summary>Writes the document as a fresh package: document, styles, numbering, settings, headers, footers, pictures, properties.</summary>
    internal sealed class DocxWriter
    {
        const string W = Docx.W;
        readonly Document doc;
        Package pkg;
        PackagePart part;
        int images, drawings, marksWritten;
        readonly Dictionary<string, string> styleIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DocxWriter(Document d) { doc = d; }

        XmlWriter Open(PackagePart p)
        {
            return XmlWriter.Create(p.GetStream(FileMode.Create, FileAccess.Write), new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
        }

        PackagePart NewPart(string uri, string type)
        {
            return pkg.CreatePart(new Uri(uri, UriKind.Relative), type, CompressionOption.Normal);
        }

        static void Root(XmlWriter x, string name)
        {
            x.WriteStartDocument(true);
            x.WriteStartElement("w", name, W);
            x.WriteAttributeString("xmlns", "r", null, Docx.R);
            x.WriteAttributeString("xmlns", "wp", null, Docx.WP);
            x.WriteAttributeString("xmlns", "a", null, Docx.A);
            x.WriteAttributeString("xmlns", "pic", null, Docx.PIC);
        }

        static void Elem(XmlWriter x, string name, params string[] attrs)
        {
            x.WriteStartElement("w", name, W);
            for (int i = 0; i + 1 < attrs.Length; i += 2) x.WriteAttributeString("w", attrs[i], W, attrs[i + 1]);
            x.WriteEndElement();
        }

        public void Run(string path)
        {
            string temp = path + ".standin.tmp";
            using (pkg = Package.Open(temp, FileMode.Create, FileAccess.ReadWrite))
            {
                var main = NewPart("/word/document.xml", Docx.Ct + "document.main+xml");
                pkg.CreateRelationship(main.Uri, TargetMode.Internal, Docx.Rel + "officeDocument");
                foreach (var s in doc.styles.Values) styleIds[s.NameLocal] = UniqueId(s.Id ?? s.NameLocal);
                WriteStyles(main);
                if (doc.numbering.Raw != null)
                {
                    var num = NewPart("/word/numbering.xml", Docx.Ct + "numbering+xml");
                    using (var s = num.GetStream(FileMode.Create, FileAccess.Write)) s.Write(doc.numbering.Raw, 0, doc.numbering.Raw.Length);
                    main.CreateRelationship(num.Uri, TargetMode.Internal, Docx.Rel + "numbering");
                }
                WriteSettings(main);
                var refs = new List<Tuple<bool, string, string>>();
                int n = 0;
                foreach (var kv in doc.hf.OrderBy(k => k.Key))
                {
                    bool header = kv.Key == 6 || kv.Key == 7 || kv.Key == 10;
                    string type = kv.Key == 10 || kv.Key == 11 ? "first" : kv.Key == 6 || kv.Key == 8 ? "even" : "default";
                    var p = NewPart("/word/" + (header ? "header" : "footer") + (++n) + ".xml", Docx.Ct + (header ? "header+xml" : "footer+xml"));
                    var rel = main.CreateRelationship(p.Uri, TargetMode.Internal, Docx.Rel + (header ? "header" : "footer"));
                    refs.Add(Tuple.Create(header, type, rel.Id));
                    part = p;
                    using (var x = Open(p))
                    {
                        Root(x, header ? "hdr" : "ftr");
                        Blocks(x, kv.Value);
                        x.WriteEndElement();
                    }
                }
                part = main;
                using (var x = Open(main))
                {
                    Root(x, "document");
                    x.WriteStartElement("w", "body", W);
                    Blocks(x, doc.main);
                    Section(x, refs);
                    x.WriteEndElement();
                    x.WriteEndElement();
                }
                WriteProperties();
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        string UniqueId(string id)
        {
            string clean = new string((id ?? "Style").Where(char.IsLetterOrDigit).ToArray());
            if (clean.Length == 0) clean = "Style";
            string u = clean;
            for (int i = 2; styleIds.Values.Contains(u); i++) u = clean + i;
            return u;
        }

        // ---- parts besides the text ----

        void WriteStyles(PackagePart main)
        {
            var p = NewPart("/word/styles.xml", Docx.Ct + "styles+xml");
            main.CreateRelationship(p.Uri, TargetMode.Internal, Docx.Rel + "styles");
            using (var x = Open(p))
            {
                Root(x, "styles");
                x.WriteStartElement("w", "docDefaults", W);
                x.WriteStartElement("w", "rPrDefault", W);
                RunProps(x, doc.Normal.F);
                x.WriteEndElement();
                x.WriteStartElement("w", "pPrDefault", W);
                x.WriteStartElement("w", "pPr", W);
                Elem(x, "spacing", "after", "0", "line", "240", "lineRule", "auto");
                x.WriteEndElement();
                x.WriteEndElement();
                x.WriteEndElement();
                foreach (var s in doc.styles.Values)
                {
                    x.WriteStartElement("w", "style", W);
                    x.WriteAttributeString("w", "type", W, "paragraph");
                    x.WriteAttributeString("w", "styleId", W, styleIds[s.NameLocal]);
                    if (ReferenceEquals(s, doc.Normal)) x.WriteAttributeString("w", "default", W, "1");
                    Elem(x, "name", "val", s.Name ?? s.NameLocal);
                    Elem(x, "qFormat");
                    ParaProps(x, s.P, null, false);
                    RunProps(x, s.F);
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }
        }

        void WriteSettings(PackagePart main)
        {
            var p = NewPart("/word/settings.xml", Docx.Ct + "settings+xml");
            main.CreateRelationship(p.Uri, TargetMode.Internal, Docx.Rel + "settings");
            using (var x = Open(p))
            {
                Root(x, "settings");
                if (doc.pageSetup.mirror) Elem(x, "mirrorMargins");
                if (doc.trackRevisions) Elem(x, "trackRevisions");
                if (doc.hf.ContainsKey(6) || doc.hf.ContainsKey(8)) Elem(x, "evenAndOddHeaders");
                if (doc.variables.Count > 0)
                {
                    x.WriteStartElement("w", "docVars", W);
                    foreach (var v in doc.variables) Elem(x, "docVar", "name", v.Name, "val", v.Value ?? "");
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }
        }

        void WriteProperties()
        {
            var pp = pkg.PackageProperties;
            Func<string, string> get = n => { string v; return doc.builtIn.TryGetValue(n, out v) ? v : null; };
            pp.Title = get("Title"); pp.Subject = get("Subject"); pp.Creator = get("Author");
            pp.Keywords = get("Keywords"); pp.Description = get("Comments"); pp.Category = get("Category");
            if (doc.custom.Count == 0) return;
            var p = NewPart("/docProps/custom.xml", "application/vnd.openxmlformats-officedocument.custom-properties+xml");
            pkg.CreateRelationship(p.Uri, TargetMode.Internal, Docx.Rel + "custom-properties");
            using (var x = Open(p))
            {
                x.WriteStartDocument(true);
                x.WriteStartElement("Properties", Docx.CustomNs);
                x.WriteAttributeString("xmlns", "vt", null, Docx.VT);
                int pid = 2;
                foreach (var prop in doc.custom)
                {
                    x.WriteStartElement("property", Docx.CustomNs);
                    x.WriteAttributeString("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}");
                    x.WriteAttributeString("pid", (pid++).ToString(CultureInfo.InvariantCulture));
                    x.WriteAttributeString("name", prop.Name);
                    object v = prop.Value;
                    switch (prop.Type)
                    {
                        case 1: x.WriteElementString("vt", "i4", Docx.VT, Convert.ToInt32(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); break;
                        case 2: x.WriteElementString("vt", "bool", Docx.VT, Arg.Bool(v) ? "true" : "false"); break;
                        case 3: x.WriteElementString("vt", "filetime", Docx.VT, Convert.ToDateTime(v, CultureInfo.InvariantCulture).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)); break;
                        case 5: x.WriteElementString("vt", "r8", Docx.VT, Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); break;
                        default: x.WriteElementString("vt", "lpwstr", Docx.VT, Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""); break;
                    }
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }
        }

        void Section(XmlWriter x, List<Tuple<bool, string, string>> refs)
        {
            var ps = doc.pageSetup;
            x.WriteStartElement("w", "sectPr", W);
            foreach (var r in refs.OrderBy(r => r.Item1 ? 0 : 1))
            {
                x.WriteStartElement("w", r.Item1 ? "headerReference" : "footerReference", W);
                x.WriteAttributeString("w", "type", W, r.Item2);
                x.WriteAttributeString("r", "id", Docx.R, r.Item3);
                x.WriteEndElement();
            }
            if (ps.orientation == 1) Elem(x, "pgSz", "w", Docx.Tw(ps.width), "h", Docx.Tw(ps.height), "orient", "landscape");
            else Elem(x, "pgSz", "w", Docx.Tw(ps.width), "h", Docx.Tw(ps.height));
            // Header and footer distances and the gutter are written as fixed values whatever the
            // document had, whereas Word saves the document's own values.
            Elem(x, "pgMar", "top", Docx.Tw(ps.top), "right", Docx.Tw(ps.right), "bottom", Docx.Tw(ps.bottom), "left", Docx.Tw(ps.left),
                "header", "708", "footer", "708", "gutter", "0");
            if (ps.differentFirst) Elem(x, "titlePg");
            x.WriteEndElement();
        }

        // ---- formats ----

        void ParaProps(XmlWriter x, ParaFormat p, CharFormat mark, bool withStyle)
        {
            x.WriteStartElement("w", "pPr", W);
            string id;
            if (withStyle && styleIds.TryGetValue(p.Style ?? "", out id)) Elem(x, "pStyle", "val", id);
            if (p.KeepWithNext) Elem(x, "keepNext");
            if (p.KeepTogether) Elem(x, "keepLines");
            if (p.PageBreakBefore) Elem(x, "pageBreakBefore");
            if (p.NumId != 0)
            {
                x.WriteStartElement("w", "numPr", W);
                Elem(x, "ilvl", "val", p.NumLevel.ToString(CultureInfo.InvariantCulture));
                Elem(x, "numId", "val", p.NumId.ToString(CultureInfo.InvariantCulture));
                x.WriteEndElement();
            }
            string rule = p.LineSpacingRule == 4 ? "exact" : p.LineSpacingRule == 3 ? "atLeast" : "auto";
            float line = p.LineSpacingRule >= 3 ? p.LineSpacing * 20 : p.LineSpacingRule == 5 ? p.LineSpacing * 20 : 240 * (1 + p.LineSpacingRule * 0.5f);
            Elem(x, "spacing", "before", Docx.Tw(p.SpaceBefore), "after", Docx.Tw(p.SpaceAfter),
                "line", ((int)Math.Round(line)).ToString(CultureInfo.InvariantCulture), "lineRule", rule);
            if (p.FirstLineIndent < 0) Elem(x, "ind", "left", Docx.Tw(p.LeftIndent), "right", Docx.Tw(p.RightIndent), "hanging", Docx.Tw(-p.FirstLineIndent));
            else Elem(x, "ind", "left", Docx.Tw(p.LeftIndent), "right", Docx.Tw(p.RightIndent), "firstLine", Docx.Tw(p.FirstLineIndent));
            Elem(x, "jc", "val", p.Alignment == 1 ? "center" : p.Alignment == 2 ? "right" : p.Alignment == 3 ? "both" : "left");
            Elem(x, "outlineLvl", "val", (Math.Min(10, Math.Max(1, p.OutlineLevel)) - 1).ToString(CultureInfo.InvariantCulture));
            if (mark != null) RunProps(x, mark);
            x.WriteEndElement();
        }

        static void RunProps(XmlWriter x, CharFormat f)
        {
            x.WriteStartElement("w", "rPr", W);
            Elem(x, "rFonts", "ascii", f.Name, "hAnsi", f.Name, "eastAsia", f.Name, "cs", f.Name);
            if (f.Bold) { Elem(x, "b"); Elem(x, "bCs"); }
            if (f.Italic) { Elem(x, "i"); Elem(x, "iCs"); }
            if (f.AllCaps) Elem(x, "caps");
            if (f.SmallCaps) Elem(x, "smallCaps");
            if (f.Color != CharFormat.ColorAuto)
                Elem(x, "color", "val", ((f.Color & 255) << 16 | (f.Color & 0xFF00) | ((f.Color >> 16) & 255)).ToString("X6"));
            if (f.Spacing != 0) Elem(x, "spacing", "val", Docx.Tw(f.Spacing));
            string half = ((int)Math.Round(f.Size * 2)).ToString(CultureInfo.InvariantCulture);
            Elem(x, "sz", "val", half);
            Elem(x, "szCs", "val", half);
            if (f.Highlight != 0) Elem(x, "highlight", "val", "yellow");
            if (f.Underline != 0) Elem(x, "u", "val", f.Underline == 3 ? "double" : f.Underline == 6 ? "thick" : "single");
            x.WriteEndElement();
        }

        // ---- text ----

        void Blocks(XmlWriter x, Story st)
        {
            int count = st.ParaCount;
            for (int i = 0; i < count; )
            {
                var t = st == doc.main ? doc.tables.FirstOrDefault(tb => tb.range.start == st.ParaStart(i) && tb.range.end > tb.range.start) : null;
                if (t != null && Table(x, st, t, ref i)) continue;
                Paragraph(x, st, i, i == count - 1);
                i++;
            }
        }

        /// <summary>Writes a table when its paragraphs still have the cell and row marks it was read with.</summary>
        bool Table(XmlWriter x, Story st, TableData t, ref int index)
        {
            var rows = new List<List<List<int>>>();
            int i = index, count = st.ParaCount;
            Func<int, bool> cellEnd = k => st.Chars[st.ParaEnd(k) - 1].C == '\a';
            foreach (int cells in t.cells)
            {
                var row = new List<List<int>>();
                for (int c = 0; c < cells; c++)
                {
                    var paras = new List<int>();
                    while (i < count && st.ParaStart(i) < t.range.end) { paras.Add(i); if (cellEnd(i++)) break; }
                    if (paras.Count == 0 || !cellEnd(paras[paras.Count - 1])) return false;
                    row.Add(paras);
                }
                if (i >= count || !cellEnd(i) || st.ParaEnd(i) - st.ParaStart(i) != 2) return false;
                i++;
                rows.Add(row);
            }
            int cols = Math.Max(1, t.cells.Length == 0 ? 1 : t.cells.Max());
            // Tables are written with a fixed single border, automatic table width and equal
            // columns across the text width. The original widths, borders and shading are not
            // kept, unlike Word.
            float width = doc.pageSetup.width - doc.pageSetup.left - doc.pageSetup.right;
            x.WriteStartElement("w", "tbl", W);
            x.WriteStartElement("w", "tblPr", W);
            Elem(x, "tblW", "w", "0", "type", "auto");
            x.WriteStartElement("w", "tblBorders", W);
            foreach (string side in new[] { "top", "left", "bottom", "right", "insideH", "insideV" }) Elem(x, side, "val", "single", "sz", "4", "space", "0", "color", "auto");
            x.WriteEndElement();
            x.WriteEndElement();
            x.WriteStartElement("w", "tblGrid", W);
            for (int c = 0; c < cols; c++) Elem(x, "gridCol", "w", Docx.Tw(width / cols));
            x.WriteEndElement();
            foreach (var row in rows)
            {
                x.WriteStartElement("w", "tr", W);
                foreach (var cell in row)
                {
                    x.WriteStartElement("w", "tc", W);
                    x.WriteStartElement("w", "tcPr", W);
                    Elem(x, "tcW", "w", Docx.Tw(width / row.Count), "type", "dxa");
                    x.WriteEndElement();
                    foreach (int k in cell) Paragraph(x, st, k, false);
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }
            x.WriteEndElement();
            index = i;
            return true;
        }

        /// <summary>Field and bookmark boundaries at a position: ends first, then starts.</summary>
        void Events(XmlWriter x, Story st, int pos)
        {
            foreach (var f in st.Fields.Where(f => f.result.end == pos && f.result.start < pos)) FieldChar(x, "end");
            if (st == doc.main)
            {
                foreach (var kv in doc.bookmarks.Where(b => b.Value.end == pos)) Elem(x, "bookmarkEnd", "id", MarkId(kv.Key));
                foreach (var kv in doc.bookmarks.Where(b => b.Value.start == pos))
                    Elem(x, "bookmarkStart", "id", MarkId(kv.Key), "name", kv.Key);
            }
            foreach (var f in st.Fields.Where(f => f.result.start == pos))
            {
                FieldChar(x, "begin");
                x.WriteStartElement("w", "r", W);
                x.WriteStartElement("w", "instrText", W);
                x.WriteAttributeString("xml", "space", null, "preserve");
                x.WriteString(" " + f.code + " ");
                x.WriteEndElement();
                x.WriteEndElement();
                FieldChar(x, "separate");
                if (f.result.end == pos) FieldChar(x, "end");
            }
        }

        readonly Dictionary<string, int> markIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        string MarkId(string name)
        {
            int id;
            if (!markIds.TryGetValue(name, out id)) markIds[name] = id = marksWritten++;
            return id.ToString(CultureInfo.InvariantCulture);
        }

        static void FieldChar(XmlWriter x, string type)
        {
            x.WriteStartElement("w", "r", W);
            Elem(x, "fldChar", "fldCharType", type);
            x.WriteEndElement();
        }

        void Paragraph(XmlWriter x, Story st, int i, bool last)
        {
            int s = st.ParaStart(i), m = st.MarkOf(i), e = st.ParaEnd(i);
            Ch mark = st.Chars[m];
            // No revision or comment markup is written. Tracked insertions become plain text and
            // comment ranges are dropped, whereas Word saves both.
            x.WriteStartElement("w", "p", W);
            ParaProps(x, mark.P ?? doc.Normal.P, mark.F, true);
            int pos = s;
            while (pos < m)
            {
                Events(x, st, pos);
                CharFormat f = st.Chars[pos].F;
                int stop = pos + 1;
                while (stop < m && ReferenceEquals(st.Chars[stop].F, f) && st.Chars[stop].Pic == null && st.Chars[pos].Pic == null
                       && !st.Fields.Any(fd => fd.result.start == stop || fd.result.end == stop)
                       && (st != doc.main || !doc.bookmarks.Values.Any(b => b.start == stop || b.end == stop))) stop++;
                RunOf(x, st, pos, stop, f);
                pos = stop;
            }
            Events(x, st, m);
            if (last) Events(x, st, e);
            x.WriteEndElement();
        }

        void RunOf(XmlWriter x, Story st, int s, int e, CharFormat f)
        {
            x.WriteStartElement("w", "r", W);
            RunProps(x, f);
            var text = new StringBuilder();
            Action flush = () =>
            {
                if (text.Length == 0) return;
                x.WriteStartElement("w", "t", W);
                x.WriteAttributeString("xml", "space", null, "preserve");
                x.WriteString(text.ToString());
                x.WriteEndElement();
                text.Clear();
            };
            for (int i = s; i < e; i++)
            {
                Ch c = st.Chars[i];
                if (c.Pic != null) { flush(); Drawing(x, c.Pic); continue; }
                switch (c.C)
                {
                    case '\t': flush(); Elem(x, "tab"); break;
                    case '\v': flush(); Elem(x, "br"); break;
                    case '\f': flush(); Elem(x, "br", "type", "page"); break;
                    case '\u001E': flush(); Elem(x, "noBreakHyphen"); break;
                    case '\u001F': flush(); Elem(x, "softHyphen"); break;
                    default: if (c.C >= ' ' && c.C < '\uFFFE') text.Append(c.C); break;
                }
            }
            flush();
            x.WriteEndElement();
        }

        void Drawing(XmlWriter x, Picture pic)
        {
            if (pic.Data == null) return;
            string ext = string.IsNullOrEmpty(pic.Ext) ? "png" : pic.Ext;
            string type = ext == "jpg" || ext == "jpeg" ? "image/jpeg" : ext == "gif" ? "image/gif" : ext == "bmp" ? "image/bmp"
                : ext == "emf" ? "image/x-emf" : ext == "wmf" ? "image/x-wmf" : ext == "tif" || ext == "tiff" ? "image/tiff" : "image/png";
            var img = NewPart("/word/media/image" + (++images) + "." + ext, type);
            using (var s = img.GetStream(FileMode.Create, FileAccess.Write)) s.Write(pic.Data, 0, pic.Data.Length);
            string rid = part.CreateRelationship(img.Uri, TargetMode.Internal, Docx.Rel + "image").Id;
            string cx = Docx.Emu(pic.Width), cy = Docx.Emu(pic.Height), id = (++drawings).ToString(CultureInfo.InvariantCulture);
            x.WriteStartElement("w", "drawing", W);
            x.WriteStartElement("wp", "inline", Docx.WP);
            foreach (string d in new[] { "distT", "distB", "distL", "distR" }) x.WriteAttributeString(d, "0");
            x.WriteStartElement("wp", "extent", Docx.WP); x.WriteAttributeString("cx", cx); x.WriteAttributeString("cy", cy); x.WriteEndElement();
            x.WriteStartElement("wp", "docPr", Docx.WP);
            x.WriteAttributeString("id", id);
            x.WriteAttributeString("name", "Рисунок " + id);
            if (!string.IsNullOrEmpty(pic.Title)) x.WriteAttributeString("title", pic.Title);
            x.WriteEndElement();
            x.WriteStartElement("a", "graphic", Docx.A);
            x.WriteStartElement("a", "graphicData", Docx.A);
            x.WriteAttributeString("uri", Docx.PIC);
            x.WriteStartElement("pic", "pic", Docx.PIC);
            x.WriteStartElement("pic", "nvPicPr", Docx.PIC);
            x.WriteStartElement("pic", "cNvPr", Docx.PIC); x.WriteAttributeString("id", "0"); x.WriteAttributeString("name", "image" + images + "." + ext); x.WriteEndElement();
            x.WriteElementString("pic", "cNvPicPr", Docx.PIC, "");
            x.WriteEndElement();
            x.WriteStartElement("pic", "blipFill", Docx.PIC);
            x.WriteStartElement("a", "blip", Docx.A); x.WriteAttributeString("r", "embed", Docx.R, rid); x.WriteEndElement();
            x.WriteStartElement("a", "stretch", Docx.A); x.WriteElementString("a", "fillRect", Docx.A, ""); x.WriteEndElement();
            x.WriteEndElement();
            x.WriteStartElement("pic", "spPr", Docx.PIC);
            x.WriteStartElement("a", "xfrm", Docx.A);
            x.WriteStartElement("a", "off", Docx.A); x.WriteAttributeString("x", "0"); x.WriteAttributeString("y", "0"); x.WriteEndElement();
            x.WriteStartElement("a", "ext", Docx.A); x.WriteAttributeString("cx", cx); x.WriteAttributeString("cy", cy); x.WriteEndElement();
            x.WriteEndElement();
            x.WriteStartElement("a", "prstGeom", Docx.A); x.WriteAttributeString("prst", "rect"); x.WriteElementString("a", "avLst", Docx.A, ""); x.WriteEndElement();
            x.WriteEndElement();
            x.WriteEndElement();
            x.WriteEndElement();
            x.WriteEndElement();
            x.WriteEndElement();
            x.WriteEndElement();
        }
    }
}
