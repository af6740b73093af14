/*
 * Exercises the static Settings and KeyBindings stores and the AtomicFile writer beneath them,
 * against the settings.ini and keybindings.ini under TestEnvironment's AppData folder. Each test
 * starts from ResetDefaults or a deleted file and mostly ends by resetting again, because every
 * test in the collection reads and writes the same static fields. A round trip sets values, saves,
 * resets and loads, so a passing assert shows the value came back from disk and did not just stay
 * in memory.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Models;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>Settings, key bindings and the atomic writer they rest on; one collection, since all share the static state.</summary>
    [Collection("settings")]
    public class SettingsTests
    {
        /// <summary>
        /// Touching TestEnvironment runs its static constructor first, so this path resolves inside
        /// the temporary tree and never reaches the user's own folder.
        /// </summary>
        static string SettingsFile => Path.Combine(TestEnvironment.AppData, "settings.ini");
        static string BindingsFile => Path.Combine(TestEnvironment.AppData, "keybindings.ini");

        [Fact]
        public void SettingsAreSavedAndLoadedBack()
        {
            Settings.ResetDefaults();
            // Alpha 200 makes the round trip prove the alpha channel survives, not only the RGB
            // part.
            Settings.ArrowColor = Color.FromArgb(200, 1, 2, 3);
            Settings.MarkerSize = 77;
            Settings.BlurRadius = 6.5f;
            Settings.TextBlockFont = "Тестовый шрифт";
            // Flipped rather than set, so the saved value differs from the default whatever that
            // default is; hints keeps it for the assert after Load.
            Settings.ShowHints = !Settings.ShowHints;
            bool hints = Settings.ShowHints;
            Assert.True(Settings.Save());

            Settings.ResetDefaults();
            // Shows that 77 is not the default, so the later assert can only pass if Load read the
            // file.
            Assert.NotEqual(77, Settings.MarkerSize);
            Settings.Load();
            // Compared through ToArgb because Color equality also weighs name and kind, which a
            // color rebuilt from a file need not share.
            Assert.Equal(Color.FromArgb(200, 1, 2, 3).ToArgb(), Settings.ArrowColor.ToArgb());
            Assert.Equal(77, Settings.MarkerSize);
            Assert.Equal(6.5f, Settings.BlurRadius);
            Assert.Equal("Тестовый шрифт", Settings.TextBlockFont);
            Assert.Equal(hints, Settings.ShowHints);
            Settings.ResetDefaults();
        }

        [Fact]
        public void DamagedSettingsKeepDefaultsAndReadTheGoodLines()
        {
            Settings.ResetDefaults();
            int size = Settings.MarkerSize;
            float blur = Settings.BlurRadius;
            Directory.CreateDirectory(TestEnvironment.AppData);
            // One valid line among a non-numeric value, an unknown key and control characters: the
            // asserts show Settings.Load skips each bad line and keeps reading, unlike
            // KeyBindings.Load below.
            File.WriteAllText(SettingsFile, "MarkerSize=не число\nНетТакого=1\nBlurRadius=9\n\u0001\u0002 мусор", Encoding.UTF8);
            Settings.Load();
            Assert.Equal(size, Settings.MarkerSize);
            Assert.Equal(9f, Settings.BlurRadius);

            // A binary file in place of text: Load must keep every default in place and not throw.
            File.WriteAllBytes(SettingsFile, new byte[] { 0xFF, 0xFE, 0x00, 0x01, 0x80 });
            // Reset before Load, so the 9 read from the previous file cannot hide a failed read.
            Settings.ResetDefaults();
            Settings.Load();
            Assert.Equal(blur, Settings.BlurRadius);
            Assert.Equal(size, Settings.MarkerSize);
            File.Delete(SettingsFile);
        }

        [Fact]
        public void LockedSettingsWriteNothing()
        {
            // Deleted first, so the File.Exists check below sees only what this Save did.
            File.Delete(SettingsFile);
            Settings.Locked = true;
            // Save still reports success while locked; the finally clears Locked even if the
            // assert fails, so later tests can save.
            try { Assert.True(Settings.Save()); }
            finally { Settings.Locked = false; }
            Assert.False(File.Exists(SettingsFile));
        }

        [Fact]
        public void KeyBindingsAreSavedLoadedAndABadLineStopsTheRest()
        {
            KeyBindings.ResetDefaults();
            KeyBindings.CopyAndClose = Keys.Enter;
            KeyBindings.DrawArrow = MouseButtons.Middle;
            Assert.True(KeyBindings.Save());
            KeyBindings.ResetDefaults();
            KeyBindings.Load();
            Assert.Equal(Keys.Enter, KeyBindings.CopyAndClose);
            Assert.Equal(MouseButtons.Middle, KeyBindings.DrawArrow);

            // An unknown key name stops the loop: lines before it apply, lines after keep their values.
            KeyBindings.ResetDefaults();
            File.WriteAllText(BindingsFile, "Undo=Y\nCancel=NoSuchKey\nSeriesFinish=F10\n");
            KeyBindings.Load();
            Assert.Equal(Keys.Y, KeyBindings.Undo);
            // Escape and F9 are what ResetDefaults gives Cancel and SeriesFinish, so these two
            // asserts show the second and third lines took no effect.
            Assert.Equal(Keys.Escape, KeyBindings.Cancel);
            Assert.Equal(Keys.F9, KeyBindings.SeriesFinish);
            KeyBindings.ResetDefaults();
            File.Delete(BindingsFile);
        }

        [Fact]
        public void HintsKeyMovesToF2OnlyForBareF1()
        {
            // Saved up front and restored in finally, since the activation hotkey is shared static
            // state other tests rely on.
            int key = Settings.ActivationKey, mods = Settings.ActivationModifiers;
            try
            {
                // HintsKey follows the current activation hotkey: a bare F1 there takes F1, so
                // hints move to F2; with Control added, plain F1 is free again.
                Settings.ActivationKey = (int)Keys.F1; Settings.ActivationModifiers = 0;
                Assert.Equal(Keys.F2, KeyBindings.HintsKey);
                Settings.ActivationModifiers = (int)Keys.Control;
                Assert.Equal(Keys.F1, KeyBindings.HintsKey);
            }
            finally { Settings.ActivationKey = key; Settings.ActivationModifiers = mods; }
        }

        [Fact]
        public void AtomicFileReplacesAndKeepsThePreviousCopy()
        {
            // Under Root rather than AppData, so these writes stay apart from the settings files.
            string dir = Path.Combine(TestEnvironment.Root, "atomic");
            string path = Path.Combine(dir, "f.txt");
            AtomicFile.WriteText(path, "первый", new UTF8Encoding(false));
            // After the second write the file holds the new text and .bak the text it replaced.
            AtomicFile.WriteText(path, "второй", new UTF8Encoding(false));
            Assert.Equal("второй", File.ReadAllText(path));
            Assert.Equal("первый", File.ReadAllText(path + ".bak"));
            // With keepPrevious false the existing .bak is left as it was and is not overwritten
            // with the second text.
            AtomicFile.WriteText(path, "третий", new UTF8Encoding(false), keepPrevious: false);
            Assert.Equal("третий", File.ReadAllText(path));
            Assert.Equal("первый", File.ReadAllText(path + ".bak"));
            // No .tmp files remain after three writes, whether or not a backup was kept.
            Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
        }
    }
}
