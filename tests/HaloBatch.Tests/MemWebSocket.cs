/*
 * An in-memory WebSocket pair for tests: each end's sends are copied into the other end's frame
 * queue, and a semaphore wakes the receiver. A receive takes the frame at the head of its own
 * queue. A frame larger than the caller's buffer is handed out over several receives, with
 * EndOfMessage false until the last part. Close frames move both ends through Open, CloseSent or
 * CloseReceived, then Closed. MemWebSocketContext wraps one end, with empty request details, so
 * code that takes an accepted WebSocketContext can run without an HTTP listener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace HaloBatch.Tests
{
    /// <summary>
    /// Test helper: one end of an in-memory WebSocket pair joined by frame queues. It stands in
    /// for the socket a device opens to the program, which Mono's HttpListener cannot accept
    /// (IsWebSocketRequest is false, AcceptWebSocketAsync throws NotImplementedException).
    /// </summary>
    public sealed class MemWebSocket : WebSocket
    {
        /// <summary>
        /// One queued send. At counts the bytes already handed to receives, and Close is set only
        /// on close frames.
        /// </summary>
        class Frame
        {
            public byte[] Data;
            public int At;
            public WebSocketMessageType Type;
            public bool End;
            public WebSocketCloseStatus? Close;
        }

        readonly ConcurrentQueue<Frame> inbox = new ConcurrentQueue<Frame>();
        /// <summary>
        /// The count is kept equal to the number of queued frames. A partly read frame is counted
        /// again, because ReceiveAsync releases once more for it.
        /// </summary>
        readonly SemaphoreSlim arrived = new SemaphoreSlim(0);
        /// <summary>
        /// Set only by Pair, so a socket built any other way has no peer to send to.
        /// </summary>
        MemWebSocket peer;
        volatile WebSocketState state = WebSocketState.Open;
        WebSocketCloseStatus? closeStatus;

        /// <summary>
        /// Links the two ends both ways: whatever one sends lands in the other's inbox.
        /// </summary>
        public static MemWebSocket[] Pair()
        {
            var a = new MemWebSocket();
            var b = new MemWebSocket { peer = a };
            a.peer = b;
            return new[] { a, b };
        }

        void Put(Frame f)
        {
            inbox.Enqueue(f);
            arrived.Release();
        }

        public override WebSocketCloseStatus? CloseStatus => closeStatus;
        public override string CloseStatusDescription => "";
        public override WebSocketState State => state;
        public override string SubProtocol => null;

        /// <summary>
        /// Changes only this end's state and sends nothing to the peer.
        /// </summary>
        public override void Abort()
        {
            state = WebSocketState.Aborted;
        }

        public override void Dispose()
        {
        }

        public override Task CloseAsync(WebSocketCloseStatus status, string description, CancellationToken ct)
        {
            return CloseOutputAsync(status, description, ct);
        }

        /// <summary>
        /// Close is only sent from Open or CloseReceived; a second call, or a call after Closed,
        /// does nothing and still completes. The first close from Open gives CloseSent, and
        /// replying to a received close gives Closed.
        /// </summary>
        public override Task CloseOutputAsync(WebSocketCloseStatus status, string description, CancellationToken ct)
        {
            if (state == WebSocketState.Open || state == WebSocketState.CloseReceived)
            {
                // An empty, final frame whose Close field makes the peer's ReceiveAsync report a
                // close.
                peer.Put(new Frame { Data = new byte[0], Type = WebSocketMessageType.Close, End = true, Close = status });
                state = state == WebSocketState.Open ? WebSocketState.CloseSent : WebSocketState.Closed;
            }
            return Task.CompletedTask;
        }

        public override async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken ct)
        {
            // Waits for at least one frame; cancelling the token ends the wait with an exception.
            await arrived.WaitAsync(ct);
            Frame f;
            // The frame is peeked, not dequeued, so a partly read frame stays at the head for the
            // next receive.
            inbox.TryPeek(out f);
            if (f.Close != null)
            {
                inbox.TryDequeue(out f);
                closeStatus = f.Close;
                // From Open this gives CloseReceived, so this end may still send. From CloseSent
                // it gives Closed, which finishes the handshake.
                state = state == WebSocketState.Open ? WebSocketState.CloseReceived : WebSocketState.Closed;
                return new WebSocketReceiveResult(0, WebSocketMessageType.Close, true, f.Close, "");
            }
            // For example, a 20000-byte frame with a 16384-byte buffer: the first receive copies
            // 16384 and leaves At at 16384, and the second copies the other 3616.
            int n = Math.Min(buffer.Count, f.Data.Length - f.At);
            Array.Copy(f.Data, f.At, buffer.Array, buffer.Offset, n);
            f.At += n;
            if (f.At < f.Data.Length)
            {
                arrived.Release();    // the rest of this frame stays for the next receive
                return new WebSocketReceiveResult(n, f.Type, false);
            }
            // Fully read, so the frame leaves the queue, and the result carries the sender's
            // end-of-message flag.
            inbox.TryDequeue(out f);
            return new WebSocketReceiveResult(n, f.Type, f.End);
        }

        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType type, bool endOfMessage, CancellationToken ct)
        {
            // Sending stays allowed after a close is received, as the WebSocket protocol permits,
            // but not after this end has sent its own close.
            if (state != WebSocketState.Open && state != WebSocketState.CloseReceived)
                throw new WebSocketException(WebSocketError.InvalidState);
            // The bytes are copied, so the sender can reuse its buffer as soon as SendAsync
            // returns.
            var data = new byte[buffer.Count];
            Array.Copy(buffer.Array, buffer.Offset, data, 0, buffer.Count);
            peer.Put(new Frame { Data = data, Type = type, End = endOfMessage });
            return Task.CompletedTask;
        }
    }

    /// <summary>Test helper: the accepted connection's context as WSInst.Start takes it.</summary>
    public sealed class MemWebSocketContext : WebSocketContext
    {
        readonly WebSocket ws;
        public MemWebSocketContext(WebSocket ws) { this.ws = ws; }
        public override WebSocket WebSocket => ws;
        /// <summary>
        /// Each get returns a new, empty collection.
        /// </summary>
        public override CookieCollection CookieCollection => new CookieCollection();
        public override NameValueCollection Headers => new NameValueCollection();
        public override bool IsAuthenticated => false;
        public override bool IsLocal => true;
        public override bool IsSecureConnection => false;
        public override string Origin => null;
        public override Uri RequestUri => null;
        public override string SecWebSocketKey => null;
        public override IEnumerable<string> SecWebSocketProtocols => new string[0];
        public override string SecWebSocketVersion => "13";
        public override IPrincipal User => null;
    }
}
