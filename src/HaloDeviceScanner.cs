/*
 * Finds devices on the local network and decides which ones are Halo units by probing their web
 * pages. Candidates come from a Zeroconf browse started by Scan, from single addresses given to
 * TryIp or TryIpPort, and from IPv6 discovery in IPv6Ping. IPv6Ping uses either raw multicast
 * pings through RawSocketPing or system pings followed by a netsh neighbour dump. Every path ends
 * in GetMore, which skips addresses already seen in GetMoreIPS, looks up the MAC with arp or
 * netsh, filters it by a configurable pattern, calls TestIfHalo and queues accepted candidates to
 * G.GuiActs. The static counters GetMores, Ping6Pending and PingScan.scan_ip_busy track
 * outstanding work, and ClearScanVars resets them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Zeroconf;

namespace HaloBatch
{
    /// <summary>
    /// All discovery state is static, so every instance shares the same counters, the same address
    /// set and the same IPv6 scan.
    /// </summary>
    public class HaloDeviceScanner : IDisposable
    {
        /// <summary>
        /// Scan sets this flag and its worker clears it. While the flag is true, further Scan calls
        /// return without doing anything.
        /// </summary>
        public static bool Scanning = false;
        /// <summary>
        /// Counts the GetMore workers still running. It goes up before each worker thread starts
        /// and down in the worker's finally block. IPv6PingBusy reads it to tell whether a scan has
        /// finished.
        /// </summary>
        public static int GetMores = 0;
        /// <summary>
        /// Holds the addresses already handed to GetMore in the current scan. TryAdd rejects a
        /// repeat, so each address is probed once until ClearScanVars empties the set. The stored
        /// value is always 0.
        /// </summary>
        public static ConcurrentDictionary<String, int> GetMoreIPS = new ConcurrentDictionary<String, int>();

        /// <summary>
        /// Returns at once, and Zeroconf resolution runs on a new thread. The browse time in
        /// seconds, the retry count and the retry delay in milliseconds come from the opts entries
        /// scantime (default 10), zconfretries (default 2) and zconfretryms (default 2000).
        /// _resolveHost is passed in as the per-host callback and is also called again for every
        /// host in the final list. GetMoreIPS drops that second pass for addresses already taken.
        /// </summary>
        public void Scan() // contact responders for service req: IP-video-media
        {
            if (Scanning)
                return;
            // The reset happens before Scanning is set, so addresses seen in an earlier scan can
            // be probed again.
            ClearScanVars();
            Scanning = true;
            G.Log("Scan start");
            // The lambda is async, so this thread ends at the first await and the rest runs on
            // pool threads. Scanning is cleared only when the whole lambda has completed.
            new Thread(async () =>
            {
                try
                {
                    IReadOnlyList<IZeroconfHost> sn = await ZeroconfResolver.ResolveAsync("_ipv-media._tcp.local.",
                        new TimeSpan(0, 0, G.ini.ReadInt("opts", "scantime", 10)),
                        G.ini.ReadInt("opts", "zconfretries", 2),
                        G.ini.ReadInt("opts", "zconfretryms", 2000),
                        _resolveHost);
                    G.Log("Scan done " + sn.Count);
                    foreach (IZeroconfHost host in sn)
                        _resolveHost(host);
                    G.Log("Scan finished");
                }
                catch (Exception e)
                {
                    G.Log("Scan failed " + e.Message);
                }
                // Scanning clears when resolution finishes or fails, so a later Scan can start.
                Scanning = false;
            }).Start();
        }

        /// <summary>
        /// A single client is shared by every TryURL probe.
        /// </summary>
        private static HttpClient client = new HttpClient();

        /// <summary>
        /// Port 80 becomes the extra port that TestIfHalo tries after the configured defaults.
        /// Source 1 marks an address that the caller counted in PingScan.scan_ip_busy, so GetMore
        /// decrements that counter once it has finished with the address or rejected it.
        /// </summary>
        public void TryIp(String addr)
        {
            TryIpPort(addr, 80, 1);
        }
        /// <summary>
        /// Wraps the address in a GOTIP with no MAC, so GetMore performs the ping and neighbour
        /// lookup itself.
        /// </summary>
        public void TryIpPort(String addr, int port, int source)
        {
            GOTIP gip = new GOTIP();
            gip.source = source;
            gip.IPAddress = addr;
            gip.port = port;
            GetMore(gip);
        }
        /// <summary>
        /// Escapes newline, carriage return and tab as backslash sequences so text stays on one log
        /// line. For example, "a\nb" becomes "a\\nb".
        /// </summary>
        private static String Flatten(String ss)
        {
            return ss.Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        /// <summary>
        /// Carries one candidate through GetMore. In source, bit 1 means the address came from
        /// TryIp or TryIpPort and bit 2 means IPv6 discovery; Zeroconf hosts leave it at 0. A null
        /// mac means no lookup has been done yet, and after GetMore it is "" when the MAC does not
        /// qualify.
        /// </summary>
        public class GOTIP : IDO
        {
            public String IPAddress, DisplayName, IPAddresses, Services, HostName, Id, mac;
            public int port, source;
            /// <summary>
            /// Uses FindHaloNdx to pick the G.halos entry for this address and MAC, then overwrites
            /// that entry's fields with the candidate's values. A null DisplayName or Services
            /// value replaces whatever the entry already held.
            /// </summary>
            public void IT()
            {
                int ndx = G.FindHaloNdx(IPAddress, mac, true);
                HaloClient hc = G.halos[ndx];
                hc.IPAddress = IPAddress;
                hc.DisplayName = DisplayName;
                hc.IPAddresses = IPAddresses;
                // A stored MAC is kept when this sighting found none. It is replaced only when the
                // new MAC is non-empty or the stored one is empty, so a later sighting without a
                // MAC does not wipe a known one.
                if (!String.IsNullOrWhiteSpace(mac) || String.IsNullOrWhiteSpace(hc.mac))
                {
                    hc.mac = mac;
                    hc.mymac = HaloClient.MAC_Pass(mac);
                }
                hc.port = port;
                hc.Services = Services;
                hc.Id = Id;
                hc.HostName = HostName;
            }
        }

        /// <summary>
        /// Runs one candidate on its own thread: optional ping, MAC lookup, MAC filter, host-name
        /// lookup, web probe, then queuing to G.GuiActs. Only the first call for an address does
        /// any work until ClearScanVars runs.
        /// </summary>
        private static void GetMore(GOTIP gip)
        {
            // A duplicate still releases its PingScan.scan_ip_busy count, so the ping scan's tally
            // stays balanced.
            if (!GetMoreIPS.TryAdd(gip.IPAddress, 0))
            {
                if ((G.Trace & 4) != 0)
                    G.Log("GetMore already has " + gip.IPAddress);
                if ((gip.source & 1) != 0)
                    Interlocked.Decrement(ref PingScan.scan_ip_busy);
                return;
            }
            // The counter is raised before the thread starts, so IPv6PingBusy sees the work as
            // pending from this point on.
            Interlocked.Increment(ref GetMores);
            if ((G.Trace & 4) != 0)
                G.Log("GetMore " + GetMores + " " + gip.IPAddress);
            new Thread(async () =>
            {
                try
                {
                    String message = "";
                    int exitCode = 0;
                    int addrType = AddressType(gip.IPAddress);
                    // This branch handles an IPv4 address with no known MAC. The address is pinged
                    // first. With no reply, a Zeroconf candidate (Services set) is queued unprobed
                    // and anything else is dropped.
                    if (addrType == 1 && gip.mac == null)
                    {
                        PingReply reply = null;
                        using (Ping p = new Ping())
                        {
                            try
                            {
                                reply = p.Send(gip.IPAddress);
                            }
                            catch (Exception ex)
                            {
                                G.Log("Ping " + gip.IPAddress + ":" + ex.ToString());
                            }

                            if (reply == null || reply.Status != IPStatus.Success)
                            {
                                if (gip.Services != null)
                                {
                                        G.GuiActs.Q(gip);
                                        return;
                                }
                                if ((gip.source & 1) != 0)
                                    Interlocked.Decrement(ref PingScan.scan_ip_busy);
                                return;
                            }
                        }
                        // After a successful ping, the MAC is read from the output of "arp -a
                        // <address>".
                        Process process = Process.Start(new ProcessStartInfo
                        {
                            FileName = "arp",
                            Arguments = "-a " + gip.IPAddress,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true
                        });
                        using (process)
                        {
                            process.WaitForExit();
                            message = process.StandardOutput.ReadToEnd();
                            process.StandardError.ReadToEnd();
                            exitCode = process.ExitCode;
                        }
                    }
                    // A zoned address such as "fe80::1%12" is split, so netsh is asked for
                    // address=fe80::1 on interface=12. Without a zone, no interface argument is
                    // passed.
                    if (addrType == 2 && gip.mac == null)
                    {
                        String[] sa = gip.IPAddress.Split('%');
                        Process process = Process.Start(new ProcessStartInfo
                        {
                            FileName = "netsh",
                            Arguments = "int ipv6 show neigh" + (sa.Length > 1 ? " interface=" + sa[1] : "") + " address=" + sa[0],
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true
                        });
                        using (process)
                        {
                            process.WaitForExit();
                            message = process.StandardOutput.ReadToEnd();
                            process.StandardError.ReadToEnd();
                            exitCode = process.ExitCode;
                        }
                    }
                    // A MAC supplied by the caller, for example from the neighbour dump in
                    // IPv6Ping, wins. Both lookup blocks above need mac to be null, so message
                    // stays "" and the regex below cannot replace it.
                    String mac = "";
                    if (gip.mac != null)
                    {
                        mac = gip.mac;
                        gip.mac = null;
                    }
                    if (exitCode == 0)
                    {
                        // Matches six dash-separated groups of one or two lowercase hex digits,
                        // such as "00-1a-2b-3c-4d-5e". exitCode is still 0 when no command ran, so
                        // this also runs on an empty message.
                        Match m = Regex.Match(message, @"([\da-f]{1,2}-){5}[\da-f]{1,2}");
                        if (m.Success)
                            mac = m.ToString();
                    }

                    // The MAC filter is a regex read from opts macpat. The built-in pattern
                    // applies only when that entry is missing.
                    String macpat = G.ini.ReadStr("opts", "macpat");
                    if (macpat == null)
                        macpat = "^(b8-27|b0-b3-53-d)";
                    // Two skipchecks bits are used here. Bit 2048 always blanks the stored MAC.
                    // Bit 512 limits web probing to MACs that match the pattern.
                    int skp = G.ini.ReadInt("opts", "skipchecks", 0);
                    gip.mac = mac;
                    bool ismatch = Regex.IsMatch(mac, macpat);
                    // gip.mac keeps the MAC only when it matches and bit 2048 is clear. Otherwise
                    // it becomes "", which IT then handles by keeping any MAC already stored.
                    if ((skp & 2048) != 0 || !ismatch)
                        gip.mac = "";
                    // Probing is skipped only when bit 512 is set and the MAC does not match. For
                    // example, with skipchecks 512 and an arp lookup that found nothing, mac is
                    // "", which does not match the default pattern, so the candidate is dropped
                    // unqueued.
                    if ((skp & 512) == 0 || ismatch)
                    {
                        gip.HostName = GetHostName(gip.IPAddress);
                        int found = await TestIfHalo(gip.IPAddress, gip.port);
                        if (found != 0)
                            gip.port = found;
                        // A candidate is queued if it came from Zeroconf, if a probe succeeded, or
                        // if its host name starts with the given prefix. A successful probe
                        // replaces the port, including any HTTPS flag bit.
                        if (gip.Services != null || found != 0 || gip.HostName.StartsWith("norderel-iot"))
                            G.GuiActs.Q(gip);
                    }
                }
                catch (Exception exp)
                {
                    G.Log("GetMore " + gip.IPAddress + " failed " + exp.Message);
                }
                finally
                {
                    if ((G.Trace & 4) != 0)
                        G.Log("GetMore done " + GetMores + " " + gip.IPAddress);
                    Interlocked.Decrement(ref GetMores);
                }
                // This decrement sits after the finally block. The early returns in the ping
                // branch above release the ping-scan count themselves.
                if ((gip.source & 1) != 0)
                    Interlocked.Decrement(ref PingScan.scan_ip_busy);
            }).Start();
        }
        /// <summary>
        /// Turns a Zeroconf answer into a candidate. The port ends up as the last listed service's
        /// port, and Services becomes "name:port" pairs joined by commas. Services is never null
        /// here, even when empty, so GetMore queues the host even when probing fails.
        /// </summary>
        private void _resolveHost(IZeroconfHost host)
        {
            GOTIP gip = new GOTIP();
            gip.IPAddress = host.IPAddress;
            gip.DisplayName = host.DisplayName;
            gip.IPAddresses = String.Join(",", host.IPAddresses);
            gip.port = 0;
            String serv = "";
            foreach (KeyValuePair<String, IService> svc in host.Services)
            {
                IService s = svc.Value;
                gip.port = s.Port;
                if (serv.Length > 0)
                    serv += ",";
                serv += s.Name + ":" + s.Port;
            }
            gip.Services = serv;
            gip.Id = host.Id;
            GetMore(gip);
        }

        /// <summary>
        /// This method does nothing; Dispose calls it.
        /// </summary>
        public void Stop()
        {
        }
        /// <summary>
        /// Returns true when the response's device-type header equals "HALO-4", when skipchecks bit
        /// 1024 is set, or when the body passes the hash check below. A device-type header with
        /// another value falls through to the hash check. Exceptions such as a refused connection
        /// or a TLS failure are logged, and the method returns false.
        /// </summary>
        public static async Task<bool> TryURL(String URL)
        {
            try
            {
                // The last path segment, such as "logout.html", names both the log entry and the
                // opts key that holds the expected hashes.
                String fname = G.ExtractRegex(URL, @"/([^/]+)$", 1);
                if ((G.Trace & 4) != 0)
                    G.Log(URL + " : try " + fname);
                HttpResponseMessage resp = await client.GetAsync(URL);
                IEnumerable<String> vals;
                if (resp.Headers.TryGetValues("device-type", out vals))
                {
                    String t = vals.FirstOrDefault();
                    bool h4 = false;
                    if (t.Equals("HALO-4"))
                        h4 = true;
                    G.Log("Device type HALO-4 " + h4 + " (B)");
                    if (h4)
                        return true;
                }
                String content = await resp.Content.ReadAsStringAsync();
                String hxhash = Ini.Hex2Str(Ini.Hash(0, content));
                if ((G.Trace & 4) != 0)
                    G.Log(URL + " : found " + fname + " " + hxhash);
                // Bit 1024 accepts any response that got this far, whatever its status code.
                if ((G.ini.ReadInt("opts", "skipchecks", 0) & 1024) != 0)
                    return true;
                // The expected hashes are looked up under the file name, e.g. "logout.html"; no
                // entry accepts any successful answer, otherwise the body hash must equal one of the
                // comma-separated values.
                String valid = G.ini.ReadStr("opts", fname);
                if (String.IsNullOrWhiteSpace(valid))
                    return resp.IsSuccessStatusCode;
                foreach (String s in valid.Split(','))
                    if (s == hxhash)
                        return true;
                G.Log(URL + " wrong ");
            }
            catch (Exception e)
            {
                G.Log(URL + " : A " + (e.InnerException != null ? e.InnerException : e).Message);
            }
            return false;
        }
        public static int AddressType(string address)
        {
            if (Regex.IsMatch(address, @"^(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$"))
                return 1;
            if (Regex.IsMatch(address, @"^[0-9a-f:]+(|%[0-9]+)$"))
                return 2;
            return 0;
        }
        /// <summary>
        /// Brackets an IPv6 address for use in a URL and drops its zone, so "fe80::1%12" becomes
        /// "[fe80::1]". Other strings are returned unchanged.
        /// </summary>
        public static String Fix6(string address)
        {
            if (AddressType(address) == 2)
                address = "[" + address.Split('%')[0] + "]";
            return address;
        }
        /// <summary>
        /// Performs a reverse lookup and returns "" on a SocketException, so GetMore can call
        /// StartsWith on the result. Other exception types propagate to the caller.
        /// </summary>
        public static String GetHostName(String ipAddress)
        {
            try
            {
                IPHostEntry entry = Dns.GetHostEntry(ipAddress);
                if (entry != null)
                    return entry.HostName;
            }
            catch (SocketException)
            {
            }
            return "";
        }
        /// <summary>
        /// The port is masked to 16 bits, so a configured 65979 becomes 443.
        /// </summary>
        public static int DefaultHTTPSport()
        {
            return G.ini.ReadInt("opts", "httpsport", 443) & 0xffff;
        }
        /// <summary>
        /// Masked the same way, so 65616 becomes 80.
        /// </summary>
        public static int DefaultHTTPport()
        {
            return G.ini.ReadInt("opts", "httpport", 80) & 0xffff;
        }
        /// <summary>
        /// Returns 0 when no probe succeeds. Otherwise it returns the port that answered, with
        /// HaloClient.portIsHTTPS ORed in for HTTPS. Each scheme needs both /img/halo_logo.png and
        /// /logout.html to pass, unless skipchecks bits 1 and 2 (HTTP) or 4 and 8 (HTTPS) waive
        /// them.
        /// </summary>
        public static async Task<int> TestIfHalo(String address, int port)
        {
            int favorHTTPS = G.ini.ReadInt("opts", "favorhttps", 0) & 1;
            int HTTPport = DefaultHTTPport();
            int HTTPSport = DefaultHTTPSport();
            int skipchecks = G.ini.ReadInt("opts", "skipchecks", 0);
            address = Fix6(address);

            // Bit 256 skips all probing and returns a default port without contacting the device.
            if ((skipchecks & 256) != 0)
                return AddressType(address) == 2 ? HTTPSport : HTTPport; // prefer HTTPS for IPv6 for now

            for (int ways = 0; ways < 2; ways++)
            {
                for (int meth = 0; meth < 2; meth++)
                {
                    // favorhttps picks the order. With 0, meth 0 tries HTTP and meth 1 tries
                    // HTTPS; with 1, HTTPS is tried first.
                    if ((meth ^ favorHTTPS) != 0)
                    {
                        if ((skipchecks & 4) != 0 || await TryURL("https://" + address + ":" + HTTPSport + "/img/halo_logo.png"))
                            if ((skipchecks & 8) != 0 || await TryURL("https://" + address + ":" + HTTPSport + "/logout.html"))
                                return HTTPSport | HaloClient.portIsHTTPS;
                    }
                    else
                    {
                        if ((skipchecks & 1) != 0 || await TryURL("http://" + address + ":" + HTTPport + "/img/halo_logo.png"))
                            if ((skipchecks & 2) != 0 || await TryURL("http://" + address + ":" + HTTPport + "/logout.html"))
                                return HTTPport;
                    }
                }
                if (port <= 0)
                    break;
                HTTPport = HTTPSport = port & 0xffff;
                port = 0;
            }
            return 0;
        }

        //////////////  IPv6
        public static bool DoingIPv6Scan = false;

        /// <summary>
        /// Acts as the RawSocketPing callback. Each replying address goes to GetMore with source 2,
        /// and the return value exists only to fit Func&lt;String,int&gt;.
        /// </summary>
        private static int FoundIPv6Address(String addr)
        {
            G.Log("Found IPv6 " + addr);
            HaloDeviceScanner.GetMore(new GOTIP { IPAddress = addr, source = 2 });
            return 0;
        }
        /// <summary>
        /// Runs when the one-shot timer set up in IPv6Ping0 fires.
        /// </summary>
        private static void IPv6Timeout(Object source, ElapsedEventArgs e)
        {
            // The timer fires once per scan; this returns if the raw ping set has already been
            // stopped.
            if (RawSocketPing.pingBusy == null)
                return;
            G.Log("IPv6Ping0 stop");
            RawSocketPing.Stop();
        }
        /// <summary>
        /// Raw-socket mode. Starts the multicast pings and arms a one-shot timer of opts ipv6pingto
        /// seconds (default 10), after which IPv6Timeout closes the sockets. Replies that arrive
        /// before then reach FoundIPv6Address.
        /// </summary>
        public static void IPv6Ping0()
        {
            if (RawSocketPing.pingBusy != null)
                return;
            G.Log("IPv6Ping0 start");
            RawSocketPing.Start(FoundIPv6Address);
            IPv6Timer = new System.Timers.Timer(G.ini.ReadInt("opts", "ipv6pingto", 10) * 1000);
            IPv6Timer.Elapsed += IPv6Timeout;
            IPv6Timer.AutoReset = false;
            IPv6Timer.Enabled = true;
        }


        static System.Timers.Timer IPv6Timer;
        /// <summary>
        /// Dispose only calls Stop.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
        private static bool IPv6PingBusyFlg = false;

        /// <summary>
        /// Also serves as the completion check. It returns true while the worker thread's flag is
        /// set, system pings are pending, GetMore workers are running or raw sockets are open. Once
        /// all of these are clear, it resets DoingIPv6Scan and reports false.
        /// </summary>
        public static bool IPv6PingBusy()
        {
            if (!DoingIPv6Scan)
                return false;
            if (IPv6PingBusyFlg || Ping6Pending > 0 || GetMores > 0 || RawSocketPing.pingBusy != null)
                return true;
            return DoingIPv6Scan = false;
        }
        static int Ping6Pending = 0;
        /// <summary>
        /// Each completed system ping lowers the count that the wait loop in IPv6Ping polls.
        /// </summary>
        private static void Ping6CompletedCallback(object sender, PingCompletedEventArgs e)
        {
            Interlocked.Decrement(ref Ping6Pending);
        }
        /// <summary>
        /// Scan and IPv6Ping both call this, so starting either one resets the address set and
        /// counters for both.
        /// </summary>
        public static void ClearScanVars()
        {
            GetMoreIPS.Clear();
            Interlocked.Exchange(ref GetMores, 0);
            Interlocked.Exchange(ref Ping6Pending, 0);
        }
        /// <summary>
        /// Returns while an IPv6 scan is still busy. With opts ipv6mode at 0, it uses IPv6Ping0.
        /// Otherwise a background thread pings the all-nodes multicast address on each interface
        /// with system pings, waits for them, and then feeds the link-local entries of the netsh
        /// neighbour table to GetMore, together with their MACs.
        /// </summary>
        public static void IPv6Ping()
        {
            if (HaloDeviceScanner.IPv6PingBusy())
                return; // scan in progres
            DoingIPv6Scan = true;
            IPv6PingBusyFlg = false;
            ClearScanVars();
            if (G.ini.ReadInt("opts", "ipv6mode", 0) == 0)
            {
                HaloDeviceScanner.IPv6Ping0();
                return;
            }
            new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                IPv6PingBusyFlg = true;
                AutoResetEvent ev = new AutoResetEvent(false);
                try
                {
                    String[] indx = RawSocketPing.GetInterfaceIndexes();
                    List<Ping> pl = new List<Ping>();
                    for (int n = 0; n < indx.Length; n++)
                    {
                        if (indx[n].Length > 0)
                        {
                            try
                            {
                                Ping ping = new Ping();
                                // ff02::1 is the IPv6 all-nodes link-local multicast address,
                                // scoped here to one interface index.
                                IPAddress p = IPAddress.Parse("ff02::1%" + indx[n]);
                                ping.PingCompleted += new PingCompletedEventHandler(Ping6CompletedCallback);
                                G.Log("IPv6 ping " + p);
                                ping.SendAsync(p, p);
                                // The count goes up only after SendAsync has returned without
                                // throwing, so a failed send is never waited for.
                                Interlocked.Increment(ref Ping6Pending);
                                pl.Add(ping);
                            }
                            catch (Exception e)
                            {
                                G.Log("Socket ping error: " + e.Message);
                            }
                        }
                    }
                    G.Log("P6 wait...");
                    // The wait polls every 100 ms, 150 times at most, so it gives up after about
                    // 15 seconds even if some pings never complete.
                    int b = 150;
                    while (Ping6Pending > 0 && b-- > 0)
                        Thread.Sleep(100);
                    G.Log("P6 wait done " + b);
                    foreach (Ping p in pl)
                    {
                        // Mono throws when no send is in progress; .NET Framework ignores it.
                        try { p.SendAsyncCancel(); } catch (InvalidOperationException) { }
                        p.Dispose();
                    }
                    Process process = Process.Start(new ProcessStartInfo
                    {
                        FileName = "netsh",
                        Arguments = "int ipv6 show neigh",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true
                    });
                    using (process)
                    {
                        for (; ; )
                        {
                            String message = process.StandardOutput.ReadLine();
                            if (message == null)
                                break;
                            // Only link-local lines are used. The leading run of hex digits and
                            // colons is the address, and a MAC on the same line, if present, is
                            // passed along so GetMore skips its own lookup.
                            if (message.StartsWith("fe80"))
                            {
                                Match m = Regex.Match(message, @"^[\da-f:]*");
                                if (m.Success)
                                {
                                    GOTIP gip = new GOTIP();
                                    gip.IPAddress = m.ToString();
                                    m = Regex.Match(message, @"([\da-f]{1,2}-){5}[\da-f]{1,2}");
                                    if (m.Success)
                                        gip.mac = m.ToString();
                                    G.Log("Found IPv6 " + gip.IPAddress + " " + gip.mac);
                                    gip.source = 2;
                                    GetMore(gip);
                                }
                            }
                        }
                        // The output has already been read to the end, so this waits up to
                        // ipv6pingto seconds for netsh to exit. Kill follows, and its exception is
                        // ignored if the process has already exited.
                        process.WaitForExit(G.ini.ReadInt("opts", "ipv6pingto", 10) * 1000);
                        try
                        {
                            process.Kill();
                        }
                        catch { }
                        process.StandardError.ReadToEnd();
                        int exitCode = process.ExitCode;
                    }
                }
                catch (Exception e)
                {
                    G.Log("IPv6 error " + e.ToString());
                }
                // The flag is cleared after success and failure alike, which lets IPv6PingBusy
                // report completion.
                IPv6PingBusyFlg = false;
            }).Start();
        }
    }
}
