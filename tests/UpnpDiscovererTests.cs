/*
 * Runs UpnpDiscoverer against a Upnp instance started on a free port. It checks that a search sent
 * to the loopback SSDP address raises one device carrying every field of its description. It also
 * checks that DiscoveryOn follows StartDiscovery and StopDiscovery, and that discovery can be
 * started again.
 */
using System.Collections.Generic;
using System.Threading;
using Devices;
using Janus.Discovery;
using Xunit;

namespace Janus.Tests
{
    public class UpnpDiscovererTests
    {
        [Fact]
        public void DiscoveryRaisesTheDeviceFromItsDescription()
        {
            Upnp standIn = new Upnp(Ports.Free());
            standIn.Start();
            try
            {
                List<UpnpDevice> found = new List<UpnpDevice>();
                UpnpDiscoverer discoverer = new UpnpDiscoverer();
                // Sends the SSDP search to loopback, so only the locally started Upnp instance can
                // answer.
                discoverer.SsdpAddress = "127.0.0.1";
                discoverer.DeviceDiscovered += (from, device) => found.Add(device);

                discoverer.StartDiscovery("ssdp:all");
                Assert.True(SpinWait.SpinUntil(() => found.Count > 0, 5000));
                Assert.True(discoverer.DiscoveryOn);

                // One search must raise exactly one device, so a duplicate raise for a repeated
                // answer would fail here.
                UpnpDevice upnpDevice = Assert.Single(found);
                Assert.Equal("urn:schemas-upnp-org:device:MediaRenderer:1", upnpDevice.DeviceType);
                Assert.Equal("Stand-in renderer", upnpDevice.FriendlyName);
                Assert.Equal("Stand-in maker", upnpDevice.Manufacturer);
                Assert.Equal("http://127.0.0.1/", upnpDevice.ManufacturerUrl);
                Assert.Equal("UPnP device stand-in", upnpDevice.ModelDescription);
                Assert.Equal("StandIn", upnpDevice.ModelName);
                Assert.Equal("1.0", upnpDevice.ModelNumber);
                Assert.Equal("0001", upnpDevice.SerialNumber);
                Assert.Equal("uuid:00000000-0000-0000-0000-000000000001", upnpDevice.Udn);
                Assert.Equal("127.0.0.1", upnpDevice.Ip);

                discoverer.StopDiscovery();
                Assert.False(discoverer.DiscoveryOn);

                // Restarting with no search target must raise the same device again. The 300 ms
                // pause shows it is raised only once more, for two in all.
                discoverer.StartDiscovery();
                Assert.True(SpinWait.SpinUntil(() => found.Count > 1, 5000));
                Thread.Sleep(300);
                Assert.Equal(2, found.Count);
                discoverer.StopDiscovery();
            }
            finally
            {
                standIn.Stop();
            }
        }
    }
}
