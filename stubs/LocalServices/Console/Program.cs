// Console entry of the local stand-in for the GBIF, BOLD, geocoding, LSID and update-check servers
// (LocalServicesServer.cs). Usage: LocalServices.exe <port> [data file]
using System;
using System.Threading;

namespace LocalServices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: LocalServices.exe <port> [data file]");
                return 2;
            }
            LocalServicesServer server = new LocalServicesServer(port, args.Length > 1 ? args[1] : null);
            server.Start();
            Console.WriteLine("Local services listening on " + server.BaseAddress);
            Console.WriteLine("  GBIFv1TaxonomyDownloader2.GBIFAPIBaseURL = " + server.GBIFBaseURL);
            Console.WriteLine("  BOLDV1ServiceParser.BOLDBaseURL          = " + server.BOLDBaseURL);
            Console.WriteLine("  GoogleGeoCoding.BaseURL                  = " + server.GeocodingBaseURL);
            Console.WriteLine("  LSIDStruct.LSIDAuthorityServer1          = " + server.LSIDAuthorityServerFormat);
            Console.WriteLine("  VersionCheck.UpdateCheckURL              = " + server.UpdateCheckURL);
            Console.WriteLine("Press Enter (or Ctrl+C) to stop.");
            if (Console.IsInputRedirected) Thread.Sleep(Timeout.Infinite);
            else Console.ReadLine();
            server.Stop();
            return 0;
        }
    }
}
