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

        /// <summary>Ключ Gemini API для режима своего ключа; пусто — режим не настроен.</summary>
        [DataMember] public string ApiKey { get; set; }

        /// <summary>Основная модель и запасная, к которой идёт запрос при отказе основной.</summary>
        [DataMember] public string Model { get; set; }
        [DataMember] public string FallbackModel { get; set; }

        /// <summary>Адрес Gemini API (без /v1beta).</summary>
        [DataMember] public string Endpoint { get; set; }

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
            ApiKey = "";
            Model = "gemini-2.5-flash";
            FallbackModel = "gemini-2.0-flash";
            Endpoint = "https://generativelanguage.googleapis.com";
        }
    }
}
