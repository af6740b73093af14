using System;
using WindowCapture.Models;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Масштаб размеров разметки. Аннотации рисуются в пикселях снимка, а настройки задают
    /// толщины, размеры маркеров и шрифтов для ширины <see cref="Settings.ReferenceResolution"/>;
    /// на снимке другой ширины они растут или уменьшаются в той же пропорции, как и радиус
    /// размытия (<see cref="HighlightRect.GetScaledBlurRadius"/>).
    /// </summary>
    public static class AnnotationScale
    {
        /// <summary>
        /// Ширина снимка, который сейчас размечается; ставит холст редактора, когда получает
        /// снимок. 0 — снимка нет, размеры берутся как есть.
        /// </summary>
        public static int ImageWidth;

        /// <summary>Например, 4 px при эталоне 1920 на снимке шириной 3840 дают 8.</summary>
        public static float Px(float v)
        {
            int reference = Settings.ReferenceResolution;
            if (ImageWidth <= 0 || reference <= 0) return v;
            return v * ImageWidth / reference;
        }

        /// <summary>Целый вариант, с округлением до ближайшего.</summary>
        public static int Px(int v)
        {
            return (int)Math.Round(Px((float)v), MidpointRounding.AwayFromZero);
        }
    }
}
