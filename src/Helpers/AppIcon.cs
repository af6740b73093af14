using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Значок окон программы и общий вход для каждого нового окна. Значок — простая
    /// заготовка, собранная в коде: квадрат акцентного цвета 32×32 без рисунка.
    /// </summary>
    public static class AppIcon
    {
        private const int Side = 32;
        private static Icon instance;

        /// <summary>Общий значок; создаётся один раз и не освобождается.</summary>
        public static Icon Instance
        {
            get
            {
                if (instance == null)
                {
                    try { instance = Build(); }
                    catch (Exception ex) { App.PerformanceLogger.Error("окна", "значок программы", ex); }
                }
                return instance;
            }
        }

        /// <summary>Ставит окну значок программы и волну появления (<see cref="WindowReveal"/>).</summary>
        public static void Apply(Form form)
        {
            if (form == null) return;
            Icon icon = Instance;
            if (icon != null) form.Icon = icon;
            WindowReveal.Attach(form);
        }

        /// <summary>
        /// An .ico file in memory: one 32×32 32-bit image (BGRA rows bottom-up, then an all-zero
        /// AND mask), which Icon reads on every runtime.
        /// </summary>
        private static Icon Build()
        {
            Color fill = Theme.Accent;
            int pixels = Side * Side * 4, mask = Side * 4;   // mask rows: 32 bits, already 4-byte aligned
            int image = 40 + pixels + mask;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // ICONDIR: reserved, type 1 (icon), one image.
                w.Write((short)0); w.Write((short)1); w.Write((short)1);
                // ICONDIRENTRY: size, no palette, planes, bit count, data size, data offset.
                w.Write((byte)Side); w.Write((byte)Side); w.Write((byte)0); w.Write((byte)0);
                w.Write((short)1); w.Write((short)32); w.Write(image); w.Write(6 + 16);
                // BITMAPINFOHEADER; the height counts the image and its mask together.
                w.Write(40); w.Write(Side); w.Write(Side * 2); w.Write((short)1); w.Write((short)32);
                w.Write(0); w.Write(pixels + mask); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                for (int i = 0; i < Side * Side; i++) { w.Write(fill.B); w.Write(fill.G); w.Write(fill.R); w.Write((byte)255); }
                w.Write(new byte[mask]);
                w.Flush();
                ms.Position = 0;
                return new Icon(ms);
            }
        }
    }
}
