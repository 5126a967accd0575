/*
 * xUnit makes one instance of this fixture per test class that asks for it. The fixture finds a
 * free port, starts tds_server.py with python3 on that port and a new data folder, and returns
 * only once the port accepts a connection. Dispose closes pooled connections, stops the process
 * and deletes the folder.
 */
namespace SolraDex.AgyoLogSender.Tests
{
    using System;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Runs the SQL Server stand-in on a free port of this machine, with a fresh data folder.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly Process _server;
        private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "tds-" + Guid.NewGuid().ToString("N"));

        public SqlServerFixture()
        {
            // Binding to port 0 lets the system choose a free port; stopping the listener leaves
            // it for the server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tds_server.py");
            _server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --port {1} --data \"{2}\"", script, Port, _dataFolder)) { UseShellExecute = false });

            // SocketException is caught for tries 0 to 99, with a 100 ms pause each time, or until
            // the process exits. After that the filter is false, the exception escapes and the
            // fixture fails.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (tries < 100 && !_server.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public int Port { get; private set; }

        public void Dispose()
        {
            // Pools are cleared before the kill so no client connection is left open. WaitForExit
            // comes before the folder is deleted, so the process no longer has the folder in use.
            SqlConnection.ClearAllPools();
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_dataFolder, true);
        }
    }
}
