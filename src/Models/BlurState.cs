namespace WindowCapture.Models
{
    /// <summary>
    /// What a highlight rectangle does to the picture: nothing, blur or motion blur, either
    /// inside the rectangle (hides its content) or outside it (softens the background).
    /// </summary>
    public enum BlurState
    {
        None,
        BlurInside,
        BlurOutside,
        MotionInside,
        MotionOutside
    }
}
