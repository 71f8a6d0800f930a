/*
 * Builds an encrypted UDP client on LiteNetLib. The constructor checks the token's cipher,
 * resolves the server, can put a seeded lossy proxy in front of it, opens a socket and starts
 * connecting with the token's sealed claims. Any early failure only marks the client Closed with a
 * reason. Poll runs LiteNetLib's queued events on the caller's thread. Those callbacks move State
 * to Connected or Closed, and they feed datagrams to a receiver that queues decoded server
 * messages for TryReceive. Send seals and sends only while Connected, and Fail is the only code
 * that sets State to Closed.
 */
using System.Diagnostics.CodeAnalysis;
using Game.Core.Protocol;
using Game.Core.Security;
using LiteNetLib;
using LiteNetLib.Utils;
using ConnectionState = Game.Core.Protocol.ConnectionState;

namespace Game.Net;

/// <summary>
/// Client-side connection options. The simulation fields are the test and demo hook by
/// which every protocol case can be rehearsed without a second machine.
/// </summary>
/// <param name="Simulation">
/// Loss, duplication and lag applied between this client and the server. <c>null</c> means
/// none.
/// </param>
/// <param name="SimulationSeed">
/// Seeds every random choice the simulation makes, so a run reproduces exactly.
/// </param>
/// <param name="TimeoutMs">
/// LiteNetLib's disconnect timeout. A client whose host dies reaches
/// <see cref="CloseReason.TimedOut"/> at this interval.
/// </param>
/// <param name="MaxBadPackets">
/// Undecodable or unauthenticated server packets to drop before closing with
/// <see cref="CloseReason.TooManyBadPackets"/>.
/// </param>
public sealed record NetClientOptions(
   NetworkConditions? Simulation = null,
   int SimulationSeed = 1,
   int TimeoutMs = NetDefaults.TimeoutMs,
   int MaxBadPackets = NetDefaults.MaxBadPackets);

/// <summary>
/// A network game client over UDP. Invoke on the main thread.
/// </summary>
public sealed partial class NetClient : IConnection<IClientMessage, IServerMessage>
{
   /// <summary>
   /// Connects to the address carried in the token; only the internal overload can aim somewhere
   /// else.
   /// </summary>
   public NetClient(ConnectToken token, NetClientOptions options, Action<string> log)
      : this(token, options, log, target: null) {}

   private readonly Action<string> _log;
   private readonly NetManager _manager;
   private readonly EventBasedNetListener _listener = new();
   private readonly SecureChannel? _channel;
   private readonly MessageReceiver<IServerMessage>? _receiver;
   private readonly SimulatedUdpProxy? _proxy;
   /// <summary>
   /// Null when setup failed before connecting or when Connect returned no peer, so every use
   /// checks for it.
   /// </summary>
   private readonly NetPeer? _peer;
   /// <summary>
   /// Set once by Dispose; from then on Poll does nothing.
   /// </summary>
   private bool _disposed;

