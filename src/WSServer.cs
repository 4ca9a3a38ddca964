/*
 * Accepts websocket connections through HttpListener on the prefix from the wssrv option, if one
 * is set. Create starts the single server, and Start loops on GetContextAsync, answering
 * non-websocket requests with 400. HandleConnection upgrades each request and starts its own
 * WSInst without awaiting it, so the accept loop keeps going.
 */
using System;
using System.Net;

namespace HaloBatch
{
  class WSServer {

    static WSServer theServer;
    public int Timeout;

    public static void Create () 
    {
      string listenerPrefix = G.ini.ReadStr ("opts", "wssrv");
      if (String.IsNullOrWhiteSpace (listenerPrefix))
        return;
      theServer = new WSServer ();
      theServer.Start (listenerPrefix);
    }

    public async void Start(string listenerPrefix)
    { Timeout = G.ini.ReadInt ("opts", "wsto", 20000);
      var listener = new HttpListener ();
      listener.Prefixes.Add (listenerPrefix);
      try {
        listener.Start();
        G.Log ("WS Listening "+listenerPrefix+"...");
        while (true)
        { var lc = await listener.GetContextAsync();
          if (lc.Request.IsWebSocketRequest)
            HandleConnection (lc);
          else 
          { lc.Response.StatusCode = 400;
            lc.Response.Close();
          }
        }
      }
      catch (Exception aa) {
        G.Log ("WS StartServer excp: " + aa);
        return;
      }
    }

    // Invoked for each new websocket connection.
    // This async function just starts WSInst.Start in the background
    // and returns, to get the next connection request.
    // Each connection gets its own WSInst instance.

    private async void HandleConnection (HttpListenerContext lc)
    { var mac = "ppqqrrssttuuvv";
      // Takes the device id from the mac="..." value in the X-Halo-Info header when that header is
      // present; otherwise the fixed default stays.
      var info = lc.Request.Headers.Get ("X-Halo-Info");
      if (info != null) 
        mac = G.ExtractRegex (info, "mac=\"([0-9A-F]{12})", 1);
      G.Log (mac + " WS HandleConnection "+mac);
      System.Net.WebSockets.WebSocketContext webSocketContext;
      try {
        // A failed upgrade answers only that request with 500 and closes it.
        webSocketContext = await lc.AcceptWebSocketAsync(null);
      } catch (Exception aa) {
        lc.Response.StatusCode = 500;
        lc.Response.Close();
        G.Log (mac + " WS conn exception: " + aa);
        return;
      }
      // No await below, frees the Accept loop for more connections.  
      new WSInst().Start (webSocketContext, mac);
    }
  }  
}
