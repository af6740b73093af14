namespace WindowCapture.UI
{
    /// <summary>Окно Word для значка Autoformat: по классу главного окна его находят на экране.</summary>
    internal static class WordBadge
    {
        /// <summary>Класс главного окна Word.</summary>
        public const string WordClass = "OpusApp";
    }
}
