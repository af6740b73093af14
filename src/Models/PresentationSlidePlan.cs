using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WindowCapture.Models
{
    /// <summary>Слайд презентации к защите — элемент «slides» ответа /v1/presentation.</summary>
    [DataContract]
    public class PresentationSlidePlan
    {
        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "bullets")]
        public List<string> Bullets { get; set; }

        /// <summary>Слова докладчика к слайду.</summary>
        [DataMember(Name = "notes")]
        public string Notes { get; set; }

        /// <summary>Порядковый номер рисунка работы для слайда, с 1; null — без рисунка.</summary>
        [DataMember(Name = "figure")]
        public int? Figure { get; set; }

        /// <summary>Номер рисунка, как он подписан в работе: «2.1»; null — без рисунка.</summary>
        [DataMember(Name = "figure_label")]
        public string FigureLabel { get; set; }
    }
}
