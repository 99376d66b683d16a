using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Meldevia.Tests
{
    // Blob storage for the tests: Azurite from stubs/Azurite on 127.0.0.1:10000, started when nothing listens there yet;
    // a shell watching this test process stops it when the process ends.
    public static class Azurite
    {
        public static void EnsureStarted(string dataFolder)
        {
            if (Listening())
            {
                return;
            }

            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Meldevia.sln")))
            {
                // TrimEnd('/') makes a base directory that ends in a slash move to its real
                // parent, instead of only losing the trailing slash.
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }

            var main = Path.Combine(root, "stubs/Azurite/node_modules/azurite/dist/src/blob/main.js");
            if (!File.Exists(main))
            {
                throw new InvalidOperationException("Azurite is not installed: run `npm ci` in stubs/Azurite");
            }

            var location = Path.Combine(dataFolder, "azurite");
            Directory.CreateDirectory(location);
            // node runs in the background and its PID is kept in a. The loop checks once a second
            // with kill -0 that both this test process and node are still alive. As soon as either
            // one is gone, it kills node. Paths sit in single quotes because the whole script is
            // passed inside double quotes.
            var script = $"node '{main}' --blobHost 127.0.0.1 --blobPort 10000 --location '{location}' --silent --disableTelemetry & a=$!; "
                + $"while kill -0 {Process.GetCurrentProcess().Id} 2>/dev/null && kill -0 $a 2>/dev/null; do sleep 1; done; kill $a";
            Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + script + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // The loop tries at most 120 times with 250 ms between tries, about 30 seconds in all.
            // If the port never opens it returns without an error, and the storage calls that
            // follow fail instead.
            for (var i = 0; i < 120 && !Listening(); i++)
            {
                Thread.Sleep(250);
            }
        }

        private static bool Listening()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect("127.0.0.1", 10000);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
