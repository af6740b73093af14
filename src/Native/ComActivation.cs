using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using WindowCapture.App;

namespace WindowCapture.Native
{
    /// <summary>
    /// Resolves a ProgID to a class and to its running instance. Where the system has no COM
    /// activation (Mono throws NotImplementedException), the ProgID is looked up among the
    /// classes of the assembly named by AUTOFORMAT_COM_STANDIN (a path), by their [ProgId], and
    /// GetActiveObject gives one running instance per process.
    /// </summary>
    public static class ComActivation
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);
        private static readonly Dictionary<string, object> running = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The class behind a ProgID: the registered one, else the stand-in's; null when neither
        /// has it, as for a program that is not installed.
        /// </summary>
        public static Type TypeFromProgID(string progId)
        {
            try
            {
                Type registered = Type.GetTypeFromProgID(progId);
                if (registered != null) return registered;
            }
            catch (NotImplementedException) { }
            return StandIn(progId);
        }

        /// <summary>
        /// The running instance of a ProgID. Without COM activation it is the stand-in's
        /// instance of this process, made on the first call; with neither, it throws the
        /// COMException of a program that is not running.
        /// </summary>
        public static object GetActiveObject(string progId)
        {
            try
            {
                return Marshal.GetActiveObject(progId);
            }
            catch (NotImplementedException) { }
            lock (running)
            {
                object instance;
                if (running.TryGetValue(progId, out instance)) return instance;
                Type type = StandIn(progId);
                if (type == null) throw new COMException("Операция недоступна: " + progId + " не запущен", MK_E_UNAVAILABLE);
                instance = Activator.CreateInstance(type);
                running[progId] = instance;
                PerformanceLogger.Event("com", "{0}: запущен заменитель {1}", progId, type.FullName);
                return instance;
            }
        }

        private static Type StandIn(string progId)
        {
            string path = Environment.GetEnvironmentVariable("AUTOFORMAT_COM_STANDIN");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            foreach (Type type in Assembly.LoadFrom(path).GetExportedTypes())
            {
                var attr = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
                if (attr != null && string.Equals(attr.Value, progId, StringComparison.OrdinalIgnoreCase)) return type;
            }
            return null;
        }
    }
}