   /// <summary>
   /// <paramref name="target"/> overrides the address read from the token.
   /// </summary>
   internal NetClient(ConnectToken token, NetClientOptions options, Action<string> log, System.Net.IPEndPoint? target)
   {
      ArgumentNullException.ThrowIfNull(token);
      ArgumentNullException.ThrowIfNull(options);
      ArgumentNullException.ThrowIfNull(log);

      this._log = log;

      _manager = new NetManager(_listener)
      {
         IPv6Enabled = false,
         // The client answers a lost host within the timeout, while the player can still do
         // something about it.
         DisconnectTimeout = options.TimeoutMs,
         // Events fire on PollEvents(), never on a background thread, so every callback and
         // every read below happens on the main thread.
         UnsyncedEvents = false,
         // LiteNetLib recycles a packet when the receive callback returns.
         AutoRecycle = true,
      };

      _listener.PeerConnectedEvent += OnPeerConnected;
      _listener.PeerDisconnectedEvent += OnPeerDisconnected;
      _listener.NetworkReceiveEvent += OnNetworkReceive;

      // An unsupported cipher closes the client before any channel exists. _channel and _receiver
      // then stay null, BadPackets reads 0 and TryReceive always returns false.
      if (!Aead.IsSupported(token.Algorithm))
      {
         log($"The token's cipher {token.Algorithm} is not supported on this machine.");
         Fail(CloseReason.InvalidToken);
         return;
      }

      // An explicit target skips resolving the token's address entirely.
      var destination = target ?? Resolve(token.ServerAddress);
      if (destination is null)
      {
         log($"Could not resolve the server address {token.ServerAddress}.");
         Fail(CloseReason.ConnectionFailed);
         return;
      }

      _channel = new SecureChannel(token.Algorithm, token.ClientToServerKey, token.ServerToClientKey, NetDefaults.MaxServerPacketBytes);
      // The receiver gets the channel, the server decoder, the validator and the bad packet cap.
      // BadPackets and TryReceive both read from it.
      _receiver = new MessageReceiver<IServerMessage>(_channel, MessageCodec.DecodeServer, MessageValidation.IsValid, options.MaxBadPackets);

      var conditions = options.Simulation ?? NetworkConditions.None;
      // With simulation active, the client connects to the proxy's loopback listener instead of
      // the server. The proxy forwards to the real destination with the seeded loss, duplication
      // and lag.
      if (conditions.IsActive)
      {
         // Port 0 lets the operating system pick a free port for the proxy's listener.
         _proxy = new SimulatedUdpProxy(new(System.Net.IPAddress.Loopback, 0), destination, conditions, options.SimulationSeed);
         destination = _proxy.ListenEndPoint;
      }

      // Bind to the local loopback while the host is this machine. A simulated run with the
      // proxy in front of it also binds to the loopback, where the proxy listens.
      var bind = System.Net.IPAddress.IsLoopback(destination.Address) ? System.Net.IPAddress.Loopback : System.Net.IPAddress.Any;
      // Port 0 picks any free local port. A false return closes with ConnectionFailed before any
      // connect attempt is made.
      if (!_manager.Start(bind, System.Net.IPAddress.IPv6Loopback, 0))
      {
         log($"Could not open a UDP socket on {bind}.");
         Fail(CloseReason.ConnectionFailed);
         return;
      }

      // The token's sealed claims travel as the connect request's data.
      _peer = _manager.Connect(destination, token.SealedClaims);
      // A null peer closes at once. Otherwise State changes only when a callback runs during a
      // later Poll.
      if (_peer is null) Fail(CloseReason.ConnectionFailed);
   }

   /// <summary>
   /// Set only by Fail and OnPeerConnected, which are reached from the constructor, Close, Dispose
   /// or callbacks run inside Poll.
   /// </summary>
   public ConnectionState State { get; private set; }

   /// <summary>
   /// Meaningful once <see cref="State"/> is <see cref="ConnectionState.Closed"/>.
   /// </summary>
   public CloseReason CloseReason { get; private set; }

   /// <summary>
   /// Undecodable or unauthenticated server datagrams dropped so far. A healthy connection
   /// sees none; the cap in <see cref="NetClientOptions.MaxBadPackets"/> closes it.
   /// </summary>
   public int BadPackets => _receiver?.BadPackets ?? 0;

   /// <summary>
   /// The last raw datagram handed to LiteNetLib to send, sealed envelope and all. Null before the
   /// first <see cref="Send"/>.
   /// </summary>
   internal byte[]? LastSealed { get; private set; }

   /// <summary>
   /// The loss, duplication and lag in front of the server, or null when the client talks
   /// directly.
   /// </summary>
   internal SimulatedUdpProxy? Proxy => _proxy;

   /// <summary>
   /// Reads events LiteNetLib queued since the last call. Main thread.
   /// </summary>
   public void Poll()
   {
      // After Dispose the manager is being stopped on another thread, so it is no longer polled
      // here.
      if (_disposed) return;
      _manager.PollEvents();
   }

   public void Send(IClientMessage message)
   {
      ArgumentNullException.ThrowIfNull(message);

      // Messages sent while connecting or after closing are dropped silently, not queued. The null
      // checks also cover a constructor that failed early.
      if (State != ConnectionState.Connected || _peer is null || _channel is null) return;

      var plaintext = MessageCodec.Encode(message);
      // The lane comes from the message's kind, the encoded length and the peer. The same lane
      // drives both the sealing and LiteNetLib's delivery method.
      var lane = LaneDelivery.Choose(MessageLanes.Of(message), plaintext.Length, _peer);
      var envelope = _channel.Seal(lane, plaintext);
      // Recorded before the send, so a test can inspect exactly what went out.
      LastSealed = envelope;
      _peer.Send(envelope, LaneDelivery.MethodOf(lane));
   }

   /// <summary>
   /// Next decoded server message, in applying order.
   /// </summary>
   public bool TryReceive([MaybeNullWhen(false)] out IServerMessage message)
   {
      // Without a receiver, after an early failure, there is never anything to read.
      if (_receiver is not null) return _receiver.TryDequeue(out message);
      message = null;
      return false;
   }

   /// <summary>
   /// Disconnects the peer and closes with <see cref="CloseReason.ClientQuit"/>.
   /// </summary>
   public void Close()
   {
      // Closing an already closed peer would overwrite the close that happened.
      if (State == ConnectionState.Closed) return;

      // The peer's disconnect event may still arrive on a later Poll. State is already Closed by
      // then, so OnPeerDisconnected leaves ClientQuit in place.
      _peer?.Disconnect();

      Fail(CloseReason.ClientQuit);
   }

