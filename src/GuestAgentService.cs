using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;
using log4net.Config;

namespace Galrivia.GalriviaVps.GuestAgent
{
    /// <summary>
    /// Simple entry point into application. Creates an itteration of <see cref="StatisticsCollector"/>
    /// which periodically sends available statistics to a statistics host listed in the address.cfg
    /// next to the executable, or to a default host forced into the assembly as a constant.
    /// </summary>
    public class GuestAgentService
    {
        private const int IntervalMinutes = 5;
        private const int MaxDelaySeconds = 240;
        private const int RemotePort = 21000;
        private const string DefaultStatisticsHost = "203.0.113.5";

        private string _statisticsHost;
        private readonly Random _random = new Random();

        private static readonly ILog _logger;

        static GuestAgentService()
        {
            _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            XmlConfigurator.Configure();
        }


        private volatile bool _stopThread;
        private Thread _thread;

        private void RunLoop()
        {
            var collector = new StatisticsCollector();

            _logger.Info("Beginning GuestAgentService run loop");
            _logger.Debug(string.Format("Statistics Host: {0}", GetStatisticsHost()));

            while (!_stopThread)
            {
                // Gets used RAM in bytes.
                var memoryUsageInBytes = collector.GetMemoryUsedInBytes();
                var diskUsageInMegaBytes = DiskSpaceCollector.GetUsedDiskSpaceOnWindowsDriveInMegaBytes();

                //Get the Mac Address
                //It is prefered to send it along each time to ensure it is never missed
                var macAddress = MacAddressService.GetMacAddress();

                try
                {
                    SendStatsPacketToStatisticsHost(memoryUsageInBytes, diskUsageInMegaBytes, macAddress);
                }
                catch (SocketException e)
                {
                    // A failed lookup or send is retried at the next wakeup.
                    _logger.Error("Could not send usage information", e);
                }
                //We essentially want to schedule this every 5 minutes; but to prevent all 100000 VPS's checking in at once
                //Only every 5 minutes, we we use a randomized delay of upto 4 minutes.
                //Drift will hopefully occur naturally
                var wakeupTime = DateTime.UtcNow;
                //Set to starting minutes
                var newTime = wakeupTime.AddMinutes(-(wakeupTime.Minute%IntervalMinutes));
                // Rounds down to the current five-minute boundary and steps one interval on, e.g.
                // 10:07:42 becomes 10:10:00 (milliseconds kept).
                wakeupTime = newTime.AddMinutes(IntervalMinutes).AddSeconds(-wakeupTime.Second);

                //Now we add the random delay (limits from setup of this object)
                wakeupTime = wakeupTime.AddSeconds(IntervalMinutes + _random.Next(0, MaxDelaySeconds));

                // Stops the loop without sending again once a stop is requested during the wait.
                if (!SleepUntilTime(wakeupTime)) break;
            }

            _logger.Info("Terminating GuestAgentService run loop");
        }

        private void SendStatsPacketToStatisticsHost(long memoryUsageInBytes, long diskUsageInMegaBytes, string macAddress)
        {
            // Payload is ASCII "memoryBytes diskMB mac", space separated; an empty MAC leaves a
            // trailing space.
            var payload = Encoding.ASCII.GetBytes(
                Convert.ToString(memoryUsageInBytes) + " " + Convert.ToString(diskUsageInMegaBytes) + " " + macAddress);

            using (var client = new UdpClient())
            {
                // A fresh UdpClient per send; no reply is awaited, so delivery is not confirmed.
                client.Send(payload, payload.Length, GetStatisticsHost(), RemotePort);
            }

            _logger.Debug(string.Format("Sent usage information '{0} {1} {2}' to {3}:{4}", 
                memoryUsageInBytes, diskUsageInMegaBytes, macAddress, GetStatisticsHost(), RemotePort));
        }


        /// <summary>
        /// Read once and cached; an empty or missing address.cfg falls back to the default. The
        /// file is read from the executable's folder, whatever the current directory is.
        /// </summary>
        private String GetStatisticsHost()
        {
            if (_statisticsHost == null)
            {
                var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "address.cfg");
                if (File.Exists(path))
                {
                    _statisticsHost = File.ReadAllText(path).Trim();
                }
                if (string.IsNullOrEmpty(_statisticsHost))
                {
                    _statisticsHost = DefaultStatisticsHost;
                }
            }
            return _statisticsHost;
        }

        private bool SleepUntilTime(DateTime end)
        {
            while (DateTime.UtcNow < end)
            {
                if (_stopThread) return false;
                // Stop requests are noticed within about 2.5 seconds, which bounds how long
                // OnStop's Join waits.
                Thread.Sleep(2500);
            }
            return true;
        }


        public void OnStart(string[] args)
        {
            // Only one worker thread at a time; OnStop resets the field so a later start is
            // allowed.
            if (_thread != null) throw new ArgumentException("Worker thread is already running");
            _logger.Info("Starting worker thread");
            _stopThread = false;
            _thread = new Thread(RunLoop);
            _thread.Start();
        }

        public void OnStop()
        {
            if (_thread == null) return;
            _logger.Info("Stopping worker thread");
            _stopThread = true;
            // Blocks until the run loop exits, including any send already in progress.
            _thread.Join();
            _thread = null;
        }
    }
}
