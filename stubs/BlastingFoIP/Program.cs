// Stand-in for the T.38 FoIP gateway (BlastingFoIP.exe), which the service starts for its FoIP
// lines. It places no calls: it writes the command line it was given to the log that -o names
// (standard output without -o), holds the port of --sip-listen on this machine (as a TCP
// listener) so that a second copy exits, and stays running until it is ended or the process that
// started it is gone.
namespace BlastingFoIP
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            int logIndex = Array.IndexOf(args, "-o") + 1;
            int listenIndex = Array.IndexOf(args, "--sip-listen") + 1;
            TextWriter log = logIndex > 0 && logIndex < args.Length ? OpenLog(args[logIndex]) : Console.Out;
            log.WriteLine("{0:yyyy-MM-dd HH:mm:ss} BlastingFoIP {1}", DateTime.Now, string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)));
            TcpListener listener = null;
            if (listenIndex > 0 && listenIndex < args.Length)
            {
                string listen = args[listenIndex];
                try
                {
                    listener = new TcpListener(IPAddress.Loopback, int.Parse(listen.Substring(listen.LastIndexOf(':') + 1)));
                    listener.Start();
                }
                catch (Exception e)
                {
                    log.WriteLine("Cannot listen on {0}: {1}", listen, e.Message);
                    log.Flush();
                    return 1;
                }
            }
            log.Flush();
            int parent = ParentId();
            while (parent == ParentId())
            {
                Thread.Sleep(1000);
            }
            log.WriteLine("{0:yyyy-MM-dd HH:mm:ss} The service is gone, stopping.", DateTime.Now);
            log.Flush();
            if (listener != null)
            {
                listener.Stop();
            }
            return 0;
        }

        private static TextWriter OpenLog(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return new StreamWriter(path, true);
        }

        /// <summary>
        /// The id of the parent process, read from /proc where the system has it; 0 elsewhere, where
        /// the gateway runs until it is ended.
        /// </summary>
        private static int ParentId()
        {
            if (!File.Exists("/proc/self/stat"))
            {
                return 0;
            }
            string stat = File.ReadAllText("/proc/self/stat");
            return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
        }
    }
}
