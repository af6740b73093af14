using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WindowCapture.Models
{
    /// <summary>
    /// Result of analysis of an uploaded title page template.
    /// </summary>
    [DataContract]
    public class TitlePageTemplateAnalysis
    {
        /// <summary>Номер лабораторной работы.</summary>
        [DataMember(Name = "work_number")]
        public TitlePageSlot WorkNumber { get; set; }

        /// <summary>Учебная дисциплина.</summary>
        [DataMember(Name = "discipline")]
        public TitlePageSlot Discipline { get; set; }

        /// <summary>Тема работы.</summary>
        [DataMember(Name = "topic")]
        public TitlePageSlot Topic { get; set; }

        /// <summary>Студент.</summary>
        [DataMember(Name = "student")]
        public TitlePageSlot Student { get; set; }

        /// <summary>Группа.</summary>
        [DataMember(Name = "group")]
        public TitlePageSlot Group { get; set; }

        /// <summary>Преподаватель.</summary>
        [DataMember(Name = "teacher")]
        public TitlePageSlot Teacher { get; set; }

        /// <summary>Учебный год.</summary>
        [DataMember(Name = "year")]
        public TitlePageSlot Year { get; set; }

        /// <summary>Warnings — what could not be found or was guessed.</summary>
        [DataMember(Name = "warnings")]
        public List<string> Warnings { get; set; }

        public TitlePageTemplateAnalysis()
        {
            // This applies only to construction. A deserialized instance without "warnings" in its
            // data can have a null Warnings list.
            Warnings = new List<string>();
        }

        /// <summary>
        /// All fields as a collection for convenient enumeration.
        /// </summary>
        public IEnumerable<TitlePageField> Fields()
        {
            // The fixed keys and Russian labels, in this order, define the field list. Slots are
            // passed as they are, possibly null. Because this is an iterator, properties are read
            // when the sequence is enumerated, not when Fields() is called.
            yield return new TitlePageField("WORKNUMBER", "номер работы",  WorkNumber);
            yield return new TitlePageField("DISCIPLINE", "дисциплина",    Discipline);
            yield return new TitlePageField("TOPIC",      "тема",          Topic);
            yield return new TitlePageField("STUDENT",    "студент",       Student);
            yield return new TitlePageField("GROUP",      "группа",        Group);
            yield return new TitlePageField("TEACHER",    "преподаватель", Teacher);
            yield return new TitlePageField("YEAR",       "год",           Year);
        }

        /// <summary>
        /// How many slots were actually found.
        /// </summary>
        public int FoundCount()
        {
            // The result ranges from 0 to 7, one for each field yielded by Fields().
            int count = 0;
            foreach (TitlePageField field in Fields())
            {
                // A slot counts as found only if it is non-null and its Value has visible
                // characters. A null slot or a blank or whitespace-only value is not counted.
                if (field.Slot != null && !string.IsNullOrWhiteSpace(field.Slot.Value))
                    count++;
            }
            return count;
        }
    }
}
