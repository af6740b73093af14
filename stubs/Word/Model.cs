// A plain stand-in for Microsoft Word (not Word): the characters, formats and stories behind its documents.
using System;
using System.Collections.Generic;
using System.Text;

namespace WordStandIn
{
    /// <summary>Character formatting. A stored instance is never changed; a change stores a copy.</summary>
    internal sealed class CharFormat
    {
        public const int ColorAuto = -16777216;
        public string Name = "Calibri";
        public float Size = 11f, Spacing;
        public bool Bold, Italic, AllCaps, SmallCaps;
        public int Color = ColorAuto, Underline, Highlight;
        public CharFormat Copy() { return (CharFormat)MemberwiseClone(); }
    }

    /// <summary>Paragraph formatting, held by the paragraph mark. Never changed once stored.</summary>
    internal sealed class ParaFormat
    {
        public string Style = "Обычный";
        public int Alignment, LineSpacingRule = 5, OutlineLevel = 10, NumId, NumLevel;
        public float LeftIndent, RightIndent, FirstLineIndent, SpaceBefore, SpaceAfter = 8f, LineSpacing = 12.95f;
        public bool KeepWithNext, KeepTogether, PageBreakBefore;
        public ParaFormat Copy() { return (ParaFormat)MemberwiseClone(); }
    }

    /// <summary>An inline picture: the image bytes and the size it is shown at, in points.</summary>
    internal sealed class Picture
    {
        public byte[] Data;
        public string Ext = "png", Title = "";
        public float Width, Height, BaseWidth, BaseHeight;
        public Picture Copy() { return (Picture)MemberwiseClone(); }
    }

    /// <summary>One character of a story. A paragraph mark carries its paragraph's format, a picture its image.</summary>
    internal sealed class Ch
    {
        public readonly char C;
        public readonly CharFormat F;
        public readonly ParaFormat P;
        public readonly Picture Pic;
        public Ch(char c, CharFormat f, ParaFormat p = null, Picture pic = null) { C = c; F = f; P = p; Pic = pic; }
        public Ch With(CharFormat f) { return new Ch(C, f, P, Pic); }
        public Ch With(ParaFormat p) { return new Ch(C, F, p, Pic); }
        public Ch With(Picture pic) { return new Ch(C, F, P, pic); }
    }

    /// <summary>
    /// A story (the main text, a header or a footer): its characters, the ranges that live on it and move with
    /// its edits, and its fields. Every change goes through InsertChars, DeleteChars or SetChars, which log the
    /// inverse step for Undo.
    /// </summary>
    internal sealed class Story
    {
        public readonly Document Doc;
        public readonly int Type;
        public List<Ch> Chars = new List<Ch>();
        public readonly List<Field> Fields = new List<Field>();
        readonly List<WeakReference> live = new List<WeakReference>();
        int pruneAt = 512;
        List<int> ends;
        int shape, endsShape = -1;

        /// <summary>Counts every edit of any story, so collections read before an edit are built again after it.</summary>
        internal static int Edits;

        public Story(Document doc, int type, Ch mark) { Doc = doc; Type = type; Chars.Add(mark); }

        public int Length { get { return Chars.Count; } }

        public string Slice(int s, int e)
        {
            s = Math.Max(0, s); e = Math.Min(Length, e);
            var sb = new StringBuilder(Math.Max(0, e - s));
            for (int i = s; i < e; i++) sb.Append(Chars[i].C);
            return sb.ToString();
        }

        public void Track(Range r)
        {
            live.Add(new WeakReference(r));
            if (live.Count > pruneAt)
            {
                live.RemoveAll(w => !w.IsAlive);
                pruneAt = Math.Max(512, live.Count * 2);
            }
        }

        /// <summary>Marks a change at pos; paragraph bounds are counted again only when marks may have moved.</summary>
        void Changed(int pos, bool marks)
        {
            Edits++;
            if (marks) shape++;
            if (Type == 1) Doc.Layout().Invalidate(pos);
        }

        /// <summary>After the characters were replaced wholesale (a file read, an undo).</summary>
        public void Reset() { Changed(0, true); }

