/*
 * Discovers a UPnP NAT device through Open.Nat, reads the router's external address, and maps a
 * local port to the same external port for both TCP and UDP, reporting outcomes mostly through the
 * public events rather than return values. The constructor subscribes to network change
 * notifications, sets the OUI list path, may start a background refresh of that list, and starts
 * InitMapper without awaiting it. InitMapper fills device, router, manufacturer, local and
 * external addresses; TryMappingPort and CreatePortMapping then rely on device and isUPnPSupported
 * set there. isWorking, set under isWorkingLock, makes InitMapper or TryMappingPort return at once
 * while the other is running. The router manufacturer comes from resolving the gateway's MAC
 * address by ARP and matching its first six hex digits against the locally stored reduced OUI
 * list.
 */
using Open.Nat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Xml;
using System.Net.Sockets;
using System.ComponentModel;
using System.Windows.Forms;

namespace ScreensConnect
{
    class SCPortMapper
    {
        public delegate void FoundExternalIPAddress(IPAddress ip);
        /// <summary>
        /// Raised at the end of InitMapper with the address the NAT device reported;
        /// GetExternalIPAddressFromWeb returns its result instead of raising this.
        /// </summary>
        public event FoundExternalIPAddress FoundExternalIPAddressEvent;

        public delegate void ExternalIPAddressError(string error);
        /// <summary>
        /// Raised by InitMapper whenever no external address was obtained, carrying the text of the
        /// step that failed.
        /// </summary>
        public event ExternalIPAddressError ExternalIPAddressErrorEvent;

        public delegate void GotPortMappedTo(int internalPort, int externalPort);
        /// <summary>
        /// Raised by CreatePortMapping only after both mappings were created and the external port
        /// was stored, as (internal, external).
        /// </summary>
        public event GotPortMappedTo GotPortMappedToEvent;

        public delegate void PortMappingNotSupported(string error);
        /// <summary>
        /// Raised with a reason text when InitMapper finds no device or fails, when
        /// CreatePortMapping fails other than with codes 718/728, and when the network goes down.
        /// </summary>
        public event PortMappingNotSupported PortMappingNotSupportedEvent;

        public delegate void PortMappingIsSupported(string description);
        /// <summary>
        /// Raised by InitMapper after a device was found, with the device's ToString text.
        /// </summary>
        public event PortMappingIsSupported PortMappingIsSupportedEvent;

        public delegate void NetworkAvailabilityChanged(bool available);
        /// <summary>
        /// Raised by handleNetworkChange on every address or availability change, with the freshly
        /// read availability.
        /// </summary>
        public event NetworkAvailabilityChanged NetworkAvailabilityChangedEvent;

        /// <summary>
        /// Read from the OS at construction and refreshed only in handleNetworkChange.
        /// </summary>
        public bool isNetworkAvailable { get; private set;  } = NetworkInterface.GetIsNetworkAvailable();

        // Most devices it detects will be an InternetGatewayDevice, however you can also write
        // generic plugins to support any device that exposes port mapping.
        private NatDevice device;
        /// <summary>
        /// One discoverer is reused by every InitMapper run.
        /// </summary>
        private NatDiscoverer discoverer = new NatDiscoverer();
        /// <summary>
        /// Set by loadOUIFile; written by ReformatOUI and read on each manufacturer lookup.
        /// </summary>
        private string ouiLocalPath;
        /// <summary>
        /// Set to true only inside isWorkingLock, so InitMapper and TryMappingPort cannot both
        /// start.
        /// </summary>
        private bool isWorking;
        private readonly object isWorkingLock = new object();
        /// <summary>
        /// True once a device was found, even if the external-address query then failed;
        /// CreatePortMapping refuses to map while false.
        /// </summary>
        public bool isUPnPSupported { get; private set; }

