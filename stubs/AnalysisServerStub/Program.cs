// Stand-in for the analysis server: starts AnalysisServer on 127.0.0.1 and answers until Ctrl+C.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using MELMETIX.Comm;

namespace AnalysisServerStub
{
    public static class Program
    {
        private const string Usage = "Options: [--port N] [--password TEXT] [--build N] [--structure FILE.xml] [--ssl]";

        public static int Main(string[] args)
        {
            int port = TcpClient.DefaultPort, build = 1000;
            string password = "secret", structureFile = Path.Combine(AppContext.BaseDirectory, "dbstructure.xml");
            bool useSsl = false;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--port": port = int.Parse(args[++i]); break;
                        case "--password": password = args[++i]; break;
                        case "--build": build = int.Parse(args[++i]); break;
                        case "--structure": structureFile = args[++i]; break;
                        case "--ssl": useSsl = true; break;
                        default: throw new ArgumentException("Unknown option " + args[i]);
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var certificate = useSsl ? AnalysisServer.CreateCertificate() : null;
            var stop = new ManualResetEventSlim();
            Action<PosixSignalContext> stopOnSignal = context =>
            {
                context.Cancel = true;
                stop.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stopOnSignal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stopOnSignal))
            using (var server = new AnalysisServer(port, password, build, structureFile, certificate))
            {
                // The client validates certificates as usual, so this one is trusted while the server runs.
                if (certificate != null)
                    AnalysisServer.Trust(certificate, true);
                try
                {
                    server.Log = Console.Out;
                    server.Start();
                    Console.WriteLine("Stand-in analysis server listening on 127.0.0.1:{0}{1}; Ctrl+C stops it.",
                        server.Port, useSsl ? " with SSL" : "");
                    stop.Wait();
                }
                finally
                {
                    if (certificate != null)
                        AnalysisServer.Trust(certificate, false);
                }
            }
            return 0;
        }
    }
}
