using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Galrivia.GalriviaVps.GuestAgent.Tests
{
    /// <summary>
    /// Runs the service against a listener of the test's own on 127.0.0.1:21000, where
    /// address.cfg points it; one class, so that no two tests hold the port at once.
    /// </summary>
    public class GuestAgentServiceTests : IDisposable
    {
        private readonly UdpClient _listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 21000));

        public GuestAgentServiceTests()
        {
            _listener.Client.ReceiveTimeout = 10000;
            File.WriteAllText("address.cfg", "  127.0.0.1 \n");
        }

        public void Dispose()
        {
            _listener.Close();
            File.Delete("address.cfg");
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
            new GuestAgentService().OnStop();

            var service = new GuestAgentService();
            service.OnStart(new string[0]);
            Receive();
            Assert.Throws<ArgumentException>(() => service.OnStart(new string[0]));

            var stopwatch = Stopwatch.StartNew();
            service.OnStop();
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(5));

            service.OnStart(new string[0]);
            Receive();
            service.OnStop();
        }
    }
}