        /// <summary>
        /// Null whenever the last InitMapper found no address or the network went down.
        /// </summary>
        public IPAddress externalIPAddress;
        /// <summary>
        /// First non-zero IPv4 gateway of the first interface that is up; null if there is none.
        /// </summary>
        public IPAddress routerIPAddress;
        private IPAddress localIPAddress;
        /// <summary>
        /// True only when a router was found and the local address lies in one of the private
        /// ranges; it is not compared with routerIPAddress itself.
        /// </summary>
        private bool localIPOnRouterSubnet;
        /// <summary>
        /// Reset to "Unknown" on each UpdateRouterManufacturer run and replaced only by an OUI
        /// match.
        /// </summary>
        private string routerManufacturer = "Unknown";

        /*
        This method attempts to find an IP address, and if it finds it, it stores it internally in
        externalIpAddress. If it doesn't find one, externalIpAddress remains null. It also fires
        FoundExternalIPAddressEvent if the IP is found, and ExternalIPAddressErrorEvent if not.

        IMPORTANT: when calling this method, always update Settings (AppSetting), notifier icon etc.
        from the event handlers defined in Form1, because this code will execute also when app is 
        first started, and at that point Settings will not have loaded, but 
        and NotifierContextMenu and NotifierIcon in the Form1 are null (which will throw exceptions).

        */

        public SCPortMapper()
        {
            // Both notifications funnel into handleNetworkChange, which reruns discovery or drops
            // the device.
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkAvailabilityChangedCallback);
            Application.ApplicationExit += new EventHandler(OnApplicationExit);
            // Must run before refreshOUIFile, whose download callback writes to ouiLocalPath.
            loadOUIFile();
            refreshOUIFile();
            // Not awaited, so the constructor returns before discovery ends; results arrive later
            // through the events.
            InitMapper();
        }

        /// <summary>
        /// Starts a fresh discovery without waiting; it does nothing if InitMapper or
        /// TryMappingPort is already running.
        /// </summary>
        public void Retry()
        {
            InitMapper();
        }

