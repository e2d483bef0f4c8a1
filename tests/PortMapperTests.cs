using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;
using static ScreensConnect.Tests.Support;

namespace ScreensConnect.Tests
{
    // Runs against stubs/Router (external address 203.0.113.10) and stubs/WebServices.
    public class PortMapperTests
    {
        [Fact]
        public async Task MapsThePortOnTheRouterAndRemovesIt()
        {
            var found = new TaskCompletionSource<IPAddress>();
            var mapped = new TaskCompletionSource<int>();
            var mapper = new SCPortMapper();
            mapper.FoundExternalIPAddressEvent += ip => found.TrySetResult(ip);
            mapper.GotPortMappedToEvent += (internalPort, externalPort) => mapped.TrySetResult(externalPort);
            // As Form1 does: the constructor's discovery can end before the handlers are attached.
            mapper.Retry();
            Assert.Equal("203.0.113.10", (await WithTimeout(found.Task)).ToString());

            await mapper.TryMappingPort(5900);
            int external = await WithTimeout(mapped.Task);
            string log = Log("router.log");
            Assert.Contains("mapped TCP " + external + " -> ", log);
            Assert.True(await mapper.RemovePortMappings());
            Assert.Contains("removed TCP " + external, Log("router.log").Substring(log.Length));
        }

        [Fact]
        public async Task AHandlerOfTheSupportedEventCanMapThePort()
        {
            var mapped = new TaskCompletionSource<int>();
            var mapper = new SCPortMapper();
            mapper.PortMappingIsSupportedEvent += description => mapper.TryMappingPort(5900);
            mapper.GotPortMappedToEvent += (internalPort, externalPort) => mapped.TrySetResult(externalPort);
            mapper.Retry();
            try
            {
                Assert.Contains("mapped TCP " + await WithTimeout(mapped.Task, 30) + " -> ", Log("router.log"));
            }
            finally
            {
                await mapper.RemovePortMappings();
            }
        }

        [Fact]
        public void ExternalAddressComesFromTheIPEcho()
        {
            Assert.Equal(IPAddress.Loopback, SCPortMapper.GetExternalIPAddressFromWeb().Item1);
        }

        [Fact]
        public async Task RouterManufacturerIsLookedUpInTheDownloadedOUIFile()
        {
            var mapper = new SCPortMapper();
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Edovia", "ScreensConnect", "oui.txt");
            await WaitFor(() => File.Exists(file) && new FileInfo(file).Length > 0);
            MethodInfo lookup = typeof(SCPortMapper).GetMethod("GetManufacturerForHardwareAddress", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal("Example Routers Inc.", lookup.Invoke(mapper, new object[] { PhysicalAddress.Parse("00-1A-2B-3C-4D-5E"), null }));
            Assert.Null(lookup.Invoke(mapper, new object[] { PhysicalAddress.Parse("00-1A-2C-3C-4D-5E"), null }));
        }
    }

    public class ProgramTests
    {
        [Fact]
        public async Task ASecondStartFindsTheFirstRunning()
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process first = Process.Start(start))
            {
                try
                {
                    // The program writes its first line once its form runs, past the instance check.
                    await Task.WhenAny(first.StandardOutput.ReadLineAsync(), Task.Delay(60000));
                    Assert.False(Program.IsOnlyInstance());
                }
                finally
                {
                    first.Kill();
                }
            }
        }

        [Fact]
        public void TxtRecordCarriesPortAndService()
        {
            string txt = new PHTXTRecord(5900, PHTXTRecord.PCNetworkService.SSH).txtString();
            Assert.StartsWith("1", txt);
            var read = new PHTXTRecord(txt);
            Assert.Equal(5900, read.port);
            Assert.Equal(PHTXTRecord.PCNetworkService.SSH, read.service);
        }
    }
}
