/*
 * Runs an optional TCP relay. It reads one raw HTTP-style request from each client, forwards the
 * bytes over a HaloClient's websocket through Exchange, writes the reply back and closes the
 * connection. StartServerAsync accepts clients endlessly and starts HandleClientAsync for each
 * without awaiting it, so clients are served concurrently. RecentMAC is shared by all clients: a
 * device= value in a request selects that halo, and later requests without one go to the same
 * halo.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

using System.Security.Cryptography;

namespace HaloBatch
{
	public static class Relay
	{
		/// <summary>
		/// Holds the last device id seen or used; while it is null, any halo with a websocket may
		/// serve.
		/// </summary>
		private static string RecentMAC = null; 

		/// <summary>
		/// Returns the offset just past the first CRLF CRLF in buf[0..len), or -1 if there is none
		/// yet. For example, with "GET / HTTP/1.1" followed by CRLF CRLF, the pair starts at 14 and
		/// the result is 18.
		/// </summary>
		public static int FindHeaderSize (byte[] buf, int len)
		{			if (len > buf.Length)  len = buf.Length;
			for (int i = 0; i + 3 < len; i++)
				if (buf[i]==13 && buf[i+1]==10 && buf[i+2]==13 && buf[i+3]==10)
					return i+4;
			return -1;
		}

		private static async void HandleClientAsync (TcpClient client)
		{
			using (NetworkStream istream = client.GetStream ())
			{
				using (MemoryStream mstream = new MemoryStream ())
				{
					try {
						Byte[] buffer = new Byte[16384];
						// buffer larger than likely paquet size to absorb data path variations
						string header = "";
						int headerlen = -1;
						int bodylen = 0;
						int msglen = 0;
						do 
						{ int n = client.Available;
							// Available may be 0 before data arrives; asking for one byte makes
							// ReadAsync wait for data instead of spinning.
							if (n == 0)  n = 1;  
							if (n > buffer.Length)  n = buffer.Length;
							int r = await istream.ReadAsync (buffer, 0, n, G.Timeout (30000));
							// A read of zero bytes ends the session without forwarding anything;
							// the finally block still closes the client.
							if (r <= 0)
								return;
							mstream.Write (buffer, 0, r);
							// Request is CRLF separated lines, content may be sent separately 
							if (headerlen < 0)
							{ var arr = mstream.GetBuffer();
								// Searches only the bytes written so far, because GetBuffer can be
								// longer than Position.
								headerlen = Relay.FindHeaderSize (arr, (int)mstream.Position);
								if (headerlen > 0)
								{ header = Encoding.ASCII.GetString (arr, 0, headerlen);
									var l = G.ExtractRegex (header, "^content-length:\\s*(\\d+)", 1, RegexOptions.IgnoreCase | RegexOptions.Multiline);
									if (l != null)
										if (!Int32.TryParse (l, out bodylen))  
											bodylen = 0;
									// Without Content-Length the body counts as empty. For
									// example, a 120-byte header with Content-Length: 300 gives
									// msglen 420, and reading goes on until 420 bytes are
									// buffered.
									msglen = headerlen + bodylen;
								}
							}
						} while (msglen <= 0 || mstream.Position < msglen);

						var t = G.ExtractRegex (header, "device=([0-9A-F]{12})", 1, RegexOptions.None);
						if (t != null)
							RecentMAC = t;
						HaloClient halo = null;
						for (int retries = 0; retries < 10; retries++)
						{
							try {
								foreach (HaloClient h in G.halos)
								{	if (h.websock == null)  continue;
									if (RecentMAC == null || h.mac == RecentMAC)
									{ halo = h;  break;  }
								}
							} catch (Exception) {
								// if halos list modified while iterating, just retry
								G.Log (client.Client.RemoteEndPoint+" RS modified halos");
							}
						}
						if (halo != null)
						{	RecentMAC = halo.mac;
							// Sends only msglen bytes, even if extra bytes arrived after the
							// message.
							var resobj = await halo.websock.Exchange (mstream.GetBuffer(), msglen, client.Client.RemoteEndPoint+" ");
							if (resobj != null  &&  resobj.Length > 0  &&  resobj.Bytes != null)
							{	var l = Relay.FindHeaderSize (resobj.Bytes, resobj.Length);
								await istream.WriteAsync (resobj.Bytes, 0, resobj.Length);
							}
						}
						else
							G.Log (client.Client.RemoteEndPoint + " RS no Halo");
					}
					catch (Exception ae) {
						G.Log (client.Client.RemoteEndPoint + " RS req excp\r\n" + ae); 
					}
					finally {
						// Runs on every path, including errors and an early return, so the
						// connection is always released.
						client.Close ();  
						client = null;
					}
				}
			}
		}

		public static async void StartServerAsync ()
		{
			// A port of zero or less leaves the relay disabled.
			int port = G.ini.ReadInt ("opts", "relay");
			if (port <= 0)
				return;
			try {
				G.Log ("RS Starting tcp server on port " + port);
				TcpListener listener = new TcpListener (IPAddress.Any, port);
				listener.Start ();
				while (true)
				{
					try {
						// Not awaited, so the loop goes straight back to accepting clients.
						HandleClientAsync (await listener.AcceptTcpClientAsync ());
					} catch (Exception e) {
						G.Log ("RS Exception while waiting for new TCP client." + e);
					}
				}				
			} catch (Exception e) {
				G.Log ("RS Exception starting Tcp Server." + e);
			}
		}
	}

}
