using System.Runtime.InteropServices;

namespace ScreensConnect
{
   class Win32
    {
        /// <summary>
        /// Win32 API function to send an ARP (Address Resolution Protocol) request.
        /// </summary>
        /// <param name="destIpAddress">Destination IP address.</param>
        /// <param name="srcIpAddress">Source IP address.</param>
        /// <param name="macAddress">Destination MAC address.</param>
        /// <param name="macAddressLength">Length of the MAC address.</param>
        /// <returns>
        /// Returns 0 on success or a nonzero error code on failure.
        /// </returns>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(uint destIpAddress, uint srcIpAddress, byte[] macAddress, ref int macAddressLength);
    }
}
