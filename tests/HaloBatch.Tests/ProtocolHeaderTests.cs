using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using HaloBatch.ProtocolHeaderDefinition;
using Xunit;

namespace HaloBatch.Tests
{
    /// <summary>
    /// The IPv6 scan's echo replies as RawSocketPing reads them (src/ProtocolHeaderDefinition.cs).
    /// </summary>
    public class ProtocolHeaderTests
    {
        static byte[] Reply(ushort id)
        {
            var hdr = new Icmpv6Header(new Ipv6Header { SourceAddress = IPAddress.IPv6Loopback, DestinationAddress = IPAddress.IPv6Loopback }) { Type = 129 };
            return hdr.BuildPacket(new ArrayList { hdr, new Icmpv6EchoRequest { Id = id, Sequence = 1 } }, Enumerable.Repeat((byte)0x65, 32).ToArray());
        }

        [Fact]
        public void EchoReplyWithTheProgramsIdIsReported()
        {
            // The raw ICMPv6 socket hands over the message without its IPv6 header; a UDP socket
            // on ::1 stands in for it, receiving through RawSocketPing's own callback.
            App.Start();
            var rsp = new RawSocketPing();
            var found = new BlockingCollection<string>();
            const BindingFlags priv = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(RawSocketPing).GetField("FoundIP", priv).SetValue(rsp, (Func<string, int>)(ip => { found.Add(ip); return 0; }));
            typeof(RawSocketPing).GetField("receiveBuffer", priv).SetValue(rsp, new byte[Ipv6Header.Ipv6HeaderLength + Icmpv6Header.Icmpv6HeaderLength + Icmpv6EchoRequest.Icmpv6EchoRequestLength + 32]);
            rsp.pingSocket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
            rsp.pingSocket.Bind(new IPEndPoint(IPAddress.IPv6Loopback, 0));
            rsp.castResponseEndPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
            typeof(RawSocketPing).GetMethod("ReqMsg", priv).Invoke(rsp, null);
            using (var tx = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp))
            {
                tx.SendTo(Reply((ushort)(rsp.pingId + 1)), rsp.pingSocket.LocalEndPoint);
                tx.SendTo(Reply(rsp.pingId), rsp.pingSocket.LocalEndPoint);
                Assert.True(found.TryTake(out string got, 5000), "the echo reply was not reported");
                Assert.Equal("::1", got);
                Assert.Empty(found);    // the reply with another id, read first, was not
                tx.SendTo(new byte[2], rsp.pingSocket.LocalEndPoint);     // too short to read
                Assert.True(App.WaitFor(() => App.Log().Contains("Error occured in async callback")));
            }
            rsp.Close();
        }
    }
}
