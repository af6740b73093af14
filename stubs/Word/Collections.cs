// A plain stand-in for Microsoft Word (not Word): the 1-based collections and the objects in them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WordStandIn
{
    /// <summary>Item read as a parameterised property (GetProperty "Item").</summary>
    public abstract class Indexed
    {
        [IndexerName("Item")]
        public object this[object index] { get { return At(index); } }
        internal abstract object At(object index);
    }

    /// <summary>A COM-style collection: Count, and Item(i) from 1 (or by name where Word allows it).</summary>
    public abstract class Collection : Indexed, IEnumerable
    {
        public abstract int Count { get; }
        public object Item(object index) { return At(index); }

        internal override object At(object index)
        {
            int i = Arg.Int(index);
            if (i < 1 || i > Count) throw new COMException("Запрошенный элемент семейства не существует (" + i + " из " + Count + ")");
            return Nth(i);
        }

        internal virtual object Nth(int i) { throw new NotSupportedException(); }

        public IEnumerator GetEnumerator() { for (int i = 1; i <= Count; i++) yield return Nth(i); }
    }

    /// <summary>A collection over a fixed list computed when it is asked for.</summary>
    public abstract class ListCollection : Collection
    {
        IList list;
        int built;
        internal abstract IList Build();
        // Live like Word's collections: built again once any text has changed since the last build.
        IList List { get { if (list == null || built != Story.Edits) { built = Story.Edits; list = Build(); } return list; } }
        public override int Count { get { return List.Count; } }
        internal override object Nth(int i) { return List[i - 1]; }
    }

    public class Documents : Collection
    {
        readonly Application app;
        internal Documents(Application a) { app = a; }
        public override int Count { get { return app.docs.Count; } }
        internal override object Nth(int i) { return app.docs[i - 1]; }

        internal override object At(object index)
        {
            var name = index as string;
            if (name == null) return base.At(index);
            var d = app.docs.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(x.FullName, name, StringComparison.OrdinalIgnoreCase));
            if (d == null) throw new COMException("Документ «" + name + "» не открыт");
            return d;
        }

        /// <summary>Open(FileName, ConfirmConversions, ReadOnly, ...): an already open file gives its document.</summary>
        public Document Open(params object[] a)
        {
            string path = Path.GetFullPath(Convert.ToString(a[0]));
            var open = app.docs.FirstOrDefault(x => string.Equals(x.fullPath, path, StringComparison.OrdinalIgnoreCase));
            if (open != null) { app.active = open; return open; }
            if (!File.Exists(path)) throw new COMException("Файл не найден: " + path);
            // Of Open's arguments this stub reads only FileName and ReadOnly (the third). Word
            // also acts on ConfirmConversions, passwords, Format, Visible and the rest.
            var d = new Document(app, path) { readOnly = Arg.Bool(a, 2, false) };
            app.Opened(d);
            return d;
        }

        public Document Add(params object[] a)
        {
            // The arguments (Template, NewTemplate, DocumentType, Visible) are ignored here, so
            // every new document starts blank. Word bases it on the template named in the first
            // argument.
            var d = new Document(app, null);
            app.Opened(d);
            return d;
        }
    }

    public class Windows : ListCollection
    {
        readonly Application app;
        internal Windows(Application a) { app = a; }
        internal override IList Build() { return app.docs.Select(d => d.window).ToList(); }
    }

    /// <summary>The paragraphs a range touches (all of them for a document), counted afresh after each edit.</summary>
    public class Paragraphs : Collection
    {
        readonly Range r;
        readonly bool whole;
        internal Paragraphs(Range r, bool whole = false) { this.r = r; this.whole = whole; }

        void Span(out int first, out int last)
        {
            if (whole) { first = 0; last = r.story.ParaCount - 1; }
            else r.story.ParaSpan(r.start, r.end, out first, out last);
        }

        public override int Count { get { int f, l; Span(out f, out l); return l - f + 1; } }
        internal override object Nth(int i) { int f, l; Span(out f, out l); return new Paragraph(r.story, f + i - 1); }
        public Paragraph First { get { return (Paragraph)At(1); } }
        public Paragraph Last { get { return (Paragraph)At(Count); } }
    }

    public class Paragraph
    {
        readonly Range r;
        internal Paragraph(Story s, int index) { r = new Range(s, s.ParaStart(index), s.ParaEnd(index)); }
        public Range Range { get { return new Range(r.story, r.start, r.end); } }
        public ParagraphFormat Format { get { return new ParagraphFormat(r); } }
        public object Style { get { return r.Style; } set { r.Style = value; } }

        // Word's Paragraph answers its format directly too (NormControl reads them so).
        public object Alignment { get { return Format.Alignment; } set { Format.Alignment = value; } }
        public object LeftIndent { get { return Format.LeftIndent; } set { Format.LeftIndent = value; } }
        public object RightIndent { get { return Format.RightIndent; } set { Format.RightIndent = value; } }
        public object FirstLineIndent { get { return Format.FirstLineIndent; } set { Format.FirstLineIndent = value; } }
        public object LineSpacing { get { return Format.LineSpacing; } set { Format.LineSpacing = value; } }
        public object LineSpacingRule { get { return Format.LineSpacingRule; } set { Format.LineSpacingRule = value; } }
        public object PageBreakBefore { get { return Format.PageBreakBefore; } set { Format.PageBreakBefore = value; } }

        public Paragraph Next(params object[] a)
        {
            int i = r.story.ParaIndex(r.start) + Arg.Int(a, 0, 1);
            return i < r.story.ParaCount ? new Paragraph(r.story, i) : null;
        }

        public Paragraph Previous(params object[] a)
        {
            int i = r.story.ParaIndex(r.start) - Arg.Int(a, 0, 1);
            return i >= 0 ? new Paragraph(r.story, i) : null;
        }
    }

    /// <summary>Words of a range as Word splits them: a run of letters or digits with the spaces after it, or one other character.</summary>
    public class Words : ListCollection
    {
        readonly Range r;
        internal Words(Range r) { this.r = r; }
        internal override IList Build()
        {
            var list = new List<Range>();
            var ch = r.story.Chars;
            int i = r.start;
            while (i < r.end)
            {
                int s = i;
                if (char.IsLetterOrDigit(ch[i].C)) while (i < r.end && char.IsLetterOrDigit(ch[i].C)) i++;
                else i++;
                while (i < r.end && ch[i].C == ' ') i++;
                list.Add(new Range(r.story, s, i));
            }
            return list;
        }
    }

    public class Characters : Collection
    {
        readonly Range r;
        internal Characters(Range r) { this.r = r; }
        public override int Count { get { return r.end - r.start; } }
        internal override object Nth(int i) { return new Range(r.story, r.start + i - 1, r.start + i); }
    }

    /// <summary>Bookmarks by name (sorted by name, as Word lists them).</summary>
    public class Bookmarks : Collection
    {
        readonly Document doc;
        internal Bookmarks(Document d) { doc = d; }
        public override int Count { get { return doc.bookmarks.Count; } }
        internal override object Nth(int i) { return new Bookmark(doc, doc.bookmarks.Keys.ElementAt(i - 1)); }

        internal override object At(object index)
        {
            var name = index as string;
            if (name == null) return base.At(index);
            if (!doc.bookmarks.ContainsKey(name)) throw new COMException("Запрошенный элемент семейства не существует: закладка «" + name + "»");
            return new Bookmark(doc, name);
        }

        public bool Exists(string name) { return doc.bookmarks.ContainsKey(name); }

        /// <summary>Add(Name, Range): a bookmark of that name moves to the range.</summary>
        public Bookmark Add(string name, params object[] a)
        {
            var where = Arg.Missing(a, 0) ? doc.window.selection : (Range)a[0];
            // Bookmarks in this stub live only in the main text. Word also lets a range in a
            // header, footer or other story carry one.
            if (where.story != doc.main) throw new NotSupportedException("Закладки заменителя Word — только в основном тексте");
            doc.Touch();
            doc.bookmarks[name] = new Range(doc.main, where.start, where.end);
            return new Bookmark(doc, name);
        }
    }

    public class Bookmark
    {
        readonly Document doc;
        internal Bookmark(Document d, string n) { doc = d; Name = n; }
        public string Name { get; private set; }
        Range Mark { get { Range r; if (!doc.bookmarks.TryGetValue(Name, out r)) throw new COMException("Закладка «" + Name + "» удалена"); return r; } }
        public Range Range { get { var m = Mark; return new Range(m.story, m.start, m.end); } }
        public int Start { get { return Mark.start; } }
        public int End { get { return Mark.end; } }
        public void Delete() { doc.Touch(); doc.bookmarks.Remove(Name); }
    }

    /// <summary>The fields of a story, or of the part of it a range covers, in text order.</summary>
    public class Fields : ListCollection
    {
        readonly Story story;
        readonly Range r;
        internal Fields(Story s, Range r) { story = s; this.r = r; }

        internal override IList Build()
        {
            return story.Fields.Where(f => r == null || (f.result.start >= r.start && f.result.end <= r.end && (r.end > r.start)))
                .OrderBy(f => f.result.start).ToList();
        }

        /// <summary>Updates every field in order; 0 means no field failed.</summary>
        public int Update()
        {
            story.Doc.Touch();
            foreach (Field f in Build()) f.Refresh();
            // This stub always returns 0, even if a field could not be refreshed. Word returns the
            // index of the first field that failed to update.
            return 0;
        }

        /// <summary>
        /// Add(Range, Type, Text, PreserveFormatting): Type -1 takes the whole code from Text, 33 is PAGE, 12 SEQ,
        /// 13 TOC, 26 NUMPAGES. The field replaces the range (a paragraph mark at its end stays).
        /// </summary>
        public Field Add(Range range, params object[] a)
        {
            int type = Arg.Int(a, 0, -1);
            string text = Arg.Missing(a, 1) ? "" : Convert.ToString(a[1]);
            string kind = type == 33 ? "PAGE" : type == 12 ? "SEQ" : type == 13 ? "TOC" : type == 26 ? "NUMPAGES" : type == -1 ? "" : null;
            // Only empty (-1), PAGE, SEQ, TOC and NUMPAGES are accepted here. Word's Fields.Add
            // takes any WdFieldType, so where Word would insert another type, this stub throws
            // NotSupportedException.
            if (kind == null) throw new NotSupportedException("Поле типа " + type + " заменитель Word не вставляет");
            string code = (kind + " " + text).Trim();
            var st = range.story;
            st.Doc.Touch();
            int s = range.start, e = range.end;
            if (e > s && st.Chars[e - 1].C == '\r') e--;
            st.Delete(s, e);
            s = st.InsertPoint(s);
            var f = st.Doc.AddField(st, s, s, code);
            f.Refresh();
            return f;
        }
    }

    /// <summary>The inline pictures of a range (a picture is one character, "/").</summary>
    public class InlineShapes : ListCollection
    {
        readonly Range r;
        internal InlineShapes(Range r) { this.r = r; }

        internal override IList Build()
        {
            var list = new List<InlineShape>();
            for (int i = r.start; i < r.end; i++) if (r.story.Chars[i].Pic != null) list.Add(new InlineShape(r.story, i));
            return list;
        }

        /// <summary>AddPicture(FileName, LinkToFile, SaveWithDocument, Range): the picture replaces the range.</summary>
        public InlineShape AddPicture(string path, params object[] a)
        {
            // LinkToFile and SaveWithDocument are not read, so the picture's bytes are always
            // copied into the document. Word with LinkToFile true keeps a link to the file
            // instead.
            Range at = Arg.Missing(a, 2) ? r : (Range)a[2];
            byte[] data = File.ReadAllBytes(path);
            var pic = new Picture { Data = data, Ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant() };
            if (pic.Ext == "jpeg") pic.Ext = "jpg";
            SizeOf(data, out pic.BaseWidth, out pic.BaseHeight);
            pic.Width = pic.BaseWidth; pic.Height = pic.BaseHeight;
            var st = at.story;
            st.Doc.Touch();
            st.Delete(at.start, at.end);
            int p = st.InsertPoint(at.start);
            st.InsertChars(p, new List<Ch> { new Ch('/', st.FormatAt(p), null, pic) });
            return new InlineShape(st, p);
        }

        /// <summary>The natural size of an image in points (pixels at its resolution, 96 dpi when it has none).</summary>
        internal static void SizeOf(byte[] data, out float w, out float h)
        {
            try
            {
                using (var ms = new MemoryStream(data))
                using (var img = Image.FromStream(ms))
                {
                    float dx = img.HorizontalResolution > 1 ? img.HorizontalResolution : 96, dy = img.VerticalResolution > 1 ? img.VerticalResolution : 96;
                    w = img.Width * 72f / dx; h = img.Height * 72f / dy;
                    return;
                }
            }
            catch { }
            if (data.Length > 24 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                w = ((data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19]) * 0.75f;
                h = ((data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23]) * 0.75f;
                return;
            }
            // A file that is neither a readable image nor a PNG header still goes in here, at
            // 144×108 points. Word raises an error for a file it cannot read as a picture.
            w = 144; h = 108;
        }
    }

    /// <summary>An inline picture; Width and Height in points, ScaleWidth and ScaleHeight in percent of its natural size.</summary>
    public class InlineShape
    {
        readonly Range r;
        internal InlineShape(Story s, int at) { r = new Range(s, at, at + 1); }

        Picture Pic
        {
            get
            {
                var p = r.end > r.start ? r.story.Chars[r.start].Pic : null;
                if (p == null) throw new COMException("Рисунок удалён из документа");
                return p;
            }
        }

        void Change(Action<Picture> change)
        {
            var p = Pic.Copy();
            change(p);
            r.Doc.Touch();
            r.story.SetChars(r.start, new List<Ch> { r.story.Chars[r.start].With(p) });
        }

        /// <summary>
        /// Always 3 (wdInlineShapePicture) in this stub. Word reports the real kind, such as a
        /// linked picture, a chart or an embedded object.
        /// </summary>
        public int Type { get { return 3; } }
        public Range Range { get { return new Range(r.story, r.start, r.end); } }
        public float Width { get { return Pic.Width; } set { Change(p => p.Width = value); } }
        public float Height { get { return Pic.Height; } set { Change(p => p.Height = value); } }
        public float ScaleWidth { get { return Pic.BaseWidth > 0 ? Pic.Width * 100f / Pic.BaseWidth : 100f; } set { Change(p => p.Width = p.BaseWidth * value / 100f); } }
        public float ScaleHeight { get { return Pic.BaseHeight > 0 ? Pic.Height * 100f / Pic.BaseHeight : 100f; } set { Change(p => p.Height = p.BaseHeight * value / 100f); } }
        public string Title { get { return Pic.Title; } set { Change(p => p.Title = value ?? ""); } }
    }

    /// <summary>Floating shapes read from a file (kept by type only; msoPicture 13, msoTextBox 17, others 1).</summary>
    public class Shapes : ListCollection
    {
        readonly Document doc;
        internal Shapes(Document d) { doc = d; }
        internal override IList Build() { return doc.floating.Select(t => new Shape(t)).ToList(); }
    }

    public class Shape
    {
        internal Shape(int type) { Type = type; }
        public int Type { get; private set; }
    }

    public class Tables : ListCollection
    {
        readonly Range r;
        internal Tables(Range r) { this.r = r; }
        internal override IList Build()
        {
            // In this stub only ranges in the main text find tables. In Word, a range in a header
            // or footer lists the tables there as well.
            return r.Doc.tables.Where(t => r.story == r.Doc.main && t.range.end > t.range.start && t.range.start < Math.Max(r.end, r.start + 1) && t.range.end > r.start)
                .OrderBy(t => t.range.start).Select(t => new Table(t)).ToList();
        }
    }

    public class Table
    {
        readonly TableData t;
        internal Table(TableData t) { this.t = t; }
        public Range Range { get { return new Range(t.range.story, t.range.start, t.range.end); } }
        public Counted Rows { get { return new Counted(t.cells.Length); } }
        public Counted Columns { get { return new Counted(t.cells.Length == 0 ? 0 : t.cells.Max()); } }
    }

    /// <summary>Rows or Columns of a table, as far as their Count.</summary>
    public class Counted
    {
        internal Counted(int n) { Count = n; }
        public int Count { get; private set; }
    }

    /// <summary>Tables of contents (TOC fields without \c) or of figures (with \c).</summary>
    public class TablesOfContents : ListCollection
    {
        readonly Document doc;
        readonly bool figures;
        internal TablesOfContents(Document d, bool figures) { doc = d; this.figures = figures; }

        internal override IList Build()
        {
            return doc.main.Fields.Where(f => f.Kind == "TOC" && (Document.Switch(f.code, "c") != null) == figures)
                .OrderBy(f => f.result.start).Select(f => new TableOfContents(f)).ToList();
        }

        /// <summary>Add(Range, UseHeadingStyles, UpperHeadingLevel, LowerHeadingLevel, ...): a TOC field in place of the range.</summary>
        public TableOfContents Add(Range range, params object[] a)
        {
            int upper = Arg.Int(a, 1, 1), lower = Arg.Int(a, 2, 9);
            string code = "TOC \\o \"" + upper + "-" + lower + "\" \\h \\z \\u";
            return new TableOfContents(new Fields(range.story, null).Add(range, -1, code, false));
        }
    }

    public class TableOfContents
    {
        readonly Field f;
        internal TableOfContents(Field f) { this.f = f; }
        public Range Range { get { return f.Result; } }

        public int UpperHeadingLevel
        {
            get { int u, l; Document.TocLevels(f.code, out u, out l); return u; }
            set { SetLevels(value, LowerHeadingLevel); }
        }

        public int LowerHeadingLevel
        {
            get { int u, l; Document.TocLevels(f.code, out u, out l); return l; }
            set { SetLevels(UpperHeadingLevel, value); }
        }

        void SetLevels(int u, int l)
        {
            f.story.Doc.Touch();
            string levels = "\\o \"" + u + "-" + l + "\"";
            f.code = System.Text.RegularExpressions.Regex.IsMatch(f.code, @"\\o\s+""[^""]*""")
                ? System.Text.RegularExpressions.Regex.Replace(f.code, @"\\o\s+""[^""]*""", levels.Replace("\\", "\\\\"))
                : f.code + " " + levels;
        }

        /// <summary>The \u switch: entries by outline level; without it, by heading style.</summary>
        public bool UseOutlineLevels
        {
            get { return System.Text.RegularExpressions.Regex.IsMatch(f.code, @"\\u\b"); }
            set
            {
                f.story.Doc.Touch();
                f.code = System.Text.RegularExpressions.Regex.Replace(f.code, @"\s*\\u\b", "");
                if (value) f.code += " \\u";
            }
        }

        public void Update() { f.Update(); }
        /// <summary>
        /// Rebuilds the whole table, entries included, the same as Update. Word's UpdatePageNumbers
        /// changes only the page numbers.
        /// </summary>
        public void UpdatePageNumbers() { f.Update(); }
        public void Delete() { var d = f.story.Doc; d.Touch(); var r = f.result; f.story.Fields.Remove(f); f.story.Delete(r.start, r.end); }
    }

    /// <summary>The stand-in keeps one section.</summary>
    public class Sections : Collection
    {
        readonly Document doc;
        internal Sections(Document d) { doc = d; }
        /// <summary>
        /// One section whatever the text holds. Word has one Section per section break, plus one.
        /// </summary>
        public override int Count { get { return 1; } }
        internal override object Nth(int i) { return new Section(doc); }
        public Section First { get { return new Section(doc); } }
    }

    public class Section
    {
        readonly Document doc;
        internal Section(Document d) { doc = d; }
        public PageSetup PageSetup { get { return doc.pageSetup; } }
        public HeadersFooters Headers { get { return new HeadersFooters(doc, true); } }
        public HeadersFooters Footers { get { return new HeadersFooters(doc, false); } }
        public Range Range { get { return doc.Content; } }
    }

    /// <summary>Item(1) primary, Item(2) first page, Item(3) even pages.</summary>
    public class HeadersFooters : Collection
    {
        readonly Document doc;
        readonly bool headers;
        internal HeadersFooters(Document d, bool h) { doc = d; headers = h; }
        public override int Count { get { return 3; } }
        internal override object Nth(int i) { return new HeaderFooter(doc, headers ? new[] { 7, 10, 6 }[i - 1] : new[] { 9, 11, 8 }[i - 1]); }
    }

    public class HeaderFooter
    {
        readonly Document doc;
        readonly int type;
        internal HeaderFooter(Document d, int t) { doc = d; type = t; }
        Story Story { get { return doc.HeaderFooter(type); } }
        public Range Range { get { return new Range(Story, 0, Story.Length); } }
        public bool LinkToPrevious { get { return false; } set { } }
        /// <summary>
        /// Always true here. In Word, a first-page or even-page header or footer exists only when
        /// the section uses a different first page or different odd and even pages.
        /// </summary>
        public bool Exists { get { return true; } }
        public PageNumbers PageNumbers { get { return new PageNumbers(Story); } }
    }

    /// <summary>The PAGE fields of a header or footer.</summary>
    public class PageNumbers : ListCollection
    {
        readonly Story story;
        internal PageNumbers(Story s) { story = s; }
        internal override IList Build() { return story.Fields.Where(f => f.Kind == "PAGE").Select(f => new PageNumber(f)).ToList(); }
    }

    public class PageNumber
    {
        readonly Field f;
        internal PageNumber(Field f) { this.f = f; }
        public void Delete() { f.story.Doc.Touch(); var r = f.result; f.story.Fields.Remove(f); f.story.Delete(r.start, r.end); }
    }

    /// <summary>Item(WdStoryType): 1 main text, 6-11 headers and footers that exist; NextStoryRange is always null (one section).</summary>
    public class StoryRanges : Collection
    {
        readonly Document doc;
        internal StoryRanges(Document d) { doc = d; }
        public override int Count { get { return 1 + doc.hf.Count; } }
        internal override object Nth(int i) { var s = doc.AllStories().ElementAt(i - 1); return new Range(s, 0, s.Length); }

        internal override object At(object index)
        {
            int kind = Arg.Int(index);
            if (kind == 1) return doc.Content;
            Story s;
            if (!doc.hf.TryGetValue(kind, out s)) throw new COMException("Запрошенный элемент семейства не существует: область " + kind);
            return new Range(s, 0, s.Length);
        }
    }

    /// <summary>Document variables, by index or by name.</summary>
    public class Variables : Collection
    {
        readonly Document doc;
        internal Variables(Document d) { doc = d; }
        public override int Count { get { return doc.variables.Count; } }
        internal override object Nth(int i) { return doc.variables[i - 1]; }

        internal override object At(object index)
        {
            var name = index as string;
            if (name == null) return base.At(index);
            var v = doc.variables.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (v == null) throw new COMException("Запрошенный элемент семейства не существует: переменная «" + name + "»");
            return v;
        }

        public Variable Add(string name, params object[] a)
        {
            if (doc.variables.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("Переменная «" + name + "» уже есть");
            doc.Saved = false;
            var v = new Variable(doc, name, Arg.Missing(a, 0) ? "" : Convert.ToString(a[0]));
            doc.variables.Add(v);
            return v;
        }
    }

    public class Variable
    {
        readonly Document doc;
        string value;
        internal Variable(Document d, string n, string v) { doc = d; Name = n; value = v; }
        public string Name { get; private set; }
        public string Value { get { return value; } set { this.value = value ?? ""; doc.Saved = false; } }
        public void Delete() { doc.variables.Remove(this); doc.Saved = false; }
    }

    /// <summary>
    /// Custom document properties (Add(Name, LinkToContent, Type, Value); msoPropertyType 1 number, 2 boolean,
    /// 3 date, 4 string, 5 float), or the built-in ones by name (Title, Subject, Author, Keywords, Comments, Category).
    /// </summary>
    public class DocumentProperties : Collection
    {
        internal static readonly string[] BuiltInNames = { "Title", "Subject", "Author", "Keywords", "Comments", "Category" };
        readonly Document doc;
        readonly bool custom;
        internal DocumentProperties(Document d, bool c) { doc = d; custom = c; }
        public override int Count { get { return custom ? doc.custom.Count : BuiltInNames.Length; } }
        internal override object Nth(int i) { return custom ? doc.custom[i - 1] : new DocumentProperty(doc, BuiltInNames[i - 1], 4, null); }

        internal override object At(object index)
        {
            var name = index as string;
            if (name == null) return base.At(index);
            if (!custom)
            {
                // Only these six built-in names are kept. Word has more built-in properties, such
                // as Last Author, Company and Manager, and asking for those throws here.
                if (!BuiltInNames.Contains(name, StringComparer.OrdinalIgnoreCase)) throw new COMException("Свойство «" + name + "» заменитель Word не хранит");
                return new DocumentProperty(doc, BuiltInNames.First(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)), 4, null);
            }
            var p = doc.custom.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (p == null) throw new COMException("Запрошенный элемент семейства не существует: свойство «" + name + "»");
            return p;
        }

        public DocumentProperty Add(string name, bool linkToContent, params object[] a)
        {
            if (!custom) throw new COMException("Встроенные свойства не добавляются");
            if (doc.custom.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) throw new COMException("Свойство «" + name + "» уже есть");
            var p = new DocumentProperty(doc, name, Arg.Int(a, 0, 4), Arg.Missing(a, 1) ? "" : a[1]);
            doc.custom.Add(p);
            doc.Saved = false;
            return p;
        }
    }

    public class DocumentProperty
    {
        readonly Document doc;
        object value;
        internal DocumentProperty(Document d, string n, int type, object v) { doc = d; Name = n; Type = type; value = v; }
        public string Name { get; private set; }
        public int Type { get; private set; }

        /// <summary>A built-in property lives in the document's table; reading an empty one gives "".</summary>
        public object Value
        {
            get
            {
                if (doc.custom.Contains(this)) return value;
                string v;
                return doc.builtIn.TryGetValue(Name, out v) ? v : "";
            }
            set
            {
                doc.Saved = false;
                if (doc.custom.Contains(this)) this.value = value;
                else doc.builtIn[Name] = Convert.ToString(value);
            }
        }

        public void Delete() { doc.custom.Remove(this); doc.Saved = false; }
    }

    public class Comments : ListCollection
    {
        readonly Document doc;
        internal Comments(Document d) { doc = d; }
        internal override IList Build() { return doc.comments.Select(r => new Comment(r)).ToList(); }
    }

    public class Comment
    {
        readonly Range r;
        internal Comment(Range r) { this.r = r; }
        public Range Scope { get { return new Range(r.story, r.start, r.end); } }
    }

    public class Revisions : ListCollection
    {
        readonly Document doc;
        internal Revisions(Document d) { doc = d; }
        internal override IList Build() { return doc.revisions.Select(r => new Revision(r)).ToList(); }
    }

    public class Revision
    {
        readonly Range r;
        internal Revision(Range r) { this.r = r; }
        public Range Range { get { return new Range(r.story, r.start, r.end); } }
    }

    /// <summary>Equations read from a file (their text stays in the paragraph), within a range.</summary>
    public class OMaths : ListCollection
    {
        readonly Range r;
        internal OMaths(Range r) { this.r = r; }
        internal override IList Build()
        {
            return r.Doc.maths.Where(m => m.story == r.story && m.start < Math.Max(r.end, r.start + 1) && m.end > r.start)
                .Select(m => new Range(m.story, m.start, m.end)).ToList();
        }
    }

    /// <summary>
    /// The document's paragraph styles: Item by name (local or built-in), by WdBuiltinStyle number (negative) or by
    /// place; Add(Name, Type) makes a paragraph style with Normal's formats, and a name already taken is an error.
    /// </summary>
    public class Styles : Collection
    {
        readonly Document doc;
        internal Styles(Document d) { doc = d; }
        public override int Count { get { return doc.styles.Count; } }
        internal override object Nth(int i) { return new Style(doc.styles.Values.ElementAt(i - 1)); }

        internal override object At(object index)
        {
            if (index is string) return new Style(doc.StyleOf(index));
            int n = Arg.Int(index);
            return n < 0 ? new Style(doc.BuiltIn(n)) : base.At(index);
        }

        /// <summary>Add(Name, Type): Type 1 (wdStyleTypeParagraph, the default) is the only kind the stand-in keeps.</summary>
        public Style Add(params object[] a)
        {
            string name = Arg.Missing(a, 0) ? "" : Convert.ToString(a[0]).Trim();
            // Word's Styles.Add also makes character, table, list and linked styles. This stub
            // throws for any type but 1.
            if (Arg.Int(a, 1, 1) != 1) throw new NotSupportedException("Заменитель Word создаёт только стили абзаца (тип 1)");
            if (name.Length == 0) throw new COMException("Имя стиля не задано");
            if (doc.FindStyle(name) != null || doc.styles.Values.Any(s => string.Equals(s.NameLocal, name, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("Такое имя стиля уже существует или зарезервировано для встроенного стиля: «" + name + "»");
            var def = doc.Normal.Copy();
            def.Id = name;
            def.Name = def.NameLocal = name;
            def.P.Style = name;
            doc.styles[name] = def;
            doc.Saved = false;
            return new Style(def);
        }
    }

    /// <summary>Caption labels; Russian Word has Рисунок, Таблица and Формула built in.</summary>
    public class CaptionLabels : Collection
    {
        readonly List<string> labels = new List<string> { "Рисунок", "Таблица", "Формула" };
        internal bool Has(string name) { return labels.Contains(name, StringComparer.OrdinalIgnoreCase); }
        public override int Count { get { return labels.Count; } }
        internal override object Nth(int i) { return new CaptionLabel(labels[i - 1]); }

        internal override object At(object index)
        {
            var name = index as string;
            if (name == null) return base.At(index);
            if (!Has(name)) throw new COMException("Запрошенный элемент семейства не существует: название «" + name + "»");
            return new CaptionLabel(labels.First(l => string.Equals(l, name, StringComparison.OrdinalIgnoreCase)));
        }

        public CaptionLabel Add(string name)
        {
            if (!Has(name)) labels.Add(name);
            return new CaptionLabel(name);
        }
    }

    public class CaptionLabel
    {
        internal CaptionLabel(string n) { Name = n; }
        public string Name { get; private set; }
    }
}
