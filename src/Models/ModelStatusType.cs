namespace WindowCapture.Models
{
    /// <summary>
    /// Состояние модели в <see cref="ModelStatus"/>; пока оно не известно — Unknown.
    /// </summary>
    public enum ModelStatusType
    {
        Unknown
    }
}