        // call this method manually if connection changes etc, and we need to re-init connections
        private async Task InitMapper()
        {
            // Tested and set under the lock, so two callers on different threads cannot both pass.
            lock (isWorkingLock)
            {
                if (isWorking)
                    return;
                isWorking = true;
            }
            // Cleared first so CreatePortMapping refuses to map until a device is found again, and
            // no address from an earlier run is reported when this one finds none.
            isUPnPSupported = false;
            externalIPAddress = null;
            // Carries the text of the last failing step into ExternalIPAddressErrorEvent at the
            // end.
            string error = null;
            try
            {
                (device, error) = await GetDevice();

                // The field is overwritten even with null, so CreatePortMapping and
                // RemovePortMappings see only this run's result.
                if (device != null)
                {
                    // if we have found a device, PortMappingIsSupported is fired, otherwise
                    // PortMappingNotSupported; the handlers in Form1 set things up correctly.
                    UpdateRouterIPAddress();
                    UpdateRouterManufacturer();
                    UpdateLocalIPAddress();

                    // if UPnP is supported, we ask the external ip address
                    (externalIPAddress, error) = await GetExternalIPAddress(device);
                    // Set even when the external-address query failed, because the device can
                    // still create mappings.
                    isUPnPSupported = true;
                }
                else
                {
                    if (PortMappingNotSupportedEvent != null)
                        PortMappingNotSupportedEvent(error ?? "Unknown error");
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("An error occurred: " + e.Message);
                // Exceptions escaping the helpers, for example from the host-name lookup in
                // UpdateLocalIPAddress, end here with isUPnPSupported still false, so no supported
                // event follows.
                error = "InitMapper: " + e.Message;
                PortMappingNotSupportedEvent?.Invoke(error);
            }
            finally
            {
                // Cleared before the events below are raised, so a handler that calls Retry or
                // TryMappingPort is not turned away by the guard.
                isWorking = false;
            }
            // Example: a device is found but GetExternalIPAsync times out;
            // PortMappingIsSupportedEvent fires with the device text, then
            // ExternalIPAddressErrorEvent with "GetExternalIPAddress TE: ...".
            if (isUPnPSupported && PortMappingIsSupportedEvent != null)
                PortMappingIsSupportedEvent(device.ToString());
            // When no device was found, PortMappingNotSupportedEvent and
            // ExternalIPAddressErrorEvent both fire with the same error text.
            if (externalIPAddress != null)
                FoundExternalIPAddressEvent?.Invoke(externalIPAddress);
            else if (ExternalIPAddressErrorEvent != null)
                ExternalIPAddressErrorEvent?.Invoke(error);
        }

        /// <summary>
        /// Returns either a device with a null text or null with a reason; the final catch-all
        /// keeps it from throwing.
        /// </summary>
        private async Task<(NatDevice, string)> GetDevice()
        {
            try
            {
                // Checking first avoids waiting on discovery while offline.
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    // we create a cancellationTokenSource here, and pass it to discoverDevice
                    // with no parameters the discoverDevice method would otherwise hang execution
                    CancellationTokenSource cancellation = new CancellationTokenSource(10000);
                    // If nothing answers within the 10000 ms, discovery ends in the
                    // NatDeviceNotFoundException branch below.
                    NatDevice d = await discoverer.DiscoverDeviceAsync(PortMapper.Upnp, cancellation);
                    return (d, null);
                }
                else
                    return (null, "GetDevice: Network is unavailable");
            }
            catch (NatDeviceNotFoundException e)
            {
                // when inside a NAT network locally, like in private networks
                // fails when behind double NAT (with slots)
                return (null, string.Format("GetDevice: Open.NAT wasn't able to find an Upnp device {0}", e));
            }
            catch (ArgumentException e)
            {
                return (null, "GetDevice: " + e.Message);
            }
            catch
            {
                // Any other exception becomes a fixed text, so its details are not kept.
                return (null, "GetDevice: unknown error");
            }
        }

        public static (IPAddress, string) GetExternalIPAddressFromWeb()
        {
            string error = null;
            IPAddress ip = null;
            try
            {
                WebClient myWebClient = new WebClient();
                string result = myWebClient.DownloadString(AppSettings.IPEchoURL);
                // Trimming keeps a trailing newline or spaces from making the parse fail.
                ip = IPAddress.Parse(result.TrimEnd());
                return (ip, null);
            }
            catch (Exception e)
            {
                error = "GetExternalIPAddressFromWeb Ex: " + e.ToString();
            }

            return (null, error);
            
        }

        /// <summary>
        /// Uses the same (value, error) convention as GetDevice; every exception is turned into
        /// prefixed text, so InitMapper's catch is never reached from here.
        /// </summary>
        private async Task<(IPAddress, string)> GetExternalIPAddress(NatDevice natDevice)
        {
            try
            {
                // A null device and a lost network give the same "Network is unavailable" text.
                if (NetworkInterface.GetIsNetworkAvailable() && natDevice != null)
                {
                    IPAddress address = await natDevice.GetExternalIPAsync();
                    return (address, null);
                }
                else
                    return (null, "GetExternalIPAddress: Network is unavailable");
            } 
            catch (MappingException mce)
            {
                string mceText = "GetExternalIPAddress ME: " + mce.ErrorCode;
                // Only 718 and 728 get readable text; any other code keeps the numeric form, for
                // example "GetExternalIPAddress ME: 501".
                switch (mce.ErrorCode)
                {
                    case 718:
                        mceText = "GetExternalIPAddress ME: The external port already in use.";
                        break;
                    case 728:
                        mceText = "GetExternalIPAddress ME: The router's mapping table is full.";
                        break;
                }
                return (null, mceText);
            } catch (TimeoutException te)
            {
                return (null, "GetExternalIPAddress TE: " + te.Message);
            }
            catch (SocketException se)
            {
                return (null, "GetExternalIPAddress SE: " + se.Message);
            }
            catch (XmlException xe)
            {
                return (null, "GetExternalIPAddress XE: " + xe.Message);
            }
            catch (InvalidOperationException ioe)
            {
                return (null, "GetExternalIPAddress XE: " + ioe.Message);
            }
            catch
            {
                return (null, "GetExternalIPAddress: Unknown error");
            }
            
        }

