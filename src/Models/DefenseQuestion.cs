using System.Runtime.Serialization;

namespace WindowCapture.Models
{
    /// <summary>Вопрос комиссии к защите и набросок ответа — элемент «questions» ответа /v1/defense.</summary>
    [DataContract]
    public class DefenseQuestion
    {
        [DataMember(Name = "question")]
        public string Question { get; set; }

        [DataMember(Name = "answer")]
        public string Answer { get; set; }
    }
}
