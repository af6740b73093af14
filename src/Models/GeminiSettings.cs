using System.Runtime.Serialization;

namespace WindowCapture.Integration
{
    /// <summary>
    /// Как снимок и текст уходят модели на описание: предел стороны картинки, качество JPEG и
    /// сколько знаков предыдущего текста идёт контекстом. Хранится в <see cref="Models.TitlePageData"/>.
    /// </summary>
    [DataContract]
    public class GeminiSettings
    {
        /// <summary>Большая сторона снимка в пикселях; больше — уменьшается, 0 — не уменьшать.</summary>
        [DataMember] public int ImageMaxSide { get; set; }

        /// <summary>Качество JPEG, 1–100.</summary>
        [DataMember] public int ImageJpegQuality { get; set; }

        /// <summary>Знаков текста перед рисунком, отправляемых контекстом (последние).</summary>
        [DataMember] public int ContextCharLimit { get; set; }

        public GeminiSettings() { Defaults(); }

        // DataContractJsonSerializer не вызывает конструктор: поле, которого нет в файле,
        // получает значение по умолчанию отсюда, а не ноль.
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) { Defaults(); }

        private void Defaults()
        {
            ImageMaxSide = 1920;
            ImageJpegQuality = 85;
            ContextCharLimit = 1200;
        }
    }
}
