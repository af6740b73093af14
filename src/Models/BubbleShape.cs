namespace WindowCapture.Models
{
    /// <summary>
    /// Outline of a comment bubble; CommentBubble.CycleShape steps RoundedRect → Oval → Rectangle.
    /// </summary>
    public enum BubbleShape
    {
        RoundedRect,
        Rectangle,
        Oval
    }
}
