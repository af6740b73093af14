using System;
using System.Drawing;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Тёмная палитра всех окон программы и радиусы скруглений.
    /// </summary>
    public static class Theme
    {
        /// <summary>Фон окна.</summary>
        public static readonly Color Panel = Color.FromArgb(28, 31, 37);
        /// <summary>Поле ввода, карточка, выпадающее меню: чуть светлее фона.</summary>
        public static readonly Color Field = Color.FromArgb(38, 42, 50);
        /// <summary>Строка или карточка под курсором.</summary>
        public static readonly Color Hover = Color.FromArgb(50, 55, 66);
        /// <summary>Подложка миниатюр: темнее фона окна.</summary>
        public static readonly Color Canvas = Color.FromArgb(20, 22, 28);
        /// <summary>Почти чёрный для полупрозрачных плашек поверх снимка.</summary>
        public static readonly Color Ink = Color.FromArgb(12, 14, 18);
        /// <summary>Разделители.</summary>
        public static readonly Color Line = Color.FromArgb(52, 57, 67);
        /// <summary>Обводка полей и окон.</summary>
        public static readonly Color Border = Color.FromArgb(64, 70, 82);

        public static readonly Color ButtonFill = Color.FromArgb(44, 49, 58);
        public static readonly Color ButtonHover = Color.FromArgb(58, 64, 76);
        public static readonly Color ButtonEdge = Color.FromArgb(72, 78, 91);

        /// <summary>Основной текст.</summary>
        public static readonly Color Text = Color.FromArgb(230, 233, 238);
        /// <summary>Подписи и пояснения.</summary>
        public static readonly Color Muted = Color.FromArgb(150, 157, 170);
        /// <summary>Недоступные пункты и самые тихие подписи.</summary>
        public static readonly Color Muted2 = Color.FromArgb(104, 111, 124);

        /// <summary>Акцент: ссылки, выделение, фокус.</summary>
        public static readonly Color Accent = Color.FromArgb(92, 158, 250);
        /// <summary>Заливка главной кнопки.</summary>
        public static readonly Color AccentButton = Color.FromArgb(54, 118, 230);
        /// <summary>Нажатая главная кнопка.</summary>
        public static readonly Color AccentDeep = Color.FromArgb(36, 90, 196);
        /// <summary>Обводка главной кнопки.</summary>
        public static readonly Color AccentEdge = Color.FromArgb(104, 160, 245);
        /// <summary>Текст на акцентной заливке.</summary>
        public static readonly Color OnAccent = Color.White;

        public static readonly Color Good = Color.FromArgb(82, 196, 130);
        public static readonly Color Warn = Color.FromArgb(236, 178, 76);
        public static readonly Color Danger = Color.FromArgb(236, 92, 92);
        /// <summary>Заливка кнопки удаления.</summary>
        public static readonly Color DangerButton = Color.FromArgb(196, 58, 58);

        /// <summary>Радиус скругления полей и кнопок, в пикселях экрана.</summary>
        public static int RadiusPx { get { return Dpi.Px(6); } }

        /// <summary>Радиус скругления крупных карточек, в пикселях экрана.</summary>
        public static int RadiusLargePx { get { return Dpi.Px(10); } }

        /// <summary>Тот же цвет с другой прозрачностью (0…255).</summary>
        public static Color Alpha(Color c, int alpha)
        {
            return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), c.R, c.G, c.B);
        }

        /// <summary>
        /// Linear blend of all four channels: t = 0 gives <paramref name="a"/>, t = 1 gives
        /// <paramref name="b"/>; t is clamped to that range.
        /// </summary>
        public static Color Mix(Color a, Color b, float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb(
                (int)Math.Round(a.A + (b.A - a.A) * t),
                (int)Math.Round(a.R + (b.R - a.R) * t),
                (int)Math.Round(a.G + (b.G - a.G) * t),
                (int)Math.Round(a.B + (b.B - a.B) * t));
        }

        /// <summary>Код цвета RRGGBB без решётки, например "5C9EFA".</summary>
        public static string ToHex(Color c)
        {
            return c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }
    }
}
