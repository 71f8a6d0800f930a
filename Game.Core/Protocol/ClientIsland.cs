/*
 * Keeps a client-side copy of island state by passing each server message through Apply. Apply
 * switches on the message's type, updates private collections and properties, and raises the
 * matching event only after that state is written, so handlers read the new values. A Welcome
 * tears down objects, players and NPCs one by one with their leave events, resets nearly every
 * field, and then rebuilds from the message. Placed objects only go through Upsert and Remove,
 * which keep the collision world in step with the object map. Dungeon doors depend on both
 * EnterDungeon and the dungeon welcome, and either order leaves the doors of fighting rooms shut.
 * Nothing here locks, and Apply and EnterDungeon are the only writers.
 */
using Game.Core.Content;
using Game.Core.Dungeons;
using Game.Core.Groups;
using Game.Core.Island;
using Game.Core.Physics;
using Game.Core.Simulation;

namespace Game.Core.Protocol;

/// <summary>
/// Turns the server’s messages into client state, one <see cref="Apply"/> per
/// message.
///
/// Holds what a client must remember between messages: the set of placed objects
/// (the welcome replaces it, the deltas keep it true), the inventory, the equipped
/// item, the health of every entity on the island, and the collision world built
/// from the placed objects.
/// </summary>
public sealed class ClientIsland
{
    /// <summary>
    /// A shared empty set that UnlockedStages starts as and returns to on a welcome. Nothing in
    /// this class adds to it.
    /// </summary>
    static readonly IReadOnlySet<string> Empty = new HashSet<string>();

    /// <summary>
    /// Content lookups that range-check server indices before anything indexes with them: enemy
    /// ids, attack counts, weapon effects, and whether an item is gear.
    /// </summary>
    private readonly ContentRegistry _content;

