/*
 * Tests start and stop GuestAgentService against a UDP listener the fixture opens on loopback port
 * 21000. The constructor writes address.cfg beside the service assembly and moves the current
 * directory to the temp path. Dispose closes the listener, deletes the file and restores the
 * directory. Tests that expect a report read one datagram through Receive, which waits at most ten
 * seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Galrivia.GalriviaVps.GuestAgent.Tests
{
    /// <summary>
    /// Runs the service against a listener of the test's own on 127.0.0.1:21000, where
    /// address.cfg beside the executable points it, from another current directory, as a
    /// Windows service has; one class, so that no two tests hold the port at once.
    /// </summary>
    public class GuestAgentServiceTests : IDisposable
    {
        private readonly UdpClient _listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 21000));
        private readonly string _addressFile = Path.Combine(
            Path.GetDirectoryName(typeof(GuestAgentService).Assembly.Location), "address.cfg");
        private readonly string _currentDirectory = Directory.GetCurrentDirectory();

        public GuestAgentServiceTests()
        {
            // Without a timeout, Receive would block forever if the service never sends; with it,
            // a missing report fails the test after ten seconds.
            _listener.Client.ReceiveTimeout = 10000;
            // The spaces and trailing newline around the address check that the service tolerates
            // padding when it reads the file.
            File.WriteAllText(_addressFile, "  127.0.0.1 \n");
            // From the temp directory, a lookup of address.cfg relative to the current directory
            // would miss the file.
            Directory.SetCurrentDirectory(Path.GetTempPath());
        }

        public void Dispose()
        {
            _listener.Close();
            File.Delete(_addressFile);
            Directory.SetCurrentDirectory(_currentDirectory);
        }

        private string Receive()
        {
            var sender = new IPEndPoint(IPAddress.Any, 0);
            return Encoding.ASCII.GetString(_listener.Receive(ref sender));
        }

        [Fact]
        public void OnStartReportsMemoryDiskAndMacToTheConfiguredHost()
        {
            var service = new GuestAgentService();
            service.OnStart(new string[0]);
            try
            {
                var payload = Receive();
                // Expects a decimal count, a possibly negative integer and uppercase hex digits
                // that may be empty, such as "4096 -1 0A1B".
                var report = Regex.Match(payload, "^([0-9]+) -?[0-9]+ [0-9A-F]*$");
                Assert.True(report.Success, payload);
                Assert.True(long.Parse(report.Groups[1].Value) > 0);
            }
            finally
            {
                service.OnStop();
            }
        }

        [Fact]
        public void OnStartAndOnStopKeepOneWorkerThreadAndAllowARestart()
        {
            // OnStop before any OnStart must not throw.
            new GuestAgentService().OnStop();

            var service = new GuestAgentService();
            service.OnStart(new string[0]);
            Receive();
            // A second start while the worker runs must be rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => service.OnStart(new string[0]));

            var stopwatch = Stopwatch.StartNew();
            service.OnStop();
            // Stopping must end the worker within five seconds.
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(5));

            service.OnStart(new string[0]);
            Receive();
            service.OnStop();
        }

        [Fact]
        public void AFailedHostLookupLeavesTheWorkerThreadRunning()
        {
            // The .invalid top-level domain never resolves, so the host lookup fails.
            File.WriteAllText(_addressFile, "statistics.invalid");
            var service = new GuestAgentService();
            service.OnStart(new string[0]);
            Thread.Sleep(1000);
            // Reads the private _thread field by reflection to check that the worker survived the
            // failed lookup.
            var worker = (Thread)typeof(GuestAgentService)
                .GetField("_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            Assert.True(worker.IsAlive);
            service.OnStop();
        }
    }
}