        /// <summary>
        /// The field starts as and is reset to "Unknown", so the empty case only arises from an OUI
        /// line with nothing after its prefix.
        /// </summary>
        public string RouterManufacturer()
        {
            if (routerManufacturer == "")
                return "Unknown";
            return routerManufacturer;
        }

        /// <summary>
        /// Maps portToMap and, while CreatePortMapping returns 0 or int.MaxValue, waits 30 s and
        /// calls itself again. If InitMapper is running when a retry comes, that retry returns at
        /// the guard and the chain stops.
        /// </summary>
        public async Task TryMappingPort(int portToMap)
        {
            lock (isWorkingLock)
            {
                if (isWorking)
                    return;
                isWorking = true;
            }
            try
            {
                // CreatePortMapping fires GotPortMappedToEvent or PortMappingNotSupportedEvent
                (int map, MappingException mce) = await CreatePortMapping(portToMap);
                // Cleared before the delay so InitMapper, for example after a network change, can
                // run during the 30 s wait and the recursive call finds the flag free.
                isWorking = false;
                // int.MaxValue means no usable device yet and 0 means a mapping error; both are
                // retried. Example: called before InitMapper has found the device, it gets
                // int.MaxValue and tries again 30 s later.
                if (map == 0 || map == int.MaxValue)
                {
                    Console.WriteLine("Couldn't map port {0}. Retrying in 30 seconds", portToMap);
                    await Task.Delay(30000);
                    await TryMappingPort(portToMap);
                }
            }
            catch (Exception e)
            {
                isWorking = false;
                Console.WriteLine("Unexpected exception in TryMappingPort: " + e);
            }
        }

