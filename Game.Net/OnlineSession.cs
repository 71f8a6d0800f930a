/*
 * Drives one logical connection through a phase machine that only Poll advances. RequestingToken
 * runs the injected token request on a worker task; Joining polls the connection built by the
 * injected connect function until the island's Welcomed event fires. Playing forwards polls and
 * watches for a drop, and Pausing waits for the next attempt time. Failures that another attempt
 * might fix go to Retry, which picks a pause and checks it against the join or reconnect window;
 * the rest go to Close. _lost carries a dropped connection's reason through the whole reconnect.
 */
using System.Net.Sockets;
using Game.Core.Presentation;
using Game.Core.Protocol;
using Game.Core.Security;

namespace Game.Net;

/// <summary>
/// An online connection that survives the server going away.
/// <para>
/// Joining and reconnecting are the same procedure: ask the backend for a fresh
/// <see cref="ConnectToken"/>, connect with it and wait for the welcome. This does not stop at the
/// first failure: it gets a new ticket and tries again, for up to twenty seconds when joining and
/// thirty when reconnecting. When the owner of the island is offline, no alternative exists, and it
/// says so at once.
/// </para>
/// </summary>
public sealed class OnlineSession : IClientSession
{
    public static readonly TimeSpan JoinWindow = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan ReconnectWindow = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan AttemptSpacing = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A request that failed immediately - the backend not answering - still waits this long, so
    /// the loop below always makes progress in wall-clock time even with a clock that does not
    /// move (the tests' fake clock, in particular). Real requests take milliseconds; this is the
    /// floor, not the cost.
    /// </summary>
    public static readonly TimeSpan MinimumPause = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Failures that come back in milliseconds would otherwise spin for the whole window. For
    /// those the pause grows instead (2 s, 4 s, 8 s, capped) and is spread across sessions, so
    /// the window holds a handful of attempts rather than hundreds.
    /// </summary>
    public static readonly TimeSpan UnavailablePause = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Connecting to the host's advertised address - the player's own home router, which for
    /// someone else can drop packets silently rather than refuse. Without a limit such a join
    /// never failed, leaving the session waiting out its whole window while the player was shown a
    /// menu for a connection already given up on.
    /// </summary>
    public static readonly TimeSpan WelcomeTimeout = TimeSpan.FromSeconds(10);

    private enum Phase { RequestingToken, Joining, Playing, Pausing, Closed }

    private readonly Func<CancellationToken, Task<ConnectToken>> _requestToken;
    private readonly Func<ConnectToken, ClientIsland, IClientSession> _connect;
    private readonly TimeProvider _time;
    private readonly Action<string> _log;
    /// <summary>
    /// When null, the jitter term in Retry is zero, so sessions hitting a conflict back off in
    /// lockstep.
    /// </summary>
    private readonly Random? _spread;
    private readonly CancellationTokenSource _stop = new();

    private Phase _phase = Phase.RequestingToken;
    private Task<ConnectToken>? _tokenRequest;
    private IClientSession? _connection;
    private bool _welcomed;
    /// <summary>
    /// Three clocks: _windowStart opens the current join or reconnect window, _attemptStart marks
    /// the current token request, and _joinStart marks when the current connection was created for
    /// the welcome timeout.
    /// </summary>
    private DateTimeOffset _windowStart;
    private DateTimeOffset _attemptStart;
    private DateTimeOffset _joinStart;
    private DateTimeOffset _nextAttempt;
    private int _attempt;
    /// <summary>
    /// Counts conflicts in a row for the backoff exponent in Retry; reset only when a welcome
    /// arrives.
    /// </summary>
    private int _conflicts;
    private bool _everJoined;
    private CloseReason _lost = CloseReason.None; // why the connection we are reclaiming went down
    private string? _closedText;

    /// <summary>
    /// Starts asking for the first token right away, on a worker task: asking blocks on the
    /// backend (and possibly on the browser), and none of that belongs on the game's frame.
    /// The token is renewed by this session for every later attempt.
    /// </summary>
    public OnlineSession(ClientIsland island, Func<CancellationToken, Task<ConnectToken>> requestToken, Func<ConnectToken, ClientIsland, IClientSession> connect, TimeProvider time, Action<string> log, Random? spread = null)
    {
        _spread = spread;
        Island = island ?? throw new ArgumentNullException(nameof(island));
        _requestToken = requestToken ?? throw new ArgumentNullException(nameof(requestToken));
        _connect = connect ?? throw new ArgumentNullException(nameof(connect));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // The handler only sets a flag. PollJoin reads it after polling, and Join clears it before
        // each new connection, so an earlier welcome cannot count for the new one.
        Island.Welcomed += () => _welcomed = true;

        _windowStart = time.GetUtcNow();
        RequestToken();
    }

    public ClientIsland Island { get; }
    public DateTimeOffset Now => _time.GetUtcNow();

    public ConnectionState State => _phase switch
    {
        Phase.Playing => ConnectionState.Connected,
        Phase.Closed => ConnectionState.Closed,
        _ => ConnectionState.Connecting,
    };

