/*
 * Data contracts for document checking: a title page slot pairs a line with a value, a field links
 * a marker name and display name to its slot, and a fix carries a quote, a replacement and a note.
 * Serialized member names are lowercase.
 */
using System.Runtime.Serialization;

namespace WindowCapture.Models
{
    [DataContract]
    public class TitlePageSlot
    {
        [DataMember(Name = "line")] public string Line { get; set; }
        [DataMember(Name = "value")] public string Value { get; set; }
    }

    public sealed class TitlePageField
    {
        public string MarkerName { get; private set; }
        public string DisplayName { get; private set; }
        public TitlePageSlot Slot { get; private set; }

        /// <summary>
        /// Wraps the name in percent signs, so a marker name "X" gives "%X%".
        /// </summary>
        public string Marker { get { return "%" + MarkerName + "%"; } }

        public TitlePageField(string markerName, string displayName, TitlePageSlot slot)
        {
            MarkerName = markerName;
            DisplayName = displayName;
            Slot = slot;
        }
    }

    [DataContract]
    public class DocumentFix
    {
        [DataMember(Name = "quote")] public string Quote { get; set; }
        [DataMember(Name = "replacement")] public string Replacement { get; set; }
        [DataMember(Name = "note")] public string Note { get; set; }
    }
}
