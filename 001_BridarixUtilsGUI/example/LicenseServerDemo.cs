using System;
using System.Globalization;
using Stubs.LicenseServer;

namespace UtilsGUIExample
{
    /// <summary>
    /// Runs the licence-server stand-in (stubs) on the loopback address at the given port, so the
    /// activate demo has a server to talk to. It logs each request to standard output, refuses
    /// it, and stops after the given number of requests (default: no limit).
    /// </summary>
    internal static class LicenseServerDemo
    {
        public static int Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: Example.exe server PORT [REQUESTS]");
                return 2;
            }
            int port = int.Parse(args[0], CultureInfo.InvariantCulture);
            int requests = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 0;
            using (LicenseServerStandIn server = new LicenseServerStandIn(port, requests, Console.Out))
            {
                Console.WriteLine("Licence server stand-in listening at " + server.Url);
                server.Serve();
            }
            return 0;
        }
    }
}
