/*
 * Turns one device websocket into a request/reply channel. Start runs the receive loop: a complete
 * incoming message that is empty or starts with HTTP/ is passed to GotResult as the reply to the
 * pending Exchange, and anything else is logged as an event. Exchange sends a request in 16 KB
 * frames and waits on the ready semaphore; locker allows only one Exchange at a time, so replies
 * match requests by order. Fetch builds HTTP/1.1 requests on top of Exchange, and ADDWS links the
 * instance to a HaloClient whose websock points back here.
 */
using System;
using System.Threading; 
using System.Threading.Tasks;
using System.Net; 
using System.Net.WebSockets; 
using System.Text; 
using System.IO;

namespace HaloBatch
{
  public class WSInst {
    public string mac;
    /// <summary>
    /// The HaloClient this connection is linked to, set by ADDWS.IT; Start's cleanup resets that
    /// halo only while its websock still points here.
    /// </summary>
    public volatile HaloClient pointer;
    public volatile WebSocket webSocket;
    /// <summary>
    /// Released once per reply and replaced just before the final frame of each request.
    /// </summary>
    private volatile SemaphoreSlim ready = new SemaphoreSlim (0, 1); 
    private volatile Data returned;
    /// <summary>
    /// Set by the receive loop for every frame, so Exchange keeps waiting while a reply is still
    /// streaming in.
    /// </summary>
    private volatile bool PacketsBusy;
    private int late;   // replies still owed to exchanges that timed out
    private SemaphoreSlim locker = new SemaphoreSlim (1, 1);

    public class Data
    { 
      public byte[] Bytes; 
      public int Length;
      public Data (byte[] b, int l)
        { Bytes = b;  Length = l; }
    }

    public void HandleEvent (byte[] res, int len)
    {
      string at = Encoding.UTF8.GetString (res, 0, len);
      G.Log (mac + " WS rcv event " + at.Length + " " + at);
    }

    public void GotResult (byte[] res, int len)
    {
      // A reply owed to an exchange that already timed out is dropped, so it is not taken as the
      // reply to the current request.
      if (late > 0)
      { Interlocked.Decrement (ref late);
        return;
      }
      returned = new Data (res, len);
      ready.Release (); 
    }

    public async Task<Data> Exchange (byte[] msg, int msglen = 0, string trace = "")
    {
      trace += mac;
      if (msglen == 0)
        msglen = msg.Length;   
      // Allows one exchange at a time on this connection; it is released on every path, even after
      // an exception.
      await locker.WaitAsync (); 
      int bsize = 0x4000; // 16K
      Data res = null;
      try {
        // Chunk it in bsize chunks 
        int beg = 0;
        while (beg < msglen && webSocket != null)
        { int end = beg + bsize;
          if (end >= msglen)  
          { end = msglen;  
            // Resets the semaphore and result just before the final frame, the earliest point at
            // which a reply can come back.
            ready = new SemaphoreSlim (0, 1);
            returned = null;
          }
          if (webSocket != null)
            await webSocket.SendAsync (new ArraySegment<byte> (msg, beg, end-beg), 
                WebSocketMessageType.Binary, end >= msglen, G.Timeout (120000));  
          else  
            G.Log (trace + " WS skip snd " + (end-beg) );        
          beg += bsize;
        }          
        bool done;
        do 
        { PacketsBusy = false;
          // Waits for the wsto option's milliseconds; if the wait times out but frames arrived in
          // the meantime, it waits again. A dropped socket counts as done.
          done = webSocket == null  ||  await ready.WaitAsync (G.ini.ReadInt ("opts", "wsto", 20000)); 
        } while (!done && PacketsBusy);
        if (returned != null)
          res = returned;
        else
        { G.Log (trace + " WS result timeout");
          // Counts the missing reply so that GotResult discards it if it arrives later.
          Interlocked.Increment (ref late);
        }
      }
      catch (Exception ae) { 
        G.Log (trace + " WS xchg excpt " + ae);
      }
      returned = null;
      locker.Release ();      
      // Callers always get a Data object, holding an empty array after a timeout or error, and
      // never null.
      if (res == null || res.Bytes == null)
        res = new Data (new Byte[0], 0); 
      return res;
    }

   private static bool IsHttp (byte[] header) 
   { 
     // Replies are recognised by a status line that starts with HTTP/.
     if (header.Length < 5)  return false;
     return (header[0]=='H' && header[1]=='T' && header[2]=='T' && header[3]=='P' && header[4]=='/' );
   }

