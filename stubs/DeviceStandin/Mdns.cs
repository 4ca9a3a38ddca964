// Stand-in for the device's mDNS responder: answers PTR queries for _ipv-media._tcp.local. with
// PTR, SRV, TXT and A records. Legacy queries (source port not 5353) get a unicast reply to the
// sender (RFC 6762 6.7); others are answered on 224.0.0.251:5353.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandin
{
	public static class Mdns
	{
		const string Service = "_ipv-media._tcp.local";
		static readonly IPEndPoint Group = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
		static IPAddress MyIp;
		static Socket Tx;

		/// <summary>
		/// Start only opens the sockets and answers queries; it sends no probe or announcement and
		/// never checks for a conflicting name, as a standard mDNS responder does before and after
		/// it claims its unique records.
		/// </summary>
		public static void Start(string ip)
		{
			MyIp = IPAddress.Parse(ip);
			IPAddress ifaddr = ip.StartsWith("127.") ? IPAddress.Loopback : MyIp;

			// shared listener on the mDNS port, joined to the group on our interface
			var rx = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			rx.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			rx.Bind(new IPEndPoint(IPAddress.Any, 5353));
			rx.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Group.Address, ifaddr));

			// our own address, port 5353: replies come from the device's address; direct queries arrive here too
			Tx = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			Tx.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			Tx.Bind(new IPEndPoint(MyIp, 5353));
			Tx.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, ifaddr.GetAddressBytes());
			Tx.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);

			foreach (Socket s in new[] { rx, Tx })
				new Thread(() => Loop(s)) { IsBackground = true }.Start();
		}

		static void Loop(Socket s)
		{
			byte[] buf = new byte[9000];
			while (true)
			{
				EndPoint from = new IPEndPoint(IPAddress.Any, 0);
				try
				{
					int n = s.ReceiveFrom(buf, ref from);
					Answer(buf, n, (IPEndPoint)from);
				}
				catch (Exception e)
				{
					Console.WriteLine(MyIp + " mDNS error: " + e.Message);
				}
			}
		}

		static string ReadName(byte[] b, ref int pos)
		{
			var labels = new List<string>();
			int p = pos, hops = 0;
			bool jumped = false;
			while (true)
			{
				int len = b[p];
				if ((len & 0xC0) == 0xC0)
				{
					if (!jumped)
						pos = p + 2;
					p = ((len & 0x3F) << 8) | b[p + 1];
					jumped = true;
					if (++hops > 20)
						throw new InvalidDataException("name loop");
					continue;
				}
				p++;
				if (len == 0)
					break;
				labels.Add(Encoding.UTF8.GetString(b, p, len));
				p += len;
			}
			if (!jumped)
				pos = p;
			return String.Join(".", labels).ToLower();
		}

		static void Answer(byte[] q, int n, IPEndPoint from)
		{
			if (n < 12 || (q[2] & 0x80) != 0)			// too short, or a response
				return;
			// Only the question section is read, so any known answers listed in the query are
			// ignored: the known-answer suppression of a standard mDNS responder never happens
			// here, and a matching query always gets all four records.
			int qd = (q[4] << 8) | q[5];
			int pos = 12;
			bool wanted = false, qu = false;
			string name, host;
			lock (Program.Lock)
				name = (string)Program.State["config"]["devicename"];
			host = System.Text.RegularExpressions.Regex.Replace(name, "[^A-Za-z0-9-]", "-");
			string inst = name + "." + Service;
			for (int i = 0; i < qd; i++)
			{
				string qn = ReadName(q, ref pos);
				int type = (q[pos] << 8) | q[pos + 1];
				int cls = (q[pos + 2] << 8) | q[pos + 3];
				pos += 4;
				qu |= (cls & 0x8000) != 0;
				if ((qn == Service.ToLower() && (type == 12 || type == 255))
					|| (qn == inst.ToLower() && (type == 33 || type == 16 || type == 255))
					|| (qn == (host + ".local").ToLower() && (type == 1 || type == 255)))
					wanted = true;
			}
			if (!wanted)
				return;
			bool legacy = from.Port != 5353;

			var w = new Writer();
			w.U16(legacy ? (q[0] << 8) | q[1] : 0);
			w.U16(0x8400);								// response, authoritative
			w.U16(legacy ? qd : 0);
			w.U16(4);
			w.U16(0);
			w.U16(0);
			if (legacy)									// repeat the questions as asked
				w.Raw(q, 12, pos - 12);
			int ttl = legacy ? 10 : 120;
			int flush = legacy ? 0 : 0x8000;			// cache-flush bit on the unique records

			w.Name(Service); w.U16(12); w.U16(1); w.U32(legacy ? 10 : 4500);
			w.Rdata(() => w.Name(inst));

			w.Name(inst); w.U16(33); w.U16(1 | flush); w.U32(ttl);
			w.Rdata(() => { w.U16(0); w.U16(0); w.U16(Program.Port); w.Name(host + ".local"); });

			w.Name(inst); w.U16(16); w.U16(1 | flush); w.U32(legacy ? 10 : 4500);
			w.Rdata(() =>
			{
				foreach (string t in new[] { "mac=" + Program.Mac, "type=" + (Program.Halo4 ? "HALO-4" : "HALO"), "path=/" })
				{
					byte[] tb = Encoding.UTF8.GetBytes(t);
					w.Raw(new[] { (byte)tb.Length }, 0, 1);
					w.Raw(tb, 0, tb.Length);
				}
			});

			w.Name(host + ".local"); w.U16(1); w.U16(1 | flush); w.U32(ttl);
			w.Rdata(() => w.Raw(MyIp.GetAddressBytes(), 0, 4));

			byte[] reply = w.ToArray();
			// The reply goes out at once, with none of the random delay that a standard mDNS
			// responder adds before multicasting an answer for a shared record such as the service
			// PTR.
			IPEndPoint to = (legacy || qu) ? from : Group;
			Tx.SendTo(reply, to);
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + MyIp + " mDNS query from " + from + " -> answered " + name + " to " + to);
		}

		class Writer
		{
			readonly MemoryStream ms = new MemoryStream();
			readonly Dictionary<string, int> names = new Dictionary<string, int>();

			public void U16(int v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
			public void U32(int v) { U16(v >> 16); U16(v & 0xFFFF); }
			public void Raw(byte[] b, int off, int len) { ms.Write(b, off, len); }
			public byte[] ToArray() { return ms.ToArray(); }

			// writes a name, pointing at an earlier copy of any suffix already written
			public void Name(string name)
			{
				string[] labels = name.TrimEnd('.').Split('.');
				for (int i = 0; i < labels.Length; i++)
				{
					string suffix = String.Join(".", labels, i, labels.Length - i).ToLower();
					int off;
					if (names.TryGetValue(suffix, out off))
					{
						U16(0xC000 | off);
						return;
					}
					if (ms.Position < 0x3FFF)
						names[suffix] = (int)ms.Position;
					byte[] lb = Encoding.UTF8.GetBytes(labels[i]);
					ms.WriteByte((byte)lb.Length);
					ms.Write(lb, 0, lb.Length);
				}
				ms.WriteByte(0);
			}

			// writes a length-prefixed record body
			public void Rdata(Action body)
			{
				long at = ms.Position;
				U16(0);
				body();
				long end = ms.Position;
				ms.Position = at;
				U16((int)(end - at - 2));
				ms.Position = end;
			}
		}
	}
}
