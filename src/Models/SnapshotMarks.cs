using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace WindowCapture.Models
{
    /// <summary>
    /// Пометки записи истории снимков (marks.json): пока — рамка обрезки исходника.
    /// </summary>
    [DataContract]
    public class SnapshotMarks
    {
        /// <summary>Обрезка в пикселях исходника: x, y, ширина, высота.</summary>
        [DataMember]
        public int[] Crop;

        /// <summary>
        /// Пометки из текста marks.json. Пустой файл — запись без пометок; испорченный — исключение
        /// сериализатора, как у прочих файлов записи.
        /// </summary>
        public static SnapshotMarks FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new SnapshotMarks();
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var marks = new DataContractJsonSerializer(typeof(SnapshotMarks)).ReadObject(stream) as SnapshotMarks;
                if (marks == null) throw new InvalidDataException("Пометки снимка: пустой объект.");
                return marks;
            }
        }

        /// <summary>Значение перечисления по имени; пустое, чужое или неизвестное имя — fallback.</summary>
        public static T Parse<T>(string value, T fallback) where T : struct
        {
            T parsed;
            return !string.IsNullOrWhiteSpace(value) && Enum.TryParse(value.Trim(), true, out parsed)
                && Enum.IsDefined(typeof(T), parsed) ? parsed : fallback;
        }
    }
}
