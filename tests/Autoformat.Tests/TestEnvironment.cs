using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using WindowCapture.Integration;

// The tests share the program's static state (settings, the running Word, the server stand-in): one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace WindowCapture.Tests
{
    /// <summary>
    /// Points %APPDATA% and %LOCALAPPDATA% (XDG folders under Mono) at a fresh folder before any test
    /// touches the program's settings, so no test reads or writes the user's own files; and points the
    /// server client at a free loopback port, where the server tests start the stand-in.
    /// </summary>
    static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "autoformat-tests-" + Guid.NewGuid().ToString("N"));
        public static int ServerPort { get; private set; }

        /// <summary>
        /// Under Mono the module initializer does not hold back the test threads that start meanwhile, so the work
        /// is done in the class constructor: a test touching TestEnvironment waits until it is done.
        /// </summary>
        [ModuleInitializer]
        internal static void Init() { RuntimeHelpers.RunClassConstructor(typeof(TestEnvironment).TypeHandle); }

        static TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            // The program's own UI threads (flight, window reveal, insert indicator) each pump X events;
            // Mono's X input method is not safe across threads and crashed the test host in XFilterEvent.
            Environment.SetEnvironmentVariable("MONO_WINFORMS_XIM_STYLE", "disabled");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ServerPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // BaseUrl itself rather than AUTOFORMAT_SERVER: with the variable set Updater skips its check
            // (Updater.cs:86), and the update tests run that check against the stand-in.
            ServerBackend.BaseUrl = "http://127.0.0.1:" + ServerPort;
            // Word is reached through its stand-in, copied beside the tests by the project reference.
            Environment.SetEnvironmentVariable("AUTOFORMAT_COM_STANDIN", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Word.StandIn.dll"));
        }

        public static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowCapture");
    }

    /// <summary>
    /// A key into a window's own message loop, as Mono's keyboard gives it: WM_KEYDOWN posted to Mono's queue
    /// (XplatUI is internal), since Xvfb has no window manager to make a test's window the active one.
    /// </summary>
    static class PostedKey
    {
        static readonly Assembly Forms = typeof(Control).Assembly;

        /// <summary>The window Mono keeps the keyboard focus on.</summary>
        public static IntPtr Focus => (IntPtr)Forms.GetType("System.Windows.Forms.XplatUIX11").GetField("FocusWindow", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        public static void Down(IntPtr window, Keys key) =>
            Forms.GetType("System.Windows.Forms.XplatUI").GetMethods(BindingFlags.Static | BindingFlags.NonPublic).First(m => m.Name == "PostMessage" && m.GetParameters()[0].ParameterType == typeof(IntPtr))
                .Invoke(null, new object[] { window, Enum.ToObject(Forms.GetType("System.Windows.Forms.Msg"), 0x100 /* WM_KEYDOWN */), (IntPtr)key, IntPtr.Zero });
    }
}
