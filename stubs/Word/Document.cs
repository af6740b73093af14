// A plain stand-in for Microsoft Word (not Word): Application, Document, Window, styles, page setup and undo.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WordStandIn
{
    /// <summary>
    /// The application object that "Word.Application" names. The first instance of the process (the running one
    /// that ComActivation hands to GetActiveObject) opens at construction the files listed in WORD_STANDIN_OPEN
    /// (paths joined by the path separator) as the user's open documents; later instances start empty, as a new
    /// Word process does.
    /// </summary>
    [ComVisible(true), ProgId("Word.Application")]
    public class Application
    {
        internal readonly List<Document> docs = new List<Document>();
        internal Document active;
        internal Clip clipboard;
        internal readonly CaptionLabels captionLabels = new CaptionLabels();
        internal readonly UndoRecord undoRecord = new UndoRecord();
        internal int created;
        private static int started;

        public Application()
        {
            string open = Environment.GetEnvironmentVariable("WORD_STANDIN_OPEN");
            if (string.IsNullOrEmpty(open) || System.Threading.Interlocked.Exchange(ref started, 1) != 0) return;
            foreach (string path in open.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
                if (File.Exists(path)) Documents.Open(path);
        }

        public Documents Documents { get { return new Documents(this); } }
        public Windows Windows { get { return new Windows(this); } }
        public UndoRecord UndoRecord { get { return undoRecord; } }
        public CaptionLabels CaptionLabels { get { return captionLabels; } }
        /// <summary>
        /// ScreenUpdating and Visible are only stored and change nothing else in this stub, while
        /// in Word they stop screen redraws and hide or show the application window.
        /// </summary>
        public bool ScreenUpdating { get; set; } = true;
        public bool Visible { get; set; } = true;
        public object DisplayAlerts { get; set; } = -1;

        public Selection Selection
        {
            get
            {
                if (active == null) throw new COMException("Эта команда недоступна, так как нет открытых документов.");
                return active.window.selection;
            }
        }

        /// <summary>The document whose window is active: the last one opened or activated; none open is an error, as in Word.</summary>
        public Document ActiveDocument
        {
            get
            {
                if (active == null) throw new COMException("Эта команда недоступна, так как нет открытых документов.");
                return active;
            }
        }

        /// <summary>
        /// Does nothing in this stub, while Word's Application.Activate brings the Word window to
        /// the front.
        /// </summary>
        public void Activate() { }

        public void Quit(params object[] a)
        {
            // Only SaveChanges -1 saves; any other value, including -2 (wdPromptToSaveChanges),
            // closes every document without saving and without asking, where Word would prompt the
            // user. Only the documents are closed: the object stays usable, while Word's Quit ends
            // the application.
            bool save = Arg.Int(a, 0, 0) == -1;
            foreach (var d in docs.ToArray()) d.Close(save ? -1 : 0);
        }

        internal void Opened(Document d) { docs.Add(d); active = d; }

        internal void Closed(Document d)
        {
            docs.Remove(d);
            if (active == d) active = docs.Count > 0 ? docs[docs.Count - 1] : null;
        }
    }

    /// <summary>Groups the edits between StartCustomRecord and EndCustomRecord into one undo step per document.</summary>
    public class UndoRecord
    {
        internal int depth;
        internal readonly HashSet<Document> docs = new HashSet<Document>();
        public bool IsRecordingCustomRecord { get { return depth > 0; } }
        /// <summary>
        /// The record name argument is ignored in this stub, while Word shows that name as the undo
        /// entry's label.
        /// </summary>
        public void StartCustomRecord(params object[] a) { if (depth++ == 0) docs.Clear(); }
        public void EndCustomRecord() { if (depth > 0 && --depth == 0) docs.Clear(); }
    }

    /// <summary>The window of a document; the stand-in has no real window, so Hwnd is 0.</summary>
    public class Window
    {
        internal readonly Document doc;
        internal readonly Selection selection;
        internal Window(Document d) { doc = d; selection = new Selection(d.main); }
        public Document Document { get { return doc; } }
        public Selection Selection { get { return selection; } }
        public int Hwnd { get { return 0; } }
        public int WindowState { get; set; }
        public View View { get; } = new View();
        public void Activate() { doc.Activate(); }
        /// <summary>
        /// Only checks that the first argument is a Range and scrolls nothing in this stub, while
        /// Word scrolls the window and also accepts a Shape here.
        /// </summary>
        public void ScrollIntoView(params object[] a) { if (!(a.Length > 0 && a[0] is Range)) throw new ArgumentException("ScrollIntoView: нужен диапазон"); }
    }

    /// <summary>The view of a window; Type 3 is print layout.</summary>
    public class View
    {
        public int Type { get; set; } = 3;
    }

    /// <summary>A style as the document knows it: its ids and the formats it gives a paragraph.</summary>
    internal sealed class StyleDef
    {
        public string Id, Name, NameLocal;
        public ParaFormat P = new ParaFormat();
        public CharFormat F = new CharFormat();
        public StyleDef Copy() { var s = (StyleDef)MemberwiseClone(); s.P = P.Copy(); s.F = F.Copy(); return s; }
    }

    /// <summary>List definitions read from a document's numbering part.</summary>
    internal sealed class Numbering
    {
        public byte[] Raw;
        public readonly Dictionary<int, string[]> Formats = new Dictionary<int, string[]>(), Texts = new Dictionary<int, string[]>();
        public readonly Dictionary<int, int[]> Starts = new Dictionary<int, int[]>();
        public string Format(int id, int lvl) { string[] f; return Formats.TryGetValue(id, out f) && f[Clamp(lvl)] != null ? f[Clamp(lvl)] : "decimal"; }
        public string Text(int id, int lvl) { string[] t; return Texts.TryGetValue(id, out t) && t[Clamp(lvl)] != null ? t[Clamp(lvl)] : "%" + (Clamp(lvl) + 1) + "."; }
        public int StartOf(int id, int lvl) { int[] s; return Starts.TryGetValue(id, out s) ? s[Clamp(lvl)] : 1; }
        static int Clamp(int l) { return Math.Max(0, Math.Min(8, l)); }
    }

    /// <summary>Page size and margins in points; Word's booleans read as -1 and 0.</summary>
    public class PageSetup
    {
        internal float width = 595.3f, height = 841.9f, top = 56.7f, bottom = 56.7f, left = 85.05f, right = 42.55f;
        internal int orientation;
        internal bool mirror, differentFirst;
        readonly Document doc;
        internal PageSetup(Document d) { doc = d; }
        internal PageSetup Copy() { return (PageSetup)MemberwiseClone(); }
        internal void From(PageSetup p) { width = p.width; height = p.height; top = p.top; bottom = p.bottom; left = p.left; right = p.right; orientation = p.orientation; mirror = p.mirror; differentFirst = p.differentFirst; }
        void Set(Action change) { doc.Touch(); change(); doc.Layout().Invalidate(0); }
        public object PageWidth { get { return width; } set { float v = Arg.Float(value); Set(() => width = v); } }
        public object PageHeight { get { return height; } set { float v = Arg.Float(value); Set(() => height = v); } }
        public object TopMargin { get { return top; } set { float v = Arg.Float(value); Set(() => top = v); } }
        public object BottomMargin { get { return bottom; } set { float v = Arg.Float(value); Set(() => bottom = v); } }
        public object LeftMargin { get { return left; } set { float v = Arg.Float(value); Set(() => left = v); } }
        public object RightMargin { get { return right; } set { float v = Arg.Float(value); Set(() => right = v); } }
        public object MirrorMargins { get { return Arg.Tri(mirror); } set { bool v = Arg.Bool(value); Set(() => mirror = v); } }
        public object DifferentFirstPageHeaderFooter { get { return Arg.Tri(differentFirst); } set { bool v = Arg.Bool(value); Set(() => differentFirst = v); } }

        /// <summary>0 portrait, 1 landscape; turning the page swaps width and height.</summary>
        public object Orientation
        {
            get { return orientation; }
            set
            {
                int v = Arg.Int(value);
                Set(() => { if (v != orientation && (v == 1) == (width < height)) { float w = width; width = height; height = w; } orientation = v; });
            }
        }
    }

    /// <summary>An open document: its stories, marks, properties, styles, page setup and undo steps.</summary>
    public class Document
    {
        internal readonly Application app;
        internal readonly Story main;
        internal readonly Dictionary<int, Story> hf = new Dictionary<int, Story>();
        internal readonly SortedDictionary<string, Range> bookmarks = new SortedDictionary<string, Range>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<TableData> tables = new List<TableData>();
        internal readonly List<Range> comments = new List<Range>(), revisions = new List<Range>(), maths = new List<Range>();
        internal readonly List<int> floating = new List<int>();
        internal readonly List<Variable> variables = new List<Variable>();
        internal readonly List<DocumentProperty> custom = new List<DocumentProperty>();
        internal readonly Dictionary<string, string> builtIn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, StyleDef> styles = new Dictionary<string, StyleDef>(StringComparer.OrdinalIgnoreCase);
        internal readonly Numbering numbering = new Numbering();
        internal readonly PageSetup pageSetup;
        internal readonly Window window;
        internal string fullPath, name;
        internal bool readOnly, trackRevisions;
        readonly List<UndoStep> undo = new List<UndoStep>();
        UndoStep current;
        bool undoing;
        Layout layout;

        internal Document(Application app, string path)
        {
            this.app = app;
            pageSetup = new PageSetup(this);
            foreach (int n in new[] { -1, -2, -3, -4, -35 }) BuiltIn(n);
            main = new Story(this, 1, new Ch('\r', Normal.F, Normal.P));
            if (path != null)
            {
                fullPath = System.IO.Path.GetFullPath(path);
                name = System.IO.Path.GetFileName(fullPath);
                Docx.Read(this, fullPath);
            }
            else name = "Документ" + (++app.created);
            window = new Window(this);
            Saved = true;
        }

        internal StyleDef Normal { get { return BuiltIn(-1); } }

        public string Name { get { return name; } }
        public string FullName { get { return fullPath ?? name; } }
        public string Path { get { return fullPath == null ? "" : System.IO.Path.GetDirectoryName(fullPath); } }
        public bool Saved { get; set; }
        public bool ReadOnly { get { return readOnly; } }
        public bool TrackRevisions { get { return trackRevisions; } set { trackRevisions = value; } }
        public Application Application { get { return app; } }
        public Window ActiveWindow { get { return window; } }
        public Range Content { get { return new Range(main, 0, main.Length); } }
        public Paragraphs Paragraphs { get { return new Paragraphs(Content, true); } }
        public Bookmarks Bookmarks { get { return new Bookmarks(this); } }
        public Fields Fields { get { return new Fields(main, null); } }
        public Tables Tables { get { return new Tables(Content); } }
        public TablesOfContents TablesOfContents { get { return new TablesOfContents(this, false); } }
        public TablesOfContents TablesOfFigures { get { return new TablesOfContents(this, true); } }
        public InlineShapes InlineShapes { get { return new InlineShapes(Content); } }
        public Shapes Shapes { get { return new Shapes(this); } }
        public Sections Sections { get { return new Sections(this); } }
        public Variables Variables { get { return new Variables(this); } }
        public DocumentProperties CustomDocumentProperties { get { return new DocumentProperties(this, true); } }
        public DocumentProperties BuiltInDocumentProperties { get { return new DocumentProperties(this, false); } }
        public Comments Comments { get { return new Comments(this); } }
        public Revisions Revisions { get { return new Revisions(this); } }
        public StoryRanges StoryRanges { get { return new StoryRanges(this); } }
        public PageSetup PageSetup { get { return pageSetup; } }
        public Styles Styles { get { return new Styles(this); } }

        public Range Range(params object[] a)
        {
            int s = Arg.Int(a, 0, 0), e = Arg.Int(a, 1, main.Length);
            return new Range(main, s, Math.Max(s, e));
        }

        public void Activate() { app.active = this; }

        public void Save()
        {
            if (readOnly) throw new COMException("Документ открыт только для чтения: " + name);
            // A document that was never saved throws here, while Word's Save opens the Save As
            // dialog for it.
            if (fullPath == null) throw new COMException("Документ ещё не сохранён в файл: " + name);
            Docx.Write(this, fullPath);
            Saved = true;
        }

        /// <summary>SaveChanges: -1 save, 0 (and anything else) close without saving.</summary>
        public void Close(params object[] a)
        {
            if (Arg.Int(a, 0, 0) == -1 && !Saved) Save();
            app.Closed(this);
        }

        /// <summary>ExportAsFixedFormat(OutputFileName, ExportFormat 17 PDF, ...): writes the text as a PDF.</summary>
        public void ExportAsFixedFormat(params object[] a)
        {
            // Only format 17 (PDF) is accepted here and the arguments after ExportFormat are
            // ignored, while Word also writes XPS (18) and uses its range, page and quality
            // options.
            if (Arg.Int(a, 1, 17) != 17) throw new NotSupportedException("Заменитель Word пишет только PDF (формат 17)");
            Pdf.Write(this, Convert.ToString(a[0]));
        }

        /// <summary>GoTo(What 1 page, Which 1 absolute / -1 last / 2 next / 3 previous, Count): the start of that page.</summary>
        public Range GoTo(params object[] a)
        {
            // Only What 1 (page) is handled and any other value throws in this stub, while Word's
            // GoTo also goes to bookmarks, sections, lines, fields and other targets, and takes a
            // Name argument.
            if (Arg.Int(a, 0, 1) != 1) throw new NotSupportedException("GoTo в заменителе Word умеет только страницы");
            Layout l = Layout();
            int which = Arg.Int(a, 1, 1), count = Arg.Int(a, 2, 1);
            int here = l.PageOf(window.selection.start);
            int page = which == -1 ? l.Pages : which == 2 ? here + count : which == 3 ? here - count : count;
            int at = l.FirstPos(Math.Max(1, Math.Min(l.Pages, page)));
            return new Range(main, at, at);
        }

        // ---- undo ----

        internal sealed class UndoStep
        {
            public readonly List<Tuple<Story, int, int, int, List<Ch>>> Ops = new List<Tuple<Story, int, int, int, List<Ch>>>();
            public Action Restore;
        }

        internal void Log(Story s, int kind, int at, int n, List<Ch> chars)
        {
            if (current != null && !undoing) current.Ops.Add(Tuple.Create(s, kind, at, n, chars));
        }

        /// <summary>Called before every change: starts an undo step (one per custom record) and clears Saved.</summary>
        internal void Touch()
        {
            Saved = false;
            if (undoing) return;
            var rec = app.undoRecord;
            if (rec.depth > 0 && !rec.docs.Add(this)) return;
            current = new UndoStep { Restore = CaptureMarks() };
            undo.Add(current);
            if (undo.Count > 300) undo.RemoveAt(0);
        }

        Action CaptureMarks()
        {
            var fields = AllStories().Select(st => Tuple.Create(st, st.Fields.Select(f => Tuple.Create(f, f.result.start, f.result.end, f.code)).ToList())).ToList();
            var marks = bookmarks.Select(kv => Tuple.Create(kv.Key, kv.Value, kv.Value.start, kv.Value.end)).ToList();
            var tbl = tables.Select(t => Tuple.Create(t, t.range.start, t.range.end)).ToList();
            var ps = pageSetup.Copy();
            return () =>
            {
                foreach (var st in fields)
                {
                    st.Item1.Fields.Clear();
                    foreach (var f in st.Item2) { f.Item1.result.start = f.Item2; f.Item1.result.end = f.Item3; f.Item1.code = f.Item4; st.Item1.Fields.Add(f.Item1); }
                }
                bookmarks.Clear();
                foreach (var m in marks) { m.Item2.start = m.Item3; m.Item2.end = m.Item4; bookmarks[m.Item1] = m.Item2; }
                tables.Clear();
                foreach (var t in tbl) { t.Item1.range.start = t.Item2; t.Item1.range.end = t.Item3; tables.Add(t.Item1); }
                pageSetup.From(ps);
            };
        }

        /// <summary>Undo(Times): takes back the last steps exactly; false when there is nothing to undo.</summary>
        public bool Undo(params object[] a)
        {
            int times = Arg.Int(a, 0, 1);
            bool any = false;
            for (; times > 0 && undo.Count > 0; times--)
            {
                var step = undo[undo.Count - 1];
                undo.RemoveAt(undo.Count - 1);
                undoing = true;
                try
                {
                    for (int i = step.Ops.Count - 1; i >= 0; i--)
                    {
                        var op = step.Ops[i];
                        if (op.Item2 == 0) op.Item1.DeleteChars(op.Item3, op.Item3 + op.Item4);
                        else if (op.Item2 == 1) op.Item1.InsertChars(op.Item3, op.Item5);
                        else op.Item1.SetChars(op.Item3, op.Item5);
                    }
                    step.Restore();
                    Layout().Invalidate(0);
                    foreach (var st in AllStories()) st.Reset();
                }
                finally { undoing = false; }
                any = true;
            }
            current = null;
            Saved = false;
            return any;
        }

        // ---- stories, fields, tables ----

        internal IEnumerable<Story> AllStories()
        {
            yield return main;
            foreach (var s in hf.Values) yield return s;
        }

        /// <summary>A header or footer story (WdStoryType 6-11), made empty on first use.</summary>
        internal Story HeaderFooter(int type)
        {
            Story s;
            if (!hf.TryGetValue(type, out s))
                hf[type] = s = new Story(this, type, new Ch('\r', Normal.F, Normal.P));
            return s;
        }

        internal Layout Layout() { return layout ?? (layout = new Layout(this)); }

        internal TableData TableAt(int pos)
        {
            foreach (var t in tables) if (t.range.end > t.range.start && pos >= t.range.start && pos < t.range.end) return t;
            return null;
        }

        internal Field AddField(Story s, int start, int end, string code)
        {
            var f = new Field(s, start, end, code);
            int i = 0;
            while (i < s.Fields.Count && s.Fields[i].result.start <= start) i++;
            s.Fields.Insert(i, f);
            return f;
        }

        internal static string Switch(string code, string name)
        {
            var m = Regex.Match(code, @"\\" + name + @"\s+(""([^""]*)""|(\S+))");
            return m.Success ? (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value) : null;
        }

        /// <summary>Brings a field's result up to date: SEQ counts, PAGE and NUMPAGES numbers, TOC entries.</summary>
        internal void RefreshField(Field f)
        {
            var st = f.story;
            switch (f.Kind)
            {
                case "SEQ":
                {
                    string[] parts = f.code.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    string label = parts.Length > 1 ? parts[1] : "";
                    int n = 0;
                    foreach (var g in st.Fields.OrderBy(x => x.result.start))
                    {
                        if (g.Kind != "SEQ") continue;
                        string[] gp = g.code.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (gp.Length > 1 && string.Equals(gp[1], label, StringComparison.OrdinalIgnoreCase)) n++;
                        if (g == f) break;
                    }
                    f.SetResult(st.Make(f.result.start, n.ToString(CultureInfo.InvariantCulture)));
                    break;
                }
                case "PAGE":
                    f.SetResult(st.Make(f.result.start, st.Type == 1 ? Layout().PageOf(f.result.start).ToString(CultureInfo.InvariantCulture) : "1"));
                    break;
                case "NUMPAGES":
                    f.SetResult(st.Make(f.result.start, Layout().Pages.ToString(CultureInfo.InvariantCulture)));
                    break;
                case "TOC":
                    for (int pass = 0; pass < 2; pass++) f.SetResult(TocEntries(f));
                    break;
            }
        }

        /// <summary>Levels of a TOC field from its \o switch; 1-9 without one.</summary>
        internal static void TocLevels(string code, out int upper, out int lower)
        {
            upper = 1; lower = 9;
            string o = Switch(code, "o");
            if (o == null) return;
            var m = Regex.Match(o, @"(\d)\s*-\s*(\d)");
            if (m.Success) { upper = int.Parse(m.Groups[1].Value); lower = int.Parse(m.Groups[2].Value); }
        }

        /// <summary>The entries of a TOC field: headings in its levels (or, with \c, captions of that label) with their pages.</summary>
        List<Ch> TocEntries(Field f)
        {
            string label = Switch(f.code, "c");
            int upper, lower;
            TocLevels(f.code, out upper, out lower);
            bool outline = Regex.IsMatch(f.code, @"\\u\b");
            Layout l = Layout();
            var chars = new List<Ch>();
            for (int i = 0; i < main.ParaCount; i++)
            {
                int s = main.ParaStart(i), m = main.MarkOf(i);
                if (s >= f.result.start && s < f.result.end) continue;
                var p = main.Chars[m].P ?? Normal.P;
                int level;
                if (label != null)
                {
                    bool has = main.Fields.Any(g => g.Kind == "SEQ" && g.result.start >= s && g.result.start <= m && g.code.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!has) continue;
                    level = 1;
                }
                else
                {
                    level = outline ? p.OutlineLevel : StyleNamed(p.Style).P.OutlineLevel;
                    if (level < upper || level > lower) continue;
                }
                string text = main.Slice(s, m).Replace('\t', ' ').Replace("\f", "").Replace('\v', ' ').Trim();
                if (text.Length == 0) continue;
                StyleDef toc = BuiltIn(-19 - level);
                var f2 = toc.F;
                foreach (char c in text + "\t" + l.PageOf(s).ToString(CultureInfo.InvariantCulture)) chars.Add(new Ch(c, f2));
                chars.Add(new Ch('\r', f2, toc.P));
            }
            if (chars.Count == 0)
            {
                foreach (char c in "Элементы оглавления не найдены.") chars.Add(new Ch(c, Normal.F));
                chars.Add(new Ch('\r', Normal.F, Normal.P));
            }
            return chars;
        }

        // ---- styles ----

        static int Rgb(int rgb) { return ((rgb >> 16) & 255) | (rgb & 0xFF00) | ((rgb & 255) << 16); }

        /// <summary>WdBuiltinStyle: -1 Normal, -2..-10 Heading 1-9, -20..-28 TOC 1-9, -35 Caption.</summary>
        internal StyleDef BuiltIn(int n)
        {
            // Only the style numbers listed below are known to this stub and any other
            // WdBuiltinStyle value throws ArgumentException, while Word returns its built-in style
            // for every defined number.
            string id, name, local;
            if (n == -1) { id = "Normal"; name = "Normal"; local = "Обычный"; }
            else if (n <= -2 && n >= -10) { id = "Heading" + (-n - 1); name = "heading " + (-n - 1); local = "Заголовок " + (-n - 1); }
            else if (n <= -20 && n >= -28) { id = "TOC" + (-n - 19); name = "toc " + (-n - 19); local = "Оглавление " + (-n - 19); }
            else if (n == -35) { id = "Caption"; name = "caption"; local = "Название объекта"; }
            else throw new ArgumentException("Стиль " + n + " в заменителе Word не поддерживается");
            StyleDef d;
            if (styles.TryGetValue(local, out d) || styles.TryGetValue(name, out d)) return d;
            d = new StyleDef { Id = id, Name = name, NameLocal = local };
            if (n != -1)
            {
                var normal = Normal;
                d.P = normal.P.Copy(); d.F = normal.F.Copy();
            }
            d.P.Style = local;
            if (n <= -2 && n >= -10)
            {
                int lvl = -n - 1;
                d.P.OutlineLevel = lvl; d.P.KeepWithNext = d.P.KeepTogether = true;
                d.P.SpaceBefore = lvl == 1 ? 12 : 2; d.P.SpaceAfter = 0;
                d.F.Name = "Calibri Light"; d.F.Size = lvl == 1 ? 16 : lvl == 2 ? 13 : lvl == 3 ? 12 : 11;
                d.F.Color = Rgb(lvl == 3 ? 0x1F3763 : 0x2F5496);
            }
            else if (n <= -20) { d.P.SpaceAfter = 5; d.P.LeftIndent = (-n - 20) * 11f; }
            else if (n == -35) { d.P.SpaceAfter = 10; d.P.LineSpacing = 12; d.P.LineSpacingRule = 0; d.F.Italic = true; d.F.Size = 9; d.F.Color = Rgb(0x44546A); }
            styles[local] = d;
            return d;
        }

        /// <summary>The style a name stands for (local or built-in name), or null.</summary>
        internal StyleDef FindStyle(string name)
        {
            StyleDef d;
            if (name != null && styles.TryGetValue(name, out d)) return d;
            foreach (var s in styles.Values) if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>The style of a paragraph's style name; an unknown name gets a style with Normal's formats.</summary>
        internal StyleDef StyleNamed(string name)
        {
            var d = FindStyle(name);
            if (d != null) return d;
            d = Normal.Copy();
            d.Id = Regex.Replace(name ?? "Style", @"[^\w]", "");
            d.Name = d.NameLocal = name;
            d.P.Style = name;
            styles[name] = d;
            return d;
        }

        /// <summary>The style that a Style value names: a WdBuiltinStyle number, a name, or a Style.</summary>
        internal StyleDef StyleOf(object v)
        {
            var st = v as Style;
            if (st != null) return st.def;
            var s = v as string;
            if (s != null)
            {
                var d = FindStyle(s);
                if (d == null) throw new COMException("Запрошенный элемент семейства не существует: стиль «" + s + "»");
                return d;
            }
            return BuiltIn(Arg.Int(v));
        }

        /// <summary>Brings a style of another document into this one when it is missing.</summary>
        internal void Adopt(Dictionary<string, StyleDef> from, string name)
        {
            StyleDef d;
            if (name == null || FindStyle(name) != null || !from.TryGetValue(name, out d)) return;
            styles[name] = d.Copy();
        }

        internal void CopyStyle(StyleDef def, ParaFormat p)
        {
            var s = def.P;
            p.Style = def.NameLocal; p.Alignment = s.Alignment; p.LineSpacingRule = s.LineSpacingRule; p.OutlineLevel = s.OutlineLevel;
            p.LeftIndent = s.LeftIndent; p.RightIndent = s.RightIndent; p.FirstLineIndent = s.FirstLineIndent;
            p.SpaceBefore = s.SpaceBefore; p.SpaceAfter = s.SpaceAfter; p.LineSpacing = s.LineSpacing;
            p.KeepWithNext = s.KeepWithNext; p.KeepTogether = s.KeepTogether; p.PageBreakBefore = s.PageBreakBefore;
            p.NumId = s.NumId; p.NumLevel = s.NumLevel;
        }

        /// <summary>A paragraph style on every paragraph [s, e) touches: its paragraph and character formats replace theirs.</summary>
        internal void ApplyStyle(Story st, int s, int e, StyleDef def)
        {
            st.ChangePara(s, e, p => CopyStyle(def, p));
            int first, last;
            st.ParaSpan(s, e, out first, out last);
            var f = def.F;
            st.Restyle(st.ParaStart(first), st.ParaEnd(last), c => ReferenceEquals(c.F, f) ? c : c.With(f));
        }
    }

    /// <summary>A table read from a file: its span and how many cells each row has.</summary>
    internal sealed class TableData
    {
        public Range range;
        public int[] cells;
    }
}
