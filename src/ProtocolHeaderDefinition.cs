using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace HaloBatch.ProtocolHeaderDefinition
{
    /// <summary>
    /// IPv6 header fields needed for the ICMPv6 pseudo-header; the header itself is never sent,
    /// the raw ICMPv6 socket lets the stack build it.
    /// </summary>
    public class Ipv6Header
    {
        public const int Ipv6HeaderLength = 40;
        public IPAddress SourceAddress = IPAddress.IPv6Any;
        public IPAddress DestinationAddress = IPAddress.IPv6Any;
        public byte NextHeader = (byte)ProtocolType.IcmpV6;
        public ushort PayloadLength;
    }

    static class InternetChecksum
    {
        // One's-complement sum of 16-bit big-endian words, an odd last byte padded with zero.
        public static ushort Compute(byte[] data, int length)
        {
            uint sum = 0;
            for (int i = 0; i < length; i += 2)
                sum += (uint)((data[i] << 8) | (i + 1 < length ? data[i + 1] : 0));
            while ((sum >> 16) != 0)
                sum = (sum & 0xFFFF) + (sum >> 16);
            return (ushort)~sum;
        }

        public static void PutUShort(byte[] buf, int offset, ushort value)
        {
            buf[offset] = (byte)(value >> 8);
            buf[offset + 1] = (byte)value;
        }

        public static ushort GetUShort(byte[] buf, int offset)
        {
            return (ushort)((buf[offset] << 8) | buf[offset + 1]);
        }
    }

    public class Icmpv6Header
    {
        public const int Icmpv6HeaderLength = 4;
        public const byte Icmpv6EchoRequestType = 128;
        public const byte Icmpv6EchoRequestCode = 0;
        public byte Type;
        public byte Code;
        public ushort Checksum;
        Ipv6Header ipv6Header;

        public Icmpv6Header(Ipv6Header packetHeader)
        {
            ipv6Header = packetHeader;
        }

        /// <summary>
        /// Reads type, code and checksum at buffer[offset] and moves offset past them.
        /// </summary>
        public static Icmpv6Header Create(byte[] buffer, ref int offset)
        {
            Icmpv6Header h = new Icmpv6Header(null);
            h.Type = buffer[offset];
            h.Code = buffer[offset + 1];
            h.Checksum = InternetChecksum.GetUShort(buffer, offset + 2);
            offset += Icmpv6HeaderLength;
            return h;
        }

        /// <summary>
        /// Serialises the ICMPv6 headers in the list followed by the payload, with the checksum
        /// taken over the IPv6 pseudo-header and the whole ICMPv6 message.
        /// </summary>
        public byte[] BuildPacket(ArrayList headerList, byte[] payload)
        {
            MemoryStream ms = new MemoryStream();
            foreach (object o in headerList)
            {
                if (o is Icmpv6Header)
                {
                    Icmpv6Header h = (Icmpv6Header)o;
                    ms.Write(new byte[] { h.Type, h.Code, 0, 0 }, 0, Icmpv6HeaderLength);
                }
                else if (o is Icmpv6EchoRequest)
                {
                    Icmpv6EchoRequest e = (Icmpv6EchoRequest)o;
                    byte[] b = new byte[Icmpv6EchoRequest.Icmpv6EchoRequestLength];
                    InternetChecksum.PutUShort(b, 0, e.Id);
                    InternetChecksum.PutUShort(b, 2, e.Sequence);
                    ms.Write(b, 0, b.Length);
                }
            }
            if (payload != null)
                ms.Write(payload, 0, payload.Length);
            byte[] message = ms.ToArray();
            ipv6Header.PayloadLength = (ushort)message.Length;

            // Pseudo-header: source, destination, 32-bit upper-layer length, 3 zero bytes, next header.
            byte[] sum = new byte[40 + message.Length];
            Array.Copy(ipv6Header.SourceAddress.GetAddressBytes(), 0, sum, 0, 16);
            Array.Copy(ipv6Header.DestinationAddress.GetAddressBytes(), 0, sum, 16, 16);
            InternetChecksum.PutUShort(sum, 34, ipv6Header.PayloadLength);
            sum[39] = ipv6Header.NextHeader;
            Array.Copy(message, 0, sum, 40, message.Length);
            Checksum = InternetChecksum.Compute(sum, sum.Length);

            // This header leads the message, so its checksum field is bytes 2-3.
            InternetChecksum.PutUShort(message, 2, Checksum);
            return message;
        }
    }

    public class Icmpv6EchoRequest
    {
        public const int Icmpv6EchoRequestLength = 4;
        public ushort Id;
        public ushort Sequence;

        /// <summary>
        /// Reads the echo id and sequence at the start of payload, the bytes that followed the
        /// ICMPv6 header, and moves offset past them.
        /// </summary>
        public static Icmpv6EchoRequest Create(byte[] payload, ref int offset)
        {
            Icmpv6EchoRequest e = new Icmpv6EchoRequest();
            e.Id = InternetChecksum.GetUShort(payload, 0);
            e.Sequence = InternetChecksum.GetUShort(payload, 2);
            offset += Icmpv6EchoRequestLength;
            return e;
        }
    }

    /// <summary>
    /// ICMPv4 echo header: type, code, checksum, id, sequence.
    /// </summary>
    public class IcmpHeader
    {
        public const int IcmpHeaderLength = 8;
        public byte Type = 8;
        public byte Code = 0;
        public ushort Checksum;
        public ushort Id;
        public ushort Sequence;

        public byte[] BuildPacket(ArrayList headerList, byte[] payload)
        {
            int payloadLength = payload == null ? 0 : payload.Length;
            byte[] packet = new byte[IcmpHeaderLength + payloadLength];
            packet[0] = Type;
            packet[1] = Code;
            InternetChecksum.PutUShort(packet, 4, Id);
            InternetChecksum.PutUShort(packet, 6, Sequence);
            if (payloadLength > 0)
                Array.Copy(payload, 0, packet, IcmpHeaderLength, payloadLength);
            Checksum = InternetChecksum.Compute(packet, packet.Length);
            InternetChecksum.PutUShort(packet, 2, Checksum);
            return packet;
        }
    }

    /// <summary>
    /// Converts between IPEndPoint and the Windows sockaddr_in6 byte layout.
    /// </summary>
    public static class SockaddrConvert
    {
        const ushort AfInet6 = 23;

        public static byte[] GetSockaddrBytes(IPEndPoint endPoint)
        {
            byte[] sa = new byte[28];
            Array.Copy(endPoint.Address.GetAddressBytes(), 0, sa, 8, 16);
            uint scope = (uint)endPoint.Address.ScopeId;
            sa[24] = (byte)scope;
            sa[25] = (byte)(scope >> 8);
            sa[26] = (byte)(scope >> 16);
            sa[27] = (byte)(scope >> 24);
            // Family little-endian as Windows stores it; port in network order.
            sa[0] = (byte)AfInet6;
            sa[1] = (byte)(AfInet6 >> 8);
            InternetChecksum.PutUShort(sa, 2, (ushort)endPoint.Port);
            return sa;
        }

        public static IPEndPoint GetEndPoint(byte[] sockaddr)
        {
            byte[] addr = new byte[16];
            Array.Copy(sockaddr, 8, addr, 0, 16);
            long scope = (uint)(sockaddr[24] | (sockaddr[25] << 8) | (sockaddr[26] << 16) | (sockaddr[27] << 24));
            return new IPEndPoint(new IPAddress(addr, scope), InternetChecksum.GetUShort(sockaddr, 2));
        }
    }
}
