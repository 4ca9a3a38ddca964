namespace HaloBatch
{
    public static class EditUnit
    {
        /// <summary>
        /// Devices > Add Device: asks an address and port, adds the row as Form1.LoadDeviceList
        /// does and probes it.
        /// </summary>
        public static void AddUnit()
        {
            string[] ap = new LogOn("Add Device", new string[] { "Address", "Port" },
                new string[] { "", "" + HaloDeviceScanner.DefaultHTTPport() }).Ask();
            if (ap == null)
                return;
            string address = ap[0].Trim();
            int port;
            if (HaloDeviceScanner.AddressType(address) == 0 || !int.TryParse(ap[1], out port))
            {
                G.Log("Add Device: bad address " + address + ":" + ap[1]);
                return;
            }
            HaloClient h = G.halos[G.FindHaloNdx(address, null, true)];
            h.IPAddress = address;
            h.port = port;
            G.scanner.TryIpPort(address, port, 0);
        }
    }
}
