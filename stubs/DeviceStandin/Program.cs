// Stand-in for one networked sensor device: serves the device's HTTP API (JSON state, digest
// logon, reboot, package upload, time, logs) on one address so that HaloBatch can run against it.
// Usage: mono DeviceStandin.exe --ip 127.0.0.2 [--port 80] [--mac b8-27-eb-00-00-02]
//        [--user U [--pass P]] [--halo4] [--firsttime] [--eula] [--upgrade] [--mdns] [--name Dev2]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeviceStandin
{
	public class Reply
	{
		public int Code = 200;
		public string Type = "application/json";
		public byte[] Body = new byte[0];
		public List<string> Headers = new List<string>();

		public Reply(int code, string type, string text)
		{
			Code = code;
			Type = type;
			Body = Encoding.UTF8.GetBytes(text ?? "");
		}
		public static Reply Json(JToken t) { return new Reply(200, "application/json", t.ToString(Formatting.None)); }
		public static Reply Text(int code, string s) { return new Reply(code, "text/plain", s); }
	}

	public static class Program
	{
		public const string Realm = "halo-device";
		public const int BootMs = 4000;
		public static string Ip = "127.0.0.2", Mac, User, Pass, Nonce;
		public static int Port = 80;
		public static bool Halo4, Onboarding;
		public static JObject State;
		public static readonly object Lock = new object();
		static long RebootUntil, ForceUntil;
		static Timer Sampler;
		static TimeSpan ClockOffset = TimeSpan.Zero;
		static string TimeZoneName = "Etc/UTC";
		static readonly List<KeyValuePair<DateTime, string>> Events = new List<KeyValuePair<DateTime, string>>();
		static readonly byte[] Logo = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

		static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
		static DateTime DeviceTime() { return DateTime.Now + ClockOffset; }
		static string RandomHex(int bytes)
		{
			byte[] b = new byte[bytes];
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(b);
			return BitConverter.ToString(b).Replace("-", "").ToLower();
		}
		public static string MD5Hex(string s)
		{
			using (MD5 md5 = MD5.Create())
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLower();
		}

		public static int Main(string[] args)
		{
			string name = null;
			bool firsttime = false, eula = false, upgrade = false, mdns = false;
			for (int i = 0; i < args.Length; i++)
			{
				string next = (i + 1 < args.Length) ? args[i + 1] : "";
				switch (args[i])
				{
					case "--ip": Ip = next; i++; break;
					case "--port": Port = int.Parse(next); i++; break;
					case "--mac": Mac = next.ToLower().Replace(":", "-"); i++; break;
					case "--user": User = next; i++; break;
					case "--pass": Pass = next; i++; break;
					case "--name": name = next; i++; break;
					case "--halo4": Halo4 = true; break;
					case "--firsttime": firsttime = true; break;
					case "--eula": eula = true; break;
					case "--upgrade": upgrade = true; break;
					case "--mdns": mdns = true; break;
					default:
						Console.Error.WriteLine("usage: DeviceStandin.exe --ip 127.0.0.2 [--port 80] [--mac b8-27-eb-00-00-02] [--user U [--pass P]] [--halo4] [--firsttime] [--eula] [--upgrade] [--mdns] [--name Dev2]");
						return 2;
				}
			}
			byte[] ipb = IPAddress.Parse(Ip).GetAddressBytes();
			if (Mac == null)
				Mac = String.Format("b8-27-eb-{0:x2}-{1:x2}-{2:x2}", ipb[1], ipb[2], ipb[3]);
			string macHex = Mac.Replace("-", "").ToUpper();
			if (User != null && Pass == null)
				Pass = macHex;				// factory password: the MAC, which HaloClient flags as "Change password"
			if (name == null)
				name = "Halo-" + macHex.Substring(6);
			Onboarding = Halo4 && firsttime;
			if (Onboarding)
				User = Pass = null;			// no users until the onboarding POST creates one
			Nonce = RandomHex(16);

			State = new JObject
			{
				["mac"] = Mac,
				["config"] = new JObject
				{
					["devicename"] = name,
					["country"] = "US",
					["firsttime"] = upgrade ? 0 : 1,
					["api"] = new JObject { ["verification"] = RandomHex(8) },
					["___ampx"] = new JObject
					{
						["devices"] = new JArray(
							new JObject { ["mac"] = macHex.Substring(0, 10) + "A1", ["name"] = name + "-amp1", ["zone"] = 1 },
							new JObject { ["mac"] = macHex.Substring(0, 10) + "A2", ["name"] = name + "-amp2", ["zone"] = 2 })
					}
				},
				["versions"] = new JObject { ["ver"] = Halo4 ? "4.1.2" : "2.10.3", ["ser"] = "SB" + macHex.Substring(4), ["name"] = Halo4 ? "HALO-4" : "HALO" },
				["workers"] = new JObject { ["starttime"] = Now() },
				["eula"] = new JObject { ["d"] = (firsttime || eula || upgrade) ? new JArray() : new JArray("Stand In", "Test Org", "test@example.com", "555-0100", Now()) },
				["force"] = new JObject { ["ledclr"] = 0, ["secs"] = 0 },
				["latest"] = new JObject()
			};
			if (!Halo4)
				State["first_time"] = firsttime;	// HaloClient reads a "False" here as "needs EULA" on a HALO-4, so it is left out there
			AddEvent("boot", "power on");
			Sampler = new Timer(_ => AddEvent("sample", "displux=" + Lux()), null, 60000, 60000);

			if (mdns)
				Mdns.Start(Ip);
			var listener = new TcpListener(IPAddress.Parse(Ip), Port);
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			listener.Start();
			Console.WriteLine("Device stand-in " + name + " (" + Mac + (Halo4 ? ", HALO-4" : "") + ") on http://" + Ip + ":" + Port
				+ (User != null ? " user " + User : "") + (mdns ? " + mDNS" : ""));
			while (true)
			{
				TcpClient c = listener.AcceptTcpClient();
				new Thread(() => Serve(c)) { IsBackground = true }.Start();
			}
		}

		static void AddEvent(string kind, string detail)
		{
			lock (Lock)
				Events.Add(new KeyValuePair<DateTime, string>(DeviceTime(), kind + "," + Regex.Replace(detail, "[^\\x20-\\x2B\\x2D-\\x7E]", "_")));
		}

		static int Lux()
		{
			// the light sensor sees its own LED while a forced colour is on
			lock (Lock)
				return ((int?)State.SelectToken("force.ledclr") ?? 0) != 0 && Now() < ForceUntil ? 180 : 3;
		}

		// ---------------- HTTP ----------------

		static string ReadLine(Stream s)
		{
			var sb = new StringBuilder();
			int b;
			while ((b = s.ReadByte()) >= 0 && b != '\n')
				if (b != '\r')
					sb.Append((char)b);
			return (b < 0 && sb.Length == 0) ? null : sb.ToString();
		}

		static void ReadFully(Stream s, byte[] buf, int len)
		{
			for (int got = 0, n; got < len; got += n)
				if ((n = s.Read(buf, got, len - got)) <= 0)
					throw new IOException("short body");
		}

		/// <summary>
		/// Each connection carries exactly one request and is then closed, and every reply says
		/// Connection: close, whereas an HTTP/1.1 server by default keeps the connection open for
		/// further requests.
		/// </summary>
		static void Serve(TcpClient client)
		{
			try
			{
				using (client)
				using (var s = new BufferedStream(client.GetStream()))
				{
					string line = ReadLine(s);
					if (String.IsNullOrEmpty(line))
						return;
					string[] rl = line.Split(' ');
					var hdr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					string h;
					while (!String.IsNullOrEmpty(h = ReadLine(s)))
					{
						int c = h.IndexOf(':');
						if (c > 0)
							hdr[h.Substring(0, c).Trim()] = h.Substring(c + 1).Trim();
					}
					if (hdr.TryGetValue("Expect", out h) && h.ToLower() == "100-continue")
					{
						// straight to the socket: the body may already sit in the read buffer
						byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
						client.GetStream().Write(cont, 0, cont.Length);
					}
					var body = new MemoryStream();
					if (hdr.TryGetValue("Transfer-Encoding", out h) && h.ToLower().Contains("chunked"))
					{
						int len;
						while ((len = Convert.ToInt32(ReadLine(s).Split(';')[0].Trim(), 16)) > 0)
						{
							byte[] chunk = new byte[len];
							ReadFully(s, chunk, len);
							body.Write(chunk, 0, len);
							ReadLine(s);
						}
						while (!String.IsNullOrEmpty(ReadLine(s))) { }
					}
					else if (hdr.TryGetValue("Content-Length", out h))
					{
						byte[] buf = new byte[long.Parse(h)];
						ReadFully(s, buf, buf.Length);
						body.Write(buf, 0, buf.Length);
					}
					Reply r;
					try
					{
						r = Handle(rl[0], rl.Length > 1 ? rl[1] : "/", hdr, body.ToArray());
					}
					catch (Exception e)
					{
						r = Reply.Text(500, e.Message);
					}
					Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + Ip + " " + line + " -> " + r.Code + " (" + body.Length + " in, " + r.Body.Length + " out)");
					var sb = new StringBuilder();
					sb.Append("HTTP/1.1 " + r.Code + " " + Reason(r.Code) + "\r\n");
					sb.Append("Content-Type: " + r.Type + "\r\nContent-Length: " + r.Body.Length + "\r\nConnection: close\r\n");
					if (Halo4)
						sb.Append("device-type: HALO-4\r\n");
					foreach (string x in r.Headers)
						sb.Append(x + "\r\n");
					sb.Append("\r\n");
					byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
					s.Write(head, 0, head.Length);
					s.Write(r.Body, 0, r.Body.Length);
					s.Flush();
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(Ip + " connection error: " + e.Message);
			}
		}

		/// <summary>
		/// Status codes not listed here, 500 among them, get the phrase "Error" instead of their
		/// standard HTTP reason phrases, such as "Internal Server Error" for 500.
		/// </summary>
		static string Reason(int code)
		{
			switch (code)
			{
				case 200: return "OK";
				case 302: return "Found";
				case 400: return "Bad Request";
				case 401: return "Unauthorized";
				case 403: return "Forbidden";
				case 404: return "Not Found";
				case 416: return "Range Not Satisfiable";
				case 503: return "Service Unavailable";
				default: return "Error";
			}
		}

		// ---------------- logon ----------------

		static Dictionary<string, string> ParseDigest(string s)
		{
			var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (Match m in Regex.Matches(s, "(\\w+)\\s*=\\s*(?:\"([^\"]*)\"|([^,\\s]*))"))
				d[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
			return d;
		}

		static bool DigestOk(string method, string target, string auth)
		{
			if (auth == null || !auth.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
				return false;
			var d = ParseDigest(auth.Substring(7));
			string v(string k) { string x; return d.TryGetValue(k, out x) ? x : null; }
			if (v("username") != User || v("realm") != Realm || v("nonce") != Nonce || v("uri") == null || v("response") == null)
				return false;
			if (Uri.UnescapeDataString(v("uri")) != Uri.UnescapeDataString(target))
				return false;
			string ha1 = MD5Hex(User + ":" + Realm + ":" + Pass);
			string ha2 = MD5Hex(method + ":" + v("uri"));
			string want = v("qop") != null ? MD5Hex(ha1 + ":" + Nonce + ":" + v("nc") + ":" + v("cnonce") + ":" + v("qop") + ":" + ha2)
				: MD5Hex(ha1 + ":" + Nonce + ":" + ha2);
			return want == v("response").ToLower();
		}

		// ---------------- API ----------------

		public static Reply Handle(string method, string target, Dictionary<string, string> hdr, byte[] body)
		{
			int q = target.IndexOf('?');
			string path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
			var args = new Dictionary<string, string>();
			if (q >= 0)
				foreach (string kv in target.Substring(q + 1).Split('&'))
				{
					int e = kv.IndexOf('=');
					args[Uri.UnescapeDataString(e < 0 ? kv : kv.Substring(0, e))] = e < 0 ? "" : Uri.UnescapeDataString(kv.Substring(e + 1).Replace('+', ' '));
				}
			string a(string k) { string x; return args.TryGetValue(k, out x) ? x : null; }
			string text = Encoding.UTF8.GetString(body);

			lock (Lock)
			{
				// The simulated reboot only answers 503 for BootMs. The listener keeps accepting
				// connections the whole time, so clients see 503 replies rather than refused or
				// timed-out connections.
				if (Now() < RebootUntil)
					return Reply.Text(503, "Starting");
				if (method == "GET" && path == "/img/halo_logo.png")
					return new Reply(200, "image/png", "") { Body = Logo };
				if (method == "GET" && path == "/logout.html")
					return new Reply(200, "text/html", "<html><body><h1>Logged out</h1><a href=\"/\">Log on again</a></body></html>");
				if (method == "GET" && path == "/nav/live.html")
					return new Reply(200, "text/html", "<html><body><h1>" + State["config"]["devicename"] + "</h1><p>Halo Version " + State["versions"]["ver"] + "</p></body></html>");
				if (!path.StartsWith("/api/"))
					return Reply.Text(404, "Not found");

				// logon: digest with qop=auth; a HALO-4 in onboarding sends every logged-on request to /onboarding
				string auth;
				hdr.TryGetValue("Authorization", out auth);
				if ((User != null || Onboarding) && (Onboarding ? auth == null : !DigestOk(method, target, auth)))
				{
					var r = Reply.Text(401, "Unauthorized");
					// The challenge never sets stale=true, which an HTTP Digest server may send
					// for an out-of-date nonce. After a reboot renews Nonce, an old Authorization
					// header gets the same plain 401 as wrong credentials.
					r.Headers.Add("WWW-Authenticate: Digest realm=\"" + Realm + "\", nonce=\"" + Nonce + "\", qop=\"auth\"");
					return r;
				}
				if (Onboarding && !(method == "POST" && path == "/api/device/users"))
				{
					var r = Reply.Text(302, "");
					r.Headers.Add("Location: /onboarding");
					return r;
				}

				if (path.StartsWith("/api/config/gstate") && (path.Length == 18 || path[18] == '/'))
					return Gstate(method, path.Substring(18).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries), text);

				string verify = (string)State["config"]["api"]["verification"];
				if (method == "GET" && path == "/api/device/exec")
				{
					if (a("verify") != verify)
						return Reply.Text(403, "Bad verification");
					if (a("command") == "reboot")
					{
						RebootUntil = Now() + BootMs;
						State["workers"]["starttime"] = RebootUntil;
						Nonce = RandomHex(16);
						AddEvent("boot", "reboot");
						return Reply.Text(200, "Rebooting");
					}
					if (a("command") == "cmd" && a("name") == "extupk")
					{
						if (State["upk"] == null)
							return Reply.Text(400, "No package uploaded");
						State["upk"]["installed"] = Now();
						return Reply.Text(200, "Package installed (" + State["upk"]["size"] + " bytes)");
					}
					return Reply.Text(400, "Unknown command");
				}
				if (method == "GET" && path == "/api/device/loadkwds")
					return Reply.Text(200, "Keywords loaded");
				if (method == "GET" && path == "/api/device/settimeinfo")
				{
					DateTime dt;
					if (a("dt") != null)
					{
						if (!DateTime.TryParseExact(a("dt"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
							return Reply.Text(400, "Bad date");
						ClockOffset = dt - DateTime.Now;
					}
					if (a("tz") != null)
						TimeZoneName = a("tz");
					return Reply.Text(200, "Time set");
				}
				if (method == "GET" && path == "/api/device/gettimeinfo")
				{
					DateTime t = DeviceTime();
					string ntp = Math.Abs(ClockOffset.TotalSeconds) < 2 ? "yes" : "no";	// a clock set far off the PC's is not on network time
					string info = "Local time: " + t.ToString("ddd yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\n"
						+ "Universal time: " + DateTime.UtcNow.Add(ClockOffset).ToString("ddd yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC\n"
						+ "Time zone: " + TimeZoneName + "\n"
						+ "Network time on: " + ntp + "\n"
						+ "NTP synchronized: " + ntp + "\n"
						+ "NTP source: pool.example\n";
					return Reply.Json(new JValue(info));	// a JSON string: the \n stay escaped, which ends HaloClient's "NTP source: ([^\\]*)"
				}
				if (method == "POST" && path.StartsWith("/api/upk/wp/"))
				{
					long want;
					if (!long.TryParse(path.Substring(12), out want) || want != body.Length)
						return Reply.Text(400, "Length mismatch: header " + path.Substring(12) + ", got " + body.Length);
					State["upk"] = new JObject { ["size"] = body.Length, ["time"] = Now() };
					AddEvent("upk", "received " + body.Length + " bytes");
					return Reply.Text(200, "Package received (" + body.Length + " bytes)");
				}
				if (method == "POST" && path == "/api/device/net")
				{
					var net = new JObject { ["static"] = a("static") == "true" };
					foreach (string k in new[] { "ip_address", "routers", "domain_name_servers" })
						if (a(k) != null)
							net[k] = a(k);
					State["config"]["net"] = net;
					return Reply.Json(net);
				}
				if (method == "POST" && (path == "/api/device/users" || path.StartsWith("/api/device/users/")))
				{
					string olduser = path.Length > 18 ? path.Substring(18) : "";
					if (olduser != "" && User != null && olduser != User)
						return Reply.Text(404, "No such user");
					JObject u = JObject.Parse(text);
					if (String.IsNullOrEmpty((string)u["username"]))
						return Reply.Text(400, "username needed");
					User = (string)u["username"];
					Pass = (string)u["password"] ?? "";
					Onboarding = false;
					if (State["first_time"] != null)
						State["first_time"] = false;
					AddEvent("users", "logon set for " + User);
					return Reply.Json(new JObject { ["username"] = User, ["role"] = u["role"] ?? "admin" });
				}
				if (method == "PUT" && path.StartsWith("/api/config/presets/"))
				{
					State["presets"] = new JObject { ["applied"] = path.Substring(20), ["opts"] = a("opts") ?? "", ["time"] = Now() };
					State["config"]["firsttime"] = 1;	// the upgrade options are done
					return Reply.Json(State["presets"]);
				}
				if (method == "GET" && (path == "/api/datalogs" || path == "/api/logs"))
				{
					var names = path == "/api/logs" ? new List<string> { "system.log", "alert.wav" }
						: Events.Select(e => "evt" + e.Key.ToString("yyyyMMdd") + ".csv").Distinct().ToList();
					return Reply.Json(new JArray(names));
				}
				if (method == "GET" && path.StartsWith("/api/datalogs/"))
					return DataLog(path.Substring(14), a("start"), a("max"));
				if (method == "GET" && path == "/api/logs/system.log")
					return new Reply(200, "text/plain", String.Join("", Events.Select(e => e.Key.ToString("yyyy-MM-dd HH:mm:ss ") + e.Value.Replace(",", ": ") + "\n")));
				if (method == "GET" && path == "/api/logs/alert.wav")
					return new Reply(200, "audio/wav", "") { Body = Wav() };
				return Reply.Text(404, "Not found");
			}
		}

		// GET, PUT (merge) or DELETE at a path of the state
		static Reply Gstate(string method, string[] segs, string text)
		{
			if (method == "GET")
			{
				JObject snap = (JObject)State.DeepClone();
				snap["versions"]["firsttime"] = snap["config"]["firsttime"];
				snap["latest"]["luxsensor"] = new JObject { ["data"] = new JObject { ["displux"] = Lux(), ["time"] = Now() } };
				long up = (Now() - (long)State["workers"]["starttime"]) / 1000;
				foreach (JToken d in (snap.SelectToken("config.___ampx.devices") as JArray) ?? new JArray())
					snap["latest"]["ampx_" + d["mac"]] = new JObject { ["data"] = new JObject { ["online"] = true, ["uptime"] = up, ["volume"] = 40 + 5 * ((int?)d["zone"] ?? 0), ["temp"] = 31.5 } };
				JToken t = snap;
				foreach (string s in segs)
				{
					int ix;
					t = (t is JArray && int.TryParse(s, out ix)) ? (ix < ((JArray)t).Count ? t[ix] : null) : (t is JObject ? t[s] : null);
					if (t == null)
						return Reply.Text(404, "No such item");
				}
				return Reply.Json(t);
			}
			if (method == "DELETE" && segs.Length > 0)
			{
				JToken t = State.SelectToken(String.Join(".", segs));
				if (t == null || !(t.Parent is JProperty))
					return Reply.Text(404, "No such item");
				t.Parent.Remove();
				return Reply.Json(new JObject { ["ok"] = true });
			}
			if (method != "PUT")
				return Reply.Text(404, "Not found");
			JToken val;
			try
			{
				val = JToken.Parse(text);
			}
			catch (JsonException e)
			{
				return Reply.Text(400, "Bad JSON: " + e.Message);
			}
			JObject o = State;
			for (int i = 0; i < segs.Length - 1; i++)
			{
				if (!(o[segs[i]] is JObject))
					o[segs[i]] = new JObject();
				o = (JObject)o[segs[i]];
			}
			JToken target = segs.Length == 0 ? State : o[segs[segs.Length - 1]];
			if (target is JObject && val is JObject)
				((JObject)target).Merge(val, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
			else if (segs.Length > 0)
				o[segs[segs.Length - 1]] = val;
			else
				return Reply.Text(400, "Object needed");
			if ((segs.Length > 0 && segs[0] == "force") || (segs.Length == 0 && val["force"] != null))
				ForceUntil = Now() + 1000 * ((int?)State.SelectToken("force.secs") ?? 0);
			AddEvent("config", "set /" + String.Join("/", segs));
			return Reply.Json(segs.Length == 0 ? State : o[segs[segs.Length - 1]]);
		}

		// one day's event log as csv; start and max are byte counts (HaloClient appends to a file
		// and asks from its length)
		static Reply DataLog(string file, string start, string max)
		{
			Match m = Regex.Match(file, "^evt(\\d{8})\\.csv$");
			if (!m.Success)
				return Reply.Text(404, "No such log");
			var lines = Events.Where(e => e.Key.ToString("yyyyMMdd") == m.Groups[1].Value)
				.Select(e => e.Key.ToString("yyyy-MM-dd HH:mm:ss") + "," + e.Value + "\r\n").ToList();
			if (lines.Count == 0)
				return Reply.Text(404, "No such log");
			string all = "time,event,detail\r\n" + String.Join("", lines);
			long from = 0, most = long.MaxValue;
			if (start != null)
				long.TryParse(start, out from);
			if (max != null && !long.TryParse(max, out most))
				most = long.MaxValue;
			if (from >= all.Length)
				return Reply.Text(416, "");		// nothing new (an empty 200 would come back to HaloClient as "OK")
			return new Reply(200, "text/csv", all.Substring((int)from, (int)Math.Min(all.Length - from, most)));
		}

		// half a second of a quiet 440 Hz tone, 8 kHz 8-bit mono
		static byte[] Wav()
		{
			int n = 4000;
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
			w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n);
			for (int i = 0; i < n; i++)
				w.Write((byte)(128 + 20 * Math.Sin(2 * Math.PI * 440 * i / 8000.0)));
			return ms.ToArray();
		}
	}
}
