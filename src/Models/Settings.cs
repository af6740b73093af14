using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

using WindowCapture.App;
using WindowCapture.Helpers;

namespace WindowCapture.Models
{
    /// <summary>
    /// Program settings as public static fields. SettingsDialog binds and snapshots them by
    /// reflection, so every setting is a plain field and the whole-number ones are int. Stored
    /// as "Name=Value" lines in %APPDATA%\WindowCapture\settings.ini, next to keybindings.ini.
    /// </summary>
    public static class Settings
    {
        private static readonly string settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WindowCapture", "settings.ini");

        // Клавиша вызова: виртуальный код, маска модификаторов (Alt = 1, Ctrl = 2, Shift = 4)
        // и имя для показа. По умолчанию — левый Alt без модификаторов.
        public static int ActivationKey = 0xA4;
        public static int ActivationModifiers = 0;
        public static string ActivationKeyName = "Alt";
        /// <summary>true — выбор области, пока клавиша зажата; false — клавиша работает переключателем.</summary>
        public static bool HoldToCapture = true;

        // Стрелки
        public static Color ArrowColor = Color.FromArgb(255, 238, 68, 68);
        public static float ArrowWidth = 4f;
        /// <summary>Head length as a multiple of the line width (the wings spread 0.55 of it).</summary>
        public static float ArrowHeadScale = 4f;
        public static bool ArrowOutline = true;
        public static float ArrowOutlineWidth = 1.5f;
        public static int ArrowOutlineAlpha = 220;
        // Тень стрелок и маркеров; 0 — без тени.
        public static int ShadowOffset = 3;
        public static int ShadowAlpha = 0;
        /// <summary>Цвет контура берётся контрастным к пометке; иначе — OutlineColor.</summary>
        public static bool OutlineAuto = true;
        public static Color OutlineColor = Color.White;

        // Рамки выделения и эффекты
        public static bool ShowHighlightBorder = true;
        public static Color HighlightBorderColor = Color.FromArgb(255, 255, 105, 105);
        public static float HighlightBorderWidth = 3f;
        /// <summary>Blur radius at ReferenceResolution; HighlightRect scales it to the image width.</summary>
        public static float BlurRadius = 5f;
        public static int MotionBlurDistance = 15;
        public static int DimAlpha = 90;
        public static float BackgroundBlur = 0f;
        /// <summary>Image width at which BlurRadius applies unscaled.</summary>
        public static int ReferenceResolution = 1920;

        // Цифровые маркеры
        public static int MarkerSize = 38;
        public static Color MarkerColor = Color.FromArgb(245, 220, 60, 60);
        public static Color MarkerBorderColor = Color.FromArgb(255, 120, 20, 20);
        public static float MarkerBorderWidth = 2f;
        public static Color MarkerTextColor = Color.White;
        public static string MarkerFont = "Unbounded";
        /// <summary>Digit height as a share of the circle.</summary>
        public static float MarkerTextScale = 0.55f;
        public static bool MarkerOutline = true;
        public static float MarkerOutlineWidth = 1.5f;

        // Текстовые блоки и выноски
        public static string TextBlockFont = "Segoe UI";
        public static float TextBlockFontSize = 18f;
        public static Color TextBlockColor = Color.White;
        public static Color TextBlockShadowColor = Color.Black;
        public static int TextBlockShadowOffset = 2;
        public static string BubbleFont = "Segoe UI";
        public static float BubbleFontSize = 15f;
        public static Color BubbleFillColor = Color.White;
        public static Color BubbleBorderColor = Color.FromArgb(255, 25, 27, 32);
        public static int BubbleBorderWidth = 2;

        // Окно редактора
        public static bool AutoFitToWindow = true;
        public static int CornerRadius = 8;
        public static bool ShowWindowBorder = true;
        public static bool ShowWordButton = true;
        public static bool EnhancedDetection = true;

        // Подсказки: полные подсказки сворачиваются после HintsFadeAfter показов (0 — никогда).
        public static bool ShowHints = true;
        public static int HintsFadeAfter = 10;

        // Панель Word и сервер
        public static bool ShowManualFields = false;
        /// <summary>Send the enlarged crop under a frame along with the picture.</summary>
        public static bool SendMarkDetail = false;

        // Список литературы: 12 — прежнее жёстко заданное число (BibliographyOptions.UntouchedCount).
        public static int BibliographyCount = 12;
        public static int BibliographyYears = 7;
        public static string BibliographyStyle = "7.0.100";
        public static bool BibliographyAlphabetical = false;
        public static bool BibliographyAbbreviate = false;

