// Stand-in for the Home Manager Smart Center hub, not the real device.
// SmartCenter [--port N] [--version N] [--devices path]; each stdin line starting with '#' goes
// to every client as is.
using System;
using System.IO;
using System.Threading;

namespace SmartCenter
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 18080, version = 81;
            string devices = Path.Combine(AppContext.BaseDirectory, "devices.txt");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--version": version = int.Parse(args[i + 1]); break;
                    case "--devices": devices = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("Usage: SmartCenter [--port N] [--version N] [--devices path]");
                        return 2;
                }
            }

            using (SmartCenterServer server = SmartCenterServer.Load(devices, version, Console.WriteLine))
            {
                server.Start(port);
                Console.WriteLine("Smart Center stand-in on 127.0.0.1:" + server.Port + ", version " + version + ", devices " + devices);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.StartsWith("#")) server.Broadcast(line);
                }
                // Sem stdin (em segundo plano) segue atendendo até ser encerrado.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
