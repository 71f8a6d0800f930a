/*
 * Wraps a NetClient and a ClientIsland for a main-thread loop. Each Poll pumps the client, then
 * sends a single JoinRequest the first time the connection is seen Connected. It then drains every
 * queued server message into the island, each with the provider's current time. WaitUntilJoined
 * repeats Poll until the island reports joined, the connection closes or the timeout passes.
 */
using System.Diagnostics;
using Game.Core.Content;
using Game.Core.Protocol;
using Game.Core.Security;
using Game.Core.Terrain;

namespace Game.Net;

/// <summary>
/// The main thread glue for <see cref="IClientSession"/>.
/// </summary>
public sealed class NetClientSession : IClientSession
{
   /// <summary>
   /// Builds the <see cref="Island"/> from the content and the height map.
   /// </summary>
   public NetClientSession(ConnectToken token, ContentRegistry content, HeightMap map, NetClientOptions options, TimeProvider time, Action<string> log)
   : this(token, new ClientIsland(content, map), options, time, log) {}

   public NetClientSession(ConnectToken token, ClientIsland island, NetClientOptions options, TimeProvider time, Action<string> log)
   {
      ArgumentNullException.ThrowIfNull(time);
      this._time = time;

      Island = island ?? throw new ArgumentNullException(nameof(island));
      // The client starts connecting here, inside its own constructor.
      Client = new(token, options, log);
   }

   public NetClient Client { get; }

   public ClientIsland Island { get; }

   /// <summary>The time provider's current time.</summary>
   public DateTimeOffset Now => _time.GetUtcNow();

   public ConnectionState State => Client.State;

   public CloseReason CloseReason => Client.CloseReason;

   public void Send(IClientMessage message) => Client.Send(message);

   public void Tick() => Poll();

   public void Poll()
   {
      Client.Poll();

      // _joinSent keeps this to exactly one JoinRequest per session, even though Poll runs every
      // frame.
      if (!_joinSent && Client.State == ConnectionState.Connected)
      {
         _joinSent = true;
         Client.Send(new JoinRequest(string.Empty));
      }

      // Each message gets the time read when it is applied, not one time for the whole batch.
      while (Client.TryReceive(out IServerMessage? message))
         Island.Apply(message, _time.GetUtcNow());
   }

   /// <summary>
   /// Polls until the island has joined, the connection closes, or
   /// the timeout runs out. Returns whether the island has joined.
   /// </summary>
   public bool WaitUntilJoined(TimeSpan timeout)
   {
      // The deadline uses a real Stopwatch, not the TimeProvider, so a fake time provider neither
      // shortens nor stretches the wait.
      var deadline = Stopwatch.StartNew();

      while (true)
      {
         Poll();

         // Joined is checked before Closed, so a join applied in the same Poll that closed the
         // connection still counts. A zero timeout polls exactly once.
         if (Island.Joined) return true;
         if (State == ConnectionState.Closed || deadline.Elapsed >= timeout) return false;

         // The 2 ms sleep keeps the loop from spinning while it waits.
         Thread.Sleep(JoinPollInterval);
      }
   }

   public void Dispose() => Client.Dispose();

   private static readonly TimeSpan JoinPollInterval = TimeSpan.FromMilliseconds(2);

   private bool _joinSent;
   private readonly TimeProvider _time;
}
