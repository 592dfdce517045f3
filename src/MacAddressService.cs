/*
 * Returns one adapter's MAC address, or an empty string if no adapter exists or the lookup throws.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Galrivia.GalriviaVps.GuestAgent
{
    public static class MacAddressService
    {
        public static string GetMacAddress()
        {
            try
            {
                // Adapters named Ethernet or Local Area Connection sort first, then adapters with
                // a gateway. Because the sort is stable, ties keep their enumeration order.
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .OrderByDescending(n => n.Name == "Ethernet" || n.Name == "Local Area Connection")
                    .ThenByDescending(n => n.GetIPProperties().GatewayAddresses.FirstOrDefault() != null)
                    .FirstOrDefault();

                return nic != null ? nic.GetPhysicalAddress().ToString() : String.Empty;
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
    }
}
