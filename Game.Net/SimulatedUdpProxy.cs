/*
 * Relays UDP traffic between clients and one upstream server. The listen thread receives client
 * datagrams, finds or creates a mapping for each source endpoint, and asks that mapping's up
 * simulator when to send each datagram. Each mapping's own thread does the same for server
 * replies, using the down simulator. Every scheduled copy goes into one priority queue under
 * _queueLock. The dispatch thread is woken with Monitor.Pulse. Dispose stops the threads in
 * dependency order: listener first, then mappings, then the dispatcher.
 */
using System.Net;
using System.Net.Sockets;

namespace Game.Net;

/// <summary>
/// A UDP relay between clients and a server that shapes the traffic between the two under <see cref="NetworkConditions"/>, so a
/// developer can feel latency, jitter, loss, duplication and reordering. Clients dial its <see cref="ListenEndPoint"/>; each client
/// source gets its own socket toward the server, its own pair of <see cref="NetworkSimulator"/>s and a thread reading the
/// server's replies. Scheduled datagrams wait in one shared queue for the dispatcher thread.
/// </summary>
public sealed partial class SimulatedUdpProxy : IDisposable
{
    private readonly Socket _listenSocket;
    private readonly IPEndPoint _upstream;
    private readonly NetworkConditions _conditions;
    private readonly int _seed;
    private readonly TimeProvider _time;
    private readonly long _started;

    private readonly object _queueLock = new();
    /// <summary>
    /// Ordered by due time in milliseconds, and then by sequence number, so datagrams due at the
    /// same moment leave in the order they were queued.
    /// </summary>
    private readonly PriorityQueue<Outgoing, (double AtMs, long Sequence)> _queue = new();
    private readonly object _mappingsLock = new();
    /// <summary>
    /// Keyed by the client's address and port; entries are only ever added, so Count grows with
    /// each new client.
    /// </summary>
    private readonly Dictionary<IPEndPoint, Mapping> _mappings = new();
    /// <summary>
    /// Only incremented under _queueLock, so every queued copy gets a unique tie-breaker.
    /// </summary>
    private long _sequence;

    private readonly Thread _listenThread;
    private readonly Thread _dispatchThread;
    private volatile bool _disposed;

    /// <summary>
    /// Written by several threads through Interlocked, and read the same way by the public
    /// properties.
    /// </summary>
    private long _forwarded, _dropped, _duplicated, _bytesUp, _bytesDown;

    public SimulatedUdpProxy(IPEndPoint listen, IPEndPoint upstream, NetworkConditions conditions, int seed, TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        // All schedule times are milliseconds since this timestamp, taken from the injected
        // TimeProvider so a test can control the clock.
        _started = _time.GetTimestamp();
        _upstream = upstream;
        _conditions = conditions;
        _seed = seed;
        _listenSocket = new Socket(listen.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try { _listenSocket.Bind(listen); }
        catch { _listenSocket.Dispose(); throw; }
        // Read back from the socket, so binding to port 0 reports the port the OS actually
        // assigned.
        ListenEndPoint = (IPEndPoint)_listenSocket.LocalEndPoint!;
        _dispatchThread = new Thread(DispatchLoop) { IsBackground = true, Name = "SimulatedUdpProxy.Dispatch", Priority = ThreadPriority.Highest };
        _listenThread = new Thread(ListenLoop) { IsBackground = true, Name = "SimulatedUdpProxy.Listen", Priority = ThreadPriority.Highest };
        _dispatchThread.Start();
        _listenThread.Start();
    }

    /// <summary>Where to dial instead of the upstream endpoint.</summary>
    public IPEndPoint ListenEndPoint { get; }

    public long Forwarded => Interlocked.Read(ref _forwarded);
    public long Dropped => Interlocked.Read(ref _dropped);
    public long Duplicated => Interlocked.Read(ref _duplicated);
    public long BytesUp => Interlocked.Read(ref _bytesUp);
    public long BytesDown => Interlocked.Read(ref _bytesDown);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposing the socket makes the blocked ReceiveFrom throw, which ends ListenLoop.
        _listenSocket.Dispose();
        _listenThread.Join();                               // no new mappings once this returns
        // Snapshot, so the joins below run outside the lock.
        Mapping[] mappings;
        lock (_mappingsLock) mappings = _mappings.Values.ToArray();
        foreach (Mapping m in mappings) m.Socket.Dispose(); // ends each per-client receive
        foreach (Mapping m in mappings) m.Thread.Join();
        lock (_queueLock) Monitor.PulseAll(_queueLock);     // wake the dispatcher so it sees the disposal
        _dispatchThread.Join();
    }

    /// <summary>
    /// Elapsed time as a double, so schedule times keep sub-millisecond precision.
    /// </summary>
    private double NowMs() => _time.GetElapsedTime(_started).TotalMilliseconds;

