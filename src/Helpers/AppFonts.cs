using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Шрифты интерфейса. Три вида размеров:
    /// <c>Ui(pt)</c>/<c>Accent(pt)</c>/<c>Mono(pt)</c> — в пунктах, с масштабом системы;
    /// <c>…Px(px)</c> — в логических пикселях (96 DPI), масштабируются через <see cref="Dpi"/>;
    /// <c>…DevicePx(px)</c> — в пикселях экрана, без масштаба (вызывающий уже учёл монитор).
    /// Обычный шрифт — Segoe UI, заголовочный (акцентный) — Unbounded, когда он установлен,
    /// иначе тот же обычный; моноширинный — Consolas. Отсутствующее семейство заменяется
    /// стандартным sans-serif или monospace.
    /// Every call returns a new Font owned by the caller.
    /// </summary>
    public static class AppFonts
    {
        private static readonly object gate = new object();
        private static FontFamily family, accent, mono;

        /// <summary>Семейство обычного шрифта интерфейса.</summary>
        public static FontFamily Family
        {
            get { lock (gate) return family ?? (family = Pick("Segoe UI", FontFamily.GenericSansSerif)); }
        }

        /// <summary>Заголовочное семейство; без Unbounded совпадает с <see cref="Family"/>.</summary>
        private static FontFamily AccentFamily
        {
            get { lock (gate) return accent ?? (accent = Pick("Unbounded", Family)); }
        }

        private static FontFamily MonoFamily
        {
            get { lock (gate) return mono ?? (mono = Pick("Consolas", FontFamily.GenericMonospace)); }
        }

        private static FontFamily Pick(string name, FontFamily fallback)
        {
            try
            {
                using (var installed = new InstalledFontCollection())
                    foreach (FontFamily f in installed.Families)
                        if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return new FontFamily(f.Name);
            }
            catch (Exception ex) { App.PerformanceLogger.Error("шрифты", "список шрифтов недоступен", ex); }
            App.PerformanceLogger.Event("шрифты", "нет «{0}», замена: {1}", name, fallback.Name);
            return fallback;
        }

        /// <summary>
        /// A font of <paramref name="px"/> screen pixels. At 100 % (<see cref="Dpi.Legacy"/>) it is
        /// built in points, as a plain Windows Forms font would be; otherwise in pixels.
        /// </summary>
        private static Font Scaled(FontFamily f, float px, FontStyle style)
        {
            return Dpi.Legacy
                ? new Font(f, px * 72f / Dpi.SystemDpi, style, GraphicsUnit.Point)
                : new Font(f, px, style, GraphicsUnit.Pixel);
        }

        /// <summary>Points to screen pixels at the system DPI: 9 pt at 144 DPI is 18 px.</summary>
        private static float PointsToPx(float pt) { return pt * Dpi.SystemDpi / 72f; }

        public static Font Ui(float pt) { return Ui(pt, FontStyle.Regular); }
        public static Font Ui(float pt, FontStyle style) { return Scaled(Family, PointsToPx(pt), style); }
        public static Font UiPx(float px) { return UiPx(px, FontStyle.Regular); }
        public static Font UiPx(float px, FontStyle style) { return Scaled(Family, Dpi.PxF(px), style); }
        public static Font UiDevicePx(float px) { return UiDevicePx(px, FontStyle.Regular); }
        public static Font UiDevicePx(float px, FontStyle style) { return new Font(Family, px, style, GraphicsUnit.Pixel); }

        public static Font Accent(float pt) { return Accent(pt, FontStyle.Regular); }
        public static Font Accent(float pt, FontStyle style) { return Scaled(AccentFamily, PointsToPx(pt), style); }
        public static Font AccentPx(float px) { return AccentPx(px, FontStyle.Regular); }
        public static Font AccentPx(float px, FontStyle style) { return Scaled(AccentFamily, Dpi.PxF(px), style); }
        public static Font AccentDevicePx(float px) { return AccentDevicePx(px, FontStyle.Regular); }
        public static Font AccentDevicePx(float px, FontStyle style) { return new Font(AccentFamily, px, style, GraphicsUnit.Pixel); }

        /// <summary>Моноширинный шрифт для кодов и значений, в пунктах.</summary>
        public static Font Mono(float pt) { return Scaled(MonoFamily, PointsToPx(pt), FontStyle.Regular); }

        /// <summary>
        /// Шрифт для надписей на самом снимке: в пунктах, без масштаба экрана, потому что
        /// картинка от экрана не зависит (как <c>new Font(name, size)</c>).
        /// </summary>
        public static Font ForImage(float size, FontStyle style) { return new Font(Family, size, style); }

        /// <summary>
        /// Переводит все шрифты дерева элементов на заголовочное семейство, сохраняя размер,
        /// единицы и начертание. Моноширинные шрифты (коды, значения) не трогаются.
        /// Without Unbounded the accent family is the normal one, and nothing changes.
        /// </summary>
        public static void ApplyAccent(Control root)
        {
            if (root == null) return;
            FontFamily target = AccentFamily;
            string keep = MonoFamily.Name;
            Font font = root.Font;
            // The parent goes first, so children that inherit its font already match and are
            // skipped. Old fonts are not disposed: they may be shared by other controls.
            if (font != null
                && !string.Equals(font.FontFamily.Name, target.Name, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(font.FontFamily.Name, keep, StringComparison.OrdinalIgnoreCase))
                root.Font = new Font(target, font.Size, font.Style, font.Unit);
            foreach (Control child in root.Controls) ApplyAccent(child);
        }

        /// <summary>
        /// Установленные семейства, пригодные для текста (с обычным начертанием, без
        /// вертикальных «@»-вариантов), по алфавиту. Имена из <paramref name="keep"/> входят в
        /// список всегда, даже если такого шрифта нет, чтобы сохранённый выбор не терялся.
        /// </summary>
        public static List<string> TextFamilies(string[] keep)
        {
            var names = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var installed = new InstalledFontCollection())
                    foreach (FontFamily f in installed.Families)
                        if (!f.Name.StartsWith("@") && f.IsStyleAvailable(FontStyle.Regular) && seen.Add(f.Name))
                            names.Add(f.Name);
            }
            catch (Exception ex) { App.PerformanceLogger.Error("шрифты", "список шрифтов недоступен", ex); }
            if (keep != null)
                foreach (string name in keep)
                    if (!string.IsNullOrEmpty(name) && seen.Add(name)) names.Add(name);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }
    }
}
