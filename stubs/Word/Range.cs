// A plain stand-in for Microsoft Word (not Word): Range and Selection with their Font, ParagraphFormat, Style,
// ListFormat and Find.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace WordStandIn
{
    /// <summary>How the late-bound arguments arrive: Missing for left-out ones, bool or int for Word's booleans.</summary>
    internal static class Arg
    {
        public static bool Missing(object[] a, int i) { return a == null || i >= a.Length || a[i] == null || a[i] is Missing; }
        public static int Int(object[] a, int i, int dflt) { return Missing(a, i) ? dflt : Int(a[i]); }
        public static bool Bool(object[] a, int i, bool dflt) { return Missing(a, i) ? dflt : Bool(a[i]); }
        public static int Int(object v) { return v is bool ? ((bool)v ? -1 : 0) : Convert.ToInt32(v, CultureInfo.InvariantCulture); }
        public static float Float(object v) { return Convert.ToSingle(v, CultureInfo.InvariantCulture); }
        public static bool Bool(object v) { return v is bool ? (bool)v : Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0; }
        public static int Tri(bool v) { return v ? -1 : 0; }
    }

    /// <summary>A span [Start, End) of a story. It moves with the edits made before it, like Word's.</summary>
    public class Range
    {
        internal Story story;
        internal int start, end;
        Find find;

        internal Range(Story s, int a, int b)
        {
            story = s;
            start = Math.Max(0, Math.Min(a, s.Length));
            end = Math.Max(start, Math.Min(b, s.Length));
            s.Track(this);
        }

        internal Document Doc { get { return story.Doc; } }

        public int Start
        {
            get { return start; }
            set { start = Math.Max(0, Math.Min(value, story.Length)); if (end < start) end = start; }
        }

        public int End
        {
            get { return end; }
            set { end = Math.Max(0, Math.Min(value, story.Length)); if (start > end) start = end; }
        }

        public string Text
        {
            get { return story.Slice(start, end); }
            set
            {
                Doc.Touch();
                CharFormat f = start < end && story.Chars[start].C != '\r' ? story.Chars[start].F : null;
                story.Delete(start, end);
                string t = value ?? "";
                int p = story.Insert(start, t, f);
                start = p;
                end = p + t.Length;
            }
        }

        public int StoryType { get { return story.Type; } }
        public Document Document { get { return Doc; } }
        public Range Duplicate { get { return new Range(story, start, end); } }
        public Range FormattedText { get { return Duplicate; } set { Doc.Touch(); Paste(Clip.Of(value)); } }
        /// <summary>
        /// This always gives null here, so a loop that walks linked stories through NextStoryRange
        /// stops after the first one. In Word, the property gives the next story of the same type,
        /// and null only when no more are left.
        /// </summary>
        public Range NextStoryRange { get { return null; } }
        public Paragraphs Paragraphs { get { return new Paragraphs(this); } }
        public Words Words { get { return new Words(this); } }
        public Characters Characters { get { return new Characters(this); } }
        public Font Font { get { return new Font(this); } }
        public ParagraphFormat ParagraphFormat { get { return new ParagraphFormat(this); } }
        public ListFormat ListFormat { get { return new ListFormat(this); } }
        public PageSetup PageSetup { get { return Doc.pageSetup; } }
        public InlineShapes InlineShapes { get { return new InlineShapes(this); } }
        public Tables Tables { get { return new Tables(this); } }
        public Fields Fields { get { return new Fields(story, this); } }
        public OMaths OMaths { get { return new OMaths(this); } }
        public Find Find { get { return find ?? (find = new Find(this)); } }

        /// <summary>Word gives a metafile of the range; the stand-in gives the bytes of its first picture, or null.</summary>
        public byte[] EnhMetaFileBits
        {
            get
            {
                for (int i = start; i < end; i++) if (story.Chars[i].Pic != null) return story.Chars[i].Pic.Data;
                return null;
            }
        }

        /// <summary>The paragraph style of the first paragraph; set with a WdBuiltinStyle number, a name or a Style.</summary>
        public object Style
        {
            get { return new Style(Doc.StyleNamed(story.ParaAt(start).Style)); }
            set { Doc.Touch(); Doc.ApplyStyle(story, start, end, Doc.StyleOf(value)); }
        }

        /// <summary>WdCharacterCase: 0 lower, 1 upper, 2 title word, 4 title sentence, 5 toggle.</summary>
        public object Case
        {
            get
            {
                string t = Text;
                return t == t.ToUpperInvariant() ? 1 : t == t.ToLowerInvariant() ? 0 : 9999999;
            }
            set
            {
                int kind = Arg.Int(value);
                Doc.Touch();
                string t = Text;
                var sb = new StringBuilder(t.Length);
                for (int i = 0; i < t.Length; i++)
                {
                    char c = t[i];
                    bool wordStart = i == 0 || !char.IsLetterOrDigit(t[i - 1]);
                    bool sentenceStart = i == 0 || t.Substring(0, i).TrimEnd().EndsWith(".");
                    switch (kind)
                    {
                        case 0: c = char.ToLowerInvariant(c); break;
                        case 1: c = char.ToUpperInvariant(c); break;
                        case 2: c = wordStart ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c); break;
                        case 4: c = sentenceStart && wordStart ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c); break;
                        case 5: c = char.IsUpper(c) ? char.ToLowerInvariant(c) : char.ToUpperInvariant(c); break;
                    }
                    sb.Append(c);
                }
                int k = 0;
                story.Restyle(start, end, ch => new Ch(sb[k++], ch.F, ch.P, ch.Pic));
            }
        }

        /// <summary>WdInformation: 1 and 3 page of the end, 4 pages in the document, 6 distance from the page top, 12 inside a table.</summary>
        [IndexerName("Information")]
        public object this[int type]
        {
            get
            {
                bool main = story.Type == 1;
                Layout l = Doc.Layout();
                int at = end > start ? end - 1 : start;
                switch (type)
                {
                    case 1:
                    case 3: return main ? l.PageOf(at) : 1;
                    case 4: return l.Pages;
                    case 6: return main ? Doc.pageSetup.top + l.YOf(start) : 0f;
                    case 12: return main && Doc.TableAt(start) != null;
                    // Any WdInformation value other than 1, 3, 4, 6 and 12 throws here. Word
                    // answers many more, such as section numbers and whether the range is at the
                    // end of a row.
                    default: throw new ArgumentException("Information(" + type + ") в заменителе Word не поддерживается");
                }
            }
        }

        /// <summary>WdCollapseDirection: 1 start (default), 0 end; the end of a story stays before its final mark.</summary>
        public void Collapse(params object[] a)
        {
            if (Arg.Int(a, 0, 1) == 0) start = end; else end = start;
            if (start >= story.Length) start = end = story.Length - 1;
        }

        public void Select() { Doc.window.selection.MoveTo(story, start, end); }

        /// <summary>
        /// The arguments are ignored in this stub. Word's Delete takes a Unit and a Count. Here a
        /// non-empty range always loses all its text, and a collapsed one always loses the single
        /// character after it.
        /// </summary>
        public int Delete(params object[] a)
        {
            Doc.Touch();
            int s = start, e = end > start ? end : start + 1;
            int before = story.Length;
            story.Delete(s, e);
            return before - story.Length;
        }

        public void InsertBefore(string text)
        {
            Doc.Touch();
            text = text ?? "";
            int p = story.Insert(start, text);
            start = p;
            end = Math.Max(end, p + text.Length);
        }

        public void InsertAfter(string text)
        {
            Doc.Touch();
            text = text ?? "";
            int p = story.Insert(end, text);
            if (start > p) start = p;
            end = p + text.Length;
        }

        public void InsertParagraphAfter() { InsertAfter("\r"); }
        public void InsertParagraphBefore() { InsertBefore("\r"); }

        /// <summary>WdBreakType: 6 line break, 7 page break (others are taken as page breaks); the range is replaced.</summary>
        public void InsertBreak(params object[] a)
        {
            string brk = Arg.Int(a, 0, 7) == 6 ? "\v" : "\f";
            Text = brk;
            start = end;
        }

        /// <summary>WdStatistic: 0 words, 1 lines, 2 pages, 3 characters, 4 paragraphs, 5 characters with spaces.</summary>
        public int ComputeStatistics(int statistic)
        {
            string t = Text;
            switch (statistic)
            {
                case 0: return t.Split(new[] { ' ', '\r', '\t', '\v', '\f', '\a', '\u00A0' }, StringSplitOptions.RemoveEmptyEntries).Length;
                case 1: return story.Type == 1 ? Doc.Layout().Lines(start, end) : t.Split('\r').Length;
                case 2: return story.Type == 1 ? Doc.Layout().PageOf(Math.Max(start, end - 1)) - Doc.Layout().PageOf(start) + 1 : 1;
                case 3: int n = 0; foreach (char c in t) if (!char.IsWhiteSpace(c) && c != '\a') n++; return n;
                case 4: int f, l; story.ParaSpan(start, end, out f, out l); return l - f + 1;
                default: int m = 0; foreach (char c in t) if (c != '\r' && c != '\a' && c != '\f') m++; return m;
            }
        }

        /// <summary>
        /// The content goes to a clipboard field of the application object, not to the system
        /// clipboard as in Word. So only Paste and PasteAndFormat of this same application can see
        /// it.
        /// </summary>
        public void Copy() { Doc.app.clipboard = Clip.Of(this); }

        /// <summary>Puts copied content in place of this range, which then covers it.</summary>
        internal void Paste(Clip clip)
        {
            if (clip == null) return;
            int s = start;
            story.Delete(start, end);
            s = story.InsertPoint(s);
            var chars = new List<Ch>();
            foreach (Ch c in clip.Chars)
            {
                if (c.P != null) Doc.Adopt(clip.Styles, c.P.Style);
                chars.Add(c);
            }
            story.InsertChars(s, chars);
            foreach (var f in clip.Fields) story.Doc.AddField(story, s + f.Item1, s + f.Item2, f.Item3);
            start = s;
            end = s + chars.Count;
        }
    }

    /// <summary>Copied content: characters with their formats, the fields among them and the styles they name.</summary>
    internal sealed class Clip
    {
        public List<Ch> Chars;
        public List<Tuple<int, int, string>> Fields = new List<Tuple<int, int, string>>();
        public Dictionary<string, StyleDef> Styles;

        public static Clip Of(object value)
        {
            var r = value as Range;
            if (r == null) return null;
            var c = new Clip { Chars = r.story.Chars.GetRange(r.start, r.end - r.start), Styles = r.Doc.styles };
            foreach (var f in r.story.Fields)
                if (f.result.start >= r.start && f.result.end <= r.end)
                    c.Fields.Add(Tuple.Create(f.result.start - r.start, f.result.end - r.start, f.code));
            return c;
        }
    }

    /// <summary>The selection of a document window: a range that typing goes through.</summary>
    public class Selection : Range
    {
        internal CharFormat pending;

        internal Selection(Story s) : base(s, 0, 0) { }

        public Range Range { get { return new Range(story, start, end); } }

        internal void MoveTo(Story s, int a, int b)
        {
            if (s != story) { story = s; s.Track(this); }
            start = Math.Max(0, Math.Min(a, s.Length));
            end = Math.Max(start, Math.Min(b, s.Length));
            pending = null;
        }

        public void TypeText(string text)
        {
            Doc.Touch();
            text = text ?? "";
            story.Delete(start, end);
            int p = story.Insert(start, text, pending);
            start = end = p + text.Length;
        }

        public void TypeParagraph() { TypeText("\r"); }

        /// <summary>WdUnits 6 (story): moves to the start of the story.</summary>
        public int HomeKey(params object[] a)
        {
            int moved = start;
            start = end = 0;
            pending = null;
            return moved;
        }

        /// <summary>
        /// The paste type argument is ignored. The copied characters always keep the formats they
        /// had, and their styles are adopted. In Word, the WdRecoveryType argument chooses how the
        /// pasted formatting is treated.
        /// </summary>
        public void PasteAndFormat(params object[] a)
        {
            Doc.Touch();
            Paste(Doc.app.clipboard);
            start = end;
        }

        /// <summary>
        /// Label, Title, TitleAutoText, Position (0 above, 1 below), ExcludeLabel: the caption "Label N" with a
        /// SEQ field, and Title after it, goes into the selection's paragraph when it is empty, else into a new
        /// paragraph below or above it, in the caption style. The selection ends at the caption's end.
        /// </summary>
        public void InsertCaption(params object[] a)
        {
            string label = Convert.ToString(a[0]);
            if (!Doc.app.captionLabels.Has(label))
                throw new ArgumentException("Название «" + label + "» отсутствует в списке названий");
            string title = Arg.Missing(a, 1) ? "" : Convert.ToString(a[1]);
            bool above = Arg.Int(a, 3, 1) == 0, noLabel = Arg.Bool(a, 4, false);
            Doc.Touch();
            int pi = story.ParaIndex(start);
            int ps = story.ParaStart(pi), mark = story.MarkOf(pi);
            int at;
            if (mark == ps) at = ps;
            else if (above) { story.Insert(ps, "\r"); at = ps; }
            else { story.Insert(mark, "\r"); at = mark + 1; }
            StyleDef cap = Doc.BuiltIn(-35);
            story.ChangePara(at, at, p => Doc.CopyStyle(cap, p));
            string head = noLabel ? "" : label + " ";
            story.InsertChars(at, story.Make(at, head, cap.F));
            int seqAt = at + head.Length;
            Field seq = Doc.AddField(story, seqAt, seqAt, "SEQ " + label + " \\* ARABIC");
            seq.Refresh();
            int after = seq.result.end;
            story.InsertChars(after, story.Make(after, title, cap.F));
            start = end = after + title.Length;
            pending = null;
        }
    }

    /// <summary>The character format of a range (reads give 9999999 or "" where the range is mixed), or of a style.</summary>
    public class Font
    {
        readonly Range r;
        readonly StyleDef style;
        internal Font(Range r) { this.r = r; }
        internal Font(StyleDef s) { style = s; }

        object Get<T>(Func<CharFormat, T> pick, object mixed)
        {
            if (style != null) return pick(style.F);
            var sel = r as Selection;
            if (r.start == r.end)
                return pick(sel != null && sel.pending != null ? sel.pending : r.story.FormatAt(r.start));
            T first = pick(r.story.Chars[r.start].F);
            for (int i = r.start + 1; i < r.end; i++)
                if (!Equals(pick(r.story.Chars[i].F), first)) return mixed;
            return first;
        }

        void Set(Action<CharFormat> change)
        {
            if (style != null) { var f = style.F.Copy(); change(f); style.F = f; return; }
            r.Doc.Touch();
            if (r.start < r.end) { r.story.ChangeFont(r.start, r.end, change); return; }
            // An insertion point: what is typed next, and the mark of an empty paragraph.
            var sel = r as Selection;
            if (sel != null)
            {
                var f = (sel.pending ?? r.story.FormatAt(r.start)).Copy();
                change(f);
                sel.pending = f;
            }
            int pi = r.story.ParaIndex(r.start);
            int mark = r.story.MarkOf(pi);
            if (mark == r.story.ParaStart(pi)) r.story.ChangeFont(mark, mark + 1, change);
        }

        public string Name { get { return (string)Get(f => f.Name, ""); } set { Set(f => f.Name = value); } }
        public object Size { get { return Get(f => f.Size, 9999999f); } set { float v = Arg.Float(value); Set(f => f.Size = v); } }
        public object Bold { get { return Get(f => Arg.Tri(f.Bold), 9999999); } set { bool v = Arg.Bool(value); Set(f => f.Bold = v); } }
        public object Italic { get { return Get(f => Arg.Tri(f.Italic), 9999999); } set { bool v = Arg.Bool(value); Set(f => f.Italic = v); } }
        public object AllCaps { get { return Get(f => Arg.Tri(f.AllCaps), 9999999); } set { bool v = Arg.Bool(value); Set(f => f.AllCaps = v); } }
        public object SmallCaps { get { return Get(f => Arg.Tri(f.SmallCaps), 9999999); } set { bool v = Arg.Bool(value); Set(f => f.SmallCaps = v); } }
        public object Color { get { return Get(f => f.Color, 9999999); } set { int v = Arg.Int(value); Set(f => f.Color = v); } }
        public object Underline { get { return Get(f => f.Underline, 9999999); } set { int v = Arg.Int(value); Set(f => f.Underline = v); } }
        public object Spacing { get { return Get(f => f.Spacing, 9999999f); } set { float v = Arg.Float(value); Set(f => f.Spacing = v); } }
    }

    /// <summary>
    /// The paragraph format of a range's paragraphs (reads give 9999999 where they differ), or of a style.
    /// Word's booleans read as -1 and 0. Line spacing is in points; rule 0 single, 1 one and a half,
    /// 2 double, 3 at least, 4 exactly, 5 multiple.
    /// </summary>
    public class ParagraphFormat
    {
        readonly Range r;
        readonly StyleDef style;
        internal ParagraphFormat(Range r) { this.r = r; }
        internal ParagraphFormat(StyleDef s) { style = s; }

        object Get<T>(Func<ParaFormat, T> pick, object mixed)
        {
            if (style != null) return pick(style.P);
            int first, last;
            r.story.ParaSpan(r.start, r.end, out first, out last);
            T v = pick(r.story.Chars[r.story.MarkOf(first)].P ?? r.Doc.Normal.P);
            for (int i = first + 1; i <= last; i++)
                if (!Equals(pick(r.story.Chars[r.story.MarkOf(i)].P ?? r.Doc.Normal.P), v)) return mixed;
            return v;
        }

        void Set(Action<ParaFormat> change)
        {
            if (style != null) { var p = style.P.Copy(); change(p); style.P = p; return; }
            r.Doc.Touch();
            r.story.ChangePara(r.start, r.end, change);
        }

        public object Alignment { get { return Get(p => p.Alignment, 9999999); } set { int v = Arg.Int(value); Set(p => p.Alignment = v); } }
        public object LeftIndent { get { return Get(p => p.LeftIndent, 9999999f); } set { float v = Arg.Float(value); Set(p => p.LeftIndent = v); } }
        public object RightIndent { get { return Get(p => p.RightIndent, 9999999f); } set { float v = Arg.Float(value); Set(p => p.RightIndent = v); } }
        public object FirstLineIndent { get { return Get(p => p.FirstLineIndent, 9999999f); } set { float v = Arg.Float(value); Set(p => p.FirstLineIndent = v); } }
        public object SpaceBefore { get { return Get(p => p.SpaceBefore, 9999999f); } set { float v = Arg.Float(value); Set(p => p.SpaceBefore = v); } }
        public object SpaceAfter { get { return Get(p => p.SpaceAfter, 9999999f); } set { float v = Arg.Float(value); Set(p => p.SpaceAfter = v); } }
        public object KeepWithNext { get { return Get(p => Arg.Tri(p.KeepWithNext), 9999999); } set { bool v = Arg.Bool(value); Set(p => p.KeepWithNext = v); } }
        public object KeepTogether { get { return Get(p => Arg.Tri(p.KeepTogether), 9999999); } set { bool v = Arg.Bool(value); Set(p => p.KeepTogether = v); } }
        public object PageBreakBefore { get { return Get(p => Arg.Tri(p.PageBreakBefore), 9999999); } set { bool v = Arg.Bool(value); Set(p => p.PageBreakBefore = v); } }
        public object OutlineLevel { get { return Get(p => p.OutlineLevel, 9999999); } set { int v = Arg.Int(value); Set(p => p.OutlineLevel = v); } }

        public object LineSpacing
        {
            get { return Get(p => p.LineSpacing, 9999999f); }
            set { float v = Arg.Float(value); Set(p => { p.LineSpacing = v; if (p.LineSpacingRule < 3) p.LineSpacingRule = 5; }); }
        }

        public object LineSpacingRule
        {
            get { return Get(p => p.LineSpacingRule, 9999999); }
            set
            {
                int v = Arg.Int(value);
                Set(p => { p.LineSpacingRule = v; if (v < 3) p.LineSpacing = 12f * (1 + v * 0.5f); });
            }
        }
    }

    /// <summary>A paragraph style as a range reports it.</summary>
    public class Style
    {
        internal readonly StyleDef def;
        internal Style(StyleDef d) { def = d; }
        public string NameLocal { get { return def.NameLocal; } }
        public ParagraphFormat ParagraphFormat { get { return new ParagraphFormat(def); } }
        public Font Font { get { return new Font(def); } }
        public override string ToString() { return def.NameLocal; }
    }

    /// <summary>List numbering of a range's first paragraph: ListType 0 none, 2 bullets, 3 numbers.</summary>
    public class ListFormat
    {
        readonly Range r;
        internal ListFormat(Range r) { this.r = r; }

        ParaFormat First { get { return r.story.ParaAt(r.start); } }

        public int ListType
        {
            get
            {
                var p = First;
                if (p.NumId == 0) return 0;
                return r.Doc.numbering.Format(p.NumId, p.NumLevel) == "bullet" ? 2 : 3;
            }
        }

        public int ListValue { get { return First.NumId == 0 ? 0 : Counters()[First.NumLevel]; } }

        public string ListString
        {
            get
            {
                var p = First;
                if (p.NumId == 0) return "";
                var n = r.Doc.numbering;
                if (n.Format(p.NumId, p.NumLevel) == "bullet") return "•";
                int[] c = Counters();
                string text = n.Text(p.NumId, p.NumLevel);
                for (int k = 0; k < 9; k++) text = text.Replace("%" + (k + 1), c[k].ToString(CultureInfo.InvariantCulture));
                return text;
            }
        }

        /// <summary>The list counters at the first paragraph, counted from the document start.</summary>
        int[] Counters()
        {
            var p = First;
            var c = new int[9];
            int upto = r.story.ParaIndex(r.start);
            for (int i = 0; i <= upto; i++)
            {
                var q = r.story.Chars[r.story.MarkOf(i)].P;
                if (q == null || q.NumId != p.NumId) continue;
                int lvl = Math.Max(0, Math.Min(8, q.NumLevel));
                c[lvl] = c[lvl] == 0 ? r.Doc.numbering.StartOf(q.NumId, lvl) : c[lvl] + 1;
                for (int k = lvl + 1; k < 9; k++) c[k] = 0;
            }
            return c;
        }

        public void RemoveNumbers(params object[] a)
        {
            r.Doc.Touch();
            r.story.ChangePara(r.start, r.end, p => { p.NumId = 0; p.NumLevel = 0; });
        }
    }

    /// <summary>The replacement side of a Find.</summary>
    public class Replacement
    {
        public string Text { get; set; } = "";
        /// <summary>
        /// This is an empty body. Replacement holds no formatting in this stub, so there is nothing
        /// to clear. In Word, this clears the character and paragraph formatting set for the
        /// replacement.
        /// </summary>
        public void ClearFormatting() { }
    }

    /// <summary>Font criteria of a Find: the font name.</summary>
    public class FindFont
    {
        public string Name { get; set; }
    }

    /// <summary>Paragraph criteria of a Find: the outline level.</summary>
    public class FindParagraphFormat
    {
        public object OutlineLevel { get; set; }
    }

    /// <summary>
    /// Find and replace on a range, by text (codes ^^, ^p, ^~, ^t) and/or by format (paragraph style, font
    /// name, outline level, highlight). A hit narrows the range to the match. A collapsed range searches on to
    /// the story's end (or start, backwards); Wrap 1 continues from the other end. Wildcards are not supported.
    /// </summary>
    public class Find
    {
        readonly Range r;
        StyleDef style;
        internal Find(Range r) { this.r = r; }

        public string Text { get; set; } = "";
        public Replacement Replacement { get; } = new Replacement();
        public object Forward { get; set; } = true;
        public object Wrap { get; set; } = 0;
        public object MatchCase { get; set; } = false;
        public object MatchWholeWord { get; set; } = false;
        /// <summary>
        /// This is stored but never read. Execute also never reads its own MatchWildcards,
        /// MatchSoundsLike and MatchAllWordForms arguments (indexes 3 to 5). Text such as "?" or
        /// "*" is therefore always matched literally, where Word would treat it as a pattern.
        /// </summary>
        public object MatchWildcards { get; set; } = false;
        public object Format { get; set; } = false;
        public object Highlight { get; set; } = 9999999;
        public FindFont Font { get; private set; } = new FindFont();
        public FindParagraphFormat ParagraphFormat { get; private set; } = new FindParagraphFormat();

        public object Style
        {
            get { return style == null ? null : new Style(style); }
            set { style = r.Doc.StyleOf(value); }
        }

        public void ClearFormatting()
        {
            style = null;
            Font = new FindFont();
            ParagraphFormat = new FindParagraphFormat();
            Highlight = 9999999;
        }

        static string Decode(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '^' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                // Only ^p, ^t, ^~ and ^^ are decoded. Any other caret code gives just the
                // character after the caret, so "^l" searches for "l". In Word, ^l stands for a
                // manual line break and ^m for a manual page break.
                sb.Append(c == 'p' ? '\r' : c == 't' ? '\t' : c == '~' ? '\u001E' : c == '^' ? '^' : c);
            }
            return sb.ToString();
        }

        bool HasCriteria { get { return style != null || Font.Name != null || ParagraphFormat.OutlineLevel != null || Arg.Int(Highlight) != 9999999; } }

        bool Fits(int i)
        {
            var st = r.story;
            if (style != null || ParagraphFormat.OutlineLevel != null)
            {
                var p = st.ParaAt(i);
                if (style != null && !string.Equals(p.Style, style.NameLocal, StringComparison.OrdinalIgnoreCase)) return false;
                if (ParagraphFormat.OutlineLevel != null && p.OutlineLevel != Arg.Int(ParagraphFormat.OutlineLevel)) return false;
            }
            var f = st.Chars[i].F;
            if (Font.Name != null && !string.Equals(f.Name, Font.Name, StringComparison.OrdinalIgnoreCase)) return false;
            int h = Arg.Int(Highlight);
            if (h != 9999999 && (h != 0) != (f.Highlight != 0)) return false;
            return true;
        }

        /// <summary>
        /// FindText, MatchCase, MatchWholeWord, MatchWildcards, MatchSoundsLike, MatchAllWordForms, Forward, Wrap,
        /// Format, ReplaceWith, Replace (0 none, 1 one, 2 all); a left-out argument takes the property.
        /// </summary>
        public object Execute(params object[] a)
        {
            string text = Decode(Arg.Missing(a, 0) ? Text ?? "" : Convert.ToString(a[0]));
            bool matchCase = Arg.Missing(a, 1) ? Arg.Bool(MatchCase) : Arg.Bool(a[1]);
            bool whole = Arg.Missing(a, 2) ? Arg.Bool(MatchWholeWord) : Arg.Bool(a[2]);
            bool forward = Arg.Missing(a, 6) ? Arg.Bool(Forward) : Arg.Bool(a[6]);
            int wrap = Arg.Missing(a, 7) ? Arg.Int(Wrap) : Arg.Int(a[7]);
            bool format = (Arg.Missing(a, 8) ? Arg.Bool(Format) : Arg.Bool(a[8])) || text.Length == 0;
            string with = Decode(Arg.Missing(a, 9) ? Replacement.Text ?? "" : Convert.ToString(a[9]));
            int replace = Arg.Int(a, 10, 0);
            bool useFormat = format && HasCriteria;
            if (text.Length == 0 && !useFormat) return false;

            var st = r.story;
            int from, to;
            if (r.start == r.end) { from = forward ? r.start : 0; to = forward ? st.Length : r.start; }
            else { from = r.start; to = r.end; }

            // Replace all works only inside the range, or from a collapsed range to one end of the
            // story, and it ignores Wrap. In Word, wrapping to continue through the whole document
            // can apply to a replace-all as well.
            if (replace == 2)
            {
                bool any = false;
                var scope = new Range(st, from, to);
                int pos = scope.start;
                int[] hit;
                while ((hit = Search(pos, scope.end, text, matchCase, whole, useFormat, true)) != null)
                {
                    if (!any) r.Doc.Touch();
                    any = true;
                    pos = hit[0] + Replace(hit[0], hit[1], with);
                    if (hit[1] == hit[0] && with.Length == 0) pos++;
                }
                return any;
            }

            int[] found = Search(from, to, text, matchCase, whole, useFormat, forward);
            if (found == null && wrap == 1)
                found = forward ? Search(0, from, text, matchCase, whole, useFormat, true)
                                : Search(to, st.Length, text, matchCase, whole, useFormat, false);
            if (found == null) return false;
            // A hit here moves the range itself, even when it is the Selection. For a Selection,
            // pending typing format is kept rather than cleared, unlike MoveTo.
            r.start = found[0];
            r.end = found[1];
            if (replace == 1)
            {
                r.Doc.Touch();
                r.end = found[0] + Replace(found[0], found[1], with);
                r.start = found[0];
            }
            return true;
        }

        /// <summary>Puts the replacement in place of [s, e) in the format of the match's first character; the
        /// story's final mark stays when both end with a paragraph mark; a paragraph mark put in place of one keeps
        /// that paragraph's format, as in Word. Gives the length now taken.</summary>
        int Replace(int s, int e, string with)
        {
            var st = r.story;
            CharFormat f = s < st.Length ? st.Chars[s].F : null;
            if (e == st.Length && e > s && st.Chars[e - 1].C == '\r' && with.EndsWith("\r")) { e--; with = with.Substring(0, with.Length - 1); }
            Ch mark = null;
            for (int i = s; i < e; i++) if (st.Chars[i].C == '\r') mark = st.Chars[i];
            st.Delete(s, e);
            var put = st.Make(s, with, f);
            if (mark != null) for (int i = 0; i < put.Count; i++) if (put[i].C == '\r') put[i] = put[i].With(mark.P);
            st.InsertChars(s, put);
            return with.Length;
        }

        int[] Search(int from, int to, string text, bool matchCase, bool whole, bool useFormat, bool forward)
        {
            var st = r.story;
            from = Math.Max(0, from); to = Math.Min(st.Length, to);
            if (to <= from) return null;
            if (text.Length == 0)
            {
                if (forward)
                {
                    for (int i = from; i < to; i++)
                        if (Fits(i)) { int e = i; while (e < to && Fits(e)) e++; return new[] { i, e }; }
                }
                else
                {
                    for (int i = to - 1; i >= from; i--)
                        if (Fits(i)) { int s = i; while (s > from && Fits(s - 1)) s--; return new[] { s, i + 1 }; }
                }
                return null;
            }
            string hay = st.Slice(from, to);
            var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int at = forward ? hay.IndexOf(text, cmp) : hay.LastIndexOf(text, cmp);
            while (at >= 0)
            {
                int s = from + at, e = s + text.Length;
                bool ok = !whole || ((s == 0 || !char.IsLetterOrDigit(st.Chars[s - 1].C)) && (e >= st.Length || !char.IsLetterOrDigit(st.Chars[e].C)));
                if (ok && useFormat) for (int i = s; i < e && ok; i++) ok = Fits(i);
                if (ok) return new[] { s, e };
                at = forward ? (at + 1 < hay.Length ? hay.IndexOf(text, at + 1, cmp) : -1)
                             : (at + text.Length - 2 >= 0 ? hay.LastIndexOf(text, at + text.Length - 2, cmp) : -1);
            }
            return null;
        }
    }
}
