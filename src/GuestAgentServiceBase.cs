/*
 * Runs the agent as a Windows service. Main hands one instance to the service control manager, and
 * each start or stop request is passed to the GuestAgentService that owns the worker thread.
 */
using System.ServiceProcess;

namespace Galrivia.GalriviaVps.GuestAgent
{
    public class GuestAgentServiceBase : ServiceBase
    {
        private readonly GuestAgentService _service;

        public GuestAgentServiceBase()
        {
            ServiceName = "GalriviaVPS Guest Agent";
            _service = new GuestAgentService();
        }

        private static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new GuestAgentServiceBase() };
            Run(ServicesToRun);
        }

        protected override void OnStart(string[] args)
        {
            _service.OnStart(args);
        }

        protected override void OnStop()
        {
            // Blocks until the worker loop notices the stop flag, which can take up to one 2.5
            // second sleep.
            _service.OnStop();
        }
    }
}
