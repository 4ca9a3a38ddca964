/*
 * Sends ICMPv6 echo requests to the all-nodes multicast address on each IPv6 interface through raw
 * sockets and reports the source address of every echo reply carrying this process's id. Start
 * lists the interfaces with netsh, creates and pings one instance per interface index, and keeps
 * the instances in the static pingBusy list. A non-null pingBusy marks a scan in progress, and
 * Stop closes the instances and sets the list back to null. Each instance keeps one asynchronous
 * receive outstanding: ReqMsg posts it, and PingReceiveCallback reposts it after every datagram
 * while passing addresses to the FoundIP callback. Close and the callback take the same lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace HaloBatch
{
    public class RawSocketPing
    {
        public Socket pingSocket;
        /// <summary>
        /// Takes the low 16 bits of the process id, so pid 70000 becomes 4464. Replies are accepted
        /// only when their echo id equals this value.
        /// </summary>
        public ushort pingId = (ushort)Process.GetCurrentProcess().Id;
        /// <summary>
        /// Serializes Close against PingReceiveCallback, so the socket is not read while it is
        /// being shut down.
        /// </summary>
        object alock = new object();
        public int pingReceiveTimeout;
        IPEndPoint destEndPoint;
        public IPEndPoint responseEndPoint;
        public EndPoint castResponseEndPoint;
        byte[] pingPacket;
        byte[] pingPayload;
        byte[] receiveBuffer;

        ProtocolHeaderDefinition.IcmpHeader icmpHeader;
        ProtocolHeaderDefinition.Icmpv6Header icmpv6Header;
        ProtocolHeaderDefinition.Icmpv6EchoRequest icmpv6EchoRequestHeader;
        ArrayList protocolHeaderList;

        AsyncCallback receiveCallback;

        /// <summary>
        /// Receives each replying address without its zone. Its return value is ignored.
        /// </summary>
        Func<String, int> FoundIP;
        /// <summary>
        /// Non-null while a raw ping scan is running, including a scan where no interface could be
        /// pinged.
        /// </summary>
        public static List<RawSocketPing> pingBusy;

        public RawSocketPing()
        {
            pingSocket = null;
            destEndPoint = new IPEndPoint(IPAddress.Loopback, 0);
            protocolHeaderList = new ArrayList();
            receiveCallback = new AsyncCallback(PingReceiveCallback);
            icmpHeader = null;
            icmpv6Header = null;
            icmpv6EchoRequestHeader = null;
        }

        /// <summary>
        /// The socket field is set to null inside the lock before shutdown. A receive callback that
        /// runs afterwards sees null and returns without calling EndReceiveFrom. Errors during
        /// shutdown are logged, not thrown.
        /// </summary>
        public void Close()
        {
            try
            {
                if (pingSocket != null)
                    lock (alock)
                    {
                        Socket sock = pingSocket;
                        pingSocket = null;
                        sock.Shutdown(SocketShutdown.Both);
                        sock.Close();
                    }
            }
            catch (Exception e)
            {
                G.Log("Error occured during cleanup: " + e.Message);
            }
        }

        public System.Net.IPAddress PingAddress
        {
            set
            {
                destEndPoint = new IPEndPoint(value, 0);
            }
            get
            {
                return destEndPoint.Address;
            }
        }

        /// <summary>
        /// Acts only for an IPv6 destination; otherwise it leaves pingSocket unset. The socket is
        /// bound to the IPv6 any address on port 0. The receive buffer holds an IPv6 header, an
        /// ICMPv6 header, an echo header and 32 payload bytes, which matches the 32-byte payload
        /// BuildPingPacket makes.
        /// </summary>
        public void InitializeSocket()
        {
 
            if (destEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
            {
                pingSocket = new Socket(destEndPoint.AddressFamily, SocketType.Raw, ProtocolType.IcmpV6);
                IPEndPoint anyEndPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
                pingSocket.Bind(anyEndPoint);
                pingSocket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.ReuseAddress, 128);
                receiveBuffer = new byte[ProtocolHeaderDefinition.Ipv6Header.Ipv6HeaderLength +
                                         ProtocolHeaderDefinition.Icmpv6Header.Icmpv6HeaderLength +
                                         ProtocolHeaderDefinition.Icmpv6EchoRequest.Icmpv6EchoRequestLength +
                                         32];// use 32 here, not pingPayload.Length so don't worry about initialization ordering here
                responseEndPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
                castResponseEndPoint = responseEndPoint;
            }
        }


        /// <summary>
        /// Creates the socket if needed, then builds the header list in order: the ICMPv6 header,
        /// then the echo header carrying pingId. The IOControl call fills localAddrByteArray with a
        /// sockaddr for this destination, which is converted into the source address of the IPv6
        /// header given to the ICMPv6 header. The payload is 32 bytes of one repeated value.
        /// </summary>
        public void BuildPingPacket()
        {
            if (pingSocket == null)
                InitializeSocket();
            protocolHeaderList.Clear();
            ProtocolHeaderDefinition.Ipv6Header iv6H = new ProtocolHeaderDefinition.Ipv6Header();
            byte[] localAddrByteArray = new byte[28];
            pingSocket.IOControl(unchecked((int)0xC8000014), ProtocolHeaderDefinition.SockaddrConvert.GetSockaddrBytes(destEndPoint), localAddrByteArray);
            IPEndPoint localEndPoint = ProtocolHeaderDefinition.SockaddrConvert.GetEndPoint(localAddrByteArray);
            iv6H.SourceAddress = localEndPoint.Address;
            iv6H.DestinationAddress = destEndPoint.Address;
            iv6H.NextHeader = (byte)ProtocolType.IcmpV6;
            icmpv6Header = new ProtocolHeaderDefinition.Icmpv6Header(iv6H);
            icmpv6Header.Type = ProtocolHeaderDefinition.Icmpv6Header.Icmpv6EchoRequestType;
            icmpv6Header.Code = ProtocolHeaderDefinition.Icmpv6Header.Icmpv6EchoRequestCode;
            pingPayload = new byte[32];
            for (int i = 0; i < pingPayload.Length; i++)
                pingPayload[i] = 0x65;
            icmpv6EchoRequestHeader = new ProtocolHeaderDefinition.Icmpv6EchoRequest();
            icmpv6EchoRequestHeader.Id = pingId;
            protocolHeaderList.Add(icmpv6Header);
            protocolHeaderList.Add(icmpv6EchoRequestHeader);
        }
     


        /// <summary>
        /// Posts one asynchronous receive. If posting throws a SocketException, it is logged and
        /// this socket receives nothing more.
        /// </summary>
        void ReqMsg()
        {
            try
            {
                pingSocket.BeginReceiveFrom(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ref castResponseEndPoint, receiveCallback, this);
            }
            catch (SocketException e)
            {
                G.Log("BeginReceiveFrom error occured: " + e.Message);
            }
        }

        /// <summary>
        /// Runs for each datagram under the instance lock. It parses the ICMPv6 header and the echo
        /// header behind it, reports matching replies and then posts the next receive. An exception
        /// is logged and the receive is not reposted, so that socket stops listening.
        /// </summary>
        static void PingReceiveCallback(IAsyncResult ar)
        {
            RawSocketPing rsp = (RawSocketPing)ar.AsyncState;
            lock (rsp.alock)
            {
                if (rsp.pingSocket != null)
                {
                    try
                    {
                        int bytesRead = rsp.pingSocket.EndReceiveFrom(ar, ref rsp.castResponseEndPoint);
                        rsp.responseEndPoint = (IPEndPoint)rsp.castResponseEndPoint;
                        int offset = 0;
                        ProtocolHeaderDefinition.Icmpv6Header icmpv6RspHeader = ProtocolHeaderDefinition.Icmpv6Header.Create(rsp.receiveBuffer, ref offset);
                        // After Create, offset points past the ICMPv6 header. The bytes from there
                        // up to bytesRead are copied out so the echo header can be parsed from
                        // their start.
                        byte[] icmpPayload = new byte[bytesRead - offset];
                        Array.Copy(rsp.receiveBuffer, offset, icmpPayload, 0, icmpPayload.Length);
                        ProtocolHeaderDefinition.Icmpv6EchoRequest icmpv6echoRspHeader = ProtocolHeaderDefinition.Icmpv6EchoRequest.Create(icmpPayload, ref offset);
                        // Only echo replies (type 129) carrying our id are reported; the zone is
                        // cut, so callers get bare addresses like "fe80::1".
                        if (icmpv6RspHeader.Type == 129 && icmpv6echoRspHeader.Id == rsp.pingId)
                        {
                            String ipa = rsp.responseEndPoint.Address.ToString();
                            ipa = ipa.Split('%')[0];
                            rsp.FoundIP(ipa);
                        }
                        rsp.ReqMsg();
                    }
                    catch (Exception e)
                    {
                        G.Log("Error occured in async callback: " + e.Message);
                    }
                }
            }
        }

        
        /// <summary>
        /// Sets up the socket and packet, posts a receive before sending, bumps the sequence
        /// number, builds the packet from the header list and sends it to the multicast endpoint.
        /// Any failure is logged, not thrown, so Start still adds the instance to pingBusy.
        /// </summary>
        private void DoPing()
        {
            try
            {
                G.Log("Pinging " + destEndPoint.Address.ToString() + " with " + 32 + " bytes of data ");
                InitializeSocket();
                BuildPingPacket();
                ReqMsg();
                if (destEndPoint.AddressFamily == AddressFamily.InterNetwork)
                {
                    icmpHeader.Sequence = (ushort)(icmpHeader.Sequence + 1);
                    pingPacket = icmpHeader.BuildPacket(protocolHeaderList, pingPayload);
                }
                else if (destEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    icmpv6EchoRequestHeader.Sequence = (ushort)(icmpv6EchoRequestHeader.Sequence + 1);
                    pingPacket = icmpv6Header.BuildPacket(protocolHeaderList, pingPayload);
                }
                pingSocket.SendTo(pingPacket, destEndPoint);
            }
            catch (Exception e)
            {
                G.Log("IPv6 DoPing failed " + e.Message);
            }
        }

        /// <summary>
        /// Returns one entry per line of the netsh interface listing. Each entry is the line's
        /// first run of digits, or "" for lines containing " disconnected " or " Loopback " and
        /// lines without digits. For example, a line beginning "  12   25  1500  connected" yields
        /// "12". Callers skip the empty entries. On failure, it returns an empty array.
        /// </summary>
        public static String[] GetInterfaceIndexes()
        {
            try
            {
                String message = "";
                Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = "interface ipv6 show interface",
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
                }
                String[] lines = message.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
                Regex re = new Regex(@"\d+");
                for (int i = 0; i < lines.Length; i++)
                {
                    String l = lines[i];
                    lines[i] = "";
                    if (l.Contains(" disconnected ") || l.Contains(" Loopback "))
                        continue;
                    Match m = re.Match(l);
                    if (m.Success)
                        lines[i] = m.Value;
                }
                return lines;
            }
            catch (Exception e)
            {
                G.Log("GetInterfaceIndexes failed " + e.Message);
            }
            return new String[0];
        }
        /// <summary>
        /// Does nothing if a scan is already running. pingBusy is assigned before the loop, so a
        /// scan counts as running even if no interface answers. IPAddress.Parse throws a
        /// FormatException rather than a SocketException, so a bad index ends the loop through the
        /// outer handler.
        /// </summary>
        public static void Start(Func<String,int> fip)
        {
            if (RawSocketPing.pingBusy != null)
                return;
            try
            {
                String[] indx = RawSocketPing.GetInterfaceIndexes();
                RawSocketPing.pingBusy = new List<RawSocketPing>();
                for (int n = 0; n < indx.Length; n++)
                {
                    if (indx[n].Length > 0)
                    {
                        try
                        {
                            RawSocketPing p = new RawSocketPing();
                            p.FoundIP = fip;
                            p.PingAddress = System.Net.IPAddress.Parse(("ff02::1%" + indx[n]));
                            p.DoPing();
                            RawSocketPing.pingBusy.Add(p);
                        }
                        catch (SocketException e)
                        {
                            G.Log("Socket error occured: " + e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                G.Log("IPv6 scan start failed " + e.Message);
            }
        }
        /// <summary>
        /// Closes every instance and then clears pingBusy. If an exception escapes, it is logged
        /// and rethrown, and pingBusy is left non-null.
        /// </summary>
        public static void Stop()
        {
            if (RawSocketPing.pingBusy == null)
                return;
            try
            {
                G.Log("Stop IPv6 ping");
                for (int i = 0; i < RawSocketPing.pingBusy.Count; i++)
                    RawSocketPing.pingBusy[i].Close();
                RawSocketPing.pingBusy = null;
            }
            catch (Exception e)
            {
                G.Log("IPv6 Ping stop error occured: " + e.Message);
                throw;
            }
        }
    }
}
