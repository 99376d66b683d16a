// Stand-in for Microsoft cloud services: command line entry of the cloud stand-in server, see stubs/Cloud/README.md
using System;
using System.Threading;

namespace Meldevia.CloudStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono Meldevia.CloudStandIn.exe <port> <data.json>");
                return 2;
            }
            var server = new CloudStandInServer();
            server.Start(port, args[1]);
            Console.WriteLine("Cloud stand-in listening on " + server.BaseUrl + "/");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