        public void InsertChars(int at, List<Ch> items)
        {
            int n = items.Count;
            if (n == 0) return;
            Chars.InsertRange(at, items);
            Changed(at, true);
            foreach (var w in live)
            {
                var r = w.Target as Range;
                if (r == null) continue;
                if (r.start > at) r.start += n;
                if (r.end > at) r.end += n;
            }
            Doc.Log(this, 0, at, n, null);
        }

        public void DeleteChars(int s, int e, Field keep = null)
        {
            int n = e - s;
            if (n <= 0) return;
            var removed = Chars.GetRange(s, n);
            Fields.RemoveAll(f => f != keep && f.result.start >= s && f.result.end <= e && f.result.end > f.result.start);
            Chars.RemoveRange(s, n);
            Changed(s, true);
            foreach (var w in live)
            {
                var r = w.Target as Range;
                if (r == null) continue;
                r.start = r.start <= s ? r.start : r.start >= e ? r.start - n : s;
                r.end = r.end <= s ? r.end : r.end >= e ? r.end - n : s;
            }
            Doc.Log(this, 1, s, n, removed);
        }

        public void SetChars(int at, List<Ch> items)
        {
            var old = Chars.GetRange(at, items.Count);
            bool marks = false;
            for (int i = 0; i < items.Count; i++)
            {
                marks |= old[i].C != items[i].C && (old[i].C == '\r' || old[i].C == '\a' || items[i].C == '\r' || items[i].C == '\a');
                Chars[at + i] = items[i];
            }
            Changed(at, marks);
            Doc.Log(this, 2, at, items.Count, old);
        }

        /// <summary>Text never goes after the final paragraph mark.</summary>
        public int InsertPoint(int at) { return Math.Max(0, Math.Min(at, Length - 1)); }

        public List<Ch> Make(int at, string text, CharFormat f = null)
        {
            f = f ?? FormatAt(at);
            ParaFormat p = ParaAt(at);
            var list = new List<Ch>(text.Length);
            foreach (char c in text) list.Add(new Ch(c, f, c == '\r' ? p : null));
            return list;
        }

        public int Insert(int at, string text, CharFormat f = null)
        {
            at = InsertPoint(at);
            InsertChars(at, Make(at, text, f));
            return at;
        }

        /// <summary>Deletes [s, e), never the final paragraph mark.</summary>
        public void Delete(int s, int e)
        {
            s = Math.Max(0, s);
            e = Math.Min(e, Length - 1);
            DeleteChars(s, e);
        }

        /// <summary>Replaces the characters of [s, e) by what change makes of them; equal formats stay shared.</summary>
        public void Restyle(int s, int e, Func<Ch, Ch> change)
        {
            s = Math.Max(0, s); e = Math.Min(Length, e);
            if (e <= s) return;
            var list = new List<Ch>(e - s);
            bool any = false;
            for (int i = s; i < e; i++)
            {
                Ch c = Chars[i], n = change(c);
                any |= !ReferenceEquals(c, n);
                list.Add(n);
            }
            if (any) SetChars(s, list);
        }

        public void ChangeFont(int s, int e, Action<CharFormat> change)
        {
            var done = new Dictionary<CharFormat, CharFormat>();
            Restyle(s, e, c =>
            {
                CharFormat f;
                if (!done.TryGetValue(c.F, out f)) { f = c.F.Copy(); change(f); done[c.F] = f; }
                return c.With(f);
            });
        }

        /// <summary>Positions just past each paragraph (past "\r", or "\r\a" at a cell end).</summary>
        public List<int> Ends()
        {
            if (endsShape == shape) return ends;
            ends = new List<int>();
            for (int i = 0; i < Length; i++)
            {
                if (Chars[i].C != '\r') continue;
                if (i + 1 < Length && Chars[i + 1].C == '\a') i++;
                ends.Add(i + 1);
            }
            if (ends.Count == 0 || ends[ends.Count - 1] != Length) ends.Add(Length);
            endsShape = shape;
            return ends;
        }

        public int ParaCount { get { return Ends().Count; } }

        public int ParaIndex(int pos)
        {
            var e = Ends();
            int lo = 0, hi = e.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (e[mid] > pos) hi = mid; else lo = mid + 1;
            }
            return lo;
        }