        /// <summary>
        /// Returns the external port on success, int.MaxValue when no device is usable, and 0 on
        /// failure. Events fire on success and on failures, except for int.MaxValue and error codes
        /// 718/728.
        /// </summary>
        private async Task<(int, MappingException)> CreatePortMapping(int portToMap) // returns external port
        {
            if (!isUPnPSupported || device == null)
                return (Int32.MaxValue, null);

            try
            {
                // Clears entries at the stored port first; its bool result is ignored, so a failed
                // cleanup does not stop the mapping.
                await RemovePortMappings();
                ushort currentExternalPort = AppSettings.GetExternalPort();

                // ushort cannot be negative, so only 0, meaning cleared after 718/728, or a port
                // above 20000 is replaced, by a random port in 3000..19999 since Next's upper
                // bound is exclusive.
                if (currentExternalPort <= 0 || currentExternalPort > 20000)
                {
                    var rng = new Random();
                    currentExternalPort = (ushort)rng.Next(3000, 20000);
                }
                // delete all old Screens ports before creating new mapping
                IEnumerable<Mapping> mappings = await device.GetAllMappingsAsync();
                // Targets the port chosen above, which differs from the stored one when a random
                // port was just picked, so mapping an external port replaces this app's earlier
                // entries at that port.
                foreach (Mapping mapping in mappings)
                {
                    if (mapping.Description.Contains("Screens Connect") && mapping.PublicPort == currentExternalPort)
                    {
                        await device.DeletePortMapAsync(mapping);
                    }
                }
                // Both mappings share internal and external ports; their descriptions contain the
                // label that the deletion sweeps match on.
                Mapping tcpMapping = new Mapping(Protocol.Tcp, portToMap, currentExternalPort, "Screens Connect TCP");
                Mapping udpMapping = new Mapping(Protocol.Udp, portToMap, currentExternalPort, "Screens Connect UDP");
                // map the port
                // Tcp protocol required for connection (obviously), 
                // but for Bonjour (zeroconfig) to also work, we must also create Udp protocol mapping
                await device.CreatePortMapAsync(tcpMapping);
                await device.CreatePortMapAsync(udpMapping);

                // if success, store it, overwriting any previous stored
                AppSettings.SetExternalPort(currentExternalPort);

                // Reached only after both mappings succeeded and the port was stored.
                if (GotPortMappedToEvent != null)
                    GotPortMappedToEvent(portToMap, currentExternalPort);

                return (currentExternalPort, null);
            }
            catch (MappingException mce)
            {
                int errorCode = mce?.ErrorCode ?? 666;
                string errorText = mce?.ErrorText ?? "No error details";
                string mceText = string.Format("portMappingFailed: {0} {1}", errorCode, errorText);
                Console.WriteLine(mceText);
                // Clearing the stored port makes the retry from TryMappingPort pick a new random
                // port; no event fires because a retry follows. Example: 718 on port 8421 stores
                // 0, and the next attempt picks another port in 3000..19999.
                if (errorCode == 728 || errorCode == 718)
                {
                    // Conflictin port mapping - or - network lookup table full
                    AppSettings.SetExternalPort(0); // it'll try to create a new external port the next time
                    return (0, mce); // try to create a new port
                } 
                else
                {
                    // Other codes are reported as unsupported, but the 0 result still makes
                    // TryMappingPort retry.
                    if (PortMappingNotSupportedEvent != null)
                        PortMappingNotSupportedEvent(mceText);
                    return (0, mce); // essentially failed
                }
            }
            catch(Exception e)
            {
                // Non-mapping exceptions are reported the same way and are also retried.
                string text = "portMappingFailed: " + e.Message;
                Console.WriteLine(text);
                if (PortMappingNotSupportedEvent != null)
                    PortMappingNotSupportedEvent(text);
                return (0, null);
            }
        }

        /// <summary>
        /// Deletes each router entry whose description contains this app's label and whose public
        /// port equals the stored one. Returns true only when listing and all deletions succeeded;
        /// returns false without a device or on any error.
        /// </summary>
        public async Task<bool> RemovePortMappings()
        {        
            if (device == null)
                return false;

            try
            {
                // delete all old Screens ports before creating new mapping
                ushort currentExternalPort = AppSettings.GetExternalPort();
                IEnumerable<Mapping> mappings = await device.GetAllMappingsAsync();
                foreach (Mapping mapping in mappings)
                {
                    // With a stored port of 0, only entries with public port 0 would match.
                    if (mapping.Description.Contains("Screens Connect") && mapping.PublicPort == currentExternalPort)
                    {
                        await device.DeletePortMapAsync(mapping);
                    }
                }
                return true;
            }
            catch (MappingException me)
            {
                Console.WriteLine(string.Format("RemovePortMappings ME: {0}", me));
                return false;
            }
            catch (XmlException xe)
            {
                Console.WriteLine(string.Format("RemovePortMappings XE: {0}", xe));
                return false;
            }
            catch
            {
                Console.WriteLine("RemovePortMappings: Unknown error");
                return false;
            }
        }

        // sets the path of the IEEE OUI list file in the local app support directory, creating the directory
        private void loadOUIFile()
        {
            string dirBase = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string dir = dirBase + @"\Edovia\ScreensConnect";
            // CreateDirectory returns without change when the directory already exists, so
            // rerunning this method only recomputes the same path.
            System.IO.Directory.CreateDirectory(dir);
            ouiLocalPath = dir + @"\oui.txt";
        }

