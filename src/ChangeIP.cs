using System.Net;
using System.Net.Sockets;

namespace HaloBatch
{
    public static class ChangeIP
    {
        /// <summary>
        /// With act null (StaticIPRange) asks the first static address, mask, routers and DNS and
        /// gives each selected device, or singlehc alone, the next address. Otherwise runs act on
        /// each selected device with %NEWIPADDR% replaced by its own consecutive address. Returns
        /// false on Cancel or an address that does not parse.
        /// </summary>
        public static bool SetIpAddr(string act, HaloClient singlehc)
        {
            string[] a = (act == null)
                ? new LogOn("Static IP Range", new string[] { "First address", "Mask", "Routers", "DNS" },
                    new string[] { "", "24", "", "" }).Ask()
                : new LogOn("New IP Address", new string[] { "First address" }, new string[] { "" }).Ask();
            IPAddress first;
            if (a == null || !IPAddress.TryParse(a[0].Trim(), out first) || first.AddressFamily != AddressFamily.InterNetwork)
                return false;
            byte[] b = first.GetAddressBytes();
            uint next = (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
            foreach (HaloClient hc in G.halos)
            {
                if ((singlehc != null) ? (singlehc != hc) : !hc.Selected)
                    continue;
                string addr = new IPAddress(new byte[] { (byte)(next >> 24), (byte)(next >> 16), (byte)(next >> 8), (byte)next }).ToString();
                G.Log("New IP address " + hc.IPAddress + " -> " + addr);
                if (act == null)
                    hc.SetStatic(addr, a[1], a[2], a[3]);
                else
                    hc.DoAction(act.Replace("%NEWIPADDR%", addr));
                next++;
            }
            return true;
        }
    }
}