        public int ParaStart(int i) { return i == 0 ? 0 : Ends()[i - 1]; }
        public int ParaEnd(int i) { return Ends()[i]; }

        /// <summary>Index of the paragraph mark of paragraph i.</summary>
        public int MarkOf(int i)
        {
            int e = Ends()[i] - 1;
            if (e > 0 && Chars[e].C == '\a' && Chars[e - 1].C == '\r') e--;
            return e;
        }

        public ParaFormat ParaAt(int pos) { return Chars[MarkOf(ParaIndex(pos))].P ?? Doc.Normal.P; }

        /// <summary>The format that text typed at pos takes: the character before, or after at a paragraph start.</summary>
        public CharFormat FormatAt(int pos)
        {
            if (pos > 0 && pos <= Length && Chars[pos - 1].C != '\r' && Chars[pos - 1].C != '\a') return Chars[pos - 1].F;
            return Chars[Math.Min(pos, Length - 1)].F;
        }

        /// <summary>Indices of the paragraphs that [s, e) touches; a collapsed range touches its own.</summary>
        public void ParaSpan(int s, int e, out int first, out int last)
        {
            first = ParaIndex(s);
            last = e > s ? ParaIndex(e - 1) : first;
        }

        /// <summary>Changes the format of every paragraph that [s, e) touches.</summary>
        public void ChangePara(int s, int e, Action<ParaFormat> change)
        {
            int first, last;
            ParaSpan(s, e, out first, out last);
            var done = new Dictionary<ParaFormat, ParaFormat>();
            for (int i = first; i <= last; i++)
            {
                int m = MarkOf(i);
                Ch c = Chars[m];
                ParaFormat from = c.P ?? Doc.Normal.P, to;
                if (!done.TryGetValue(from, out to)) { to = from.Copy(); change(to); done[from] = to; }
                if (!ReferenceEquals(to, c.P)) SetChars(m, new List<Ch> { c.With(to) });
            }
        }
    }

    /// <summary>The code of a field, read through its Text like Word's code range.</summary>
    public sealed class FieldCode
    {
        readonly Field owner;
        internal FieldCode(Field f) { owner = f; }
        public string Text { get { return " " + owner.code + " "; } set { owner.code = (value ?? "").Trim(); } }
    }

    /// <summary>A field: its code and the live range of its result in the story text.</summary>
    public sealed class Field
    {
        internal readonly Story story;
        internal readonly Range result;
        internal string code;

        internal Field(Story s, int start, int end, string code)
        {
            story = s; this.code = code.Trim();
            result = new Range(s, start, end);
        }

        internal string Kind
        {
            get
            {
                string c = code.TrimStart();
                int sp = c.IndexOfAny(new[] { ' ', '\t' });
                return (sp < 0 ? c : c.Substring(0, sp)).ToUpperInvariant();
            }
        }

        /// <summary>WdFieldType: TOC 13, SEQ 12, PAGE 33, NUMPAGES 26, REF 3, PAGEREF 37, HYPERLINK 88; others -1.</summary>
        public int Type
        {
            get
            {
                switch (Kind)
                {
                    case "TOC": return 13;
                    case "SEQ": return 12;
                    case "PAGE": return 33;
                    case "NUMPAGES": return 26;
                    case "REF": return 3;
                    case "PAGEREF": return 37;
                    case "HYPERLINK": return 88;
                    default: return -1;
                }
            }
        }

        public FieldCode Code { get { return new FieldCode(this); } }
        public Range Result { get { return new Range(story, result.start, result.end); } }

        public bool Update()
        {
            story.Doc.Touch();
            Refresh();
            return true;
        }

        internal void Refresh() { story.Doc.RefreshField(this); }

        /// <summary>Puts text in place of the result; paragraph marks in it take the given paragraph format.</summary>
        internal void SetResult(List<Ch> chars)
        {
            int s = result.start;
            if (result.Text == new string(chars.ConvertAll(c => c.C).ToArray())) return;
            story.DeleteChars(s, result.end, this);
            story.InsertChars(s, chars);
            result.start = s;
            result.end = s + chars.Count;
        }
    }
}