        // if there's a more recent oui file available on server, get it and save locally.
        private void refreshOUIFile()
        {

            // Without a stored time a fixed past date is used, so the first run always downloads.
            DateTime previousUpdateOUIFile = AppSettings.GetPreviousOUIUpdate()?? new DateTime(2020, 1, 1);
            DateTime now = DateTime.Now;

            // 24 * 210 = 5040 hours; for example, an update 100 days ago is 2400 hours, below the
            // limit, so nothing is fetched.
            if (now.Subtract(previousUpdateOUIFile).TotalHours < (24 * 210))
                return; // dont hit server more than once every 210 days

            // The download runs in the background; lookups before it completes use the existing
            // local file or the working-directory fallback.
            WebClient myWebClient = new WebClient();
            myWebClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(ouiFile_DownloadStringCompleted);  
            Uri url = new Uri(AppSettings.OUIFileURL);
            myWebClient.DownloadStringAsync(url);
        }  

        private void ouiFile_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {             
            // On failure no time is stored, so the next construction tries again.
            if (e.Error == null)
            {
                // first checking that an underlying network connection error or some other error has not occurred
                AppSettings.SetPreviousOUIUpdate(DateTime.Now);
                // The raw list goes to a temp file; ReformatOUI then overwrites ouiLocalPath with
                // only the prefix/name lines.
                string tempInFilePath = Path.GetTempFileName();
                File.WriteAllText(tempInFilePath, e.Result);
                ReformatOUI(tempInFilePath, ouiLocalPath); // actually just picks out interesting lines... 
                                                           // who doesn't love a pithy API?
                loadOUIFile();
            }
        }

        /// <summary>
        /// Keeps only lines containing "(base 16)", split on that marker into prefix and name;
        /// "AABBCC     (base 16)\t\tExample Corp" becomes "AABBCC Example Corp". A line ending
        /// right at the marker yields one part and is counted as bad.
        /// </summary>
        private void ReformatOUI(string inFilePath, string outFilePath)
        {
            using StreamReader reader = File.OpenText(inFilePath);
            string line = reader.ReadLine();
            using StreamWriter writer = File.CreateText(outFilePath);

            uint totalLines = 0;
            uint badLines = 0;
            while (line != null)
            {
                if (line.Contains("(base 16)"))
                {
                    string[] separator = { "(base 16)" };
                    string[] pair = line.Split(separator, StringSplitOptions.RemoveEmptyEntries);

                    if (pair.Length == 2)
                    {
                        string ieeeRegistrationAuthority = pair[0].Trim();
                        string organizationName = pair[1].Trim();
                        // This "six hex digits, space, name" form is what the StartsWith and
                        // Substring(6) in GetManufacturerForHardwareAddress rely on.
                        string final = ieeeRegistrationAuthority + " " + organizationName;
                        totalLines++;
                        writer.WriteLine(final);
                    }
                    else
                    {
                        badLines++;
                    }
                }
                line = reader.ReadLine();
            }
            reader.Close();
            writer.Close();
            Console.WriteLine("Number of lines: {0}", totalLines);
            Console.WriteLine("Number of bad lines: {0}", badLines);
        }

        /// <summary>
        /// Scans interfaces in OS order and stops at the first match, leaving the field null when
        /// nothing qualifies.
        /// </summary>
        private void UpdateRouterIPAddress()
        {
            routerIPAddress = null;
            NetworkInterface[] netInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            bool foundIt = false;
            for (int i = 0; i < netInterfaces.Length && !foundIt; i++)
            {
                NetworkInterface card = netInterfaces[i];
                if (card.OperationalStatus == OperationalStatus.Up)
                {
                    GatewayIPAddressInformationCollection gateways = card.GetIPProperties().GatewayAddresses;
                    for (int j = 0; j < gateways.Count && !foundIt; j++)
                    {
                        GatewayIPAddressInformation gw = gateways[j];
                        if (gw.Address.AddressFamily == AddressFamily.InterNetwork &&
                            !(gw.Address.Equals(IPAddress.Any)))
                        {
                            routerIPAddress = gw.Address;
                            foundIt = true;
                        }
                    }
                }
            }

            // Don't log out personal identifiers like router and local IPs to save some kittens.
            // (And for privacy too.)
        }


