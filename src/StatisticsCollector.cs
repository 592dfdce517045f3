using Microsoft.VisualBasic.Devices;

namespace Galrivia.GalriviaVps.GuestAgent
{
    /// <summary>
    /// Reports the physical memory in use: total physical memory less what is available.
    /// </summary>
    public class StatisticsCollector
    {
        private readonly ComputerInfo _computerInfo = new ComputerInfo();

        public long GetMemoryUsedInBytes()
        {
            return (long) (_computerInfo.TotalPhysicalMemory - _computerInfo.AvailablePhysicalMemory);
        }
    }
}
