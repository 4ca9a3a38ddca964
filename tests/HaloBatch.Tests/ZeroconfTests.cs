using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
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
            App.Device("--ip 127.0.0.83 --mdns --name DevC");
            // The default web port (opts httpport) of DevC's address takes connections and never
            // answers, so its first web check times out (here after 2 s) before the announced port.
            var silent = new TcpListener(IPAddress.Parse("127.0.0.83"), 18099);
            silent.Start();
            FieldInfo client = typeof(HaloDeviceScanner).GetField("client", BindingFlags.NonPublic | BindingFlags.Static);
            object was = client.GetValue(null);
            client.SetValue(null, new HttpClient { Timeout = TimeSpan.FromSeconds(2) });
            G.ini.WriteStr("opts", "httpport", "18099");
            G.ini.WriteStr("opts", "scantime", "3");
            try
            {
                App.Click("Devices", "Device Scan");
                Assert.True(App.WaitFor(() => App.UI(() => new[] { "127.0.0.81", "127.0.0.82", "127.0.0.83" }.All(ip =>
                    G.halos.Any(h => h.IPAddress == ip && h.DisplayName == "Dev" + "ABC"[ip[9] - '1'] && h.port == 80 && h.StateObj != null && h.mymac != ""))), 30000), "scanned devices did not poll");
                Assert.True(App.WaitFor(() => !HaloDeviceScanner.Scanning, 15000));
            }
            finally
            {
                silent.Stop();
                client.SetValue(null, was);
                G.ini.RemoveKey("opts", "httpport");
                G.ini.RemoveKey("opts", "scantime");
                App.UI(() => App.Main.ClearHalos());
            }
        }
    }
}