        /// <summary>
        /// Takes the first IPv4 address the host name resolves to, which may belong to any adapter,
        /// not necessarily the one facing routerIPAddress.
        /// </summary>
        private void UpdateLocalIPAddress()
        {
            // if we have a local IP address, check to see if it is on a normal private subnet
            localIPAddress = null;
            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIPAddress = ip;
                    break;
                }
            }

            // Without a router the flag is false whatever the address.
            if (routerIPAddress != null)
            {
                localIPOnRouterSubnet = IsIPv4AddressInPrivateSubnet(localIPAddress);
            }
            else
                localIPOnRouterSubnet = false;
        }


        private bool IsIPv4AddressInPrivateSubnet(IPAddress myAddr)
        {
            if (myAddr == null)
                return false;
            // Private (non-routable) subnets
            var privateSubnets = new[]
            {
                "192.168.0.0",
                "10.0.0.0",
                "172.16.0.0",
                "127.0.0.1",
                "169.254.0.0"
            }; // source    http://en.wikipedia.org/wiki/Private_network

            var subnetMasks = new[]
            {
                "255.255.0.0",
                "255.0.0.0",
                "255.240.0.0",
                "255.0.0.0",
                "255.255.0.0"
            };

            /// for each private subnet, compare with origin
            for (int i = 0; i < subnetMasks.Length; i++)
            {
                // All three values are converted with the same byte order, so the masked
                // comparison holds on any endianness.
                uint ipAsUint = BitConverter.ToUInt32(myAddr.GetAddressBytes(), 0);
                uint subnet = BitConverter.ToUInt32(IPAddress.Parse(privateSubnets[i]).GetAddressBytes(), 0);
                uint mask = BitConverter.ToUInt32(IPAddress.Parse(subnetMasks[i]).GetAddressBytes(), 0);

                if ((ipAsUint & mask) == (subnet & mask))
                {
                    return true;
                }
            }

            return false;
        }

        
        /// <summary>
        /// Any failure, whether no router, no MAC or no OUI match, is logged and leaves the name
        /// "Unknown".
        /// </summary>
        private void UpdateRouterManufacturer()
        {
            routerManufacturer = "Unknown";
            if (routerIPAddress == null)
                return;
            System.Exception e;
            PhysicalAddress macAddr = GetHardwareAddressForIPv4Address(routerIPAddress, out e);
            if (macAddr == null)
            {
                Console.WriteLine("PortMapper: Error getting router mac address: {0}", e);
                return;
            }
            
            string manufacturer = GetManufacturerForHardwareAddress(macAddr, out e);
            if (manufacturer == null)
            {
                // A null error means the list was read but no prefix matched.
                if (e == null)
                    Console.WriteLine("PortMapper: Router MAC address not in OUI list");
                else
                    Console.WriteLine("PortMapper: Error getting router manufacturer: {0}", e);
                return;
            }

            // Don't log out personal identifiers like router and local IPs to save some kittens.
            // (And for privacy too.)
            routerManufacturer = manufacturer;
        }

        /// <summary>
        /// Returns the MAC address with e null, or null with e describing the failure.
        /// </summary>
        private PhysicalAddress GetHardwareAddressForIPv4Address(IPAddress ip, out System.Exception e)
        {
            if (ip == null)
            {
              e = new System.ArgumentNullException();
              return null;
            }

            if (ip.AddressFamily != AddressFamily.InterNetwork)
            {
                e = new System.ArgumentException("Only supports IPv4 addresses");
                return null;
            }
            // Keeps the address bytes in network order in memory, as the iphlpapi SendARP IPAddr
            // argument expects; a source of 0 lets the system choose the interface.
            uint dstAddr = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
            uint srcAddr = 0;
            byte[] macAddr = new byte[6];
            int physLen = macAddr.Length;

            int ret;
            try
            {
                ret = Win32.SendARP(dstAddr, srcAddr, macAddr, ref physLen);
            }
            catch (DllNotFoundException)
            {
                // iphlpapi exists only on Windows; elsewhere the kernel's ARP table holds the answer.
                string[] fields = File.ReadAllLines("/proc/net/arp").Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).FirstOrDefault(f => f[0] == ip.ToString());
                // In the kernel table the IP is the first column and the hardware address the
                // fourth; with no row for the IP a nonzero code is set. Example:
                // "aa:bb:cc:dd:ee:ff" becomes "AA-BB-CC-DD-EE-FF" for PhysicalAddress.Parse.
                ret = fields == null ? 67 : 0;
                if (fields != null)
                    macAddr = PhysicalAddress.Parse(fields[3].Replace(':', '-').ToUpperInvariant()).GetAddressBytes();
            }
            
            if (ret != 0)
            {
                // Win32Exception turns the code into the system message used in the log.
                e = new Win32Exception(ret);
                return null;
            }
            e = null;
            return new PhysicalAddress(macAddr);
        }

        // this method requires that PortMapper has loaded the OUI-list
        private string GetManufacturerForHardwareAddress(PhysicalAddress macAddr, out System.Exception e)
        {
            if (macAddr == null)
            {
                e = new System.ArgumentNullException();
                return null;
            }
            // PhysicalAddress.ToString gives twelve uppercase hex digits without separators, so
            // AABBCCDDEEFF gives the prefix "AABBCC", matching ReformatOUI's line format.
            string ouiPrefix = macAddr.ToString().Substring(0, 6);

            StreamReader reader = null;
            string foundManufacturer = null;
            try
            {
                // Falls back to "oui.txt" in the working directory until a list has been
                // downloaded; any open or read error returns null with the exception.
                reader = (File.Exists(ouiLocalPath)) ? File.OpenText(ouiLocalPath) : File.OpenText("oui.txt");
                string line = reader.ReadLine();
                // Linear scan that stops at the first line starting with the prefix.
                while (line != null && foundManufacturer == null)
                {
                    if (line.StartsWith(ouiPrefix))
                    {
                        foundManufacturer = line.Substring(6).Trim();
                    }
                    line = reader.ReadLine();
                }
            }
            catch (System.Exception exception)
            {
                e = exception;
                return null;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            e = null;
            return foundManufacturer;
        }

        private void OnApplicationExit(object sender, EventArgs e)
        {
        }

        private void AddressChangedCallback(object sender, EventArgs e)
        {
            Console.WriteLine("AddressChangedCallback");
            handleNetworkChange();
        }

        private void NetworkAvailabilityChangedCallback(object sender, EventArgs e)
        {
            Console.WriteLine("NetworkAvailabilityChangedCallback");
            handleNetworkChange();
        }

        /// <summary>
        /// When the network is available, InitMapper reruns, not awaited and skipped if busy.
        /// Otherwise the device and external address are dropped, so CreatePortMapping returns
        /// int.MaxValue even though isUPnPSupported stays true.
        /// </summary>
        private void handleNetworkChange()
        {
            isNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
            Console.WriteLine("Network is available: {0}", isNetworkAvailable);
            if (NetworkAvailabilityChangedEvent != null)
                    NetworkAvailabilityChangedEvent(isNetworkAvailable);

            // Address changes while online also trigger full rediscovery, since router and
            // external address may have changed.
            if (isNetworkAvailable)
            {
                InitMapper();
            }
            else
            {
                if (PortMappingNotSupportedEvent != null)
                    PortMappingNotSupportedEvent("Network unavailable");
                device = null;
                externalIPAddress = null;
            }
        }
    }
}