    /// <summary>A client view of an island on <paramref name="map"/>, read through <paramref name="content"/>.</summary>
    public ClientIsland(ContentRegistry content, Game.Core.Terrain.HeightMap map)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        Collision = new Game.Core.Physics.CollisionWorld(map);
    }
    /// <summary>
    /// Keyed by object id. Every write goes through Upsert or Remove, so the collision world and
    /// the Object events stay in step with it.
    /// </summary>
    private readonly SortedDictionary<uint, PlacedObject> _objects = [];
    /// <summary>
    /// Other players by entity id. A PlayerEquipped message replaces an entry with a copy carrying
    /// the new held and worn items.
    /// </summary>
    private readonly Dictionary<int, PlayerJoined> _players = [];
    /// <summary>
    /// Every non-player entity, enemies included; an enemy is stored here as an NpcJoined of kind
    /// Enemy.
    /// </summary>
    private readonly Dictionary<int, NpcJoined> _npcs = [];
    /// <summary>
    /// Only the entity ids that arrived as EnemyJoined. A later plain NpcJoined for the same id
    /// removes the entry.
    /// </summary>
    private readonly Dictionary<int, EnemyId> _enemies = [];
    /// <summary>
    /// Entities with no entry read as (100, 100) through HealthOf.
    /// </summary>
    private readonly Dictionary<int, (int Health, int Max)> _health = [];
    /// <summary>
    /// Filled by EntityDied and by AddNpc when health is zero. Respawn, leave, and welcome messages
    /// empty it.
    /// </summary>
    private readonly HashSet<int> _dead = [];

    /// Recently started telegraphs, by id, so a <see cref="TelegraphWarned"/> never
    /// draws one twice. Bounded, oldest forgotten first.
    private readonly HashSet<uint> _telegraphIds = [];
    /// <summary>
    /// The same ids as _telegraphIds in arrival order, so the oldest can be evicted once more than
    /// 256 are held.
    /// </summary>
    private readonly Queue<uint> _telegraphOrder = [];

    /// Loot lying in the zone, by drop id — cleared by the welcome and kept true
    /// by the drop and collect messages.
    private readonly SortedDictionary<uint, LootDropped> _drops = [];

    /// Crops already cut and not yet regrown; a zone welcome clears them.
    private readonly HashSet<int> _cutCrops = [];

    /// Downed players, by entity id, with the seconds the server gave them.
    private readonly Dictionary<int, float> _downed = [];

    /// Revives in progress, by the entity being revived.
    private readonly Dictionary<int, ReviveChanged> _revives = [];

    /// <summary>
    /// Indexed by room number. A dungeon welcome copies it in, and DungeonRoomChanged updates it
    /// one room at a time.
    /// </summary>
    private DungeonRoomState[] _rooms = [];
    /// <summary>
    /// Null until EnterDungeon. While it is null, room changes update _rooms and move no doors.
    /// </summary>
    private Dungeon? _dungeonLayout;
    /// <summary>The collision id EnterDungeon gave the layout's first solid piece.</summary>
    private uint _dungeonFirstPiece;

    /// The slow and the push last put on this client's player, over a range of
    /// its inputs.
    public InputSlow Slow { get; private set; }
    /// <summary>
    /// Replaced whole by each MovePushed. Reset to default by a welcome and by this player's death.
    /// </summary>
    public InputPush Push { get; private set; }

    /// The island's level — set by the welcome and by <see cref="IslandGrown"/>.
    public int IslandLevel { get; private set; }

    /// How many bags and crates this island has earned. The welcome resets them to
    /// zero; <see cref="ContainersChanged"/> sets them.
    public int BagLevel { get; private set; }
    /// <summary>
    /// Zero after a welcome until a ContainersChanged message arrives.
    /// </summary>
    public int StorageLevel { get; private set; }

    /// Whether the welcome says this island may still choose its layout.
    public bool CanChooseLayout { get; private set; }

    /// <summary>
    /// Null after a welcome until the first SkillsChanged message, which is why the event's earlier
    /// value is nullable.
    /// </summary>
    public SkillsChanged Skills { get; private set; }
    /// <summary>
    /// Null after a welcome until the first LettersChanged message.
    /// </summary>
    public LettersChanged Letters { get; private set; }

    /// <see cref="Letters"/> changed its state.
    public event Action<LettersChanged>? LettersChanged;

    /// The island's chosen name.
    public string IslandName { get; private set; } = "";

    /// <summary>
    /// The skills just before the last change, then the skills after it. The
    /// earlier ones are null after a welcome.
    /// </summary>
    public event Action<SkillsChanged?, SkillsChanged>? SkillsChanged;

    /// <summary>The equipped item, resolved against <see cref="AllGear"/> — null
    /// when nothing is equipped or the gear is no longer carried.</summary>
    public GearItem? EquippedItem
    {
        // Looks the id up again on every read, so it follows inventory changes without being
        // stored.
        get
        {
            // With nothing equipped there is nothing to search for.
            if (EquippedGear is not { } id)
                return null;
            // Linear search that returns the first gear whose Id matches, or null when the
            // equipped id is in none of the equipped, bag, or storage lists.
            return Array.Find(AllGear, gear => gear.Id == id);
        }
    }

    /// The item an entity holds out: the equipped gear for this client's own
    /// player, the last equip message for anyone else. Null when nothing is
    /// held or the player has left.
    public ItemId? HeldItemOf(int entityId)
    {
        // Another player's held item comes from their joined record, which PlayerEquipped keeps
        // current. This client's own player never needs to be in _players.
        if (entityId != PlayerEntityId) return _players.TryGetValue(entityId, out var joined) ? joined.HeldItem : null;
        return EquippedItem?.Item;
    }

    /// <summary>
    /// Set true by the first welcome. Nothing here sets it back to false.
    /// </summary>
    public bool Joined { get; private set; }
    public int PlayerEntityId { get; private set; }
    public string DisplayName { get; private set; } = "";
    public IslandRole Role { get; private set; }
    /// <summary>
    /// A live read-only view: it reflects joins and leaves as they are applied, without being
    /// copied.
    /// </summary>
    public IReadOnlyDictionary<int, PlayerJoined> Players => _players;
    public IReadOnlyDictionary<int, NpcJoined> Npcs => _npcs;

    /// What a non-player entity is, for drawing it and for telling its arms
    /// apart; null for a player or an unknown id.
    public EnemyId? EnemyOf(int entityId) => _enemies.TryGetValue(entityId, out var enemy) ? enemy : null;

    /// How far along an entity's health is, and where it starts — (100, 100)
    /// until the server has said otherwise.
    public (int Health, int Max) HealthOf(int entityId) => _health.TryGetValue(entityId, out var bar) ? bar : (100, 100);

    /// <summary>
    /// True between a death or zero-health arrival and the next respawn, leave, or welcome.
    /// </summary>
    public bool IsDead(int entityId) => _dead.Contains(entityId);
    /// <summary>
    /// A live view sorted by object id.
    /// </summary>
    public IReadOnlyDictionary<uint, PlacedObject> Objects => _objects;
    /// <summary>
    /// Null until the welcome or an InventoryChanged message sets it.
    /// </summary>
    public InventoryState? Bag { get; private set; }

    /// The island's storage chest.
    public InventoryState? Storage { get; private set; }

    /// <summary>
    /// Empty until the first inventory arrives. It also leads AllGear.
    /// </summary>
    public GearItem[] Equipped { get; private set; } = Array.Empty<GearItem>();

    /// The equipped items, the bag's gear, and the storage's gear items —
    /// everything the player can equip.
    public GearItem[] AllGear { get; private set; } = Array.Empty<GearItem>();

    /// The group invites waiting for this player.
    public IReadOnlyList<GroupInvite> Invites { get; private set; } = Array.Empty<GroupInvite>();

    /// <see cref="Experience"/> changed.
    public event Action<ExperienceChanged?, ExperienceChanged>? ExperienceChanged;

    /// The unlocked stage ids, as the last <see cref="StagesChanged"/> named them,
    /// compared ordinally.
    public IReadOnlySet<string> UnlockedStages { get; private set; } = Empty;

    /// <summary>
    /// Null after a welcome until EquipmentChanged names a gear id.
    /// </summary>
    public Guid? EquippedGear { get; private set; }
    /// <summary>
    /// Default after a welcome. EquipmentChanged sets it together with EquippedGear.
    /// </summary>
    public WornGear<Guid> Worn { get; private set; }

    /// <summary>
    /// True when the id is the held gear or is among the worn gear.
    /// </summary>
    public bool IsEquipped(Guid gear) => EquippedGear == gear || Worn.Contains(gear);
    /// <summary>
    /// Reset to StatSheet.Base by a welcome. StatsChanged replaces it together with WeaponElement.
    /// </summary>
    public StatSheet Stats { get; private set; } = StatSheet.Base;
    /// <summary>
    /// The server's raw byte, stored unchanged; it is 0 after a welcome.
    /// </summary>
    public byte WeaponElement { get; private set; }

    /// The island‘s earned stats just became what they are now.
    public event Action? StatsChanged;

    /// A status was applied to an entity.
    public event Action<StatusApplied>? StatusApplied;

    /// The statuses running on the island right now.
    public ClientStatuses Statuses { get; } = new();

    /// What is running on each entity‘s stats right now.
    public ClientBuffs Buffs { get; } = new();

    /// The buffs changed.
    public event Action? BuffsChanged;

    /// A weapon effect fired on an entity.
    public event Action<EffectFired>? EffectFired;
    /// <summary>
    /// Set by a zone welcome and cleared by a full welcome.
    /// </summary>
    public ZoneWelcome? Zone { get; private set; }

    /// How many players are in the zone right now.
    public int ZonePlayers { get; private set; }
    /// <summary>
    /// Set by a hub welcome and cleared by a full welcome.
    /// </summary>
    public HubWelcome? Hub { get; private set; }

    /// A hub welcome was applied.
    public event Action? HubEntered;
    /// <summary>
    /// Raised for every Interacted message. No state is kept for it.
    /// </summary>
    public event Action<Interacted>? Interacted;

    /// A drop appeared in the zone.
    public event Action<LootDropped>? LootDropped;

    /// A drop left, and whether it was collected automatically.
    public event Action<LootDropped, bool>? LootCollected;

    /// The loot lying in the zone, by drop id.
    public IReadOnlyDictionary<uint, LootDropped> Drops => _drops;

    /// The crops cut and still waiting to come back.
    public IReadOnlySet<int> CutCrops => _cutCrops;

    /// The cut set changed: the crops named, and whether they are cut now.
    public event Action<int[], bool>? CropsChanged;

    /// The player's state as the last welcome placed it.
    public CharacterState? WelcomePlayer { get; private set; }

    /// The collision world built from the placed objects.
    public Game.Core.Physics.CollisionWorld Collision { get; }

    /// The last positions message.
    public EntityPositions? LastPositions { get; private set; }

    /// <summary>
    /// A harvest finished.
    /// </summary>
    public event Action<CropsHarvested>? CropsHarvested;

    /// A trip was lost, with the drops it removed.
    public event Action<TripLost>? TripLost;

    /// <see cref="WorldEvent"/> appeared, ended, or counted another defeat.
    public event Action? WorldEventChanged;

    /// <summary>
    /// The started message plus a defeat count. The count is 0 at each start and is replaced by
    /// each progress message.
    /// </summary>
    public (WorldEventStarted Started, int Defeated)? WorldEvent { get; private set; }

    /// <see cref="WorldEvent"/> ended.
    public event Action<WorldEventEnded>? WorldEventEnded;

    /// <summary>
    /// The last dungeon welcome, or null after a full welcome.
    /// </summary>
    public DungeonWelcome? Dungeon { get; private set; }
    public Dungeon? DungeonLayout => _dungeonLayout;
    /// <summary>
    /// Read-only view over _rooms. A new dungeon welcome swaps the array, so a reference held from
    /// before keeps the old rooms.
    /// </summary>
    public IReadOnlyList<DungeonRoomState> Rooms => _rooms;

    /// The seconds a downed player was given, or null when they are not downed.
    public float? DownedSeconds(int entityId) => _downed.TryGetValue(entityId, out var seconds) ? seconds : null;
    /// <summary>
    /// A live view of the downed ids.
    /// </summary>
    public IReadOnlyCollection<int> Downed => _downed.Keys;

    /// The revive in progress on an entity, or null.
    public ReviveChanged? ReviveOf(int entityId) => _revives.GetValueOrDefault(entityId);

    public event Action? DungeonEntered;
    public event Action<int, DungeonRoomState, DungeonRoomState>? RoomChanged;
    public event Action<PlayerDowned>? PlayerDowned;
    public event Action<ReviveChanged>? ReviveChanged;
    public event Action<DungeonWiped>? DungeonWiped;

    /// Builds the dungeon's solids into the collision world and closes the doors
    /// of the rooms being fought in.
    public void EnterDungeon(Dungeon layout, uint firstPieceId)
    {
        // Throws before the collision world is touched, so a null layout adds nothing.
        _dungeonLayout = layout ?? throw new ArgumentNullException(nameof(layout));
        _dungeonFirstPiece = firstPieceId;
        // Object ids from firstPieceId upward go to the dungeon's solids.
        layout.AddSolids(Collision, firstPieceId);
        // When the dungeon welcome came first, this sets its doors now. When EnterDungeon comes
        // first, _rooms may be empty here, and the welcome case sets the doors later through
        // _dungeonLayout.
        for (var room = 0; room < _rooms.Length; room++)
            layout.SetDoors(Collision, room, _rooms[room] == DungeonRoomState.Fighting);
    }

    /// <summary>
    /// Null whenever the last group message listed no members.
    /// </summary>
    public GroupChanged? Group { get; private set; }
    /// <summary>
    /// Null after a welcome until the first ExperienceChanged message.
    /// </summary>
    public ExperienceChanged? Experience { get; private set; }
    /// <summary>
    /// Keys compare ordinally. It is empty both before anything is heard and when the server sends
    /// none; Heard tells those two apart.
    /// </summary>
    public IReadOnlyDictionary<string, long> Kills { get; private set; } = new Dictionary<string, long>();
    public IReadOnlyDictionary<string, int> Talents { get; private set; } = new Dictionary<string, int>();
    public IReadOnlyDictionary<string, long> Collections { get; private set; } = new Dictionary<string, long>();

    /// Which of the bestiary, the talents, and the collections have been heard.
    public (bool Bestiary, bool Talents, bool Collections) Heard { get; private set; }

    public event Action? BestiaryChanged;
    public event Action? TalentsChanged;
    public event Action? CollectionsChanged;

    /// <summary>
    /// Null while the trip phase is None.
    /// </summary>
    public TripChanged? Trip { get; private set; }
    /// <summary>
    /// Null while the finder phase is None.
    /// </summary>
    public FinderChanged? Finder { get; private set; }
    /// <summary>
    /// Replaced whole by each OverflowChanged message and emptied by a welcome.
    /// </summary>
    public IReadOnlyList<ItemStack> Overflow { get; private set; } = Array.Empty<ItemStack>();
    /// <summary>
    /// Null after a welcome until the first TradeAccountChanged message.
    /// </summary>
    public TradeAccountChanged? Trade { get; private set; }
    public event Action? TradeChanged;
    public event Action<TradeDone>? TradeDone;
    /// <summary>
    /// Null after a welcome until the first MarketAccountChanged message.
    /// </summary>
    public MarketAccountChanged? MarketAccount { get; private set; }
    /// <summary>
    /// The quotes, depth, and candles are only stored, with no event, and a welcome clears them.
    /// </summary>
    public MarketQuotes? MarketQuotes { get; private set; }
    public MarketDepth? MarketDepth { get; private set; }
    public MarketCandles? MarketCandles { get; private set; }
    public event Action<MarketAccountChanged>? MarketAccountChanged;
    public event Action<OrderDone>? OrderDone;
    /// <summary>
    /// Null after a welcome until the first AuctionAccountChanged message.
    /// </summary>
    public AuctionAccountChanged? AuctionAccount { get; private set; }
    public event Action<AuctionAccountChanged>? AuctionAccountChanged;
    public event Action<AuctionPage>? AuctionsFound;
    public event Action<AuctionDone>? AuctionDone;
    /// <summary>
    /// Null after a welcome until the first FriendsChanged message.
    /// </summary>
    public FriendsChanged? Friends { get; private set; }
    /// <summary>
    /// Null when the last guild message listed no members.
    /// </summary>
    public GuildChanged? Guild { get; private set; }
    public event Action? FriendsChanged;
    public event Action? GuildChanged;
    public event Action<ChatLine>? ChatReceived;
    public event Action? TripChanged;
    public event Action? FinderChanged;
    public event Action<FinderEnd>? FinderEnded;
    public event Action? OverflowChanged;
    public event Action? GroupChanged;
    public event Action? InvitesChanged;
    public event Action? StagesChanged;

    /// The server's clock as the client offsets it — what to add to the local
    /// clock to get the server's clock.
    public TimeSpan ServerClockOffset { get; private set; }

    /// The server's time for a local time.
    public DateTimeOffset ServerNow(DateTimeOffset localNow) => localNow + ServerClockOffset;

    /// <summary>
    /// Raised by Upsert for a new id, after the collision world and the map are updated.
    /// </summary>
    public event Action<PlacedObject>? ObjectAdded;
    /// <summary>
    /// Raised with the earlier object and then the new one.
    /// </summary>
    public event Action<PlacedObject, PlacedObject>? ObjectChanged;
    /// <summary>
    /// Raised only for an id that was present, after its collision is removed.
    /// </summary>
    public event Action<PlacedObject>? ObjectRemoved;
    /// <summary>
    /// Raised after SetInventory has rebuilt AllGear, including once at the end of each welcome.
    /// </summary>
    public event Action? InventoryChanged;

    /// Which bag and crate this island holds now — nothing to compare, only to store.
    public event Action? ContainersChanged;
    /// <summary>
    /// EquippedItem already reflects the new ids when this is raised.
    /// </summary>
    public event Action? EquipmentChanged;

    /// <summary>
    /// Raised for direct and unpacked crowd positions alike.
    /// </summary>
    public event Action<EntityPositions>? PositionsReceived;
    public event Action<CommandRejected>? Rejected;
    /// <summary>
    /// Raised again if the same id joins twice; the record is overwritten.
    /// </summary>
    public event Action<PlayerJoined>? PlayerJoined;
    /// <summary>
    /// Raised for each player a welcome clears, and for a PlayerLeft only when the id was known.
    /// </summary>
    public event Action<int>? PlayerLeft;
    /// <summary>
    /// Raised last in a welcome, after the objects and the inventory are in place.
    /// </summary>
    public event Action? Welcomed;

    /// A zone welcome was applied.
    public event Action? ZoneEntered;
    /// <summary>
    /// Raised for plain NPCs and for enemies converted in the EnemyJoined case.
    /// </summary>
    public event Action<NpcJoined>? NpcJoined;
    public event Action<int>? NpcLeft;
    public event Action<HealthChanged>? HealthChanged;
    /// <summary>
    /// Passed straight through; no state is kept for it.
    /// </summary>
    public event Action<AbilityUsed>? AbilityUsed;

    /// A declared attack by a known, living enemy.
    public event Action<TelegraphStarted>? TelegraphStarted;
    public event Action<ProjectileSpawned>? ProjectileSpawned;
    public event Action<ProjectileDespawned>? ProjectileDespawned;
    public event Action<DamageDealt>? DamageDealt;
    public event Action<EntityDied>? EntityDied;
    public event Action<EntityRespawned>? EntityRespawned;
    public event Action<PlayerEquipped>? PlayerEquipped;

    /// <summary>
    /// Both direct and warned telegraphs go through here. A telegraph is dropped silently when its
    /// entity is not a known enemy, its attack index is past that enemy's attacks, or the entity is
    /// dead.
    /// </summary>
    void StartTelegraph(TelegraphStarted telegraph)
    {
        if (!_enemies.TryGetValue(telegraph.EntityId, out var enemy)
            || telegraph.Attack >= _content[enemy].Attacks.Count
            || _dead.Contains(telegraph.EntityId)) return;

        TelegraphStarted?.Invoke(telegraph);
    }

    /// <summary>
    /// localNow sets the clock offset on a welcome and stamps statuses, buffs, and freeze or root
    /// holds. An unknown message type throws.
    /// </summary>
    public void Apply(IServerMessage message, DateTimeOffset localNow)
    {
        // A null message throws before any state changes.
        ArgumentNullException.ThrowIfNull(message);
        switch (message)
        {
            case Welcome welcome: ApplyWelcome(welcome, localNow); break;
            // Placement and change share Upsert, which decides between add and change by whether
            // the id is already present.
            case ObjectPlaced placed: Upsert(placed.Object); break;
            case ObjectChanged changed: Upsert(changed.Object); break;
            // An id that is not present is ignored without an event.
            case ObjectRemoved removed: Remove(removed.ObjectId); break;
            case InventoryChanged inventory:
                // SetInventory must run before the event, so handlers see the rebuilt AllGear.
                SetInventory(inventory);
                InventoryChanged?.Invoke();
                break;
            case EquipmentChanged equipment:
                (EquippedGear, Worn) = (equipment.GearId, equipment.Worn);
                EquipmentChanged?.Invoke();
                break;
            // Only stored; no event is raised.
            case IslandGrown grown:
                IslandLevel = grown.Level;
                break;
            case ContainersChanged containers:
                (BagLevel, StorageLevel) = (containers.Bag, containers.Storage);
                ContainersChanged?.Invoke();
                break;
            case LettersChanged letters:
                Letters = letters;
                LettersChanged?.Invoke(letters);
                break;
            // Only stored; no event is raised.
            case IslandNamed named:
                IslandName = named.Name;
                break;
            case SkillsChanged skills:
                // Captured before the overwrite, so handlers get the before and after pair; it is
                // null after a welcome.
                var previous = Skills;
                Skills = skills;
                SkillsChanged?.Invoke(previous, skills);
                break;
            case EntityPositions positions:
                LastPositions = positions;
                PositionsReceived?.Invoke(positions);
                break;
            // Whatever Unpack returns goes back through this same switch with the same localNow.
            case CrowdPositions crowd: Apply(crowd.Unpack(), localNow); break;
            case CommandRejected rejected: Rejected?.Invoke(rejected); break;
            case PlayerJoined joined:
                // Overwrites any earlier record for the id.
                _players[joined.EntityId] = joined;
                PlayerJoined?.Invoke(joined);
                break;
            case PlayerLeft left:
                // Per-entity health, death, downed, revive, and status state is dropped before the
                // event fires.
                _health.Remove(left.EntityId);
                _dead.Remove(left.EntityId);
                _downed.Remove(left.EntityId);
                _revives.Remove(left.EntityId);
                Statuses.End(left.EntityId);
                // PlayerLeft fires only if the id was a known player.
                if (_players.Remove(left.EntityId)) PlayerLeft?.Invoke(left.EntityId);
                break;
            case NpcJoined npc:
                // Clears any enemy identity first, so an id reused for a plain NPC is not drawn as
                // an enemy.
                _enemies.Remove(npc.EntityId);
                AddNpc(npc);
                break;
            case EnemyJoined joined:
                // An enemy id past the content's enemy count is skipped entirely, with no NPC,
                // health, or event. With 12 enemies defined, ids 0 to 11 pass and 12 is skipped.
                if (joined.Enemy.Value >= _content.Enemies.Count) break;
                _enemies[joined.EntityId] = joined.Enemy;
                // Stored as an NPC of kind Enemy with a default object kind, so health and death
                // tracking are shared with plain NPCs.
                AddNpc(new NpcJoined(joined.EntityId, NpcKind.Enemy, joined.State,
                    joined.Health, joined.MaxHealth, default(ObjectKindId)));
                break;
            case TelegraphStarted telegraph:
                StartTelegraph(telegraph);
                break;
            case TelegraphWarned warned:
                // A telegraph id seen before returns false from Add, so the warning is dropped
                // without a second TelegraphStarted.
                if (!_telegraphIds.Add(warned.TelegraphId)) break;
                _telegraphOrder.Enqueue(warned.TelegraphId);
                // The 257th distinct id evicts the oldest, and a warning with that oldest id would
                // then be drawn again.
                if (_telegraphOrder.Count > 256) _telegraphIds.Remove(_telegraphOrder.Dequeue());
                StartTelegraph(warned.Started);
                break;
            case NpcLeft removed:
                _enemies.Remove(removed.EntityId);
                // The same cleanup as for a leaving player, minus the downed and revive maps.
                _health.Remove(removed.EntityId);
                _dead.Remove(removed.EntityId);
                Statuses.End(removed.EntityId);
                if (_npcs.Remove(removed.EntityId)) NpcLeft?.Invoke(removed.EntityId);
                break;
            case HealthChanged health:
                // Written even for an id not otherwise known, which then reads back through
                // HealthOf.
                _health[health.EntityId] = (health.Health, health.MaxHealth);
                HealthChanged?.Invoke(health);
                break;
            case AbilityUsed ability:
                AbilityUsed?.Invoke(ability);
                break;
            case ProjectileSpawned spawned:
                ProjectileSpawned?.Invoke(spawned);
                break;
            case ProjectileDespawned despawned:
                ProjectileDespawned?.Invoke(despawned);
                break;
            case DamageDealt damage:
                DamageDealt?.Invoke(damage);
                break;
            case StatusApplied applied:
                // Statuses are stamped with localNow before the event, so handlers see the status
                // running.
                Statuses.Apply(applied, localNow);
                StatusApplied?.Invoke(applied);
                break;
            case StatsChanged stats:
                (Stats, WeaponElement) = (stats.Stats, stats.WeaponElement);
                StatsChanged?.Invoke();
                break;
            case BuffsChanged buffs:
                // Buffs are replaced from the message, stamped with localNow, before BuffsChanged
                // fires.
                Buffs.Set(buffs, localNow);
                BuffsChanged?.Invoke();
                break;
            case EffectFired fired:
                // A freeze or a root holds the entity for the effect's seconds.
                if (fired.Effect < _content.WeaponEffects.Count
                    && _content.WeaponEffects[fired.Effect] is { Mod.Kind: WeaponMod.Freeze or WeaponMod.Root, Mod: var mod } effect)
                    Statuses.Hold(fired.EntityId, mod.Kind, (byte)effect.Element, fired.Seconds, localNow);
                // Raised whether or not a hold was placed.
                EffectFired?.Invoke(fired);
                break;
            case MoveSlowed slowed:
                // Each slow replaces the previous one whole; there is no stacking.
                Slow = new InputSlow(slowed.FirstInput, slowed.LastInput, slowed.Share);
                break;
            case MovePushed pushed:
                Push = new InputPush(pushed.FirstInput, pushed.LastInput, pushed.Step);
                break;
            case EntityDied died:
                if (died.EntityId == PlayerEntityId) { Slow = default; Push = default; Buffs.Clear(); }  // the slow, the push, and the buffs die with them
                // Recorded as dead before statuses end and before the event fires.
                _dead.Add(died.EntityId);
                Statuses.End(died.EntityId);
                EntityDied?.Invoke(died);
                break;
            case EntityRespawned reborn:
                // Respawning clears dead, downed, revive, and status state together.
                _dead.Remove(reborn.EntityId);
                _downed.Remove(reborn.EntityId);
                _revives.Remove(reborn.EntityId);
                Statuses.End(reborn.EntityId);
                EntityRespawned?.Invoke(reborn);
                break;
            case PlayerEquipped equipped:
                // An equip for an unknown player is ignored, with no event.
                if (!_players.TryGetValue(equipped.EntityId, out var equippedJoined)) break;
                // A copy of the record with only the held and worn items changed.
                _players[equipped.EntityId] = equippedJoined with { HeldItem = equipped.HeldItem, Worn = equipped.Worn };
                PlayerEquipped?.Invoke(equipped);
                break;
            case ZoneWelcome welcomed:
                // A zone welcome clears cut crops but leaves the drop map to the full welcome and
                // the collect messages.
                Zone = welcomed; _cutCrops.Clear();
                ZoneEntered?.Invoke();
                break;
            case HubWelcome hub:
                Hub = hub;
                HubEntered?.Invoke();
                break;
            case Interacted used:
                Interacted?.Invoke(used);
                break;
            case ZonePlayerCount count:
                // Only stored; no event is raised.
                ZonePlayers = count.Players;
                break;
            case LootDropped dropped:
                // A repeated drop id overwrites the earlier drop and raises LootDropped again.
                _drops[dropped.DropId] = dropped;
                LootDropped?.Invoke(dropped);
                break;
            case LootCollected collected:
                // A collect for an unknown drop raises no event.
                if (!_drops.Remove(collected.DropId, out var loot)) break;
                LootCollected?.Invoke(loot, collected.Automatic);
                break;
            case CropsHarvested harvested:
                _cutCrops.UnionWith(harvested.Crops);
                // CropsChanged fires before CropsHarvested.
                CropsChanged?.Invoke(harvested.Crops, true);
                CropsHarvested?.Invoke(harvested);
                break;
            case CropsRegrown regrown:
                // Crops not in the set are ignored by ExceptWith.
                _cutCrops.ExceptWith(regrown.Crops);
                CropsChanged?.Invoke(regrown.Crops, false);
                break;
            case TripLost lost:
                // These drops leave without a LootCollected event; TripLost reports them instead.
                foreach (var id in lost.Drops) _drops.Remove(id);
                TripLost?.Invoke(lost);
                break;
            case WorldEventStarted started:
                // A new start replaces any running event and resets the defeat count to 0.
                WorldEvent = (started, 0);
                WorldEventChanged?.Invoke();
                break;
            case WorldEventProgress progress:
                // Progress with no running event is ignored.
                if (WorldEvent is not { } ongoing) break;
                WorldEvent = (ongoing.Started, progress.Defeated);
                WorldEventChanged?.Invoke();
                break;
            case WorldEventEnded ended:
                // WorldEventChanged fires with WorldEvent already null, and WorldEventEnded
                // follows.
                WorldEvent = null; WorldEventChanged?.Invoke();
                WorldEventEnded?.Invoke(ended);
                break;
            case DungeonWelcome welcomed:
                Dungeon = welcomed;
                // The spread copies the rooms, so later room changes never write into the
                // message's array.
                _rooms = [.. welcomed.Rooms];
                // the doors of the rooms being fought in stay shut.
                for (var index = 0; index < _rooms.Length; index++)
                    _dungeonLayout?.SetDoors(Collision, index, _rooms[index] == DungeonRoomState.Fighting);
                DungeonEntered?.Invoke();
                break;
            case DungeonRoomChanged changed:
                // A room index past the known rooms is ignored.
                if (changed.Room >= _rooms.Length) break;
                // Captured before the write, so RoomChanged gets the old and new state.
                var before = _rooms[changed.Room];
                _rooms[changed.Room] = changed.State;
                // Doors shut when a room enters Fighting and open when it leaves it.
                _dungeonLayout?.SetDoors(Collision, changed.Room, changed.State == DungeonRoomState.Fighting);
                RoomChanged?.Invoke(changed.Room, before, changed.State);
                break;
            case PlayerDowned downed:
                // Being downed again replaces the seconds and cancels any revive in progress.
                _downed[downed.EntityId] = downed.Seconds;
                _revives.Remove(downed.EntityId);
                PlayerDowned?.Invoke(downed);
                break;
            case ReviveChanged reviving:
                // A reviver id of 0 ends the revive. The event fires either way.
                if (reviving.ReviverId == 0) _revives.Remove(reviving.EntityId);
                else _revives[reviving.EntityId] = reviving;
                ReviveChanged?.Invoke(reviving);
                break;
            case DungeonWiped wiped:
                DungeonWiped?.Invoke(wiped);
                break;
            case GroupChanged group:
                // An empty member list means no group.
                Group = group.Members.Length == 0 ? null : group;
                GroupChanged?.Invoke();
                break;
            case GroupInvites group:
                Invites = group.Invites;
                InvitesChanged?.Invoke();
                break;
            case TripChanged trip:
                Trip = trip.Phase == TripPhase.None ? null : trip;
                TripChanged?.Invoke();
                break;
            case FinderChanged finder:
                Finder = finder.Phase == FinderPhase.None ? null : finder;
                FinderChanged?.Invoke();
                // Fires after FinderChanged and only for a real end; Finder may already be null by
                // then.
                if (finder.End != FinderEnd.None) FinderEnded?.Invoke(finder.End);
                break;
            case OverflowChanged overflow:
                // Replaced whole each time.
                Overflow = overflow.Stacks;
                OverflowChanged?.Invoke();
                break;
            case TradeAccountChanged trade:
                Trade = trade;
                TradeChanged?.Invoke();
                break;
            // Done messages are only passed on, with no stored state.
            case TradeDone done: TradeDone?.Invoke(done); break;
            case MarketAccountChanged account:
                MarketAccount = account;
                MarketAccountChanged?.Invoke(account);
                break;
            // These three are stored without an event.
            case MarketQuotes quotes: MarketQuotes = quotes; break;
            case MarketDepth depth: MarketDepth = depth; break;
            case MarketCandles candles: MarketCandles = candles; break;
            case OrderDone done: OrderDone?.Invoke(done); break;
            case AuctionAccountChanged account:
                AuctionAccount = account;
                AuctionAccountChanged?.Invoke(account);
                break;
            case AuctionPage found: AuctionsFound?.Invoke(found); break;
            case AuctionDone done: AuctionDone?.Invoke(done); break;
            case ChatLine line: ChatReceived?.Invoke(line); break;
            case FriendsChanged friends:
                Friends = friends;
                FriendsChanged?.Invoke();
                break;
            case GuildChanged guild:
                // An empty member list means no guild.
                Guild = guild.Members.Length == 0 ? null : guild;
                GuildChanged?.Invoke();
                break;
            case ExperienceChanged experience:
                // Captured before the overwrite, so handlers get the before and after pair.
                var previousExperience = Experience;
                Experience = experience;
                ExperienceChanged?.Invoke(previousExperience, experience);
                break;
            case StagesChanged stages:
                // Copied into a fresh ordinal set rather than kept as sent.
                UnlockedStages = new HashSet<string>(stages.Unlocked, StringComparer.Ordinal);
                StagesChanged?.Invoke();
                break;
            case BestiaryChanged bestiary:
                // A repeated enemy name makes ToDictionary throw. The other two Heard flags are
                // carried over unchanged.
                Kills = bestiary.Kills.ToDictionary(k => k.Enemy, k => k.Kills, StringComparer.Ordinal);
                Heard = (true, Heard.Talents, Heard.Collections);
                BestiaryChanged?.Invoke();
                break;
            case TalentsChanged talents:
                // Keys compare ordinally, and a repeated node name makes ToDictionary throw.
                Talents = talents.Ranks.ToDictionary(r => r.Node, r => r.Rank, StringComparer.Ordinal);
                Heard = (Heard.Bestiary, true, Heard.Collections);
                TalentsChanged?.Invoke();
                break;
            case CollectionsChanged collections:
                // Keys compare ordinally, and a repeated item name makes ToDictionary throw.
                Collections = collections.Counts.ToDictionary(c => c.Item, c => c.Count, StringComparer.Ordinal);
                Heard = (Heard.Bestiary, Heard.Talents, true);
                CollectionsChanged?.Invoke();
                break;
            // Any message type not handled above throws, naming the type.
            default: throw new ArgumentException($"Unknown server message {message.GetType().Name}.", nameof(message));
        }
    }

    /// <summary>
    /// AllGear is built as the equipped items, then all bag gear, then only those storage items
    /// whose content says they are gear. Bag and storage are dereferenced without a null check.
    /// </summary>
    void SetInventory(InventoryChanged inventory)
    {
        (Bag, Storage, Equipped) = (inventory.Bag, inventory.Storage, inventory.Equipped);
        var gear = new List<GearItem>(Equipped);
        gear.AddRange(Bag.Gear);
        // This filter applies only to storage; bag gear is taken as it comes.
        gear.AddRange(Storage.Gear.Where(g => _content[g.Item].Gear is not null));
        AllGear = gear.ToArray();
    }

    /// <summary>
    /// Tears down in order (objects, players, NPCs, then plain state), sets the new identity and
    /// inventory, re-adds the objects, and raises InventoryChanged and then Welcomed last. The
    /// clock offset is server minus local, so a server 10 s ahead gives +10 s, and ServerNow adds
    /// it back.
    /// </summary>
    void ApplyWelcome(Welcome welcome, DateTimeOffset localNow)
    {
        // A snapshot of the keys, because Remove edits _objects and changing a dictionary during
        // foreach throws.
        foreach (var objectId in System.Linq.Enumerable.ToArray(_objects.Keys))
            Remove(objectId);
        // Each player is removed with a PlayerLeft event, from a snapshot for the same reason.
        foreach (var playerId in System.Linq.Enumerable.ToArray(_players.Keys))
        {
            _players.Remove(playerId);
            PlayerLeft?.Invoke(playerId);
        }
        // Enemy identities go with the NPCs, each raising NpcLeft.
        foreach (var npcId in System.Linq.Enumerable.ToArray(_npcs.Keys))
        {
            _npcs.Remove(npcId);
            _enemies.Remove(npcId);
            NpcLeft?.Invoke(npcId);
        }
        // These run after the leave events above, so handlers of those events still see the old
        // health and death state.
        _health.Clear();
        _dead.Clear();
        _drops.Clear();
        Zone = null;
        ZonePlayers = 0;
        WorldEvent = null;
        Group = null;
        Invites = Array.Empty<GroupInvite>();
        Experience = null;
        Trade = null;
        Skills = null;
        Letters = null;
        UnlockedStages = Empty;
        Trip = null;
        Finder = null;
        Overflow = Array.Empty<ItemStack>();
        Friends = null;
        Guild = null;
        MarketAccount = null;
        MarketQuotes = null;
        MarketDepth = null;
        MarketCandles = null;
        AuctionAccount = null;
        Dungeon = null;
        if (_dungeonLayout is { } left)
        {
            // The dungeon's solid pieces and its doors leave the collision world with the layout.
            var pieces = (uint)left.Pieces.Count(p => p.WorldBoxes() is { Length: > 0 });
            for (var id = _dungeonFirstPiece; id != _dungeonFirstPiece + pieces; id++) Collision.RemoveObject(id);
            for (var door = 0; door < left.Doors.Count; door++) Collision.RemoveObject(Game.Core.Dungeons.Dungeon.DoorId(door));
        }
        _dungeonLayout = null;
        _rooms = Array.Empty<DungeonRoomState>();
        Hub = null;
        _downed.Clear();
        _revives.Clear();
        Slow = default;
        Push = default;
        Buffs.Clear();
        Statuses.Clear();
        Joined = true;
        PlayerEntityId = welcome.PlayerEntityId;
        DisplayName = welcome.DisplayName;
        Role = welcome.Role;
        // Measured once per welcome. Later messages never adjust it.
        ServerClockOffset = welcome.ServerTime - localNow;
        WelcomePlayer = welcome.Player;
        LastPositions = null;
        // Rebuilds Bag, Storage, Equipped, and AllGear. EquippedGear is cleared just after, so
        // EquippedItem reads null until EquipmentChanged arrives.
        SetInventory(welcome.Inventory);
        EquippedGear = null;
        Worn = default;
        Stats = StatSheet.Base;
        WeaponElement = 0;
        IslandLevel = welcome.IslandLevel;
        BagLevel = 0;
        StorageLevel = 0;
        CanChooseLayout = welcome.ChooseLayout;
        IslandName = welcome.IslandName;
        // Each object goes through Upsert, so every one raises ObjectAdded and gets its collision.
        foreach (var placed in welcome.Objects) Upsert(placed);
        InventoryChanged?.Invoke();
        Welcomed?.Invoke();
    }

    /// <summary>
    /// Health zero at arrival marks the entity dead, and any other value revives it. This covers an
    /// id joining again.
    /// </summary>
    void AddNpc(NpcJoined npc)
    {
        _npcs[npc.EntityId] = npc;
        _health[npc.EntityId] = (npc.Health, npc.MaxHealth);
        if (npc.Health == 0) _dead.Add(npc.EntityId);
        else _dead.Remove(npc.EntityId);
        NpcJoined?.Invoke(npc);
    }

    /// <summary>
    /// Collision is updated before the map and the event, so handlers see the world already
    /// matching the object.
    /// </summary>
    void Upsert(PlacedObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // The object is passed with the collision world and the content for both adds and changes.
        IslandGeometry.UpdateCollision(Collision, _content, obj);
        if (_objects.TryGetValue(obj.Id, out var previous))
        {
            _objects[obj.Id] = obj;
            ObjectChanged?.Invoke(previous, obj);
        }
        else
        {
            _objects.Add(obj.Id, obj);
            ObjectAdded?.Invoke(obj);
        }
    }

    /// <summary>
    /// An unknown id is a no-op, with no collision call and no event.
    /// </summary>
    void Remove(uint objectId)
    {
        if (!_objects.Remove(objectId, out var obj)) return;
        // The object's collision is removed before handlers hear of it.
        Collision.RemoveObject(objectId);
        ObjectRemoved?.Invoke(obj);
    }
}
