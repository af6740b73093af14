// Plain stand-in for the product's server: not the real service. Command line:
//   Server.StandIn.exe PORT [--version manifest.json] [--title-templates file.docx|folder]...
// It runs unpaid; only a test hosting it in-process can set it paid (StandInServer.SetPaid).
using System;
using System.Collections.Generic;
using System.Threading;

namespace ServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string version = null;
            var templates = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--version" && i + 1 < args.Length) version = args[++i];
                else if (args[i] == "--title-templates" && i + 1 < args.Length) templates.Add(args[++i]);
                else if (int.TryParse(args[i], out int n)) port = n;
            }
            if (port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("Server.StandIn PORT [--version manifest.json] [--title-templates file.docx|folder]...");
                return 2;
            }
            StandInServer.Start(port, version, templates);
            Console.WriteLine("Заглушка сервера слушает " + StandInServer.BaseUrl + " (подписка не оплачена)");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            StandInServer.Stop();
            return 0;
        }
    }
}
