/*
 * Tests for devices that connect in over a WebSocket and for the TCP relay that forwards requests
 * to them. Connect gives one end of a MemWebSocket pair to a WSInst and runs a Dev on the other
 * end. The Dev records every message it receives and answers through its Answer function. The
 * relay and WSServer are started once each on their own thread, as the main form starts them, and
 * are reached over loopback. Dispose closes every socket still open and removes the devices' rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace HaloBatch.Tests
{
    /// <summary>
    /// Devices that connect in over a WebSocket (WSInst) and the Relay that forwards TCP requests
    /// to them. The test's end of an in-memory socket pair plays the device.
    /// </summary>
    public class WebSocketRelayTests : IDisposable
    {
        /// <summary>
        /// A bare 200 answer with an empty JSON body, used to answer the periodic gstate polls.
        /// </summary>
        const string Poll = "HTTP/1.1 200 OK\r\n\r\n{}";
        const int RelayPort = 18090;
        /// <summary>
        /// The relay keeps running after the first test that starts it, so this lock and flag make
        /// later tests reuse it on RelayPort.
        /// </summary>
        static readonly object relayOnce = new object();
        static bool relayStarted;
        /// <summary>
        /// Every device a test connected, so Dispose can close and remove each one.
        /// </summary>
        readonly List<Dev> devs = new List<Dev>();

        class Dev
        {
            public MemWebSocket Sock;
            public WSInst Inst = new WSInst();
            /// <summary>
            /// The WSInst.Start task; it ends once the socket closes.
            /// </summary>
            public Task<int> Run;
            public HaloClient Row;
            /// <summary>
            /// A null answer leaves the request unanswered.
            /// </summary>
            public Func<string, string> Answer;
            /// <summary>
            /// Each received message with the number of receives it took.
            /// </summary>
            public ConcurrentQueue<Tuple<string, int>> Got = new ConcurrentQueue<Tuple<string, int>>();

            // The device: takes each message (counting its frames) and answers it.
            public async Task Serve()
            {
                // 64K is larger than any frame sent here, so each frame arrives in one receive and
                // frames counts the frames sent.
                var buf = new byte[1 << 16];
                // Receiving a close moves the state to CloseReceived, which ends the loop.
                while (Sock.State == WebSocketState.Open)
                {
                    var ms = new MemoryStream();
                    int frames = 0;
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await Sock.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                        frames++;
                        ms.Write(buf, 0, r.Count);
                    } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close)
                        break;
                    string text = Encoding.UTF8.GetString(ms.ToArray());
                    Got.Enqueue(Tuple.Create(text, frames));
                    string a = Answer(text);
                    if (a != null)
                        Send(a);
                }
            }

            public void Send(string s)
            {
                // The whole string goes as one final binary frame; MemWebSocket's send completes
                // at once, so Wait does not block.
                Sock.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(s)), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
            }

            public void Close()
            {
                Sock.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
                // Start must return within 5000 ms after the close frame reaches WSInst.
                Assert.True(Run.Wait(5000), "WSInst.Start did not end");
            }
        }

        /// <summary>
        /// pair[0] is the accepted end given to WSInst.Start, and pair[1] plays the device. The
        /// call returns only once a row linked to this WSInst shows up.
        /// </summary>
        Dev Connect(string mac, Func<string, string> answer)
        {
            App.Start();
            var pair = MemWebSocket.Pair();
            var d = new Dev { Sock = pair[1], Answer = answer };
            devs.Add(d);
            d.Run = Task.Run(() => d.Inst.Start(new MemWebSocketContext(pair[0]), mac));
            Task.Run(() => d.Serve());
            d.Row = App.WaitFor(() => App.UI(() => G.halos.FirstOrDefault(h => h.websock == d.Inst)));
            Assert.True(d.Row != null, "no row for " + mac);
            return d;
        }

        /// <summary>
        /// Devices still open are closed first, so their Start tasks end before their rows are
        /// removed.
        /// </summary>
        public void Dispose()
        {
            foreach (var d in devs)
            {
                if (d.Sock.State == WebSocketState.Open)
                    d.Close();
                if (d.Row != null)
                    App.UI(() =>
                    {
                        G.halos.Remove(d.Row);
                        var rows = G.grid.grd.Rows;
                        // Walks the grid rows backwards, so removing a row does not shift the rows
                        // still to be checked.
                        for (int ix = rows.Count - 1; ix >= 0; ix--)
                            if ((int)rows[ix].Tag == d.Row.RowId)
                                rows.RemoveAt(ix);
                    });
            }
        }

        [Fact]
        public void DeviceConnectingInBecomesARowThatPollsOverTheSocket()
        {
            var d = Connect("009000000001", q => Poll);
            Assert.True(App.WaitFor(() => d.Got.Any(g => g.Item1.StartsWith("GET /api/config/gstate HTTP/1.1\r\n"))), "no poll reached the device");
        }

        [Fact]
        public void HaloClientFetchGoesOverTheSocketInChunksAndGetsTheDevicesAnswer()
        {
            // 40000 ASCII letters cycling a to z, one byte each, matching the Content-Length 40000
            // expected below.
            string body = new string(Enumerable.Range(0, 40000).Select(i => (char)('a' + i % 26)).ToArray());
            string answer = new string('z', 20000);    // larger than WSInst's receive buffer
            var d = Connect("009000000002", q => q.StartsWith("POST /api/upload ") ? "HTTP/1.1 200 OK\r\nContent-Length: 20000\r\n\r\n" + answer : Poll);
            // The result is the answer's body, here the 20000 z's after the header.
            string got = Task.Run(() => d.Row.Fetch(0, "/api/upload", HttpMethod.Post, Encoding.ASCII.GetBytes(body))).Result;
            Assert.Equal(answer, got);
            var req = d.Got.First(g => g.Item1.StartsWith("POST /api/upload "));
            Assert.Equal("POST /api/upload HTTP/1.1\r\nContent-Type: application/octet-stream\r\nContent-Length: 40000\r\n\r\n" + body, req.Item1);
            Assert.Equal(3, req.Item2);     // 16K chunks, one message
            Assert.Equal("connected", d.Row.ErrMsg);
        }

        [Fact]
        public void DeviceEventsAreLogged()
        {
            var d = Connect("009000000003", q => Poll);
            d.Send("{\"event\":\"motion\"}");
            // 18 is the byte length of the event text.
            Assert.True(App.WaitFor(() => App.Log().Contains("009000000003 WS rcv event 18 {\"event\":\"motion\"}")));
        }

        [Fact]
        public void DeviceClosingMarksTheRowDisconnectedAndReconnectingTakesTheSameRow()
        {
            var d = Connect("009000000004", q => Poll);
            d.Close();
            // After the close, the row keeps its place but loses its socket, port and address.
            Assert.Equal("disconnected", d.Row.ErrMsg);
            Assert.Null(d.Row.websock);
            Assert.Equal(0, d.Row.port);
            Assert.Equal("-", d.Row.IPAddress);
            int rows = App.UI(() => G.halos.Count);
            // The same MAC reconnecting reuses the row instead of adding one.
            var again = Connect("009000000004", q => Poll);
            Assert.Same(d.Row, again.Row);
            Assert.Equal(rows, App.UI(() => G.halos.Count));
            Assert.Equal(1, again.Row.port);
            // A third connection while the second is still open takes over the row, so the second
            // one's later close leaves the row on the third socket.
            var third = Connect("009000000004", q => Poll);     // while the last socket is still open
            again.Close();
            Assert.Same(third.Inst, again.Row.websock);
            Assert.Equal(1, again.Row.port);
        }

        [Fact]
        public void DeviceThatNeverAnswersTimesOutAndTheNextRequestStillGoesWithItsOwnAnswer()
        {
            App.Start();
            // Set before Connect so the new device's requests use this timeout.
            G.ini.WriteStr("opts", "wsto", "2000");
            try
            {
                var d = Connect("009000000005", q => null);
                Assert.True(App.WaitFor(() => d.Got.Count == 1), "no request reached the device");
                Assert.True(App.WaitFor(() => App.Log().Contains("009000000005 WS result timeout"), 5000), "no timeout after opts wsto");
                // A second request reaching the device shows the timed-out exchange was released.
                Assert.True(App.WaitFor(() => d.Got.Count >= 2), "the exchange stayed locked after the timeout");
                // an answer that comes after its request timed out is not the next request's
                var late = Connect("009000000008", q =>
                {
                    // The path is the second word of the request line.
                    string path = q.Split(' ')[1];
                    if (path == "/slow")
                        Thread.Sleep(3000);
                    return path == "/api/config/gstate" ? Poll : "HTTP/1.1 200 OK\r\n\r\n" + path;
                });
                // /slow is answered only after a 3000 ms sleep, longer than the 2000 set above, so
                // its Fetch gives an empty string. Its late answer must then not be taken as
                // /next's answer.
                Assert.Equal("", Task.Run(() => late.Row.Fetch(0, "/slow")).Result);
                Assert.Equal("/next", Task.Run(() => late.Row.Fetch(0, "/next")).Result);
            }
            finally
            {
                // Removed even when an assert fails, so later tests see the default timeout.
                G.ini.RemoveKey("opts", "wsto");
            }
        }

        // Starts a server on a thread of its own, as Form1 does on its UI thread: its endless async
        // void loop started on the test's thread would join xunit's context, which waits for it.
        static void StartServer(Action start)
        {
            // Join returns when start returns, which for an async void method is at its first
            // await that does not complete at once.
            var t = new Thread(() => start());
            t.Start();
            t.Join();
        }

        /// <summary>
        /// Returns the client's local endpoint, a '|', then everything the relay wrote before
        /// closing.
        /// </summary>
        static string RelayAsk(string header, string body)
        {
            lock (relayOnce)
            {
                if (!relayStarted)
                {
                    // as Form1 starts it, with opts relay set for that start only
                    G.ini.WriteStr("opts", "relay", RelayPort.ToString());
                    StartServer(Relay.StartServerAsync);
                    G.ini.RemoveKey("opts", "relay");
                    relayStarted = true;
                }
            }
            using (var c = new TcpClient("127.0.0.90", RelayPort))
            {
                var s = c.GetStream();
                s.ReadTimeout = 30000;
                var h = Encoding.ASCII.GetBytes(header);
                s.Write(h, 0, h.Length);
                Thread.Sleep(300);     // the body comes separately
                var b = Encoding.ASCII.GetBytes(body);
                s.Write(b, 0, b.Length);
                // ReadToEnd returns only when the relay closes the connection.
                return c.Client.LocalEndPoint + "|" + new StreamReader(s, Encoding.ASCII).ReadToEnd();
            }
        }

        [Fact]
        public void RelayForwardsARequestToTheDeviceItNamesAndWritesTheAnswerBack()
        {
            // Each device's relay answer is "from" plus its digit, 5 bytes, matching its
            // Content-Length 5.
            Func<string, Func<string, string>> dev = n => q => q.StartsWith("POST /api/relay") ? "HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nfrom" + n : Poll;
            var d1 = Connect("009000000006", dev("6"));
            var d2 = Connect("009000000007", dev("7"));
            // Content-Length 11 is the length of "hello world", sent separately by RelayAsk.
            string header = "POST /api/relay?device=009000000007 HTTP/1.1\r\nHost: x\r\nContent-Length: 11\r\n\r\n";
            string got = RelayAsk(header, "hello world");
            // EndsWith skips the local endpoint at the front of RelayAsk's result.
            Assert.EndsWith("|HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nfrom7", got);
            // The device receives the header and body joined as one message, unchanged.
            Assert.Contains(d2.Got, g => g.Item1 == header + "hello world");
            Assert.DoesNotContain(d1.Got, g => g.Item1.StartsWith("POST /api/relay"));
        }

        [Fact]
        public void RelayWithoutTheNamedDeviceClosesWithoutAnswer()
        {
            App.Start();
            string got = RelayAsk("GET /api/x?device=009000000099 HTTP/1.1\r\n\r\n", "");
            string[] parts = got.Split('|');
            // Nothing was written back before the relay closed the connection.
            Assert.Equal("", parts[1]);
            // The log line begins with the client's endpoint, taken from RelayAsk's result.
            Assert.True(App.WaitFor(() => App.Log().Contains(parts[0] + " RS no Halo")));
        }

        [Fact]
        public void WSServerWithOptsWssrvListensAndTurnsAwayPlainRequests()
        {
            App.Start();
            // The key is read when WSServer.Create runs and is removed right after.
            G.ini.WriteStr("opts", "wssrv", "http://127.0.0.90:18091/");
            StartServer(WSServer.Create);    // as Form1 starts it
            G.ini.RemoveKey("opts", "wssrv");
            using (var hc = new HttpClient())
                Assert.Equal(400, (int)hc.GetAsync("http://127.0.0.90:18091/").Result.StatusCode);
        }
    }
}
