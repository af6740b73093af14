using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WindowCapture.Models
{
    // The source list, ready to insert
    public class BibliographyResult
    {
        // Decodes HTML entities (twice, for double-escaped text), replaces control characters
        // and line separators with spaces and collapses runs of whitespace.
        internal static string PlainText(string text)
        {
            string t = text ?? "";
            // Decoding stops after two passes or once no '&' is left, so "&amp;amp;" becomes "&",
            // while triple-escaped text keeps one level of escaping.
            for (int i = 0; i < 2 && t.IndexOf('&') >= 0; i++) t = System.Net.WebUtility.HtmlDecode(t);
            t = Regex.Replace(t, @"[\x00-\x1F\x7F\u2028\u2029]", " ");
            // Runs only after control characters become spaces, so a line break between words
            // leaves a single space.
            return Regex.Replace(t, @"\s{2,}", " ").Trim();
        }

        public List<BibliographyEntry> Entries = new List<BibliographyEntry>();
        public List<BibliographyCitation> Citations = new List<BibliographyCitation>();
        public List<string> Queries = new List<string>();

        // Copy only the citations whose source survived the filters.
        public static BibliographyResult From(List<BibliographyEntry> entries, List<BibliographyCitation> citations, List<string> queries)
        {
            BibliographyResult result = new BibliographyResult();
            Dictionary<int, int> map = new Dictionary<int, int>();
            if (entries != null)
                for (int i = 0; i < entries.Count; i++)
                {
                    BibliographyEntry entry = entries[i];
                    if (entry == null || string.IsNullOrWhiteSpace(entry.Text)) continue;
                    entry.Text = PlainText(entry.Text);
                    // Entries are renumbered by position among the kept ones; e.g. with input 0
                    // blank, inputs 1 and 2 become 0 and 1, and citations are remapped through
                    // this map.
                    map[i] = result.Entries.Count;
                    result.Entries.Add(entry);
                }
            if (citations != null)
                foreach (BibliographyCitation citation in citations)
                {
                    if (citation == null || string.IsNullOrWhiteSpace(citation.Paragraph)) continue;
                    int number;
                    // A citation whose entry index was skipped or never existed has no key here
                    // and is dropped rather than pointing at the wrong source.
                    if (!map.TryGetValue(citation.Entry, out number)) continue;
                    result.Citations.Add(new BibliographyCitation { Entry = number, Paragraph = citation.Paragraph });
                }
            if (queries != null)
                foreach (string query in queries) if (!string.IsNullOrWhiteSpace(query)) result.Queries.Add(query.Trim());
            return result;
        }
    }

    public static class BibliographyResultExtensions
    {
        // The same list with sources left out; citations pointing at an entry that was
        // removed are left out too (they would otherwise read "[3]" with no source behind it).
        public static BibliographyResult Without(this BibliographyResult found, System.Collections.Generic.ICollection<BibliographyEntry> dropped)
        {
            BibliographyResult result = new BibliographyResult();
            Dictionary<int, int> map = new Dictionary<int, int>();
            for (int i = 0; i < found.Entries.Count; i++)
            {
                // Contains uses the collection's equality, which for these entries is reference
                // equality unless BibliographyEntry overrides Equals.
                if (dropped != null && dropped.Contains(found.Entries[i])) continue;
                map[i] = result.Entries.Count;
                result.Entries.Add(found.Entries[i]);
            }
            foreach (BibliographyCitation citation in found.Citations)
            {
                if (citation == null) continue;
                int number;
                if (!map.TryGetValue(citation.Entry, out number)) continue;
                result.Citations.Add(new BibliographyCitation { Entry = number, Paragraph = citation.Paragraph });
            }
            result.Queries.AddRange(found.Queries);
            return result;
        }
    }

    // What will be written into the document: new sources continue the existing numbering,
    // sources already in the list are marked as duplicates and not written again.
    public class BibliographyPlan
    {
        public class Item
        {
            public BibliographyEntry Entry;
            public int Number;
            public bool Duplicate;
            public int Citations;
        }

        public List<Item> Items = new List<Item>();
        public bool SectionExists;
        public string SectionHeading;
        public int ExistingEntries;
        public bool BeforeAppendix;
        public int CitationsPlaced;
        public int CitationsMissed;

        public int NewCount { get { int n = 0; foreach (Item i in Items) if (!i.Duplicate) n++; return n; } }

        // The numbers the list will end up with if the sources in dropped are left out.
        // New items are renumbered in order from the lowest new number; dropped ones get 0.
        public Dictionary<Item, int> NumbersWithout(ICollection<Item> dropped)
        {
            Dictionary<Item, int> numbers = new Dictionary<Item, int>();
            // If every item is a duplicate, next stays at int.MaxValue but is never used, because
            // the second loop adds nothing.
            int next = int.MaxValue;
            Item item;
            // Duplicates keep their existing numbers, so only new items decide where renumbering
            // starts; e.g. new items 8, 9, 10 with 9 dropped become 8 and 9.
            foreach (Item found in Items) { item = found; if (!item.Duplicate) next = Math.Min(next, item.Number); }
            foreach (Item found in Items)
            {
                item = found;
                if (item.Duplicate) continue;
                // Dropped items return 0 and do not advance next, so the later items close the
                // gap.
                numbers[item] = (dropped != null && dropped.Contains(item)) ? 0 : next++;
            }
            return numbers;
        }

        // Same question for the rows: the dropped items' entries, plus the entries of
        // duplicates that carry the same number as a dropped item.
        public List<BibliographyEntry> EntriesToDrop(ICollection<Item> dropped)
        {
            HashSet<int> numbers = new HashSet<int>();
            List<BibliographyEntry> rows = new List<BibliographyEntry>();
            Item item;
            // dropped must not be null here, unlike in NumbersWithout.
            foreach (Item found in dropped) { item = found; numbers.Add(item.Number); rows.Add(item.Entry); }
            foreach (Item found in Items)
            {
                item = found;
                // A duplicate that shares a number with a dropped item is the same source, so its
                // row goes too; the Contains check stops one entry from being listed twice.
                if (item.Duplicate && numbers.Contains(item.Number) && !rows.Contains(item.Entry)) rows.Add(item.Entry);
            }
            return rows;
        }

        /// <summary>
        /// Everything that is not new counts as a duplicate.
        /// </summary>
        public int DuplicateCount { get { return Items.Count - NewCount; } }

        public string ToText()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(SectionExists
                ? "Дописываю в «" + SectionHeading + "» после " + ExistingEntries + " имеющихся записей.\r\n\r\n"
                : "В работе нет списка источников — будет создан раздел «СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ» " + (BeforeAppendix ? "перед приложениями" : "в конце работы") + ".\r\n\r\n");

            Item item;
            string url;
            foreach (Item found in Items)
            {
                item = found;
                if (item.Duplicate) continue;
                builder.Append(item.Number).Append(". ").Append(item.Entry.Text).Append("\r\n");
                url = item.Entry.Url;
                // The URL gets its own line only when the entry text does not already contain it,
                // compared without regard to case.
                if (!string.IsNullOrEmpty(url) && (item.Entry.Text ?? "").IndexOf(url, StringComparison.OrdinalIgnoreCase) < 0)
                    builder.Append("    ").Append(url).Append("\r\n");
                // Items with no placed citation are flagged so the user sees sources that nothing
                // in the text refers to.
                if (item.Citations == 0) builder.Append("    (без ссылки в тексте)\r\n");
                builder.Append("\r\n");
            }
            if (DuplicateCount > 0)
            {
                builder.Append("Уже есть в списке — не дописываются:\r\n");
                foreach (Item found in Items)
                {
                    item = found;
                    if (item.Duplicate) builder.Append("  • ").Append(Short(item.Entry.Text)).Append(" — № ").Append(item.Number).Append("\r\n");
                }
                builder.Append("\r\n");
            }
            builder.Append("Ссылок [N] в тексте работы будет расставлено: ").Append(CitationsPlaced);
            if (CitationsMissed > 0) builder.Append(" (ещё ").Append(CitationsMissed).Append(" — абзац не найден, запись останется без ссылки)");
            builder.Append(".\r\nПроверьте, что источники подходят к работе: подобраны по каталогам по теме, а не прочитаны вами.");
            return builder.ToString();
        }

        private static string Short(string value)
        {
            value = (value ?? "").Trim();
            // Cuts to 70 characters plus an ellipsis so each duplicate fits on one line of the
            // summary.
            return value.Length > 70 ? value.Substring(0, 70) + "…" : value;
        }
    }
}
