using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace WindowCapture.Tests
{
    /// <summary>
    /// Points %APPDATA% and %LOCALAPPDATA% (XDG folders under Mono) at a fresh folder before any test
    /// touches the program's settings, so no test reads or writes the user's own files.
    /// </summary>
    static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "autoformat-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        }

        public static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowCapture");
    }
}
