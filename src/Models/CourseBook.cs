using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WindowCapture.Models
{
    /// <summary>
    /// Книга курса — содержимое courses.json (<see cref="CourseStore"/>): профиль студента,
    /// дисциплины, папка учёбы, пункт Проводника и правила сдачи.
    /// </summary>
    [DataContract]
    public class CourseBook
    {
        [DataMember] public List<Course> Courses { get; set; }
        [DataMember] public StudentProfile Profile { get; set; }

        /// <summary>Папка учёбы, заданная человеком; null — <see cref="CourseStore.DefaultRoot"/>.</summary>
        [DataMember] public string RootFolder { get; set; }

        /// <summary>Пункт «Новая работа» в меню папок Проводника.</summary>
        [DataMember] public bool ShellMenu { get; set; }

        [DataMember] public bool SubmitDocx { get; set; }
        [DataMember] public bool SubmitPdf { get; set; }

        /// <summary>Имя файла на сдачу латиницей.</summary>
        [DataMember] public bool NamingLatin { get; set; }

        /// <summary>Пробелы внутри значений имени не заменять на «_».</summary>
        [DataMember] public bool NamingKeepSpaces { get; set; }

        /// <summary>Общее правило имени; null — правило по умолчанию для вида работы.</summary>
        [DataMember] public string NamingRule { get; set; }

        /// <summary>Предел размера файла на сдачу в МБ; 0 — предел по умолчанию.</summary>
        [DataMember] public int SubmitLimitMb { get; set; }

        /// <summary>Файл есть, но не прочитан: запись книги запрещена. Не хранится.</summary>
        public bool Unreadable { get; set; }

        /// <summary>Куда отложена копия испорченного courses.json, или null. Не хранится.</summary>
        public string DamagedCopy { get; set; }

        /// <summary>Папка учёбы: заданная или по умолчанию.</summary>
        public string Root
        {
            get { return string.IsNullOrWhiteSpace(RootFolder) ? CourseStore.DefaultRoot : RootFolder.Trim(); }
        }

        /// <summary>
        /// Приводит книгу к виду, который ждут читатели: списки и профиль есть, пустых записей
        /// нет, у каждой дисциплины есть ID, пустое правило — null.
        /// </summary>
        public void Normalize()
        {
            if (Courses == null) Courses = new List<Course>();
            Courses.RemoveAll(c => c == null);
            foreach (Course c in Courses)
                if (string.IsNullOrWhiteSpace(c.Id)) c.Id = CourseStore.NewId() + "_" + Guid.NewGuid().ToString("N").Substring(0, 4);
            if (Profile == null) Profile = new StudentProfile();
            if (string.IsNullOrWhiteSpace(RootFolder)) RootFolder = null;
            if (string.IsNullOrWhiteSpace(NamingRule)) NamingRule = null;
        }

        /// <summary>Дисциплина по ID, а нет такого — по краткому или полному названию без учёта регистра.</summary>
        public Course Find(string course)
        {
            if (string.IsNullOrWhiteSpace(course) || Courses == null) return null;
            string key = course.Trim();
            return Courses.Find(c => c != null && c.Id == key)
                ?? Courses.Find(c => c != null && string.Equals((c.Short ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase))
                ?? Courses.Find(c => c != null && string.Equals((c.Name ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Правило имени: своё у дисциплины, иначе общее, иначе по умолчанию для вида работы.</summary>
        public string EffectiveNamingRule(Course course, WorkKind kind)
        {
            if (course != null && !string.IsNullOrWhiteSpace(course.NamingRule)) return course.NamingRule;
            if (!string.IsNullOrWhiteSpace(NamingRule)) return NamingRule;
            return CourseStore.DefaultNamingRuleFor(kind);
        }
    }
}
