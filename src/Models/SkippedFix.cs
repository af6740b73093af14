using System.Runtime.Serialization;

namespace WindowCapture.Models
{
    /// <summary>
    /// A fix that cannot be applied by replacing text.
    /// </summary>
    [DataContract]
    public class SkippedFix
    {
        /// <summary>
        /// The data member names "issue" and "why" are the serialized keys. Renaming the properties
        /// does not change the contract.
        /// </summary>
        [DataMember(Name = "issue")]
        public string Issue { get; set; }

        [DataMember(Name = "why")]
        public string Why { get; set; }

        public SkippedFix()
        {
        }
    }
}
