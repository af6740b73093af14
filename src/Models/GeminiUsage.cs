using System.Threading;
using WindowCapture.App;

namespace WindowCapture.Integration
{
    /// <summary>Сколько картинок и байт ушло модели за сеанс — для журнала.</summary>
    public static class GeminiUsage
    {
        private static long images, bytes;

        /// <summary>Учитывает одну отправленную картинку (снимок или вырез из-под пометок).</summary>
        public static void AddImageBytes(int length)
        {
            long count = Interlocked.Increment(ref images);
            long total = Interlocked.Add(ref bytes, length);
            PerformanceLogger.Event("описание", "картинка {0} КБ; за сеанс {1} шт., {2} КБ",
                (length + 1023) / 1024, count, (total + 1023) / 1024);
        }
    }
}
