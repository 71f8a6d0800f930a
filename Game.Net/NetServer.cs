/*
 * Admits a UDP client only after the ticket in its connection request passes three checks: it must
 * validate against the server key, the announced address and the current time; it must not be in
 * the replay cache; and the admit callback must return None. Only then does the server build a
 * SecureChannel from the ticket's keys, accept the peer and store a PeerSession for it. Packets go
 * to the session of the peer that sent them, and peers without a session are ignored. Disconnects
 * and Dispose both end in ReportClosed, which removes the session and raises SessionClosed. Start
 * must run once before Poll, and Poll runs all listener callbacks on the caller's thread.
 */
using System.Net;
using Game.Core.Protocol;
using Game.Core.Security;
using LiteNetLib;
using ConnectionState = LiteNetLib.ConnectionState;

namespace Game.Net
{
    /// <summary>
    /// Servidor UDP autoritativo: valida os tickets de conexão, abre uma sessão cifrada por
    /// jogador e recusa os desconhecidos.
    /// </summary>
    public sealed class NetServer : IDisposable
    {
        private readonly NetServerOptions _options;
        private readonly byte[] _serverKey;
        private readonly Func<TokenClaims, CloseReason> _admit;
        private readonly TimeProvider _time;
        private readonly Action<string> _log;
        private readonly EventBasedNetListener _listener = new();
        private readonly NetManager _manager;
        private readonly TokenReplayCache _replay = new();
        /// <summary>
        /// Keyed by object identity, so a lookup never depends on how NetPeer defines equality.
        /// </summary>
        private readonly Dictionary<NetPeer, PeerSession> _sessions = new(ReferenceEqualityComparer.Instance);

        private SimulatedUdpProxy? _proxy;
        private bool _started;
        private bool _disposed;

        /// <summary>Endereço a anunciar aos clientes ("host:porta"), depois de <see cref="Start"/>.</summary>
        public string PublicAddress { get; private set; } = "";

        /// <summary>Porta efetivamente escutada, depois de <see cref="Start"/>.</summary>
        public int Port { get; private set; }

        /// <summary>Pares ligados ao gestor de rede, com ou sem sessão.</summary>
        public int ConnectedPeers => _manager.ConnectedPeersCount;

        /// <summary>Sessões estabelecidas.</summary>
        public IReadOnlyCollection<PeerSession> Sessions => _sessions.Values;

        /// <summary>Nova sessão admitida.</summary>
        public event Action<PeerSession>? SessionOpened;

        /// <summary>Sessão encerrada, e por quê.</summary>
        public event Action<PeerSession, CloseReason>? SessionClosed;

        /// <param name="admit">
        /// Decide a recusa de uma identidade com ticket válido; <c>CloseReason.None</c> admite.
        /// </param>
        public NetServer(NetServerOptions options, byte[] serverKey,
                         Func<TokenClaims, CloseReason> admit,
                         TimeProvider time, Action<string> log)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(serverKey);
            ArgumentNullException.ThrowIfNull(admit);
            ArgumentNullException.ThrowIfNull(time);
            ArgumentNullException.ThrowIfNull(log);
            // Any other length throws before any state is built, so a server object never holds a
            // key of the wrong size.
            if (serverKey.Length != ConnectTokens.KeySize)
                throw new ArgumentException("The server key has 32 bytes.", nameof(serverKey));

            _options = options;
            _serverKey = serverKey;
            _admit = admit;
            _time = time;
            _log = log;
            // AutoRecycle returns each packet reader once its handler returns, so received bytes
            // must be consumed inside OnNetworkReceive.
            _manager = new NetManager(_listener)
            {
                IPv6Enabled = false,
                DisconnectTimeout = options.TimeoutMs,
                UnsyncedEvents = false,             // nada no jogo roda em thread de rede
                AutoRecycle = true
            };

            _listener.ConnectionRequestEvent += OnConnectionRequest;
            _listener.NetworkReceiveEvent += OnNetworkReceive;
            _listener.PeerDisconnectedEvent += OnPeerDisconnected;
        }

        /// <summary>Começa a escutar. Com a simulação de rede ativa, fala com ela no lugar do socket real.</summary>
        public void Start()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Start runs once. A second call throws even if the first call failed, because
            // _started is set before binding.
            if (_started) throw new InvalidOperationException("The server is already started.");
            _started = true;

            IPAddress bindAddress = _options.BindAddress ?? IPAddress.Loopback;
            NetworkConditions conditions = _options.Simulation ?? NetworkConditions.None;

            // With simulation on, the manager takes an ephemeral loopback port and the proxy
            // listens on the configured endpoint and forwards to it. Port then reports the proxy's
            // port, which is where clients must connect.
            if (conditions.IsActive)
            {
                StartManager(IPAddress.Loopback, 0);
                try
                {
                    _proxy = new SimulatedUdpProxy(new IPEndPoint(bindAddress, _options.Port),
                        new IPEndPoint(IPAddress.Loopback, _manager.LocalPort), conditions,
                        _options.SimulationSeed, null);
                }
                catch
                {
                    _manager.Stop();    // o socket já escutava; não fica preso
                    throw;
                }
                Port = _proxy.ListenEndPoint.Port;
            }
            else
            {
                StartManager(bindAddress, _options.Port);
                Port = _manager.LocalPort;          // escolhida pelo sistema, quando Port era 0
            }

