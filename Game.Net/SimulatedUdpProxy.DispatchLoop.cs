/*
 * The dispatcher thread of SimulatedUdpProxy: it holds _queueLock, sleeps until the earliest
 * queued datagram is due (Enqueue and Dispose wake it early), sends it and counts it. It ends once
 * Dispose has set _disposed; the sockets are disposed before that wake-up, so send errors are
 * expected then and ignored.
 */
using System.Net.Sockets;

namespace Game.Net;

public sealed partial class SimulatedUdpProxy
{
    /// <summary>
    /// Sends each queued datagram when its time comes, earliest first, until the proxy is disposed.
    /// </summary>
    private void DispatchLoop()
    {
        lock (_queueLock)
        {
            while (!_disposed)
            {
                if (!_queue.TryPeek(out Outgoing next, out var due))
                {
                    Monitor.Wait(_queueLock);
                    continue;
                }
                // Rounded up, so a wait of a fraction of a millisecond sleeps rather than spins.
                double waitMs = due.AtMs - NowMs();
                if (waitMs > 0)
                {
                    Monitor.Wait(_queueLock, (int)Math.Ceiling(waitMs));
                    continue;
                }
                _queue.Dequeue();
                try
                {
                    next.Via.SendTo(next.Payload, next.Destination);
                    Interlocked.Increment(ref _forwarded);
                }
                // A socket closed by Dispose, or a send the network refused: the datagram is lost,
                // as it would be on a real link.
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
            }
        }
    }
}
