// Stand-in for the Zeroconf NuGet package: own small DNS message reader/writer used by the
// mDNS resolver (header, questions, resource records, name compression pointers).
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Zeroconf
{
    internal sealed class DnsRecord
    {
        public string Name { get; set; }
        public ushort Type { get; set; }
        public ushort Class { get; set; }
        public uint Ttl { get; set; }

        // PTR: the pointed-to name; SRV: the target host name.
        public string Target { get; set; }
        // SRV port.
        public ushort Port { get; set; }
        // A / AAAA.
        public IPAddress Address { get; set; }
    }

    internal sealed class DnsMessage
    {
        public const ushort TypeA = 1;
        public const ushort TypePtr = 12;
        public const ushort TypeAaaa = 28;
        public const ushort TypeSrv = 33;
        public const ushort ClassIn = 1;

        // A name may follow at most this many compression pointers (guards against loops).
        private const int MaxPointerJumps = 64;

        public ushort Flags { get; private set; }
        public bool IsResponse { get { return (Flags & 0x8000) != 0; } }
        public List<DnsRecord> Answers { get; private set; }
        public List<DnsRecord> Authorities { get; private set; }
        public List<DnsRecord> Additionals { get; private set; }

        private DnsMessage()
        {
            Answers = new List<DnsRecord>();
            Authorities = new List<DnsRecord>();
            Additionals = new List<DnsRecord>();
        }

        // Answer, authority and additional records, in that order.
        public IEnumerable<DnsRecord> AllRecords
        {
            get
            {
                foreach (DnsRecord r in Answers)
                    yield return r;
                foreach (DnsRecord r in Authorities)
                    yield return r;
                foreach (DnsRecord r in Additionals)
                    yield return r;
            }
        }

        // Throws FormatException on a truncated or malformed message.
        public static DnsMessage Parse(byte[] data, int length)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (length < 12 || length > data.Length)
                throw new FormatException("DNS message shorter than its header");
            DnsMessage m = new DnsMessage();
            m.Flags = ReadUInt16(data, length, 2);
            int qd = ReadUInt16(data, length, 4);
            int an = ReadUInt16(data, length, 6);
            int ns = ReadUInt16(data, length, 8);
            int ar = ReadUInt16(data, length, 10);
            int pos = 12;
            // Questions (name, type, class) are skipped.
            for (int i = 0; i < qd; i++)
            {
                ReadName(data, length, ref pos);
                pos += 4;
            }
            for (int i = 0; i < an; i++)
                m.Answers.Add(ReadRecord(data, length, ref pos));
            for (int i = 0; i < ns; i++)
                m.Authorities.Add(ReadRecord(data, length, ref pos));
            for (int i = 0; i < ar; i++)
                m.Additionals.Add(ReadRecord(data, length, ref pos));
            return m;
        }

        // A standard query (id, no flags) with one question of class IN.
        public static byte[] BuildQuery(ushort id, string name, ushort type)
        {
            List<byte> b = new List<byte>();
            b.Add((byte)(id >> 8));
            b.Add((byte)id);
            b.AddRange(new byte[] { 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
            foreach (string label in name.Split('.'))
            {
                if (label.Length == 0)
                    continue;
                byte[] lb = Encoding.UTF8.GetBytes(label);
                if (lb.Length > 63)
                    throw new ArgumentException("DNS label longer than 63 bytes: " + label);
                b.Add((byte)lb.Length);
                b.AddRange(lb);
            }
            b.Add(0);
            b.Add((byte)(type >> 8));
            b.Add((byte)type);
            b.Add(0);
            b.Add((byte)ClassIn);
            return b.ToArray();
        }

        private static DnsRecord ReadRecord(byte[] d, int len, ref int pos)
        {
            DnsRecord r = new DnsRecord();
            r.Name = ReadName(d, len, ref pos);
            r.Type = ReadUInt16(d, len, pos);
            r.Class = (ushort)(ReadUInt16(d, len, pos + 2) & 0x7FFF);
            r.Ttl = ((uint)ReadUInt16(d, len, pos + 4) << 16) | ReadUInt16(d, len, pos + 6);
            int rdlen = ReadUInt16(d, len, pos + 8);
            pos += 10;
            int start = pos;
            int end = start + rdlen;
            if (end > len)
                throw new FormatException("record data runs past the end of the message");
            byte[] data = new byte[rdlen];
            Array.Copy(d, start, data, 0, rdlen);
            int p = start;
            // This stub decodes record data only for PTR, SRV, A and AAAA, so a record of any
            // other type, TXT included, keeps just its name, type, class and TTL, unlike the
            // Zeroconf package, which also reads TXT data into each service's properties.
            switch (r.Type)
            {
                case TypePtr:
                    r.Target = ReadName(d, len, ref p);
                    break;
                case TypeSrv:
                    if (rdlen < 7)
                        throw new FormatException("SRV record too short");
                    r.Port = ReadUInt16(d, len, p + 4);
                    p += 6;
                    r.Target = ReadName(d, len, ref p);
                    break;
                case TypeA:
                    if (rdlen != 4)
                        throw new FormatException("A record is not 4 bytes");
                    r.Address = new IPAddress(data);
                    break;
                case TypeAaaa:
                    if (rdlen != 16)
                        throw new FormatException("AAAA record is not 16 bytes");
                    r.Address = new IPAddress(data);
                    break;
            }
            pos = end;
            return r;
        }

        // Reads a possibly compressed name at pos; pos ends after the name as stored there.
        // The name is returned with a trailing dot ("Dev1._ipv-media._tcp.local."; root is ".").
        private static string ReadName(byte[] d, int len, ref int pos)
        {
            StringBuilder sb = new StringBuilder();
            int p = pos;
            int jumps = 0;
            bool jumped = false;
            while (true)
            {
                if (p >= len)
                    throw new FormatException("name runs past the end of the message");
                int b = d[p];
                if (b == 0)
                {
                    p++;
                    break;
                }
                if ((b & 0xC0) == 0xC0)
                {
                    if (p + 1 >= len)
                        throw new FormatException("truncated compression pointer");
                    if (++jumps > MaxPointerJumps)
                        throw new FormatException("compression pointer loop");
                    int target = ((b & 0x3F) << 8) | d[p + 1];
                    if (!jumped)
                    {
                        pos = p + 2;
                        jumped = true;
                    }
                    p = target;
                    continue;
                }
                if ((b & 0xC0) != 0)
                    throw new FormatException("unsupported label type 0x" + b.ToString("X2"));
                if (p + 1 + b > len)
                    throw new FormatException("label runs past the end of the message");
                sb.Append(Encoding.UTF8.GetString(d, p + 1, b));
                sb.Append('.');
                if (sb.Length > 1024)
                    throw new FormatException("name too long");
                p += 1 + b;
            }
            if (!jumped)
                pos = p;
            return sb.Length == 0 ? "." : sb.ToString();
        }

        private static ushort ReadUInt16(byte[] d, int len, int p)
        {
            if (p < 0 || p + 2 > len)
                throw new FormatException("message truncated");
            return (ushort)((d[p] << 8) | d[p + 1]);
        }
    }
}
