/*
 * Tests self-update against the StandIn server that TestEnvironment points ServerBackend at, the
 * local swap of a staged executable, and the autostart value Installer writes in the registry.
 * Check writes a manifest, starts one asynchronous Updater check and blocks until its callback
 * runs, so each assert sees a finished check. ApplyStagedFiles is exercised on files in a
 * temporary folder, with no server involved.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using WindowCapture.App;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// Self-update against the stand-in's /v1/version and the swap's SHA-256 check, and the autostart value
    /// Installer writes in Mono's file-backed registry. In the settings collection: the update callback comes
    /// through UiThread.Post.
    /// </summary>
    [Collection("settings")]
    public class UpdateTests
    {
        /// <summary>
        /// The per-user Run key under which Installer writes and removes its autostart value.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Lower-case hex of the text's UTF-8 bytes, the form this test writes into the manifest
        /// and the .sha256 files.
        /// </summary>
        static string Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>Serves <paramref name="version"/> as the manifest and runs one Updater check to its callback.</summary>
        static Updater.Info Check(string version)
        {
            StandIn.Reset();
            // The manifest offers a download over plain http on the test port, with the hash of
            // «новая версия».
            File.WriteAllText(StandIn.Manifest, "{\"version\":\"" + version + "\",\"url\":\"http://127.0.0.1:" + TestEnvironment.ServerPort +
                "/Autoformat.exe\",\"sha256\":\"" + Sha256("новая версия") + "\",\"notes\":\"\",\"mandatory\":false}");
            Updater.Info found = null;
            // The callback runs on another thread; the event lets the test wait up to 30 seconds
            // for it.
            var done = new ManualResetEventSlim();
            Updater.CheckAsync(info => { found = info; done.Set(); });
            Assert.True(done.Wait(30000), "no answer");
            // LastSeenVersion shows the manifest was read even when the callback gets null.
            Assert.Equal(version, Updater.LastSeenVersion);
            return found;
        }

        [Fact]
        public void NewerManifestIsTakenUpAndAnOlderOneIgnored()
        {
            // Self-update must be possible here for the rest of the test to mean anything; why
            // carries the reason when it is not.
            Assert.True(Updater.CanSelfUpdate(out string why), why);
            // A version below the running one yields no update and no error.
            Assert.Null(Check("0.9.5"));
            Assert.Null(Updater.LastCheckError);

            // Newer: the check goes on to the download, which the client refuses over plain http.
            Assert.Null(Check("1.10.0"));
            // Newer, yet still null: the refused download leaves this message behind.
            Assert.Equal("Не удалось скачать и проверить обновление.", Updater.LastCheckError);
            // Nothing is queued for the swap after the failed download.
            Assert.Null(Updater.Pending);
        }

        [Fact]
        public void DownloadWithAWrongSha256IsRefused()
        {
            string dir = Path.Combine(TestEnvironment.Root, "update");
            Directory.CreateDirectory(dir);
            // An executable with a staged .new copy beside it and a .sha256 file with the hash the
            // copy must have.
            string exe = Path.Combine(dir, "Autoformat.exe");
            File.WriteAllText(exe, "старая версия");
            File.WriteAllText(exe + ".new", "новая версия");
            // The hash of other text, so the staged copy must fail the check.
            File.WriteAllText(exe + ".new.sha256", Sha256("новая версия, но не та"));
            Assert.False(Updater.ApplyStagedFiles(exe, out string error));
            Assert.Contains("SHA-256", error);
            // The refused swap leaves the old executable as it was.
            Assert.Equal("старая версия", File.ReadAllText(exe));

            // With the matching hash the swap goes through and the replaced file is kept as .old.
            File.WriteAllText(exe + ".new.sha256", Sha256("новая версия"));
            Assert.True(Updater.ApplyStagedFiles(exe, out error), error);
            Assert.Equal("новая версия", File.ReadAllText(exe));
            Assert.Equal("старая версия", File.ReadAllText(exe + ".old"));
        }

        [Fact]
        public void AutostartIsWrittenAndRemovedInTheRegistry()
        {
            // Windows always has the Run key; Mono's registry may not, and Installer never creates it.
            string created = null, path = null;
            // Walks down the key path and records the first level that does not yet exist, so
            // cleanup deletes only what this test creates.
            foreach (string part in RunKey.Split('\\'))
            {
                path = path == null ? part : path + "\\" + part;
                if (created == null)
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(path)) if (k == null) created = path;
            }
            // Creates every missing level at once; Dispose releases the handle straight away.
            Registry.CurrentUser.CreateSubKey(RunKey).Dispose();
            try
            {
                Installer.SetAutostart(true);
                Assert.True(Installer.AutostartEnabled);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    Assert.Equal("\"" + Installer.InstalledExe + "\"", k.GetValue(Installer.AppName));
                Installer.SetAutostart(false);
                Assert.False(Installer.AutostartEnabled);
            }
            finally
            {
                // Removes the value even if an assert failed; false keeps DeleteValue from
                // throwing when it is already gone, and ?. covers a missing key.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)) k?.DeleteValue(Installer.AppName, false);
                // Deletes from the first level this test created downward, leaving keys that were
                // there before.
                if (created != null) Registry.CurrentUser.DeleteSubKeyTree(created, false);
            }
        }
    }
}
