// Stand-in for the Open.Nat library, which the registry does not serve: only the members that
// SCPortMapper calls, each handing the work on to Mono.Nat (real SSDP discovery and UPnP SOAP).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Open.Nat
{
    public enum Protocol { Tcp, Udp }

    public enum PortMapper { Upnp = 1, Pmp = 2 }

    public class Mapping
    {
        public Protocol Protocol { get; }
        public int PrivatePort { get; }
        public int PublicPort { get; }
        public string Description { get; }

        public Mapping(Protocol protocol, int privatePort, int publicPort, string description)
        {
            Protocol = protocol;
            PrivatePort = privatePort;
            PublicPort = publicPort;
            Description = description ?? "";
        }

        internal Mono.Nat.Mapping ToMonoNat() =>
            new Mono.Nat.Mapping(Protocol == Protocol.Tcp ? Mono.Nat.Protocol.Tcp : Mono.Nat.Protocol.Udp,
                PrivatePort, PublicPort, 0, Description);
    }

    public class NatDeviceNotFoundException : Exception
    {
        public NatDeviceNotFoundException(string message) : base(message) { }
    }

    public class MappingException : Exception
    {
        public int ErrorCode { get; }
        public string ErrorText { get; }

        public MappingException(int errorCode, string errorText) : base(errorText)
        {
            ErrorCode = errorCode;
            ErrorText = errorText;
        }
    }

    public class NatDevice
    {
        private readonly Mono.Nat.INatDevice device;

        internal NatDevice(Mono.Nat.INatDevice device) { this.device = device; }

        public Task<IPAddress> GetExternalIPAsync() => Call(() => device.GetExternalIPAsync());

        public async Task<IEnumerable<Mapping>> GetAllMappingsAsync()
        {
            Mono.Nat.Mapping[] all = await Call(() => device.GetAllMappingsAsync());
            return all.Select(m => new Mapping(m.Protocol == Mono.Nat.Protocol.Tcp ? Protocol.Tcp : Protocol.Udp,
                m.PrivatePort, m.PublicPort, m.Description)).ToList();
        }

        public Task CreatePortMapAsync(Mapping mapping) => Call(() => device.CreatePortMapAsync(mapping.ToMonoNat()));

        public Task DeletePortMapAsync(Mapping mapping) => Call(() => device.DeletePortMapAsync(mapping.ToMonoNat()));

        public override string ToString() =>
            string.Format("{0} device at {1}", device.NatProtocol, device.DeviceEndpoint);

        private static async Task<T> Call<T>(Func<Task<T>> call)
        {
            try
            {
                return await call();
            }
            catch (Mono.Nat.MappingException e)
            {
                throw new MappingException((int)e.ErrorCode, e.ErrorText);
            }
        }
    }

    public class NatDiscoverer
    {
        public async Task<NatDevice> DiscoverDeviceAsync(PortMapper portMapper, CancellationTokenSource cancellationTokenSource)
        {
            var found = new TaskCompletionSource<Mono.Nat.INatDevice>();
            EventHandler<Mono.Nat.DeviceEventArgs> onFound = (s, e) => found.TrySetResult(e.Device);
            Mono.Nat.NatUtility.DeviceFound += onFound;
            try
            {
                Mono.Nat.NatUtility.StartDiscovery(portMapper == PortMapper.Pmp ? Mono.Nat.NatProtocol.Pmp : Mono.Nat.NatProtocol.Upnp);
                using (cancellationTokenSource.Token.Register(() => found.TrySetCanceled()))
                {
                    try
                    {
                        return new NatDevice(await found.Task);
                    }
                    catch (TaskCanceledException)
                    {
                        throw new NatDeviceNotFoundException("No UPnP device found before the timeout");
                    }
                }
            }
            finally
            {
                Mono.Nat.NatUtility.DeviceFound -= onFound;
                Mono.Nat.NatUtility.StopDiscovery();
            }
        }
    }
}