        /// <summary>
        /// Service flag of the self-checks: nothing is written to the user's files while it is
        /// set. Neither saved nor loaded, nor part of ResetDefaults.
        /// </summary>
        public static bool Locked;

        /// <summary>
        /// How many times the capture overlay has shown its hints; stored with the settings but
        /// not a setting, so ResetDefaults and the dialog's snapshot leave it alone.
        /// </summary>
        private static int hintsShown;
        private const string HintsShownKey = "HintsShown";

        /// <summary>Values of the field initializers above, taken once for ResetDefaults.</summary>
        private static readonly Dictionary<FieldInfo, object> defaults = new Dictionary<FieldInfo, object>();

        static Settings()
        {
            // The static constructor runs after all field initializers, so these are the defaults.
            foreach (FieldInfo field in Stored()) defaults[field] = field.GetValue(null);
        }

        /// <summary>Full hints for the first HintsFadeAfter captures, then the folded ones.</summary>
        public static bool ShowFullHints => HintsFadeAfter <= 0 || hintsShown <= HintsFadeAfter;

        /// <summary>
        /// Counts one more showing of the capture hints. Counting stops once the full hints have
        /// folded, so the file is not rewritten on every capture after that.
        /// </summary>
        public static void NoteHintShown()
        {
            if (HintsFadeAfter <= 0 || hintsShown > HintsFadeAfter) return;
            hintsShown++;
            Save();
        }

        // Настройки — все публичные изменяемые поля, кроме служебного Locked.
        private static IEnumerable<FieldInfo> Stored()
        {
            foreach (FieldInfo field in typeof(Settings).GetFields(BindingFlags.Static | BindingFlags.Public))
                if (!field.IsInitOnly && !field.IsLiteral && field.Name != nameof(Locked)) yield return field;
        }

        public static void ResetDefaults()
        {
            foreach (KeyValuePair<FieldInfo, object> item in defaults) item.Key.SetValue(null, item.Value);
        }

        /// <summary>
        /// A missing or unreadable file keeps the current values; a line with an unknown name or a
        /// value that does not parse is skipped and the rest are still read.
        /// </summary>
        public static void Load()
        {
            string[] lines;
            try
            {
                if (!File.Exists(settingsPath)) return;
                lines = File.ReadAllLines(settingsPath, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("настройки", "чтение settings.ini", ex);
                return;
            }
            var fields = new Dictionary<string, FieldInfo>();
            foreach (FieldInfo field in Stored()) fields[field.Name] = field;
            foreach (string line in lines)
            {
                // Only the first '=' separates, so a string value may itself contain '='.
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string name = line.Substring(0, eq).Trim();
                string text = line.Substring(eq + 1).Trim();
                try
                {
                    FieldInfo field;
                    if (name == HintsShownKey) hintsShown = Math.Max(0, int.Parse(text, CultureInfo.InvariantCulture));
                    else if (fields.TryGetValue(name, out field)) field.SetValue(null, Parse(field.FieldType, text));
                }
                catch (Exception) { /* damaged line: the field keeps its value */ }
            }
        }

        /// <summary>
        /// Writes every setting; false when the folder or file cannot be written. While Locked
        /// nothing is written and the call counts as done.
        /// </summary>
        public static bool Save()
        {
            if (Locked) return true;
            try
            {
                var sb = new StringBuilder();
                foreach (FieldInfo field in Stored())
                {
                    object value = field.GetValue(null);
                    // A null string is left out, so loading keeps the default for it.
                    if (value == null) continue;
                    sb.Append(field.Name).Append('=').Append(Format(value)).Append(Environment.NewLine);
                }
                sb.Append(HintsShownKey).Append('=').Append(hintsShown.ToString(CultureInfo.InvariantCulture)).Append(Environment.NewLine);
                // UTF-8 without a byte order mark, as keybindings.ini.
                AtomicFile.WriteText(settingsPath, sb.ToString(), new UTF8Encoding(false), true);
                return true;
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("настройки", "запись settings.ini", ex);
                return false;
            }
        }

        // Colours as #AARRGGBB, numbers in the invariant culture.
        private static string Format(object value)
        {
            if (value is Color) return "#" + ((Color)value).ToArgb().ToString("X8", CultureInfo.InvariantCulture);
            if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(Color))
                return Color.FromArgb(int.Parse(text.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            throw new NotSupportedException(type.Name);
        }
    }
}
