/*
 * Holds a set of document formatting requirements that round-trip through JSON with DataContract
 * serialization, and renders them as Russian-language text. Every requirement is nullable or a
 * list, so null means the source gave no value for it. Normalize turns placeholder answers such as
 * "n/a", "-" or Russian equivalents into null and strips them from the lists. FilledCount and
 * HasRequirements then tell whether anything usable is left, while Summary builds a one-line
 * digest and Details a bulleted list using the private formatting helpers. The static Current and
 * SetCurrent route the active template through TemplateStore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace WindowCapture.Models
{
    [DataContract]
    public class FormatTemplate
    {
        /// <summary>
        /// Identity and display fields; Name is cleaned by Normalize, Id is never touched by any
        /// method here.
        /// </summary>
        private string id;
        [DataMember(Name = "id")] public string Id { get { return id; } set { id = value; } }
        private string name;
        [DataMember(Name = "name")] public string Name { get { return name; } set { name = value; } }
        private string font;
        [DataMember(Name = "font")] public string Font { get { return font; } set { font = value; } }

        /// <summary>
        /// Numeric requirements; the suffix gives the unit that Details prints after the value (пт,
        /// см, мм), while LineSpacing is shown without a unit.
        /// </summary>
        private float? bodySizePt;
        [DataMember(Name = "body_size_pt")] public float? BodySizePt { get { return bodySizePt; } set { bodySizePt = value; } }
        private float? captionSizePt;
        [DataMember(Name = "caption_size_pt")] public float? CaptionSizePt { get { return captionSizePt; } set { captionSizePt = value; } }
        private float? lineSpacing;
        [DataMember(Name = "line_spacing")] public float? LineSpacing { get { return lineSpacing; } set { lineSpacing = value; } }
        private float? firstLineIndentCm;
        [DataMember(Name = "first_line_indent_cm")] public float? FirstLineIndentCm { get { return firstLineIndentCm; } set { firstLineIndentCm = value; } }
        private float? marginLeftMm;
        [DataMember(Name = "margin_left_mm")] public float? MarginLeftMm { get { return marginLeftMm; } set { marginLeftMm = value; } }
        private float? marginRightMm;
        [DataMember(Name = "margin_right_mm")] public float? MarginRightMm { get { return marginRightMm; } set { marginRightMm = value; } }
        private float? marginTopMm;
        [DataMember(Name = "margin_top_mm")] public float? MarginTopMm { get { return marginTopMm; } set { marginTopMm = value; } }
        private float? marginBottomMm;
        [DataMember(Name = "margin_bottom_mm")] public float? MarginBottomMm { get { return marginBottomMm; } set { marginBottomMm = value; } }
        private float? headingSizePt;
        [DataMember(Name = "heading_size_pt")] public float? HeadingSizePt { get { return headingSizePt; } set { headingSizePt = value; } }
        private bool? headingBold;
        [DataMember(Name = "heading_bold")] public bool? HeadingBold { get { return headingBold; } set { headingBold = value; } }
        private bool? headingNewPage;
        [DataMember(Name = "heading_new_page")] public bool? HeadingNewPage { get { return headingNewPage; } set { headingNewPage = value; } }
        private bool? headingNumbered;
        [DataMember(Name = "heading_numbered")] public bool? HeadingNumbered { get { return headingNumbered; } set { headingNumbered = value; } }

        /// <summary>
        /// Caption texts are patterns whose placeholders Sample fills in, and the position and
        /// align values only have an effect in Place when they exactly match "below", "above",
        /// "center" or "left".
        /// </summary>
        private string figureCaption;
        [DataMember(Name = "figure_caption")] public string FigureCaption { get { return figureCaption; } set { figureCaption = value; } }
        private string figureCaptionPosition;
        [DataMember(Name = "figure_caption_position")] public string FigureCaptionPosition { get { return figureCaptionPosition; } set { figureCaptionPosition = value; } }
        private string figureCaptionAlign;
        [DataMember(Name = "figure_caption_align")] public string FigureCaptionAlign { get { return figureCaptionAlign; } set { figureCaptionAlign = value; } }
        private string tableCaption;
        [DataMember(Name = "table_caption")] public string TableCaption { get { return tableCaption; } set { tableCaption = value; } }
        private string tableCaptionPosition;
        [DataMember(Name = "table_caption_position")] public string TableCaptionPosition { get { return tableCaptionPosition; } set { tableCaptionPosition = value; } }

        private bool? pageNumbers;
        [DataMember(Name = "page_numbers")] public bool? PageNumbers { get { return pageNumbers; } set { pageNumbers = value; } }
        private string pageNumberPosition;
        [DataMember(Name = "page_number_position")] public string PageNumberPosition { get { return pageNumberPosition; } set { pageNumberPosition = value; } }
        private bool? firstPageNumbered;
        [DataMember(Name = "first_page_numbered")] public bool? FirstPageNumbered { get { return firstPageNumbered; } set { firstPageNumbered = value; } }

        /// <summary>
        /// Lists are never left null by the constructor, by deserialization or by Normalize, so
        /// callers may read Count without a null check.
        /// </summary>
        private int? minPages;
        [DataMember(Name = "min_pages")] public int? MinPages { get { return minPages; } set { minPages = value; } }
        private List<string> sections;
        [DataMember(Name = "sections")] public List<string> Sections { get { return sections; } set { sections = value; } }
        private List<string> unnumberedSections;
        [DataMember(Name = "unnumbered_sections")] public List<string> UnnumberedSections { get { return unnumberedSections; } set { unnumberedSections = value; } }
        private List<string> notes;
        [DataMember(Name = "notes")] public List<string> Notes { get { return notes; } set { notes = value; } }

        /// <summary>
        /// ParsedAt is stored and serialized as is; no method here parses or cleans it.
        /// </summary>
        private string sourceFile;
        [DataMember(Name = "source_file")] public string SourceFile { get { return sourceFile; } set { sourceFile = value; } }
        private string parsedAt;
        [DataMember(Name = "parsed_at")] public string ParsedAt { get { return parsedAt; } set { parsedAt = value; } }

        /// <summary>
        /// DataContractJsonSerializer does not run the constructor, so without this hook any list
        /// missing from the JSON would stay null. It runs before members are read, so lists present
        /// in the JSON replace these empty ones.
        /// </summary>
        [OnDeserializing]
        private void Defaults(StreamingContext ctx)
        {
            this.Sections = new List<string>();
            this.UnnumberedSections = new List<string>();
            this.Notes = new List<string>();
        }

        public FormatTemplate()
        {
            this.Sections = new List<string>();
            this.UnnumberedSections = new List<string>();
            this.Notes = new List<string>();
        }

        /// <summary>
        /// Compared after IsEmptyWord lowercases and trims its input, which is why only lowercase
        /// forms are listed; ToLowerInvariant also lowercases the Cyrillic entries.
        /// </summary>
        private static readonly string[] EmptyWords = new string[] {
            "null", "none", "nil", "nan", "undefined", "n/a", "na", "-", "—", "–",
            "нет", "не указано", "не указан", "не задано", "не задан", "отсутствует",
            "неизвестно", "без изменений", "как есть", "н/д"
        };

        /// <summary>
        /// Null, empty or whitespace-only input counts as empty. For the rest, surrounding
        /// whitespace comes off first, then dots, straight quotes and guillemets, so "«N/A.»"
        /// becomes "n/a" and matches. Only whole-value matches count: "none yet" is kept.
        /// </summary>
        private static bool IsEmptyWord(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            string x = value.Trim().Trim('.', '"', '«', '»').ToLowerInvariant();
            foreach (string z in EmptyWords) if (x == z) return true;
            return false;
        }

        /// <summary>
        /// Returns null for placeholder words, otherwise the value with outer whitespace removed
        /// but its inner text and case unchanged.
        /// </summary>
        private static string Clean(string value)
        {
            return IsEmptyWord(value) ? null : value.Trim();
        }

        /// <summary>
        /// Accepts a cleaned name of 2 to 64 characters that has at least one letter and otherwise
        /// only digits, spaces, hyphens, dots, apostrophes and plus signs. "Times New Roman"
        /// passes; "14" fails for lacking a letter, and "Arial, 14" fails on the comma.
        /// </summary>
        public static bool IsUsableFontName(string value)
        {
            string x = Clean(value);
            if (x == null || x.Length < 2 || x.Length > 64) return false;
            bool letter = false;
            foreach (char c in x)
            {
                if (char.IsLetter(c)) letter = true;
                else if (!char.IsDigit(c) && c != ' ' && c != '-' && c != '.' && c != '\'' && c != '+') return false;
            }
            return letter;
        }

        /// <summary>
        /// Only the string and list members are cleaned here; the nullable numbers and flags keep
        /// whatever was loaded. An unusable font name becomes null instead of being kept as text.
        /// </summary>
        public void Normalize()
        {
            this.Name = Clean(this.Name);
            this.Font = IsUsableFontName(this.Font) ? Clean(this.Font) : null;
            this.FigureCaption = Clean(this.FigureCaption);
            this.FigureCaptionPosition = Clean(this.FigureCaptionPosition);
            this.FigureCaptionAlign = Clean(this.FigureCaptionAlign);
            this.TableCaption = Clean(this.TableCaption);
            this.TableCaptionPosition = Clean(this.TableCaptionPosition);
            this.PageNumberPosition = Clean(this.PageNumberPosition);
            this.SourceFile = Clean(this.SourceFile);
            // Each list is replaced by a new one, so a null list becomes empty and placeholder
            // entries are dropped.
            this.Sections = CleanList(this.Sections);
            this.UnnumberedSections = CleanList(this.UnnumberedSections);
            this.Notes = CleanList(this.Notes);
        }

        /// <summary>
        /// Builds a fresh list holding the cleaned, non-placeholder items in their original order;
        /// duplicates are kept.
        /// </summary>
        private static List<string> CleanList(List<string> items)
        {
            List<string> x = new List<string>();
            if (items != null) foreach (string s in items) { string c = Clean(s); if (c != null) x.Add(c); }
            return x;
        }

        /// <summary>
        /// Because FilledCount ignores sections, notes and caption positions, a template holding
        /// only those reports no requirements.
        /// </summary>
        public bool HasRequirements { get { return this.FilledCount > 0; } }

        /// <summary>
        /// Counts 19 specific requirements, one each for font, the eight numeric sizes and margins,
        /// the three heading flags, the two caption texts, the three page-number settings and the
        /// page minimum. Names, source file, caption position and alignment, and the three lists
        /// are not counted.
        /// </summary>
        public int FilledCount
        {
            get
            {
                int n = 0;
                if (!string.IsNullOrEmpty(this.Font)) n++;
                if (this.BodySizePt != null) n++;
                if (this.CaptionSizePt != null) n++;
                if (this.LineSpacing != null) n++;
                if (this.FirstLineIndentCm != null) n++;
                if (this.MarginLeftMm != null) n++;
                if (this.MarginRightMm != null) n++;
                if (this.MarginTopMm != null) n++;
                if (this.MarginBottomMm != null) n++;
                if (this.HeadingSizePt != null) n++;
                if (this.HeadingBold != null) n++;
                if (this.HeadingNewPage != null) n++;
                if (this.HeadingNumbered != null) n++;
                if (!string.IsNullOrEmpty(this.FigureCaption)) n++;
                if (!string.IsNullOrEmpty(this.TableCaption)) n++;
                if (this.PageNumbers != null) n++;
                if (!string.IsNullOrEmpty(this.PageNumberPosition)) n++;
                if (this.FirstPageNumbered != null) n++;
                if (this.MinPages != null) n++;
                return n;
            }
        }

        /// <summary>
        /// Uses Num, so decimals keep a dot. With font "Times New Roman", size 14, spacing 1.5,
        /// margins 30 and 15 and five sections the result is "Times New Roman 14, интервал 1.5,
        /// поля 30/15, разделов: 5". Margins appear only when both left and right are set.
        /// </summary>
        public string Summary()
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(this.Font) || this.BodySizePt != null)
            {
                // A size without a font still needs a leading word, so a fixed Russian phrase
                // stands in for the font name.
                sb.Append(this.Font ?? "шрифт как есть");
                if (this.BodySizePt != null) sb.Append(' ').Append(Num(this.BodySizePt.Value));
            }
            if (this.LineSpacing != null) sb.Append(sb.Length > 0 ? ", интервал " : "интервал ").Append(Num(this.LineSpacing.Value));
            if (this.MarginLeftMm != null && this.MarginRightMm != null) sb.Append(", поля ").Append(Num(this.MarginLeftMm.Value)).Append('/').Append(Num(this.MarginRightMm.Value));
            if (this.Sections != null && this.Sections.Count > 0) sb.Append(", разделов: ").Append(this.Sections.Count);
            return sb.Length > 0 ? sb.ToString() : "требований не найдено";
        }

        /// <summary>
        /// Each present requirement becomes one line; the lines are joined with "\n• " and the
        /// first gets its own bullet, so every line reads as a bullet item. With nothing present
        /// the same fallback text as Summary is returned.
        /// </summary>
        public string Details()
        {
            List<string> lines = new List<string>();
            if (!string.IsNullOrEmpty(this.Font) || this.BodySizePt != null)
                lines.Add("Шрифт: " + Join(this.Font, this.BodySizePt != null ? Ru(this.BodySizePt.Value) + " пт" : null));
            if (this.LineSpacing != null) lines.Add("Междустрочный интервал: " + Ru(this.LineSpacing.Value));
            if (this.FirstLineIndentCm != null) lines.Add("Абзацный отступ: " + Ru(this.FirstLineIndentCm.Value) + " см");
            List<string> m = new List<string>();
            if (this.MarginLeftMm != null) m.Add("левое " + Ru(this.MarginLeftMm.Value));
            if (this.MarginRightMm != null) m.Add("правое " + Ru(this.MarginRightMm.Value));
            if (this.MarginTopMm != null) m.Add("верхнее " + Ru(this.MarginTopMm.Value));
            if (this.MarginBottomMm != null) m.Add("нижнее " + Ru(this.MarginBottomMm.Value));
            if (m.Count > 0) lines.Add("Поля: " + string.Join(", ", m.ToArray()) + " мм");
            List<string> h = new List<string>();
            if (this.HeadingSizePt != null) h.Add(Ru(this.HeadingSizePt.Value) + " пт");
            if (this.HeadingBold != null) h.Add(this.HeadingBold.Value ? "полужирные" : "не полужирные");
            if (this.HeadingNewPage != null) h.Add(this.HeadingNewPage.Value ? "с новой страницы" : "без новой страницы");
            if (this.HeadingNumbered != null) h.Add(this.HeadingNumbered.Value ? "с нумерацией" : "без нумерации");
            if (h.Count > 0) lines.Add("Заголовки: " + string.Join(", ", h.ToArray()));
            if (!string.IsNullOrEmpty(this.FigureCaption)) lines.Add("Подпись рисунка: «" + Sample(this.FigureCaption) + "»" + Place(this.FigureCaptionPosition, this.FigureCaptionAlign, "рисунком"));
            if (!string.IsNullOrEmpty(this.TableCaption)) lines.Add("Подпись таблицы: «" + Sample(this.TableCaption) + "»" + Place(this.TableCaptionPosition, null, "таблицей"));
            if (this.CaptionSizePt != null) lines.Add("Кегль подписей: " + Ru(this.CaptionSizePt.Value) + " пт");
            // An explicit false gives a single "not set" line; otherwise any of the three
            // page-number settings produces a line listing position and first-page rule, or just
            // "set" when only PageNumbers is true.
            if (this.PageNumbers == false) lines.Add("Номера страниц: не ставятся");
            else if (this.PageNumbers == true || !string.IsNullOrEmpty(this.PageNumberPosition) || this.FirstPageNumbered != null)
            {
                List<string> n = new List<string>();
                if (!string.IsNullOrEmpty(this.PageNumberPosition)) n.Add(Position(this.PageNumberPosition));
                if (this.FirstPageNumbered != null) n.Add(this.FirstPageNumbered.Value ? "на первой странице тоже" : "на первой странице не ставится");
                lines.Add("Номера страниц: " + (n.Count > 0 ? string.Join(", ", n.ToArray()) : "ставятся"));
            }
            if (this.MinPages != null) lines.Add("Объём: не меньше " + this.MinPages.Value + " стр.");
            if (this.Sections != null && this.Sections.Count > 0) lines.Add("Разделы: " + string.Join(", ", this.Sections.ToArray()));
            // At most the first four notes are shown; a note over 140 characters is cut to its
            // first 139, trailing whitespace removed, and an ellipsis added.
            if (this.Notes != null) for (int i = 0; i < this.Notes.Count && i < 4; i++) if (!string.IsNullOrEmpty(this.Notes[i])) lines.Add(this.Notes[i].Length > 140 ? this.Notes[i].Substring(0, 139).TrimEnd() + "…" : this.Notes[i]);
            return lines.Count > 0 ? "• " + string.Join("\n• ", lines.ToArray()) : "требований не найдено";
        }

        /// <summary>
        /// Fills placeholders with example values, so "Рисунок {N} – {название}" shows as "Рисунок
        /// 1 – Название". Matching is exact and case-sensitive except for the listed variants.
        /// </summary>
        private static string Sample(string pattern)
        {
            return pattern.Replace("{N}", "1").Replace("{n}", "1").Replace("{название}", "Название").Replace("{Название}", "Название");
        }

        /// <summary>
        /// Returns text with a leading ", " so it can be appended straight after the quoted
        /// caption, or an empty string when neither value is recognised.
        /// </summary>
        private static string Place(string position, string align, string what)
        {
            List<string> x = new List<string>();
            if (position == "below") x.Add("под " + what);
            else if (position == "above") x.Add("над " + what);
            if (align == "center") x.Add("по центру");
            else if (align == "left") x.Add("по левому краю");
            return x.Count > 0 ? ", " + string.Join(", ", x.ToArray()) : "";
        }

        /// <summary>
        /// Joins two optional parts with ", ", dropping whichever is empty; two empty parts give
        /// "".
        /// </summary>
        private static string Join(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return b ?? "";
            return string.IsNullOrEmpty(b) ? a : a + ", " + b;
        }

        /// <summary>
        /// Russian decimal style: 1.25 comes out as "1,25".
        /// </summary>
        private static string Ru(float v) { return Num(v).Replace('.', ','); }

        /// <summary>
        /// Matches by substring, so "bottom-center" gives "внизу по центру". "top" wins over
        /// "bottom" and "right" over "left" if both appear, and an unrecognised value is returned
        /// unchanged.
        /// </summary>
        private static string Position(string value)
        {
            string p = value.Trim().ToLowerInvariant();
            string v = p.Contains("top") ? "вверху" : p.Contains("bottom") ? "внизу" : "";
            string h = p.Contains("right") ? "справа" : p.Contains("left") ? "слева" : p.Contains("center") ? "по центру" : "";
            string x = (v + " " + h).Trim();
            return x.Length > 0 ? x : value;
        }

        /// <summary>
        /// Whole values print without decimals, 14 as "14"; others are rounded to at most two
        /// places with a dot, 1.333 as "1.33".
        /// </summary>
        private static string Num(float v) { return v == (int)v ? ((int)v).ToString(CultureInfo.InvariantCulture) : v.ToString("0.##", CultureInfo.InvariantCulture); }

        public static FormatTemplate Current { get { return TemplateStore.Selected(); } }

        /// <summary>
        /// A null template passes an empty string to TemplateStore.Select; any other template is
        /// handed to TemplateStore.Add.
        /// </summary>
        public static void SetCurrent(FormatTemplate t)
        {
            if (t == null) TemplateStore.Select(""); else TemplateStore.Add(t);
        }
    }
}
