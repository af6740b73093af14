/*
 * Holds the editor's keyboard and mouse bindings as mutable static fields initialized to defaults.
 * They are persisted to keybindings.ini in a WindowCapture folder under the user's application
 * data, one Action=Value line per binding. Load overwrites fields from that file, Save writes all
 * ten back, and ResetDefaults restores the initial values in memory only. The remaining members
 * turn bindings into display text and report whether a key is claimed by the editor.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;

using WindowCapture.Helpers;

namespace WindowCapture.Models
{
    public static class KeyBindings
    {
        /// <summary>
        /// This path is resolved once, when the type is initialized.
        /// </summary>
        private static string bindingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WindowCapture", "keybindings.ini");
            
        /// <summary>
        /// When the activation hotkey is plain F1 with no modifiers, the hints key moves to F2; in
        /// every other case it stays on F1.
        /// </summary>
        public static System.Windows.Forms.Keys HintsKey => Settings.ActivationKey == (int)System.Windows.Forms.Keys.F1 && Settings.ActivationModifiers == 0 ? System.Windows.Forms.Keys.F2 : System.Windows.Forms.Keys.F1;
        public static string HintsKeyName => HintsKey == System.Windows.Forms.Keys.F2 ? "F2" : "F1";
        
        // Keyboard keys
        public static Keys CopyAndClose = Keys.Space;
        public static Keys Undo = Keys.Z;  // works with Ctrl modifier
        public static Keys Cancel = Keys.Escape;
        public static Keys ToggleAltMode = Keys.Menu;  // Alt key
        public static Keys SeriesFinish = Keys.F9;
        
        // Mouse buttons for actions
        public static MouseButtons DrawRect = MouseButtons.Left;
        public static MouseButtons DrawArrow = MouseButtons.Right;
        /// <summary>
        /// DrawRect, PlaceMarker and RegionUnion all default to the left button.
        /// </summary>
        public static MouseButtons PlaceMarker = MouseButtons.Left;
        public static MouseButtons WindowSelect = MouseButtons.Middle;
        public static MouseButtons RegionUnion = MouseButtons.Left;  // + Alt modifier
        
        /// <summary>
        /// Holds display labels, in Russian, keyed by the same action names that Load and Save use
        /// in the file.
        /// </summary>
        public static Dictionary<string, string> ActionNames = new Dictionary<string, string>
        {
            { "CopyAndClose", "Копировать и закрыть" },
            { "Undo", "Отменить (с Ctrl)" },
            { "Cancel", "Отмена/Закрыть" },
            { "ToggleAltMode", "Режим автоопределения" },
            { "DrawRect", "Рисовать прямоугольник (мышь)" },
            { "DrawArrow", "Рисовать стрелку (мышь)" },
            { "PlaceMarker", "Поставить маркер (мышь)" },
            { "WindowSelect", "Выделить окно (мышь + Alt)" },
            { "RegionUnion", "Объединить области (мышь + Alt)" },
            { "SeriesFinish", "Закончить серию снимков" }
        };
        
        /// <summary>
        /// A missing file leaves the current values. Values go through Enum.Parse, which throws on
        /// an unrecognized name. The empty catch then ends the whole load: lines before the bad one
        /// stay applied, later ones are ignored, and no error is reported.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (!File.Exists(bindingsPath)) return;
                var lines = File.ReadAllLines(bindingsPath);
                foreach (var line in lines)
                {
                    // Lines without exactly one '=' are skipped, including values that contain
                    // '='. Unknown action names fall through the switch and are ignored.
                    var parts = line.Split('=');
                    if (parts.Length != 2) continue;
                    string action = parts[0].Trim();
                    string keyName = parts[1].Trim();
                    
                    switch (action)
                    {
                        case "CopyAndClose":
                            CopyAndClose = (Keys)Enum.Parse(typeof(Keys), keyName);
                            break;
                        case "Undo":
                            Undo = (Keys)Enum.Parse(typeof(Keys), keyName);
                            break;
                        case "Cancel":
                            Cancel = (Keys)Enum.Parse(typeof(Keys), keyName);
                            break;
                        case "ToggleAltMode":
                            ToggleAltMode = (Keys)Enum.Parse(typeof(Keys), keyName);
                            break;
                        case "DrawRect":
                            DrawRect = (MouseButtons)Enum.Parse(typeof(MouseButtons), keyName);
                            break;
                        case "DrawArrow":
                            DrawArrow = (MouseButtons)Enum.Parse(typeof(MouseButtons), keyName);
                            break;
                        case "PlaceMarker":
                            PlaceMarker = (MouseButtons)Enum.Parse(typeof(MouseButtons), keyName);
                            break;
                        case "WindowSelect":
                            WindowSelect = (MouseButtons)Enum.Parse(typeof(MouseButtons), keyName);
                            break;
                        case "RegionUnion":
                            RegionUnion = (MouseButtons)Enum.Parse(typeof(MouseButtons), keyName);
                            break;
                        case "SeriesFinish":
                            SeriesFinish = (Keys)Enum.Parse(typeof(Keys), keyName);
                            break;
                    }
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Writes all ten bindings by enum name, for example Keys.Menu as "Menu", which Load parses
        /// back. The file is written through AtomicFile as UTF-8 without a byte-order mark, with
        /// every line ending in a newline. Any failure, including creating the directory, returns
        /// false.
        /// </summary>
        public static bool Save()
        {
            try
            {
                string dir = Path.GetDirectoryName(bindingsPath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                    
                var lines = new List<string>
                {
                    $"CopyAndClose={CopyAndClose}",
                    $"Undo={Undo}",
                    $"Cancel={Cancel}",
                    $"ToggleAltMode={ToggleAltMode}",
                    $"DrawRect={DrawRect}",
                    $"DrawArrow={DrawArrow}",
                    $"PlaceMarker={PlaceMarker}",
                    $"WindowSelect={WindowSelect}",
                    $"RegionUnion={RegionUnion}",
                    $"SeriesFinish={SeriesFinish}"
                };
                AtomicFile.WriteText(bindingsPath, String.Join(Environment.NewLine, lines) + Environment.NewLine, new System.Text.UTF8Encoding(false), true);
                return true;
            }
            catch { return false; }
        }
        
        /// <summary>
        /// These values match the field initializers; nothing reaches disk until Save is called.
        /// </summary>
        public static void ResetDefaults()
        {
            CopyAndClose = Keys.Space;
            Undo = Keys.Z;
            Cancel = Keys.Escape;
            ToggleAltMode = Keys.Menu;
            DrawRect = MouseButtons.Left;
            DrawArrow = MouseButtons.Right;
            PlaceMarker = MouseButtons.Left;
            WindowSelect = MouseButtons.Middle;
            RegionUnion = MouseButtons.Left;
            SeriesFinish = Keys.F9;
        }
        
        /// <summary>
        /// Checks only the keyboard bindings. Values are compared exactly, so a key combined with
        /// modifier flags does not match the bare bound key.
        /// </summary>
        public static bool EditorUses(Keys key)
        {
            return key == CopyAndClose || key == Undo || key == Cancel || key == ToggleAltMode
                || key == SeriesFinish;
        }
        
        /// <summary>
        /// Gives readable labels for a few keys, with Space in Russian; every other key falls back
        /// to its enum name.
        /// </summary>
        public static string GetKeyName(Keys key)
        {
            switch (key)
            {
                case Keys.Menu: return "Alt";
                case Keys.ControlKey: return "Ctrl";
                case Keys.ShiftKey: return "Shift";
                case Keys.Space: return "Пробел";
                case Keys.Escape: return "Esc";
                case Keys.Return: return "Enter";
                default: return key.ToString();
            }
        }
        
        /// <summary>
        /// Gives Russian abbreviations for the left, right and middle buttons; other values use the
        /// enum name.
        /// </summary>
        public static string GetMouseButtonName(MouseButtons btn)
        {
            switch (btn)
            {
                case MouseButtons.Left: return "ЛКМ";
                case MouseButtons.Right: return "ПКМ";
                case MouseButtons.Middle: return "СКМ";
                default: return btn.ToString();
            }
        }
    }
}
