using System.Runtime.Serialization;

namespace WindowCapture.Models
{
    /// <summary>
    /// Один источник списка литературы, как его присылает сервер: запись по ГОСТ и ссылка, если
    /// источник есть в сети. Сравнение — по ссылке на объект: так список различает две
    /// одинаковые записи.
    /// </summary>
    [DataContract]
    public class BibliographyEntry
    {
        /// <summary>Библиографическая запись.</summary>
        [DataMember(Name = "text")]
        public string Text { get; set; }

        /// <summary>Адрес источника или null.</summary>
        [DataMember(Name = "url")]
        public string Url { get; set; }
    }
}