    public CloseReason CloseReason { get; private set; } = CloseReason.None;

    /// <summary>True while a connect token is being requested.</summary>
    internal bool AwaitingToken => _phase == Phase.RequestingToken;

    /// <summary>
    /// True while a connection that was established once is being won back - neither playing
    /// nor closed yet.
    /// </summary>
    public bool Reconnecting => _phase is not Phase.Playing and not Phase.Closed && _everJoined;

    /// <summary>
    /// A closed session shows the text Close was given, when there is one; otherwise it describes
    /// the close reason. While reconnecting, it shows why the connection was lost rather than the
    /// current phase.
    /// </summary>
    public string Status => _phase == Phase.Closed
        ? _closedText ?? ConnectionStatus.Describe(ConnectionState.Closed, CloseReason, Island.DisplayName, Island.Role)
        : Reconnecting
            ? ConnectionStatus.Reconnecting(_lost)
            : ConnectionStatus.Describe(State, CloseReason.None, Island.DisplayName, Island.Role);

    /// <summary>Would a connection lost for this reason come back by itself?</summary>
    public static bool Reconnects(CloseReason reason) => reason is CloseReason.ServerShutdown or CloseReason.ConnectionFailed or CloseReason.IslandElsewhere or CloseReason.LoggedInElsewhere;

    /// <summary>
    /// Would joining again help after this failure? Only for a connection that failed, an
    /// unavailable host, a conflict or a migration; every other failure ends the session.
    /// </summary>
    public static bool RetriesJoin(CloseReason reason) => reason is CloseReason.ConnectionFailed
        or CloseReason.IslandUnavailable or CloseReason.Conflict or CloseReason.IslandElsewhere;

    public void Send(IClientMessage message)
    {
        // In any other phase the message is dropped, not queued; nothing is replayed after a
        // reconnect.
        if (_phase == Phase.Playing)
        {
            _connection!.Send(message);
        }
    }

    public void Tick() => Poll();

    public void Poll()
    {
        switch (_phase)
        {
            case Phase.RequestingToken:
                if (_tokenRequest!.IsCompleted)
                {
                    TakeToken();
                }
                break;

            case Phase.Joining:
                PollJoin();
                break;

            case Phase.Playing:
                _connection!.Poll();
                if (_connection.State == ConnectionState.Closed)
                {
                    Dropped(_connection.CloseReason);
                }
                break;

            case Phase.Pausing:
                if (_time.GetUtcNow() >= _nextAttempt)
                {
                    RequestToken();
                }
                break;
        }
    }

    public void Dispose()
    {
        // Cancels the token handed to a pending request. A token that still arrives is never
        // taken, because Poll does nothing once the phase is Closed.
        _stop.Cancel();
        _connection?.Dispose();
        _connection = null;
        // A session that already closed keeps its first reason and text.
        if (_phase != Phase.Closed)
        {
            Close(CloseReason.ClientQuit);
        }
    }

    private void RequestToken()
    {
        _attempt++;
        _attemptStart = _time.GetUtcNow();
        _phase = Phase.RequestingToken;
        // Run() is the gateway round trip plus, on a new machine, the browser popup; Poll() runs on
        // the game's thread and must not wait for either - it collects afterwards.
        var stop = _stop.Token;
        // The stop token goes to both the request and Task.Run, so disposing before the worker
        // starts skips the request entirely.
        _tokenRequest = Task.Run(() => _requestToken(stop), stop);
    }

    private void TakeToken()
    {
        var request = _tokenRequest!;
        _tokenRequest = null;

        if (request.IsCompletedSuccessfully)
        {
            Join(request.Result);
            return;
        }

        // The task faults with the login exception; AggregateException only when wrapped elsewhere.
        var failure = request.Exception?.GetBaseException() as OnlineLoginException;
        if (failure is null)
        {
            // A cancelled task has no Exception, hence the fallback text. Such failures are not
            // retried: they close with the lost reason when reconnecting, otherwise with
            // Unavailable.
            _log($"The connect token request failed: {request.Exception?.GetBaseException().Message ?? "it was cancelled."}");
            Close(_lost != CloseReason.None ? _lost : CloseReason.IslandUnavailable);
            return;
        }

        _log(failure.Message);
        switch (failure.Failure)
        {
            case OnlineLoginFailure.Unavailable:
                // The only token failure that is retried. Retry gives Unavailable the plain
                // spacing, not the conflict backoff.
                Retry(CloseReason.IslandUnavailable);
                break;
            case OnlineLoginFailure.SignInExpired:
                // Not worth trying again; a restart signs in afresh.
                Close(_lost != CloseReason.None ? _lost : CloseReason.TokenExpired, ConnectionStatus.SignInExpired);
                break;
            case OnlineLoginFailure.OwnerOffline:
                // Waiting longer would not help; why, in plain words, is exactly what this says.
                Close(CloseReason.OwnerOffline);
                break;
            default:
                Close(_lost != CloseReason.None ? _lost : CloseReason.IslandUnavailable, $"Disconnected: {failure.Message}");
                break;
        }
    }

