using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BlastingFaxClient;
using FaxServiceHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlastingFaxService.Tests
{
    /// <summary>
    /// The fax server replacement (stubs/FaxServer) on a free port, serving a copy of the sample data
    /// with a data path of its own; the lines it prints are kept.
    /// </summary>
    internal sealed class FaxServer : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public FaxServer(Func<string, string> editData = null)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            }
            string folder = Path.Combine(Path.GetTempPath(), "faxtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(root, "stubs", "FaxServer", "sample")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            DataFile = Path.Combine(folder, "data.json");
            DataPath = Path.Combine(folder, "data");
            if (editData != null)
            {
                File.WriteAllText(DataFile, editData(File.ReadAllText(DataFile)));
            }
            Port = FreePort();
            string script = Path.Combine(root, "stubs", "FaxServer", "fax_server.py");
            process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --port {1} --datapath \"{2}\" \"{3}\"", script, Port, DataPath, DataFile))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            Assert.True(WaitFor("fax server replacement on"), "the fax server replacement did not start");
            ServerClient.ServerUrl = "http://127.0.0.1:" + Port;
            ServerClient.SessionCookies = null;
            ServerClient.SessionCookieContainer = null;
            Outbox = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Outbox");
            if (Directory.Exists(Outbox))
            {
                Directory.Delete(Outbox, true);
            }
        }

        public int Port { get; private set; }
        public string DataFile { get; private set; }
        public string DataPath { get; private set; }
        public string Outbox { get; private set; }

        public string[] Lines
        {
            get { lock (lines) return lines.ToArray(); }
        }

        public bool WaitFor(string line, int seconds = 20)
        {
            return Wait(() => Lines.Any(l => l.StartsWith(line)), seconds);
        }

        public static bool Wait(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Edits the data file in one step (a new file moved over it), so the server never reads
        /// it half written.
        /// </summary>
        public void EditData(string from, string to)
        {
            File.WriteAllText(DataFile + ".new", File.ReadAllText(DataFile).Replace(from, to));
            File.Replace(DataFile + ".new", DataFile, null);
        }

        public static ResponseData Login()
        {
            ResponseData response = null;
            ServerClient.ExecuteHttpCommandXml(ServerClient.ServerCommand.Login, "userid=blastingserver&pwd=PASSWORD_PLACEHOLDER", 8000, ref response);
            return response;
        }

        /// <summary>
        /// Starts the service's manager as the service does, with a config file in the program
        /// folder that points it at this server.
        /// </summary>
        public FaxServiceManager StartService()
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BlastingFaxService.exe.config"), string.Format(
                "<configuration><FaxSerivceSettings><LoadSettings><add key=\"ServerPort\" value=\"{0}\" /><add key=\"FaxingLog\" value=\"1\" /></LoadSettings></FaxSerivceSettings></configuration>", Port));
            return new FaxServiceManager();
        }

        /// <summary>
        /// The given port on loopback where it is free (any free port for 0), else 0.
        /// </summary>
        public static int FreePort(int port = 0)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            catch (SocketException)
            {
                return 0;
            }
            finally
            {
                listener.Stop();
            }
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Ends the server, and waits for its exit and the end of its output before the pipes are
        /// closed: a read still to come on a closed pipe would read whatever file reuses its number.
        /// </summary>
        public void Dispose()
        {
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            process.WaitForExit();
            process.Dispose();
        }
    }
}
