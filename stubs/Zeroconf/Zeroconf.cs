// Stand-in for the Zeroconf NuGet package: the host/service types and ZeroconfResolver.ResolveAsync
// used by HaloDeviceScanner, implemented as an own small mDNS browser (legacy unicast query).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Zeroconf
{
    /// <summary>
    /// Unlike the Zeroconf package's IService, this one offers only Name and Port, with no
    /// TXT-record properties.
    /// </summary>
    public interface IService { string Name { get; } int Port { get; } }
    public interface IZeroconfHost
    {
        string DisplayName { get; }
        string Id { get; }
        string IPAddress { get; }
        IReadOnlyList<string> IPAddresses { get; }
        IReadOnlyDictionary<string, IService> Services { get; }
    }

    internal sealed class Service : IService
    {
        public Service(string name, int port)
        {
            Name = name;
            Port = port;
        }
        public string Name { get; private set; }
        public int Port { get; private set; }
    }

    internal sealed class ZeroconfHost : IZeroconfHost
    {
        public ZeroconfHost(string displayName, IList<string> addresses, IDictionary<string, IService> services)
        {
            DisplayName = displayName;
            IPAddresses = new ReadOnlyCollection<string>(new List<string>(addresses));
            IPAddress = IPAddresses.Count > 0 ? IPAddresses[0] : null;
            Id = IPAddress;
            Services = new ReadOnlyDictionary<string, IService>(new Dictionary<string, IService>(services));
        }
        public string DisplayName { get; private set; }
        public string Id { get; private set; }
        public string IPAddress { get; private set; }
        public IReadOnlyList<string> IPAddresses { get; private set; }
        public IReadOnlyDictionary<string, IService> Services { get; private set; }
    }

    public static class ZeroconfResolver
    {
        private static readonly IPEndPoint MdnsGroup = new IPEndPoint(System.Net.IPAddress.Parse("224.0.0.251"), 5353);

        // Sends the PTR query for protocol 1 + retries times (retryDelayMilliseconds apart) from an
        // ephemeral port, so responders answer unicast to it, and collects answers for scanTime.
        // callback is called once per instance as soon as its PTR, SRV and an address are known.
        public static Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime, int retries, int retryDelayMilliseconds, Action<IZeroconfHost> callback)
        {
            if (protocol == null)
                throw new ArgumentNullException("protocol");
            // Unlike the Zeroconf package's ResolveAsync, this one takes no cancellation token, so
            // the task always runs until scanTime has passed, even after every device has
            // answered.
            return Task.Run(() => Resolve(protocol, scanTime, retries, retryDelayMilliseconds, callback));
        }

        private static IReadOnlyList<IZeroconfHost> Resolve(string protocol, TimeSpan scanTime, int retries, int retryDelayMilliseconds, Action<IZeroconfHost> callback)
        {
            string proto = protocol.EndsWith(".") ? protocol : protocol + ".";
            HostCollector hosts = new HostCollector(protocol, callback);
            ushort id = (ushort)new Random().Next(1, 0x10000);
            byte[] query = DnsMessage.BuildQuery(id, proto, DnsMessage.TypePtr);
            long total = (long)scanTime.TotalMilliseconds;
            int sends = 1 + Math.Max(0, retries);
            int sent = 0;
            long nextSend = 0;
            byte[] buf = new byte[9000];
            using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                sock.Bind(new IPEndPoint(System.Net.IPAddress.Any, 0));
                sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                Stopwatch sw = Stopwatch.StartNew();
                while (true)
                {
                    long now = sw.ElapsedMilliseconds;
                    if (now >= total)
                        break;
                    if (sent < sends && now >= nextSend)
                    {
                        SendQuery(sock, query);
                        sent++;
                        nextSend = now + Math.Max(0, retryDelayMilliseconds);
                        continue;
                    }
                    long wait = total - now;
                    if (sent < sends)
                        wait = Math.Min(wait, nextSend - now);
                    if (!sock.Poll((int)Math.Min(Math.Max(wait, 1) * 1000, int.MaxValue), SelectMode.SelectRead))
                        continue;
                    EndPoint from = new IPEndPoint(System.Net.IPAddress.Any, 0);
                    int n;
                    try
                    {
                        n = sock.ReceiveFrom(buf, ref from);
                    }
                    catch (SocketException)
                    {
                        continue;   // e.g. a reset reported for an earlier datagram
                    }
                    DnsMessage msg;
                    try
                    {
                        msg = DnsMessage.Parse(buf, n);
                    }
                    catch (FormatException)
                    {
                        continue;   // not a DNS message we can read; ignore it
                    }
                    if (msg.IsResponse)
                        hosts.Add(msg);
                }
            }
            return hosts.Result();
        }

        // Sends the query out of every up non-loopback IPv4 interface; when there is none
        // (or every send fails) it goes out of the default multicast interface.
        private static void SendQuery(Socket sock, byte[] query)
        {
            int ok = 0;
            foreach (IPAddress local in LocalIPv4Addresses())
            {
                try
                {
                    sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
                    sock.SendTo(query, MdnsGroup);
                    ok++;
                }
                catch (SocketException)
                {
                }
            }
            if (ok > 0)
                return;
            try
            {
                sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, new byte[4]);
                sock.SendTo(query, MdnsGroup);
            }
            catch (SocketException)
            {
            }
        }

        private static List<IPAddress> LocalIPv4Addresses()
        {
            List<IPAddress> res = new List<IPAddress>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Mono on Linux reports Unknown status and no multicast support for every
                    // interface, so only Down ones are skipped; a failing send is ignored.
                    if (ni.OperationalStatus != OperationalStatus.Up && ni.OperationalStatus != OperationalStatus.Unknown)
                        continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(ua.Address))
                        {
                            res.Add(ua.Address);
                            break;
                        }
                    }
                }
            }
            catch (NetworkInformationException)
            {
            }
            return res;
        }
    }

    // Keeps the PTR/SRV/A/AAAA records seen so far and turns them into hosts:
    // PTR protocol -> instance, SRV instance -> port + target, A/AAAA target -> addresses.
    internal sealed class HostCollector
    {
        private readonly string protocol;      // as given: Services key and IService.Name
        private readonly string ptrName;       // with trailing dot, as names come off the wire
        private readonly Action<IZeroconfHost> callback;
        private readonly List<string> instances = new List<string>();
        private readonly Dictionary<string, DnsRecord> srvs = new Dictionary<string, DnsRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<IPAddress>> addrs = new Dictionary<string, List<IPAddress>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public HostCollector(string protocol, Action<IZeroconfHost> callback)
        {
            this.protocol = protocol;
            ptrName = protocol.EndsWith(".") ? protocol : protocol + ".";
            this.callback = callback;
        }

        public void Add(DnsMessage msg)
        {
            foreach (DnsRecord r in msg.AllRecords)
            {
                if (r.Class != DnsMessage.ClassIn)
                    continue;
                switch (r.Type)
                {
                    case DnsMessage.TypePtr:
                        if (r.Ttl == 0 || !string.Equals(r.Name, ptrName, StringComparison.OrdinalIgnoreCase))
                            break;
                        if (!instances.Exists(i => string.Equals(i, r.Target, StringComparison.OrdinalIgnoreCase)))
                            instances.Add(r.Target);
                        break;
                    case DnsMessage.TypeSrv:
                        if (r.Ttl != 0)
                            srvs[r.Name] = r;
                        break;
                    case DnsMessage.TypeA:
                    case DnsMessage.TypeAaaa:
                        List<IPAddress> l;
                        if (!addrs.TryGetValue(r.Name, out l))
                        {
                            l = new List<IPAddress>();
                            addrs[r.Name] = l;
                        }
                        if (r.Ttl != 0 && !l.Contains(r.Address))
                            l.Add(r.Address);
                        break;
                }
            }
            if (callback == null)
                return;
            foreach (string inst in instances)
            {
                if (reported.Contains(inst))
                    continue;
                IZeroconfHost h = Build(inst);
                if (h == null)
                    continue;
                reported.Add(inst);
                callback(h);
            }
        }

        // Hosts for every instance complete so far, in the order their PTR records arrived.
        public IReadOnlyList<IZeroconfHost> Result()
        {
            List<IZeroconfHost> res = new List<IZeroconfHost>();
            foreach (string inst in instances)
            {
                IZeroconfHost h = Build(inst);
                if (h != null)
                    res.Add(h);
            }
            return res.AsReadOnly();
        }

        private IZeroconfHost Build(string instance)
        {
            DnsRecord srv;
            if (!srvs.TryGetValue(instance, out srv))
                return null;
            List<IPAddress> l;
            if (!addrs.TryGetValue(srv.Target, out l) || l.Count == 0)
                return null;
            // IPv4 addresses first: IPAddress (the first one) is what the caller probes over HTTP.
            List<string> list = new List<string>();
            foreach (IPAddress a in l)
                if (a.AddressFamily == AddressFamily.InterNetwork)
                    list.Add(a.ToString());
            foreach (IPAddress a in l)
                if (a.AddressFamily != AddressFamily.InterNetwork)
                    list.Add(a.ToString());
            Dictionary<string, IService> services = new Dictionary<string, IService>();
            services[protocol] = new Service(protocol, srv.Port);
            return new ZeroconfHost(DisplayNameOf(instance), list, services);
        }

        // "Dev1._ipv-media._tcp.local." -> "Dev1" (the instance label may itself contain dots).
        private string DisplayNameOf(string instance)
        {
            string suffix = "." + ptrName;
            if (instance.Length > suffix.Length && instance.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return instance.Substring(0, instance.Length - suffix.Length);
            int dot = instance.IndexOf('.');
            return dot > 0 ? instance.Substring(0, dot) : instance;
        }
    }
}