    private void Join(ConnectToken token)
    {
        _log($"Connecting to {token.ServerAddress}...");
        _welcomed = false;
        _joinStart = _time.GetUtcNow();
        try
        {
            // Only SocketException is treated as a refused join; any other exception from the
            // connect function propagates out of Poll.
            _connection = _connect(token, Island);
        }
        catch (SocketException ex)
        {
            // A connection the socket cannot even be prepared for: same as a refused join.
            _log($"Could not join: {ex.Message}");
            Retry(CloseReason.IslandUnavailable);
            return;
        }
        _phase = Phase.Joining;
        // Polled at once, so a connection that fails or is welcomed straight away is handled
        // without waiting for the next Poll.
        PollJoin();
    }

    private void PollJoin()
    {
        var connection = _connection!;
        connection.Poll();

        if (_welcomed)
        {
            _phase = Phase.Playing;
            if (_everJoined)
            {
                _log($"Reconnected after {(_time.GetUtcNow() - _windowStart).TotalSeconds:0.#} s.");
            }
            _everJoined = true;
            _lost = CloseReason.None;
            _conflicts = 0;
            return;
        }

        // A disconnect without a reason counts as Unavailable, which is retried. A connection
        // still unwelcomed once WelcomeTimeout has passed becomes ConnectionFailed, also retried:
        // created at 0 s and polled at 10.2 s, say. Any other state before the timeout keeps
        // waiting.
        var failure = connection.State switch
        {
            ConnectionState.Closed => connection.CloseReason == CloseReason.None ? CloseReason.IslandUnavailable : connection.CloseReason,
            _ when _time.GetUtcNow() - _joinStart >= WelcomeTimeout => CloseReason.ConnectionFailed,
            _ => CloseReason.None,
        };
        if (failure == CloseReason.None)
        {
            return;
        }

        connection.Dispose();
        _connection = null;
        _log($"Could not join: {CloseReasons.Describe(failure)}");
        if (RetriesJoin(failure))
        {
            Retry(failure);
        }
        else
        {
            Close(failure);
        }
    }

    private void Dropped(CloseReason reason)
    {
        _connection!.Dispose();
        _connection = null;
        // Reasons that cannot come back end the session at once. For the rest, a fresh window
        // opens at the drop, and since _everJoined is set, Retry measures it against the
        // thirty-second reconnect window.
        if (!Reconnects(reason))
        {
            Close(reason);
            return;
        }

        _lost = reason;
        _log($"The connection dropped: {CloseReasons.Describe(reason)} Reconnecting for up to {ReconnectWindow.TotalSeconds:0} s...");
        _windowStart = _time.GetUtcNow();
        _attempt = 0;
        RequestToken();
    }

    private void Retry(CloseReason failure)
    {
        // Enforce a minimum between attempts, and for a conflict grow the pause with 2 s, 4 s,
        // 8 s, 8 s... capped, spread by up to a half so sessions do not ask again together.
        var now = _time.GetUtcNow();
        // The pause is what remains of the five-second spacing since this attempt started, floored
        // at one second. A request that took 1.5 s pauses 3.5 s; one that took 6 s pauses 1 s.
        var pause = AttemptSpacing - (now - _attemptStart);
        if (pause < MinimumPause)
        {
            pause = MinimumPause;
        }
        if (failure == CloseReason.Conflict)
        {
            // The exponent caps at 2, so conflicts in a row give 2 s, 4 s, 8 s, 8 s. Jitter adds
            // up to half: 8 s with NextDouble 0.5 becomes 10 s. The larger of backoff and spacing
            // wins.
            var backoff = UnavailablePause * (1 << Math.Min(_conflicts++, 2));
            backoff += backoff * (_spread?.NextDouble() ?? 0.0) / 2;
            if (backoff > pause)
            {
                pause = backoff;
            }
        }

        var window = _everJoined ? ReconnectWindow : JoinWindow;
        // Gives up when the next attempt would start at or past the window's end. Joining at 17 s
        // elapsed with a 3.5 s pause makes 20.5 s, beyond the 20-second join window, so it closes
        // now.
        if ((now + pause) - _windowStart >= window)
        {
            _log(
                _everJoined
                    ? $"Gave up reconnecting after {(now - _windowStart).TotalSeconds:0} s."
                    : $"Gave up joining after {(now - _windowStart).TotalSeconds:0} s.");
            // During a reconnect, the reported reason stays the one that dropped the connection,
            // not the last attempt's failure.
            Close(_lost != CloseReason.None ? _lost : failure);
            return;
        }

        _log($"{(_everJoined ? "Reconnect" : "Join")} attempt {_attempt + 1} in {pause.TotalSeconds:0.#} s, with a new token from the backend...");
        _nextAttempt = now + pause;
        _phase = Phase.Pausing;
    }

    private void Close(CloseReason reason, string? text = null)
    {
        // Only sets state: callers dispose any connection first, and no path leaves Closed
        // afterwards.
        _phase = Phase.Closed;
        CloseReason = reason;
        _closedText = text;
    }
}
