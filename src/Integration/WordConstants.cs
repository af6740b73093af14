namespace WindowCapture.Core
{
    /// <summary>
    /// Логические значения Word (MsoTriState): истина в COM — -1.
    /// </summary>
    public static class WdBool
    {
        public const int True = -1;
    }

    /// <summary>
    /// Виды историй документа Word (WdStoryType): основной текст — 1.
    /// </summary>
    public static class WdStory
    {
        public const int MainText = 1;
    }

    /// <summary>
    /// Виды разрывов Word (WdBreakType): разрыв страницы — 7.
    /// </summary>
    public static class WdBreakType
    {
        public const int PageBreak = 7;
    }
}