   public void Dispose()
   {
      if (_disposed) return;
      _disposed = true;

      // Close runs first so that the peer is told to disconnect and State reads ClientQuit before
      // the socket stops.
      Close();

      // Stop() runs on a thread of its own rather than the caller's.
      Stopping = new Thread(() =>
      {
         // The manager is stopped first, and then the proxy and the channel are disposed, in that
         // order.
         _manager.Stop();
         _proxy?.Dispose();
         _channel?.Dispose();
      })
      { Name = "Stop NetClient", IsBackground = false };
      // IsBackground is false, so the process does not exit until this work finishes. A test can
      // join Stopping to wait for it.
      Stopping.Start();
   }

   /// <summary>
   /// The thread stopping the socket off the main thread. Null until Dispose runs.
   /// </summary>
   internal Thread? Stopping { get; private set; }

   /// <summary>
   /// Seals a payload without sending it, so a test can put the
   /// same envelope on the wire twice and expect the receiver to drop the second copy.
   /// </summary>
   internal byte[] SealForTest(byte[] payload, Lane lane) => Channel.Seal(lane, payload);

   /// <summary>
   /// Hands bytes to LiteNetLib without sealing or counting them, so a test can put the same
   /// envelope on the wire twice and watch the receiver drop the copy.
   /// </summary>
   internal void SendRawEnvelope(byte[] envelope, Lane lane)
   {
      // Unlike Send, this ignores State, so it can send while not Connected. It throws rather than
      // returning quietly when there is no peer.
      var peer = _peer ?? throw new System.InvalidOperationException("The client has no peer.");
      peer.Send(envelope, LaneDelivery.MethodOf(lane));
   }

   /// <summary>
   /// Stops the socket without sending disconnect messages to the peer.
   /// </summary>
   internal void StopWithoutDisconnect() => _manager.Stop(sendDisconnectMessages: false);

   /// <summary>
   /// Throws when setup failed before the channel was created, which is how SealForTest reports an
   /// unusable client.
   /// </summary>
   private SecureChannel Channel => _channel
      ?? throw new InvalidOperationException("The client has no channel.");

   /// <summary>
   /// Disconnects and stops nothing itself. Callers that need the peer gone call Disconnect first,
   /// as Close and OnNetworkReceive do.
   /// </summary>
   private void Fail(CloseReason reason)
   {
      State = ConnectionState.Closed;
      CloseReason = reason;
   }

   private void OnPeerConnected(NetPeer peer)
   {
      // Only a Connecting client becomes Connected, so a client closed before the handshake
      // finished stays Closed.
      if (State == ConnectionState.Connecting) State = ConnectionState.Connected;
   }

   private void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
   {
      // A connection that is already closed keeps the reason it closed with.
      if (State != ConnectionState.Closed) Fail(ReasonFor(info));
   }

   private void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
   {
      // Datagrams that arrive before Connected or after closing are ignored and not counted as
      // bad.
      if (State != ConnectionState.Connected || _receiver is null) return;

      // A true result means the bad packet cap was reached, so the peer is told to go and the
      // reason is recorded. Later datagrams are then ignored because State is Closed.
      if (_receiver.Receive(reader.GetRemainingBytesSpan()))
      {
         _peer?.Disconnect();
         Fail(CloseReason.TooManyBadPackets);
      }
   }

   /// <summary>
   /// A <see cref="CloseReason"/> the peer wrote as disconnect data wins over the transport
   /// reason: it is the more specific fact.
   /// </summary>
   private static CloseReason ReasonFor(DisconnectInfo info)
   {
      // PeekByte reads the first byte without consuming it.
      var data = info.AdditionalData;
      if (data is not null && data.AvailableBytes > 0)
      {
         // For example, a first byte equal to a defined CloseReason other than None is returned
         // as is. A byte that matches no member, or matches None, falls through to the
         // transport mapping below.
         var written = (CloseReason)data.PeekByte();
         if (written is not CloseReason.None && Enum.IsDefined(written))
            return written;
      }

      // DisconnectPeerCalled is this side's own Disconnect, hence ClientQuit. Every unlisted
      // transport reason counts as ConnectionFailed.
      return info.Reason switch
      {
         DisconnectReason.ConnectionRejected => CloseReason.InvalidToken,
         DisconnectReason.RemoteConnectionClose => CloseReason.ServerShutdown,
         DisconnectReason.Timeout => CloseReason.TimedOut,
         DisconnectReason.DisconnectPeerCalled => CloseReason.ClientQuit,
         _ => CloseReason.ConnectionFailed,
      };
   }
}
