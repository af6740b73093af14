using System.Runtime.Serialization;

namespace WindowCapture.Models
{
    /// <summary>
    /// Where one bibliography source is cited in the text: the source's place in
    /// the list and the paragraph that refers to it.
    /// </summary>
    [DataContract]
    public class BibliographyCitation
    {
        /// <summary>
        /// The short names fix the serialized keys, so renaming the properties keeps existing data
        /// readable.
        /// </summary>
        [DataMember(Name = "entry")]
        public int Entry { get; set; }

        [DataMember(Name = "paragraph")]
        public string Paragraph { get; set; }
    }
}
