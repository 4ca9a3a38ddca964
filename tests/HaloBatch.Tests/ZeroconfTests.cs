using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using Zeroconf;

namespace HaloBatch.Tests
{
    /// <summary>
    /// mDNS discovery: the answer reader, a resolve against device stand-ins, and Device Scan.
    /// </summary>
    public class ZeroconfTests
    {
        const string Service = "_ipv-media._tcp.local.";

        static void Add(List<byte> b, params object[] parts)
        {
            foreach (object o in parts)
                if (o is string s)
                {
                    b.Add((byte)s.Length);
                    b.AddRange(Encoding.ASCII.GetBytes(s));
                }
                else
                    b.Add(Convert.ToByte(o));
        }

        [Fact]
        public void ParsesCompressedAnswerAndRejectsMalformedOnes()
        {
            var b = new List<byte>();
            Add(b, 0, 0, 0x84, 0, 0, 0, 0, 4, 0, 0, 0, 0);
            // PTR _ipv-media._tcp.local. (at 12; "local" at 28) -> DevA.<ptr> (instance at 45)
            Add(b, "_ipv-media", "_tcp", "local", 0, 0, 12, 0, 1, 0, 0, 0x11, 0x94, 0, 7, "DevA", 0xC0, 12);
            // SRV DevA -> 0 0 80 host.local. (host at 70), cache-flush class
            Add(b, 0xC0, 45, 0, 33, 0x80, 1, 0, 0, 0, 120, 0, 13, 0, 0, 0, 0, 0, 80, "host", 0xC0, 28);
            Add(b, 0xC0, 45, 0, 16, 0, 1, 0, 0, 0, 120, 0, 11, "path=/", "v=1");
            Add(b, 0xC0, 70, 0, 1, 0x80, 1, 0, 0, 0, 120, 0, 4, 127, 0, 0, 81);
            byte[] msg = b.ToArray();

            var m = DnsMessage.Parse(msg);
            Assert.True(m.IsResponse);
            Assert.Equal(new[] { "_ipv-media._tcp.local. 4500 PTR DevA._ipv-media._tcp.local.",
                "DevA._ipv-media._tcp.local. 120 SRV 0 0 80 host.local.",
                "DevA._ipv-media._tcp.local. 120 TXT path=/ | v=1",
                "host.local. 120 A 127.0.0.81" }, m.Answers.Select(r => r.ToString()));
            Assert.True(m.Answers[1].CacheFlush && m.Answers[1].Class == DnsMessage.ClassIn);

            Assert.Throws<FormatException>(() => DnsMessage.Parse(msg.Take(msg.Length - 2).ToArray()));
            Assert.Throws<FormatException>(() => DnsMessage.Parse(new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 12, 0, 12, 0, 1 }));
        }

        [Fact]
        public async Task ResolveAndDeviceScanFindStandinsWhichThenPoll()
        {
            App.Device("--ip 127.0.0.81 --mdns --name DevA");
            App.Device("--ip 127.0.0.82 --mdns --name DevB");
            var seen = new ConcurrentBag<IZeroconfHost>();
            var hosts = await ZeroconfResolver.ResolveAsync(Service, TimeSpan.FromSeconds(3), 1, 500, seen.Add);
            foreach (var list in new[] { hosts, seen.ToList() })
                foreach (string ip in new[] { "127.0.0.81", "127.0.0.82" })
                {
                    var h = list.Single(x => x.IPAddress == ip);
                    Assert.Equal(ip == "127.0.0.81" ? "DevA" : "DevB", h.DisplayName);
                    Assert.Equal(80, h.Services[Service].Port);
                }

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
