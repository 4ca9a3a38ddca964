using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HaloBatch
{
    /// <summary>
    /// IP Scan of an IPv4 range: the addresses are queued and ScanIPs, called on every UI tick,
    /// probes a bounded number at a time through the scanner.
    /// </summary>
    public static class PingScan
    {
        /// <summary>
        /// Probes in flight; HaloDeviceScanner.GetMore decrements it for source 1.
        /// </summary>
        public static int scan_ip_busy = 0;
        private const int MaxBusy = 16;
        private static Queue<string> scan_ips = new Queue<string>();
        private static object scan_lock = new object();

        private static uint ToUint(string address)
        {
            IPAddress ip;
            if (address == null || !IPAddress.TryParse(address.Trim(), out ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                return 0;
            byte[] b = ip.GetAddressBytes();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        /// <summary>
        /// Queues every address from..to; with nulls (menu) the range is asked for.
        /// </summary>
        public static void DoPingScan(string from, string to)
        {
            const string ipv4 = @"^\s*\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\s*$";
            if (from == null)
            {
                from = Form1.PromptString("IP Scan", "Enter first IP address:", "", ipv4);
                if (from == null)
                    return;
                to = Form1.PromptString("IP Scan", "Enter last IP address:", from, ipv4);
                if (to == null)
                    return;
            }
            uint lo = ToUint(from), hi = ToUint(to);
            if (lo == 0 || hi < lo)
            {
                G.Log("IP Scan: bad range " + from + " - " + to);
                return;
            }
            G.Log("IP Scan " + from + " - " + to);
            HaloDeviceScanner.ClearScanVars();
            lock (scan_lock)
                for (ulong a = lo; a <= hi; a++)
                    scan_ips.Enqueue(new IPAddress(new byte[] { (byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a }).ToString());
        }

        public static void ScanIPs()
        {
            while (scan_ip_busy < MaxBusy)
            {
                string addr;
                lock (scan_lock)
                {
                    if (scan_ips.Count == 0)
                        return;
                    addr = scan_ips.Dequeue();
                }
                Interlocked.Increment(ref scan_ip_busy);
                G.scanner.TryIp(addr);
            }
        }

        /// <summary>
        /// Addresses queued plus those in flight; 0 when idle.
        /// </summary>
        public static int IsBusy()
        {
            lock (scan_lock)
                return scan_ips.Count + scan_ip_busy;
        }

        public static void CancelPingScan()
        {
            G.Log("IP Scan cancelled");
            lock (scan_lock)
                scan_ips.Clear();
        }
    }
}
