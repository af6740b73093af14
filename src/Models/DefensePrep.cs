using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WindowCapture.Models
{
    /// <summary>Подготовка к защите: текст доклада и вероятные вопросы.</summary>
    public class DefensePrep
    {
        /// <summary>Текст доклада.</summary>
        public string Speech;

        public List<DefenseQuestion> Questions = new List<DefenseQuestion>();

        /// <summary>Сервер счёл работу выпускной.</summary>
        public bool FinalWork;

        /// <summary>Слов в докладе.</summary>
        public int SpeechWords
        {
            get { return string.IsNullOrWhiteSpace(Speech) ? 0 : Regex.Matches(Speech, @"[\p{L}\d]+(?:[-'][\p{L}\d]+)*").Count; }
        }
    }
}