            PublicAddress = _options.PublicAddress ?? $"127.0.0.1:{Port}";
            _log($"Listening on {PublicAddress}");
        }

        /// <summary>Despacha os pacotes recebidos para as sessões; chama periodicamente (tick de rede).</summary>
        public void Poll() => _manager.PollEvents();

        /// <summary>Encerra sessões e socket.</summary>
        public void Dispose()
        {
            // Makes Dispose idempotent, so repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;

            try
            {
                // Copiada: ReportClosed remove da coleção durante o percurso.
                foreach (PeerSession session in _sessions.Values.ToArray())
                {
                    // A reason the session already holds in ClosedBy takes precedence over
                    // ServerShutdown in the event.
                    session.Close(CloseReason.ServerShutdown);
                    ReportClosed(session, session.ClosedBy ?? CloseReason.ServerShutdown);
                }
            }
            finally
            {
                // The finally block stops the socket and disposes the proxy even if a
                // SessionClosed handler throws.
                _manager.Stop();
                _proxy?.Dispose();
            }
        }

        /// <summary>Encerra o socket sem enviar avisos de desconexão aos pares.</summary>
        internal void StopWithoutDisconnect()
        {
            // Sessions stay in _sessions and SessionClosed is not raised here.
            _manager.Stop(false);
        }

        private void StartManager(IPAddress bind, int port)
        {
            // NetManager.Start signals a failed bind by returning false; turning that into an
            // exception keeps Start from reporting a port that is not listening.
            if (!_manager.Start(bind, IPAddress.IPv6Loopback, port))
                throw new InvalidOperationException($"Could not listen on UDP {bind}:{port}.");
        }

        private void OnConnectionRequest(ConnectionRequest request)
        {
            // One clock read serves both ticket validation and the replay check, so both judge the
            // same instant.
            DateTimeOffset now = _time.GetUtcNow();

            // TODA a validação antes do Accept. Nenhum estado nasce de quem não mostrou credencial.
            TokenRejection rejection = ConnectTokens.Validate(request.Data.GetRemainingBytes(), _serverKey,
                PublicAddress, now, out TokenClaims? claims);
            // A null claims object is refused even when no rejection is reported, so nothing below
            // can see a null ticket.
            if (rejection != TokenRejection.None || claims == null)
            {
                Refuse(request, RefusalFor(rejection), rejection.ToString());
                return;
            }

            // A ticket that validates but was already used is refused before the admit callback
            // runs.
            if (_replay.WasUsed(claims.TokenId, now))
            {
                Refuse(request, CloseReason.TokenReused, "TokenReused");
                return;
            }

            CloseReason denied = _admit(claims);
            if (denied != CloseReason.None)
            {
                Refuse(request, denied, denied.ToString());
                return;
            }

            // Só agora nasce o canal cifrado, com as chaves levadas no ticket validado.
            SecureChannel channel = new(claims.Algorithm, claims.ServerToClientKey, claims.ClientToServerKey,
                NetDefaults.MaxClientPacketBytes);

            // The connection is dropped if Accept yields no connected peer or a peer that already
            // has a session. The new channel is disposed and the ticket is not marked used, so the
            // same ticket can still be tried again.
            NetPeer? peer = request.Accept();
            if (peer == null || peer.ConnectionState != ConnectionState.Connected || _sessions.ContainsKey(peer))
            {
                channel.Dispose();
                return;
            }

            // The ticket is recorded only after a session is certain, and the entry is kept until
            // the ticket expires.
            _replay.MarkUsed(claims.TokenId, claims.ExpiresAt);
            CommandRateLimit limiter = new(NetDefaults.CommandsPerSecond, NetDefaults.CommandBurst, _time);
            PeerSession session = new(peer, claims, channel, _options.MaxBadPackets, limiter,
                _options.MaxReliableQueue);
            // ContainsKey was checked above, so Add cannot throw on a duplicate peer.
            _sessions.Add(peer, session);
            SessionOpened?.Invoke(session);
        }

        private void Refuse(ConnectionRequest request, CloseReason reason, string why)
        {
            // The rejection payload is the CloseReason cast to a single byte, so the client can
            // tell why it was refused.
            request.Reject([(byte)reason]);
            _log($"Refused {request.RemoteEndPoint}: {why}");
        }

        private void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel,
                                      DeliveryMethod deliveryMethod)
        {
            // Packets from peers without a session are dropped. The span is valid only during this
            // call.
            if (_sessions.TryGetValue(peer, out PeerSession? session))
                session.Receive(reader.GetRemainingBytesSpan());
        }

        private void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
        {
            // Peers that were accepted but never got a session are ignored. Otherwise Timeout maps
            // to TimedOut, RemoteConnectionClose maps to ClientQuit, and every other library reason
            // maps to ConnectionFailed.
            if (!_sessions.TryGetValue(peer, out PeerSession? session)) return;

            // Razão já registrada pela aplicação; a da biblioteca traduz as que dizem respeito ao par.
            ReportClosed(session, session.ClosedBy ?? info.Reason switch
            {
                DisconnectReason.Timeout => CloseReason.TimedOut,
                DisconnectReason.RemoteConnectionClose => CloseReason.ClientQuit,
                _ => CloseReason.ConnectionFailed
            });
        }

        private void ReportClosed(PeerSession session, CloseReason reason)
        {
            // A failed removal means the session was already reported, so SessionClosed fires at
            // most once per session even if Dispose and a disconnect event both arrive.
            if (!_sessions.Remove(session.Peer)) return;
            session.MarkClosed();
            SessionClosed?.Invoke(session, reason);
        }

        /// <summary>
        /// Expired maps to TokenExpired; every other rejection is reported as InvalidToken.
        /// </summary>
        private static CloseReason RefusalFor(TokenRejection rejection) => rejection switch
        {
            TokenRejection.Expired => CloseReason.TokenExpired,
            _ => CloseReason.InvalidToken
        };
    }
}
