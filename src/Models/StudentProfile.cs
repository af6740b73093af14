/*
 * Defines two serializable models, a student's name parts with group and a course record; only the
 * DataMember properties are stored. The computed properties are recalculated from those strings on
 * each read and accept null or blank fields, with ShortName built on Initials.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WindowCapture.Models
{
    [DataContract]
    public sealed class StudentProfile
    {
        [DataMember] public string LastName   { get; set; }
        [DataMember] public string FirstName  { get; set; }
        [DataMember] public string MiddleName { get; set; }
        [DataMember] public string Group      { get; set; }

        public bool IsEmpty
        {
            // A profile counts as empty only by its last name, even if first name or group are
            // filled.
            get { return string.IsNullOrWhiteSpace(LastName); }
        }

        // Инициалы: "И.И." (только из заполненных полей)
        public string Initials
        {
            get
            {
                var parts = "";
                if (!string.IsNullOrWhiteSpace(FirstName))
                    parts += FirstName.Trim().Substring(0, 1).ToUpperInvariant() + ".";
                if (!string.IsNullOrWhiteSpace(MiddleName))
                    parts += MiddleName.Trim().Substring(0, 1).ToUpperInvariant() + ".";
                return parts;
            }
        }

        // Краткое имя: "Иванов И.И."
        public string ShortName
        {
            get
            {
                // A null last name becomes "", so the result can be just "И.И." or an empty
                // string.
                var res = (LastName ?? "").Trim();
                var inits = Initials;
                if (inits.Length > 0) res += " " + inits;
                return res;
            }
        }

        // Полное ФИО: всё заполненное через пробел
        public string FullName
        {
            get
            {
                var parts = new List<string>();
                // Blank parts are skipped, so no double spaces appear; all three blank gives "".
                foreach (var p in new[] { LastName, FirstName, MiddleName })
                    if (!string.IsNullOrWhiteSpace(p)) parts.Add(p.Trim());
                return string.Join(" ", parts.ToArray());
            }
        }
    }

    [DataContract]
    public sealed class Course
    {
        [DataMember] public string Id                { get; set; }
        [DataMember] public string Name              { get; set; }
        [DataMember] public string Short             { get; set; }
        [DataMember] public string Teacher           { get; set; }
        [DataMember] public string TemplateId        { get; set; }
        [DataMember] public string TitleTemplatePath { get; set; }
        [DataMember] public string NamingRule        { get; set; }
        [DataMember] public string Folder            { get; set; }
        [DataMember] public string Created           { get; set; }

        public string ShortOrName
        {
            get
            {
                // Short is used only when it has non-space content; otherwise the trimmed Name is
                // returned, or "" when Name is null.
                return !string.IsNullOrWhiteSpace(Short)
                    ? Short.Trim()
                    : (Name ?? "").Trim();
            }
        }
    }
}
