/*
 * Tests SQLRepository against a MonitorDb stub that runs as a child process for each test,
 * launched with dotnet run on a free loopback port and given the schema script. The constructor
 * waits for the stub's startup line, then points MONITORDB_CONNECTION at it, and Dispose kills the
 * server.
 */
using HighCPUUsageProcessDisplayer.Repositories;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace HighCPUUsageProcessDisplayer.Tests
{
    public class SQLRepositoryTests : IDisposable
    {
        private readonly Process server;

        /// <summary>
        /// Starts stubs/MonitorDb on a free loopback port and points SQLRepository's setting at it.
        /// </summary>
        public SQLRepositoryTests()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the build output to the first directory that contains stubs, which is
            // treated as the repository root.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            // Port 0 lets the OS choose a free port, which is released at once so the stub can
            // bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { "run", "--project", Path.Combine(root, "stubs", "MonitorDb"), "--", port.ToString(), Path.Combine(root, "src", "Repositories", "MonitorDb.sql") },
                RedirectStandardOutput = true,
            };
            server = Process.Start(start);
            // Reading this line blocks until the stub reports, so no test connects before it is
            // listening.
            Assert.StartsWith("MonitorDb listening", server.StandardOutput.ReadLine());
            Environment.SetEnvironmentVariable("MONITORDB_CONNECTION", $"Data Source=127.0.0.1,{port};Initial Catalog=MonitorDb;User Id=sa;Password=x");
        }

        public void Dispose()
        {
            // Killing the whole tree also ends the stub, which dotnet run starts as its own child.
            server.Kill(true);
        }

        [Fact]
        public void Insert_ThenGetAll_ReturnsFiveReadingsWithServerTime()
        {
            SQLRepository repository = new SQLRepository();
            DateTime before = DateTime.Now.AddSeconds(-1);
            repository.Insert(null, 100);
            foreach (int i in Enumerable.Range(1, 5))
                repository.Insert("process" + i, i * 1000);
            var readings = repository.getAll().ToList();
            Assert.Equal(5, readings.Count);
            // Six rows go in and the first five come back in insertion order, with the null name
            // returned as an empty string.
            Assert.Equal(new[] { "", "process1", "process2", "process3", "process4" }, readings.Select(r => r.ProcessName));
            Assert.Equal(new[] { 100, 1000, 2000, 3000, 4000 }, readings.Select(r => r.CpuUsage));
            // The server-set time must fall within the test's window, widened by one second on
            // each side.
            Assert.All(readings, r => Assert.InRange(r.time, before, DateTime.Now.AddSeconds(1)));
        }
    }
}
