using System.Collections;
using System.Linq;
using System.Net;
using HaloBatch.ProtocolHeaderDefinition;
using Xunit;

namespace HaloBatch.Tests
{
    /// <summary>
    /// The IPv6 scan's ICMPv6 echo packets and sockaddr layouts (src/ProtocolHeaderDefinition.cs).
    /// </summary>
    public class ProtocolHeaderTests
    {
        [Fact]
        public void EchoRequestIsBuiltWithChecksumAndReplyIsRead()
        {
            var hdr = new Icmpv6Header(new Ipv6Header { SourceAddress = IPAddress.Parse("fe80::1"), DestinationAddress = IPAddress.Parse("ff02::1") })
            {
                Type = Icmpv6Header.Icmpv6EchoRequestType,
                Code = Icmpv6Header.Icmpv6EchoRequestCode
            };
            var echo = new Icmpv6EchoRequest { Id = 0x1234, Sequence = 1 };
            byte[] pkt = hdr.BuildPacket(new ArrayList { hdr, echo }, Enumerable.Repeat((byte)0x65, 32).ToArray());
            Assert.Equal(new byte[] { 128, 0, 0x19, 0x8c, 0x12, 0x34, 0, 1 }.Concat(Enumerable.Repeat((byte)0x65, 32)), pkt);
            Assert.Equal(0x198c, hdr.Checksum);

            // The reply as the raw socket hands it over (no IPv6 header), read as PingReceiveCallback does.
            byte[] buf = new byte[Ipv6Header.Ipv6HeaderLength + 8 + 32];
            pkt.CopyTo(buf, 0);
            buf[0] = 129;
            int offset = 0;
            var rh = Icmpv6Header.Create(buf, ref offset);
            var re = Icmpv6EchoRequest.Create(buf, ref offset);
            Assert.Equal(new[] { 129, 0x1234, 1, 8 }, new[] { rh.Type, re.Id, re.Sequence, offset });
        }

        [Fact]
        public void SockaddrRoundTrips()
        {
            var v6 = new IPEndPoint(IPAddress.Parse("fe80::1234:5678%7"), 0x1f90);
            byte[] sa = SockaddrConvert.GetSockaddrBytes(v6);
            Assert.Equal(new byte[] { 23, 0, 0x1f, 0x90 }, sa.Take(4));
            Assert.Equal(7, sa[24]);
            Assert.Equal(v6, SockaddrConvert.GetEndPoint(sa));
            Assert.Equal(7, SockaddrConvert.GetEndPoint(sa).Address.ScopeId);
            var v4 = new IPEndPoint(IPAddress.Parse("127.0.0.85"), 80);
            Assert.Equal(v4, SockaddrConvert.GetEndPoint(SockaddrConvert.GetSockaddrBytes(v4)));
        }
    }
}
