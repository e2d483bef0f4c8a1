using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Net;

namespace ScreensConnect
{
    static class SCSystemInformation
    {

        /// <summary>
        /// Returns the MAC address without separators. Returns an empty string if no adapter is
        /// found.
        /// </summary>
        public static string getMACAddress()
        {
            string macAddress = "";

            // first we open a UDP connection, just to find out our outbound IP
            // note that it does not transmit to the external server
            string fakeServerAddress = "apple.com";

            try
            {
                // Creates a UdpClient for reading and writing. 
                using UdpClient udpClient = new UdpClient(fakeServerAddress, 1);

                // The UdpClient will now be bound to the local IP:port (socket) that would be used
                // if you actually were transmitting some UDP data to the fake server
                // we read the IP address part of the local socket, which is also our external noutbound IP
                IPEndPoint endPoint = (IPEndPoint)udpClient.Client.LocalEndPoint;

                // now we can loop through this computer's network interfaces
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Compares each address with the local endpoint to find the adapter that
                    // carries outbound traffic.
                    foreach (UnicastIPAddressInformation unicastIPAddressInformation in adapter.GetIPProperties().UnicastAddresses)
                    {
                        // if this interface is the gateway to the fake server, we've found the right adapter
                        // and can get the MAC-address
                        if (endPoint.Address.Equals(unicastIPAddressInformation.Address))
                        {
                            macAddress = adapter.GetPhysicalAddress().ToString();
                            return macAddress;
                        }
                    }
                }

            }
            catch
            {
                // pokemon catch
                // .. just continue to the code below
            }


            // if we end up here we didn't find an external adapter with
            // if we did not find an external network interface, just pick the first one that seems be up
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are up can include loopback, whose physical address is empty.
                if (adapter.OperationalStatus == OperationalStatus.Up)
                {
                    macAddress = adapter.GetPhysicalAddress().ToString();
                    break;
                }
            }

            return macAddress;
        }



        // NOTE: The computer names produced here are usually *not* what the macOS Sharing
        // preferences panel call a computer name (that's now a "Bonjour name") nor what
        // appears in the macOS Finder sidebar. For those names, see getBonjourHostname().
        public static string getComputerName()
        {
            // This default is used when the host name cannot be read.
            string compName = "Windows PC";
            try
            {
                compName = Dns.GetHostName();
            }
            catch
            {
                compName = "Windows PC";
            }
            return compName.Trim();
        }


        public static string getBonjourHostname()
        {
            string desc = getComputerDescription();
            if (string.IsNullOrWhiteSpace(desc))
            {
                desc = System.Environment.MachineName;
            }

            // Replace non-alphanumeric and non-hyphen chars with a hyphen
            string sanitized = System.Text.RegularExpressions.Regex.Replace(desc, @"[^A-Za-z0-9\-]", "-");
            // Trim consecutive hyphens and trailing hyphens
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"-+", "-").Trim('-');

            if (string.IsNullOrEmpty(sanitized))
            {
                // Reached when the name is made only of characters that get replaced, such as all
                // non-ASCII.
                return "Windows-PC";
            }

            return sanitized.Trim();
        }

        // Uses the same source as the Windows Explorer network tree, so should be
        // the name seen in Windows Explorer. Can be changed at:
        // Settings > System > About > Advanced System Settings > Computer name
        public static string getComputerDescription()
        {
            string compDesc = getComputerName();
            try
            {
                // Returns null when the value or key is missing, and the check below then falls
                // back. A value that is not a string makes the cast throw, and that also falls
                // back.
                compDesc = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\lanmanserver\parameters", @"srvcomment", null);
                if(compDesc != null && compDesc.Length == 0)
                {
                    compDesc = getComputerName();
                }
                                
            }
            catch
            {
                compDesc = getComputerName();
            }

            // Extra check that makes sure the final result is never null or empty.
            if (compDesc != null)
            {
                if (compDesc.Length == 0)
                    compDesc = getComputerName();
            } else
            {
                compDesc = getComputerName();
            }

            return compDesc.Trim();            
        }

        public static IPAddress localIPAddress()
        {
            IPAddress localIPAddress = null;
            // Unlike the one in SCPortMapper, this loop does not break, so it returns the last
            // IPv4 address rather than the first. It returns null if there is none.
            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIPAddress = ip;
                }
            }
            return localIPAddress;
        }

    }
}