    /// <summary>
    /// Receives client datagrams, creating a mapping for each new source, and schedules them toward the upstream.
    /// </summary>
    private void ListenLoop()
    {
        // Sized for the largest possible UDP datagram and reused on every receive, which is why
        // Enqueue copies the payload.
        byte[] buffer = new byte[65535];
        // Reused scratch space where the simulator writes up to two send times.
        double[] times = new double[2];
        // The endpoint passed to ReceiveFrom must match the socket's address family.
        IPAddress any = _listenSocket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
        while (!_disposed)
        {
            // Recreated each time because ReceiveFrom replaces it through the ref argument with
            // the sender's endpoint.
            EndPoint recvFrom = new IPEndPoint(any, 0);
            int n;
            try { n = _listenSocket.ReceiveFrom(buffer, ref recvFrom); }
            // On Windows an ICMP port-unreachable for an earlier send surfaces as ConnectionReset on a later receive;
            // it says nothing about the other clients, so keep going.
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { break; }
            var from = (IPEndPoint)recvFrom;
            Mapping mapping;
            lock (_mappingsLock)
            {
                if (!_mappings.TryGetValue(from, out mapping!))
                {
                    // Distinct seeds per mapping and per direction, so two clients' loss schedules are independent and every run is
                    // reproducible from the one seed.
                    int index = _mappings.Count;
                    // With a seed of 7, the first client gets seeds 7 (up) and 8 (down), and the
                    // second client gets 9 and 10.
                    mapping = CreateMapping(from, _seed + 2 * index, _seed + 2 * index + 1);
                    _mappings.Add(from, mapping);
                }
            }
            // The datagram leaves from the mapping's own socket, so the server sees each client as
            // a separate loopback port.
            Enqueue(mapping.Up, buffer.AsSpan(0, n), times, mapping.Socket, _upstream);
            Interlocked.Add(ref _bytesUp, n);
        }
    }

    private Mapping CreateMapping(IPEndPoint source, int upSeed, int downSeed)
    {
        // One socket per client, so the server's reply comes back to the right place. It binds to
        // the loopback only while the server is on this machine, as NetClient does.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.IsLoopback(_upstream.Address) ? IPAddress.Loopback : IPAddress.Any, 0));
        var up = new NetworkSimulator(_conditions, upSeed);
        var down = new NetworkSimulator(_conditions, downSeed);
        var mapping = new Mapping(socket, up, down);
        // Assigned before Start and before the mapping is added to the dictionary, so Dispose
        // always finds a thread to join.
        mapping.Thread = new Thread(() => UpstreamLoop(mapping, source))
        {
            IsBackground = true,
            Name = "SimulatedUdpProxy.Upstream",
            Priority = ThreadPriority.Highest,
        };
        mapping.Thread.Start();
        return mapping;
    }

    /// <summary>
    /// One per client mapping: receives the server's replies on the mapping's socket and schedules them back to the client
    /// through the mapping's own downstream simulator. Ends when the socket is disposed.
    /// </summary>
    private void UpstreamLoop(Mapping mapping, IPEndPoint source)
    {
        byte[] buffer = new byte[65535];
        double[] times = new double[2];
        while (!_disposed)
        {
            EndPoint recvFrom = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { n = mapping.Socket.ReceiveFrom(buffer, ref recvFrom); }
            // An ICMP port-unreachable for an earlier send can surface as ConnectionReset on this receive;
            // it must not end the loop, or the replies to this client would stop.
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { break; }
            // The reply goes out through the listen socket, so the client sees it come from the
            // endpoint it dialled.
            Enqueue(mapping.Down, buffer.AsSpan(0, n), times, _listenSocket, source);
            Interlocked.Add(ref _bytesDown, n);
        }
    }

    private void Enqueue(NetworkSimulator simulator, ReadOnlySpan<byte> data, double[] times, Socket via, IPEndPoint destination)
    {
        // A count of 0 means drop, 1 means one send time, and 2 means a duplicate with two send
        // times.
        int count = simulator.Schedule(NowMs(), times);
        if (count == 0) { Interlocked.Increment(ref _dropped); return; }
        if (count == 2) Interlocked.Increment(ref _duplicated);
        // One copy is made because the receive buffer is reused; duplicates share the same array.
        byte[] copy = data.ToArray();
        lock (_queueLock)
        {
            // Each copy gets its own sequence number, so a duplicate scheduled for the same time
            // as its original still keeps a stable order.
            for (int i = 0; i < count; i++) _queue.Enqueue(new Outgoing(via, destination, copy), (times[i], _sequence++));
            // Wakes the dispatcher, which may now have an earlier due time to wait for.
            Monitor.Pulse(_queueLock);
        }
    }

    /// <summary>One datagram the dispatcher is holding: the socket to send it from and the endpoint to send it to.</summary>
    private readonly record struct Outgoing(Socket Via, IPEndPoint Destination, byte[] Payload);

    /// <summary>One upstream socket per client, and the one thread reading it — its own pair of simulators, so one endpoint's loss and reorder schedule is independent of every other's.</summary>
    private sealed class Mapping
    {
        public Mapping(Socket socket, NetworkSimulator up, NetworkSimulator down) { Socket = socket; Up = up; Down = down; }
        public Socket Socket { get; }
        public NetworkSimulator Up { get; }
        public NetworkSimulator Down { get; }
        /// <summary>Set once, by the factory, before anyone else can see the mapping.</summary>
        public Thread Thread { get; set; } = null!;
    }
}
