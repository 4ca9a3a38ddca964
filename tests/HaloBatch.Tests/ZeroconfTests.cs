using System.Linq;
using Xunit;

namespace HaloBatch.Tests
{
    /// <summary>
    /// mDNS discovery: Device Scan against device stand-ins.
    /// </summary>
    public class ZeroconfTests
    {
        [Fact]
        public void DeviceScanFindsStandinsWhichThenPoll()
        {
            App.Device("--ip 127.0.0.81 --mdns --name DevA");
            App.Device("--ip 127.0.0.82 --mdns --name DevB");
            G.ini.WriteStr("opts", "scantime", "3");
            try
            {
                App.Click("Devices", "Device Scan");
                Assert.True(App.WaitFor(() => App.UI(() => new[] { "127.0.0.81", "127.0.0.82" }.All(ip =>
                    G.halos.Any(h => h.IPAddress == ip && h.DisplayName == (ip == "127.0.0.81" ? "DevA" : "DevB") && h.port == 80 && h.StateObj != null && h.mymac != ""))), 30000), "scanned devices did not poll");
                Assert.True(App.WaitFor(() => !HaloDeviceScanner.Scanning, 15000));
            }
            finally
            {
                G.ini.RemoveKey("opts", "scantime");
                App.UI(() => App.Main.ClearHalos());
            }
        }
    }
}