    // Invoked by websocket handler for each halo connection, handles incoming messages
    public async Task<int> Start (WebSocketContext webSocketContext, string _mac)
    {
      mac = _mac;
      webSocket = webSocketContext.WebSocket;
      // Constructing ADDWS hands it to G.GuiActs.Q; the link to the halo is made when its IT runs.
      new ADDWS (this, mac);

      try {
        Byte[] buffer = new Byte[0x4000];
        while (webSocket.State == WebSocketState.Open)
        {
          using (var WSRecvStream = new MemoryStream ())
          { WebSocketReceiveResult c;
            do { 
               c = await webSocket.ReceiveAsync (new ArraySegment<byte> (buffer), CancellationToken.None);
               // Lets a waiting Exchange extend its timeout while this message arrives.
               PacketsBusy = true;
               if (c.CloseStatus != null)  
                 break;              
              WSRecvStream.Write (buffer, 0, c.Count); 
            } while (!c.EndOfMessage);
            // After a close frame the loop checks State again; it is no longer Open, so the loop
            // ends.
            if (c.CloseStatus != null)
              continue;
            Byte[] msg = WSRecvStream.GetBuffer ();
            int len = (int) WSRecvStream.Position;
            // Empty messages also count as replies, so a pending Exchange is released.
            if (len == 0  ||  IsHttp (msg))
              GotResult (msg, len);
            else 
              HandleEvent (msg, len);
          }
        }         
      }
      catch (Exception ae) {
        G.Log (mac + " WS recv exception:" + ae);
      }
      finally {
        if (webSocket != null) {
          G.Log (mac + " WS recv exception CloseAsync");
          try { 
            await webSocket.CloseAsync (WebSocketCloseStatus.NormalClosure, "", G.Timeout (120000));
          } catch (Exception ae) { 
            G.Log (mac + " WS recv CloseAsync exception:" + ae);
          }
          G.Log (mac + " WS websocket done");
          // Resets the halo only if no newer connection has taken it over.
          if (pointer != null && pointer.websock == this)
          {
            pointer.websock = null;
            pointer.port = 0;
            pointer.IPAddress =  "-"; 
            pointer.IPAddresses =  "-";  
            pointer.ErrMsg = "disconnected"; 
          }
          webSocket.Dispose ();
          webSocket = null;
        }
      }
      return 0;
    }

    private class ADDWS : IDO
    {
      private WSInst inst = null; 
      private string mac = null;
      public ADDWS (WSInst _inst, string _mac)
      { mac = _mac; 
        inst = _inst;
        G.GuiActs.Q (this);
      }
      public void IT ()
      { int halondx = G.FindHaloNdx (null, mac, true);
        HaloClient halo = G.halos [halondx];
        G.Log (mac + " WS halo already ia=" + halo.IPAddress + " ws=" + (halo.websock != null));
        halo.IPAddress = mac;                              // mark as wsock 
        halo.DisplayName = mac;                            // keep DisplayName meaningful
        halo.IPAddresses = mac;                            // GUI display
        halo.mac = mac;                                    // token device id  
        halo.mymac = mac;                                  // secondary device id
        halo.port = 1;
        halo.Services = mac;
        halo.Id = mac;
        halo.websock = inst;  
        inst.pointer = halo;
      }
    }

    /// <summary>
    /// Builds a request line, optional Content-Type and Content-Length headers, and a body, with
    /// JSON taking precedence over binary. Returns the reply body as text, "OK" for an empty body,
    /// or an empty string if no header end is found.
    /// </summary>
    public async Task<String> Fetch (string requestUrl, string method, byte[] binary, string json)
    { 
      byte[] outbuf;
      string req = method + " " + requestUrl + " HTTP/1.1\r\n";
      if (json != null)
      { var bytes = Encoding.UTF8.GetBytes (json);
        req += "Content-Type: application/json\r\nContent-Length: " + bytes.Length + "\r\n\r\n";
        var header = Encoding.UTF8.GetBytes (req);
        outbuf = new byte [header.Length + bytes.Length];
        Buffer.BlockCopy (header, 0, outbuf, 0, header.Length);
        Buffer.BlockCopy (bytes,  0, outbuf, header.Length, bytes.Length);
      }
      else if (binary != null)
      { req += "Content-Type: application/octet-stream\r\nContent-Length: " + binary.Length + "\r\n\r\n";
        var header = Encoding.UTF8.GetBytes (req);
        outbuf = new byte [header.Length + binary.Length];
        Buffer.BlockCopy (header, 0, outbuf, 0, header.Length);
        Buffer.BlockCopy (binary, 0, outbuf, header.Length, binary.Length);
      }
      else 
      { req += "\r\n";
        outbuf = Encoding.UTF8.GetBytes (req);
      }
      Data inbuf = await Exchange (outbuf);
      int l = inbuf.Length;
      // Only the first 2000 bytes are searched for the header end, so a longer header makes Fetch
      // return an empty string.
      if (l > 2000)  l = 2000;
      string Reply = Encoding.UTF8.GetString (inbuf.Bytes, 0, l);
      int lx = Reply.IndexOf ("\r\n\r\n", StringComparison.Ordinal);
      if (lx < 0)
        return "";
      lx += 4;
      Reply = Reply.Substring (0, lx);
      var s = System.Text.Encoding.UTF8.GetString (inbuf.Bytes, lx, inbuf.Length-lx);
      if (s == "")  s = "OK";  
      // A reply that parses marks the linked halo as connected.
      pointer.ErrMsg = "connected";
      return s;
    }

  }
}
