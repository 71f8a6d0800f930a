/*
 * Decides whether a decoded message may be acted on. The two public IsValid overloads switch on
 * the concrete client or server message type and return false as soon as a count, length, enum
 * value, number or vector falls outside its bound. Private helpers check names, durations, aims,
 * health, loot, inventories, trips and market or auction entries, and the public constants hold
 * the limits. The class holds only constants, so calls share no state and may run in any order.
 * Most collection checks test the array length before walking its elements, which keeps the
 * per-element work bounded by the cap.
 */
using System.Numerics;
using Game.Core.Content;
using Game.Core.Economy;
using Game.Core.Island;
using Game.Core.Physics;
using Game.Core.Social;

namespace Game.Core.Protocol;

/// <summary>Message bounds that protect CPU and memory.</summary>
public static class MessageValidation
{
    /// <summary>
    /// Size range for MoveBatch.Inputs: a batch holds 1 to 8 inputs, and an empty or null array is
    /// rejected.
    /// </summary>
    public const int MaxBatchedInputs = 8;
    public const int MaxNameLength = 32;
    /// <summary>
    /// Trade, order and whetstone counts must fall in 1..10000 through IsTradeCount, so 0 and
    /// negative counts fail.
    /// </summary>
    public const int MaxTradeCount = 10000;
    /// <summary>
    /// Upper bound shared by order prices, auction start, buy-out and bid amounts, and both price
    /// bounds of an auction search. Buy-out and search bounds may be 0, while the others start at
    /// 1.
    /// </summary>
    public const int MaxOrderPrice = 1000000;
    public const int MaxMarkets = 128;
    public const int MaxMarketOrders = 50;
    public const int MaxMarketFills = 50;
    public const int MaxDepthLevels = 32;
    public const int MaxCandles = 200;
    public const int MaxCandleIntervals = 8;
    /// <summary>
    /// Auction listings run 1 to 336 hours, and an auction search accepts MaxMinutes up to 336 * 60
    /// = 20160.
    /// </summary>
    public const int MaxAuctionHours = 336;
    public const int MaxAuctionLevel = 1000;
    public const int MaxAuctionPage = 50;
    public const int MaxAuctionLots = 100;
    public const int MaxAuctionResults = 50;
    /// <summary>
    /// Auction search Tier and Rarity are checked only against these upper bounds, so any value up
    /// to 16 passes.
    /// </summary>
    public const byte MaxGearTier = 16;
    public const byte MaxGearRarity = 16;
    /// <summary>
    /// ChooseLayoutCommand needs a layout in 1..32, while Welcome only caps IslandLayout at 32.
    /// </summary>
    public const byte MaxIslandLayouts = 32;
    /// <summary>
    /// Welcome allows an island level from 0 to 100, but IslandGrown requires at least 1.
    /// </summary>
    public const int MaxIslandLevel = 100;
    /// <summary>
    /// Bag and storage levels in ContainersChanged must both lie in 1..100.
    /// </summary>
    public const int MaxContainerLevel = 100;
    /// <summary>
    /// MoveSlotCommand takes FromSlot in 0..9999 and ToSlot in -1..9999, so only the destination
    /// may be -1.
    /// </summary>
    public const int MaxSlots = 10000;
    public const int MaxFeed = 64;
    /// <summary>
    /// Inclusive upper bound on an auction search's AfterKey, which must also be non-negative.
    /// </summary>
    public const long MaxAuctionKey = 3155378975999999999L;
    /// <summary>
    /// Client chat text must be 1 to 1000 characters long.
    /// </summary>
    public const int MaxChatText = 1000;
    public const int MaxSocialList = 500;
    /// <summary>
    /// Dungeon entry and finder queue difficulties run 1..9, while FinderChanged also accepts 0.
    /// </summary>
    public const int MaxDifficulty = 9;
    public const int MaxStages = 256;
    /// <summary>
    /// Bestiary lists hold at most 1024 entries, each with an enemy id of 1..64 characters and a
    /// kill count above 0.
    /// </summary>
    public const int MaxBestiary = 1024;
    public const int MaxEnemyId = 64;
    /// <summary>
    /// Talent lists hold up to 256 ranks, each with a node id of 1..64 characters and a rank of
    /// 1..100. BuyTalentCommand uses the same id length.
    /// </summary>
    public const int MaxTalents = 256;
    public const int MaxTalentId = 64;
    public const int MaxTalentRank = 100;
    public const int MaxLetters = 1024;
    public const int MaxCollections = 1024;
    public const int MaxItemId = 64;
    /// <summary>
    /// MoveSlowed may span at most 1800 inputs: FirstInput 100 with LastInput 1900 passes, and 1901
    /// fails.
    /// </summary>
    public const int MaxSlowInputs = 1800;
    /// <summary>
    /// MovePushed spans at most 30 inputs, counted as LastInput minus FirstInput, and that
    /// difference must not be negative.
    /// </summary>
    public const int MaxPushInputs = 30;
    /// <summary>
    /// An EffectFired radius must be finite and lie in 0..50.
    /// </summary>
    public const float MaxEffectRadius = 50f;
    /// <summary>
    /// BuffsChanged carries at most 16 buffs, each with a label of at most 64 characters.
    /// </summary>
    public const int MaxBuffs = 16;
    public const int MaxBuffLabel = 64;
    /// <summary>
    /// DungeonWelcome needs 1..32 rooms, each a defined enum value, and DungeonRoomChanged needs a
    /// room index in 0..31.
    /// </summary>
    public const int MaxDungeonRooms = 32;
    /// <summary>
    /// HubWelcome holds at most 256 interactables, and each one is passed to the HubInteractable
    /// check.
    /// </summary>
    public const int MaxInteractables = 256;
    public const int MaxGoods = 16;
    public const int MaxZoneNameLength = 64;
    /// <summary>
    /// IsValidLoot caps both stacks and gear at 16 entries each for loot drops and world event
    /// rewards.
    /// </summary>
    public const int MaxLootEntries = 16;
    public const int MaxInvites = 16;

    /// <summary>
    /// Forward and Right must each lie in -1..1. Yaw and both Lunge components must be finite, so
    /// NaN or infinity fails.
    /// </summary>
    public static bool IsValid(in MoveInput input) =>
        input.Forward is >= -1 and <= 1 && input.Right is >= -1 and <= 1 &&
        float.IsFinite(input.Yaw) && float.IsFinite(input.Lunge.X) && float.IsFinite(input.Lunge.Y);

    /// <summary>
    /// True only when all three position components, all three velocity components and the yaw are
    /// finite.
    /// </summary>
    public static bool IsFinite(in CharacterState state) =>
        float.IsFinite(state.Position.X) && float.IsFinite(state.Position.Y) && float.IsFinite(state.Position.Z) &&
        float.IsFinite(state.Velocity.X) && float.IsFinite(state.Velocity.Y) && float.IsFinite(state.Velocity.Z) &&
        float.IsFinite(state.Yaw);

    /// <summary>
    /// Routes each client message to its rule, where the first matching type arm decides and any
    /// type without an arm is accepted by the discard arm. Object, entity and workbench ids mostly
    /// must be positive, and request and gear Guids must be non-empty. A group invite passes with
    /// EntityId 5 and an empty name, or with EntityId 0 and a valid id or display name. A trip
    /// instance must be non-null: an empty one passes, and any other must parse to the same stage.
    /// An auction search with a null Name fails, because the lifted comparison of null with 32 is
    /// false. Rotations take 0..3.
    /// </summary>
    public static bool IsValid(IClientMessage message) => message switch
    {
        JoinRequest join => IsName(join.PlayerName),
        MoveCommand move => move.Sequence >= 1 && IsValid(move.Input),
        MoveBatch batch => IsValid(batch),
        UseAbilityCommand use => IsValid(use),
        // Sequences start at 1.
        NumberedUseCommand use => use.Sequence >= 1 && IsValid(use.Use),
        AimCommand aim => aim.Use >= 1 && IsAim(aim.Aim),
        // Invite by Id with no name, or by name with no Id.
        GroupInviteCommand invite => (invite.EntityId > 0 && invite.Name is { Length: 0 }) || (invite.EntityId == 0 && (PlayerIdentity.IsValidId(invite.Name) || PlayerIdentity.IsValidDisplayName(invite.Name))),
        GroupAnswerCommand => message is GroupAnswerCommand answer && answer.InviteId != 0,
        GroupKickCommand kick => PlayerIdentity.IsValidId(kick.PlayerId),
        GroupPromoteCommand promote => PlayerIdentity.IsValidId(promote.PlayerId),
        ReviveCommand r => r.EntityId > 0,
        EnterDungeonCommand enter => enter.Difficulty is >= 1 and <= MaxDifficulty,
        // An instance, when named, must parse and belong to the stage.
        StartZoneTripCommand trip => trip.Stage.IsValid && trip.Instance != null &&
            (trip.Instance.Length == 0 || Zones.ZoneAddress.TryParse(trip.Instance, out var there) && there.Stage == trip.Stage),
        TripAnswerCommand => message is TripAnswerCommand ans && ans.TripId != 0,
        FinderQueueCommand find =>
            Enum.IsDefined(find.Theme) && find.Difficulty is >= 1 and <= MaxDifficulty,
        FinderAnswerCommand ready => ready.CheckId != 0,
        InteractCommand use => use.ObjectId != 0,
        TraderCommand trade => trade.RequestId != Guid.Empty && trade.ObjectId > 0 && IsTradeCount(trade.Count),
        PlaceOrderCommand order => order.RequestId != Guid.Empty && order.ObjectId > 0 &&
            IsTradeCount(order.Count) && order.Price is >= 1 and <= MaxOrderPrice,
        CancelOrderCommand stop => stop.RequestId != Guid.Empty && stop.ObjectId > 0 && stop.OrderId > 0,
        WatchMarketCommand watch => watch.Interval < MaxCandleIntervals,
        ListAuctionCommand list => list.RequestId != Guid.Empty && list.ObjectId > 0 && list.GearId != Guid.Empty &&
            list.StartPrice is >= 1 and <= MaxOrderPrice &&
            list.BuyPrice is >= 0 and <= MaxOrderPrice &&
            list.Hours is >= 1 and <= MaxAuctionHours,
        BidCommand bid => bid.RequestId != Guid.Empty && bid.ObjectId > 0 && bid.AuctionId > 0 && bid.Amount is >= 1 and <= MaxOrderPrice,
        CancelAuctionCommand cancel => cancel.RequestId != Guid.Empty && cancel.ObjectId > 0 && cancel.AuctionId > 0,
        ClaimAuctionCommand claim => claim.RequestId != Guid.Empty && claim.ObjectId > 0 && claim.GearId != Guid.Empty,
        SearchAuctionsCommand search =>
            search.MinLevel is >= 0 and <= MaxAuctionLevel && search.MaxLevel is >= 0 and <= MaxAuctionLevel &&
            search.MinPrice is >= 0 and <= MaxOrderPrice &&
            search.MaxPrice is >= 0 and <= MaxOrderPrice &&
            search.MaxMinutes is >= 0 and <= MaxAuctionHours * 60 &&
            search.Tier <= MaxGearTier && search.Rarity <= MaxGearRarity &&
            Enum.IsDefined(search.Sort) && search.AfterKey is >= 0 and <= MaxAuctionKey &&
            search.AfterId >= 0 && search.Name?.Length <= 32,
        ChatCommand chat => IsValid(chat),
        SocialCommand social => IsValid(social),
        SendAwayCommand send => send.EntityId > 0,
        UpgradeIslandCommand upgrade => upgrade.ObjectId != 0,
        BoostProducerCommand boost => boost.ObjectId != 0,
        LoadWorkshopCommand loaded => loaded.ObjectId > 0 && loaded.Count >= 1 && loaded.Recipe >= -1,
        PlaceCommand place => place.Rotation is >= 0 and <= 3,
        MoveObjectCommand move => move.ObjectId > 0 && move.Rotation is >= 0 and <= 3,
        ChooseLayoutCommand layout => layout.Layout is >= 1 and <= MaxIslandLayouts,
        LettersCommand letters => Enum.IsDefined(letters.Action),
        NameIslandCommand name => PlayerIdentity.IsValidDisplayName(name.Name),
        ReforgeGearCommand reforge => reforge.WorkbenchId > 0 && reforge.GearId != Guid.Empty,
        AscendGearCommand ascend => ascend.WorkbenchId > 0 && ascend.GearId != Guid.Empty,
        UpgradeGearCommand upgrade => IsValid(upgrade),
        RefineGearCommand refine => refine.WorkbenchId > 0 && refine.GearId != Guid.Empty && refine.FodderId != Guid.Empty && refine.FodderId != refine.GearId,
        UpgradeContainerCommand upgrade => upgrade.ObjectId > 0 && Enum.IsDefined(upgrade.Container),
        DiscardGearCommand discard => discard.GearId != Guid.Empty,
        MoveSlotCommand move =>
            Enum.IsDefined(move.From) && Enum.IsDefined(move.To) &&
            move.FromSlot is >= 0 and < MaxSlots && move.ToSlot is >= -1 and < MaxSlots &&
            move.Count is >= 1 and <= 1000,
        SortContainerCommand sort => Enum.IsDefined(sort.Container),
        SweepCommand sweep => IsFinite(sweep.Facing),
        BuyTalentCommand buy => buy.Node is { Length: >= 1 and <= MaxTalentId },
        _ => true,
    };

    /// <summary>
    /// Rejects the WhisperSent channel even though it is defined. A whisper needs a valid id or
    /// display name as its target, and every other channel needs an empty, non-null target.
    /// </summary>
    static bool IsValid(ChatCommand chat)
    {
        // The defined-value check runs first, so an undefined channel fails before the text is
        // examined.
        if (!Enum.IsDefined(chat.Channel) || chat.Channel == ChatChannel.WhisperSent) return false;
        // The property pattern also rejects a null text.
        if (chat.Text is not { Length: >= 1 and <= MaxChatText }) return false;
        return chat.Channel == ChatChannel.Whisper ? IsIdOrName(chat.Target) : chat.Target is { Length: 0 };
    }

    /// <summary>
    /// Identity or display name.
    /// </summary>
    static bool IsIdOrName(string? target) => PlayerIdentity.IsValidId(target) || PlayerIdentity.IsValidDisplayName(target);

    /// <summary>
    /// Each action fixes the shape of Value and Target. Most actions demand Value 0, SetGuildRank
    /// allows Value up to 1, and SetVisits reads Value as a VisitPolicy that must be defined.
    /// Target must be an id or name, an id only, a Guid string of at most 36 characters (the
    /// hyphenated Guid length) checked before parsing, a guild name of 1..32 characters, or exactly
    /// empty; a null Target fails the empty check. Any action without an arm is rejected, unlike
    /// the message switches, which accept unlisted types.
    /// </summary>
    static bool IsValid(SocialCommand social) => social.Action switch
    {
        SocialAction.RequestFriend or SocialAction.Block or SocialAction.InviteToGuild => social.Value == 0 && IsIdOrName(social.Target),
        SocialAction.AcceptFriend or SocialAction.DeclineFriend or SocialAction.RemoveFriend
            or SocialAction.Unblock or SocialAction.KickFromGuild or SocialAction.HandOverGuild
            => social.Value == 0 && PlayerIdentity.IsValidId(social.Target),
        SocialAction.SetGuildRank => social.Value <= 1
            && PlayerIdentity.IsValidId(social.Target),
        SocialAction.AcceptGuild or SocialAction.DeclineGuild => social.Value == 0
            && social.Target is { Length: <= 36 } && Guid.TryParse(social.Target, out _),
        SocialAction.CreateGuild => social.Value == 0 && social.Target is { Length: >= 1 and <= MaxNameLength },
        SocialAction.SetVisits => Enum.IsDefined((VisitPolicy)social.Value) && social.Target == "",
        SocialAction.LeaveGuild or SocialAction.DisbandGuild => social.Value == 0 && social.Target == "",
        _ => false,
    };

    /// <summary>
    /// Shared by trader, order and whetstone counts: 10000 passes, while 10001 and 0 fail.
    /// </summary>
    static bool IsTradeCount(int count) => count is >= 1 and <= MaxTradeCount;

    /// <summary>
    /// Needs a positive workbench, a non-empty gear Guid, and non-null fodder and whetstone arrays
    /// of at most 64 entries each, with at least one entry between them. Fodder may not hold an
    /// empty Guid, the gear being upgraded or duplicates; fodder [A, A] has one distinct value
    /// against a length of 2 and fails. Whetstone counts use the trade range, and whetstone items
    /// may not repeat.
    /// </summary>
    static bool IsValid(UpgradeGearCommand upgrade)
    {
        // The length checks come before Contains, Distinct and All, so with || short-circuiting
        // those scans only run on arrays of at most 64 entries.
        if (upgrade.WorkbenchId <= 0 || upgrade.GearId == Guid.Empty ||
            upgrade.Fodder is not { } fodder || fodder.Length > MaxFeed ||
            upgrade.Whetstones is not { } whetstones || whetstones.Length > MaxFeed ||
            fodder.Length + whetstones.Length == 0 ||
            fodder.Contains(Guid.Empty) || fodder.Contains(upgrade.GearId) ||
            fodder.Distinct().Count() != fodder.Length ||
            !whetstones.All(stack => IsTradeCount(stack.Count)) ||
            whetstones.Select(stack => stack.Item).Distinct().Count() != whetstones.Length)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// The slot must be a defined enum value, the aim must pass IsAim, and RenderTick must be
    /// finite and not negative; 0 is accepted.
    /// </summary>
    static bool IsValid(UseAbilityCommand use) =>
        Enum.IsDefined(use.Slot) && IsAim(use.Aim) && double.IsFinite(use.RenderTick) && use.RenderTick >= 0;

    /// <summary>
    /// Accepts finite aim vectors whose length is from 0.5 to 2 inclusive. (1, 0, 0) has length 1
    /// and passes, (0.3, 0, 0) has length 0.3 and fails, and a zero vector fails.
    /// </summary>
    static bool IsAim(Vector3 aim)
    {
        // Checked first so that a NaN or infinite component is rejected before the length is
        // computed.
        if (!IsFinite(aim)) return false;
        return aim.Length() is >= 0.5f and <= 2f;
    }

    /// <summary>
    /// Checks server messages with the same first-match switch, and any unlisted type passes.
    /// Arrays tested by a Length pattern or an extended property pattern such as Lots.Length fail
    /// when null, but Pickups may be null and is replaced by an empty array before All runs.
    /// ExperienceChanged needs Into below Size unless Size is 0: Size 100 allows Into 99 but not
    /// 100. A candle needs Low above 0, Low at most the smaller of Open and Close, and High at
    /// least the larger, which also gives Low ≤ High. CrowdPositions.Others must have a length that
    /// is a multiple of 13 and at most 936, so 26 passes and 27 fails.
    /// </summary>
    public static bool IsValid(IServerMessage message) => message switch
    {
        Welcome welcome => IsName(welcome.DisplayName) && IsName(welcome.IslandName) &&
            welcome.IslandLevel is >= 0 and <= MaxIslandLevel && welcome.IslandLayout <= MaxIslandLayouts &&
            welcome.Objects != null && welcome.Objects.All(o => o != null) && IsValid(welcome.Inventory) && IsFinite(welcome.Player),
        LettersChanged letters => letters.Done is { Length: <= MaxLetters } && letters.Open is { Length: <= MaxLetters } && letters.News is { Length: <= MaxLetters } &&
            letters.Done.Concat(letters.News).All(id => id is { Length: >= 1 and <= 64 }) &&
            letters.Open.All(open => open is { Letter: { Length: >= 1 and <= 64 } } && open.Count >= 0),
        IslandNamed named => IsName(named.Name),
        IslandGrown grown => grown.Level is >= 1 and <= MaxIslandLevel,
        ContainersChanged levels => levels.Bag is >= 1 and <= MaxContainerLevel && levels.Storage is >= 1 and <= MaxContainerLevel,
        SkillsChanged skills => skills is { Gathering: >= 0, Crafting: >= 0 },
        ObjectPlaced placed => placed.Object is not null,
        ObjectChanged changed => changed.Object is not null,
        InventoryChanged inventory => IsValid(inventory),
        EntityPositions entities => entities.Entities != null && entities.Entities.All(e => IsFinite(e.State)),
        PlayerJoined joined => IsName(joined.DisplayName),
        NpcJoined npc => Enum.IsDefined(npc.Kind) && IsFinite(npc.State) && IsValidHealth(npc.Health, npc.MaxHealth),
        HealthChanged health => IsValidHealth(health.Health, health.MaxHealth),
        AbilityUsed used => IsFinite(used.Aim) && IsFinite(used.Target),
        ProjectileSpawned spawned => IsFinite(spawned.Origin) && IsFinite(spawned.Velocity),
        ProjectileDespawned despawned => IsFinite(despawned.Position),
        DamageDealt damage => damage.Amount >= 0 && IsFinite(damage.Position),
        StatusApplied status => IsDuration(status.Seconds),
        MoveSlowed slowed => slowed.LastInput >= slowed.FirstInput && slowed.LastInput - slowed.FirstInput <= MaxSlowInputs &&
            float.IsFinite(slowed.Share) && slowed.Share is >= 0 and <= 1,
        MovePushed pushed => pushed.LastInput >= pushed.FirstInput && pushed.LastInput - pushed.FirstInput <= MaxPushInputs &&
            float.IsFinite(pushed.Step.X) && float.IsFinite(pushed.Step.Y) && pushed.Step.Length() <= CharacterMotor.MaxLungeStep,
        StatsChanged stats => IsValid(stats.Stats),
        BuffsChanged buffs => buffs.Buffs is { Length: <= MaxBuffs } && buffs.Buffs.All(b => b is { } && b.Label is { Length: <= MaxBuffLabel } && b.Stacks >= 1 && Enum.IsDefined(b.Stat) && double.IsFinite(b.Value) &&
            IsDuration(b.Seconds) && b.Target is null or >= -2 and <= 4),
        EffectFired visual => IsFinite(visual.At) && IsFinite(visual.To) && float.IsFinite(visual.Radius) && visual.Radius is >= 0 and <= MaxEffectRadius && IsDuration(visual.Seconds),
        EntityDied died => float.IsFinite(died.RespawnSeconds) && died.RespawnSeconds >= 0,
        EntityRespawned respawned => IsFinite(respawned.Position),
        EnemyJoined enemy => IsFinite(enemy.State) && IsValidHealth(enemy.Health, enemy.MaxHealth),
        TelegraphStarted telegraph => telegraph.Attack < EnemyDef.MaxAttacks && IsFinite(telegraph.Origin) && IsFinite(telegraph.Direction),
        TelegraphWarned warning => warning.Attack < EnemyDef.MaxAttacks && IsFinite(warning.Origin) && IsFinite(warning.Direction),
        ZoneWelcome zone => Enum.IsDefined(zone.Tier) && zone.Name is { Length: <= MaxZoneNameLength } && zone.MaxPlayers > 0,
        ZonePlayerCount count => count.Players >= 0,
        LootDropped loot => IsFinite(loot.Position) && IsValidLoot(loot.Stacks, loot.Gear),
        CropsHarvested harvested => harvested.Crops is not null && harvested.Crops.All(c => c >= 0) && harvested.Items is not null && harvested.Items.All(s => s.Count > 0),
        CropsRegrown regrown => regrown.Crops is not null && regrown.Crops.All(c => c >= 0),
        TripLost lost => lost.Stacks is not null && lost.Stacks.All(s => s.Count > 0) && lost.Gear is not null && lost.Gear.All(g => g is { Level: >= 0 }) && lost.Drops is not null,
        WorldEventStarted started => IsFinite(started.Position) && started.Goal > 0 && float.IsFinite(started.Seconds) && started.Seconds > 0,
        WorldEventProgress progress => progress.Goal > 0 && progress.Defeated >= 0 && progress.Defeated <= progress.Goal,
        WorldEventEnded ended => IsValidLoot(ended.Stacks, ended.Gear),
        GroupChanged group => group.LeaderId is { Length: <= MaxNameLength } &&
            group.Members is { Length: <= Groups.GroupLimits.MaxMembers } && group.Members.All(m => m is { EntityId: >= 0, PlayerId.Length: <= MaxNameLength, Name.Length: <= MaxNameLength }),
        GroupInvites invites => invites.Invites is { Length: <= MaxInvites } &&
            invites.Invites.All(i => i is { InviterName.Length: <= MaxNameLength } && float.IsFinite(i.SecondsLeft)),
        ExperienceChanged xp => xp is { Total: >= 0, Level: >= 1, Into: >= 0, Size: >= 0, Gained: >= 0 } &&
            (xp.Size == 0 || xp.Into < xp.Size),
        StagesChanged stages => stages.Unlocked is { Length: <= MaxStages } && stages.Unlocked.All(id => Zones.ZoneStage.TryParse(id, out _)),
        BestiaryChanged kills => kills.Kills is { Length: <= MaxBestiary } && kills.Kills.All(k => k is { Enemy.Length: >= 1 and <= MaxEnemyId, Kills: > 0 }),
        TalentsChanged talents => talents.Ranks is { Length: <= MaxTalents } && talents.Ranks.All(r => r is { Node.Length: >= 1 and <= MaxTalentId, Rank: >= 1 and <= MaxTalentRank }),
        CollectionsChanged collections => collections.Counts is { Length: <= MaxCollections } && collections.Counts.All(c => c is { Item.Length: >= 1 and <= MaxItemId, Count: > 0 }),
        DungeonWelcome welcome => Enum.IsDefined(welcome.Theme) && welcome.Difficulty > 0 && welcome.Seed >= 0 && welcome.MaxPlayers > 0
            && welcome.Rooms is { Length: > 0 and <= MaxDungeonRooms } && welcome.Rooms.All(Enum.IsDefined),
        DungeonRoomChanged change => change.Room is >= 0 and < MaxDungeonRooms && Enum.IsDefined(change.State),
        PlayerDowned downed => IsDuration(downed.Seconds),
        ReviveChanged revive => IsDuration(revive.Seconds),
        DungeonWiped wiped => IsDuration(wiped.Seconds),
        TripChanged trip => IsValid(trip),
        FinderChanged hunt => Enum.IsDefined(hunt.Phase) && Enum.IsDefined(hunt.End) && IsDuration(hunt.WaitedSeconds) && IsDuration(hunt.SecondsLeft)
            && (hunt.Theme == 0 || Enum.IsDefined(hunt.Theme)) && hunt.Difficulty is >= 0 and <= MaxDifficulty
            && hunt.Found is >= 0 and <= 6 && hunt.Ready is >= 0 and <= 6,
        HubWelcome welcome => welcome.Channel is >= 1 and <= 999 && welcome.MaxPlayers > 0 &&
            welcome.Interactables is { Length: <= MaxInteractables } && welcome.Interactables.All(IsValid),
        Interacted interacted => Enum.IsDefined(interacted.Service) &&
            (interacted.Tier == 0 || Enum.IsDefined((Zones.ZoneTier)interacted.Tier)),
        CrowdPositions crowd => IsFinite(crowd.Own.State) && crowd.Others != null &&
            crowd.Others.Length <= 936 &&
            crowd.Others.Length % CrowdPacking.EntityBytes == 0,
        TradeAccountChanged account => account is not null && account.Coins >= 0 && account.PlayedSeconds >= 0 && account.SoldToday >= 0 &&
            account.Stacks is not null && account.Gear is not null &&
            account.Stacks.All(s => s.Count > 0) && account.Gear.All(g => g is { Level: >= 0 }),
        TradeDone done => Enum.IsDefined(done.Command) && done.Count > 0 && done.Coins >= 0,
        MarketAccountChanged account => account is not null && account.Orders is { Length: <= 6400 } &&
            account.Orders.All(o => o is not null && o.Price > 0 && o.Count > 0 && o.Filled >= 0 && o.Filled < o.Count) &&
            account.Fills is { Length: <= MaxMarketFills } &&
            account.Fills.All(f => f is not null && f.Price > 0 && f.Count > 0 && f.Fee >= 0),
        MarketQuotes quotes => quotes.Quotes is { Length: <= MaxMarkets } &&
            quotes.Quotes.All(q => q.Last >= 0 && q.DayBefore >= 0 && q.Bid >= 0 && q.Ask >= 0),
        MarketDepth depth => IsValid(depth.Bids) && IsValid(depth.Asks),
        MarketCandles candles => candles.Interval < MaxCandleIntervals &&
            candles.Candles is { Length: <= MaxCandles } &&
            candles.Candles.All(c => c.Low > 0 && c.Volume > 0 && c.Low <= Math.Min(c.Open, c.Close) && c.High >= Math.Max(c.Open, c.Close)),
        OrderDone done => Enum.IsDefined(done.Command) && done is
            { Count: >= 0, Coins: >= 0, Open: >= 0 },
        AuctionAccountChanged account => account is
        { Lots.Length: <= MaxAuctionLots, Results.Length: <= MaxAuctionResults } &&
            account.Lots.All(IsValid) &&
            account.Results.All(r => r is { Level: >= 0, Price: > 0, Fee: >= 0 } && Enum.IsDefined(r.Kind)) &&
            (account.Pickups is null || account.Pickups.Length <= MaxAuctionLots) &&
            (account.Pickups ?? []).All(p => p is not null && p.Level >= 0 && p.Price > 0 && p.Gear != Guid.Empty),
        AuctionPage page => page.Lots is { Length: <= MaxAuctionPage } && page.Lots.All(IsValid),
        AuctionDone done => Enum.IsDefined(done.Command) && done is
            { AuctionId: > 0, Level: >= 0, Coins: >= 0 },
        ChatLine line => Enum.IsDefined(line.Channel) && IsName(line.PlayerId) && IsName(line.Name) &&
            line.Text is { Length: >= 1 and <= MaxChatText },
        FriendsChanged friends => Enum.IsDefined(friends.Visits) &&
            friends.Friends is { Length: <= MaxSocialList } && friends.Friends.All(f => f is { } && IsName(f.PlayerId) && IsName(f.Name) && Enum.IsDefined(f.Place)) &&
            IsValid(friends.Incoming) && IsValid(friends.Outgoing) && IsValid(friends.Blocked) &&
            friends.GuildInvites is { Length: <= MaxSocialList } && friends.GuildInvites.All(i => i is { } && IsName(i.GuildName) && IsName(i.InviterName)),
        GuildChanged guild => IsName(guild.Name) && IsName(guild.OwnId) &&
            guild.Members is { Length: <= 500 } && guild.Members.All(m => m is { } && m.DaysAway >= 0 && IsName(m.PlayerId) && IsName(m.Name) && Enum.IsDefined(m.Rank) && Enum.IsDefined(m.Place)),
        OverflowChanged overflow => overflow.Stacks is not null && overflow.Stacks.All(s => s.Count > 0),
        _ => true,
    };

    /// <summary>
    /// Besides the phase, the leader name length and the time left, Coming and Asked must each be
    /// 0..6, and From must be empty or a valid zone id. Outside the None phase, the instance key
    /// must also match the trip kind through Door.
    /// </summary>
    static bool IsValid(TripChanged trip)
    {
        // Door parses the key according to the trip kind. Zone keys must carry the trip's tier,
        // dungeon keys must carry that tier as biome plus the trip's theme and difficulty, hub
        // keys need a valid hub id and island keys the owner's player id. Any other kind fails.
        bool Door(string key) =>
            trip.Kind switch
            {
                Groups.TripKind.Zone => Zones.ZoneAddress.TryParse(key, out var address) && address.Tier == trip.Tier,
                Groups.TripKind.Hub => Hub.HubAddress.IsValidId(key),
                Groups.TripKind.Island => PlayerIdentity.IsValidId(key),
                Groups.TripKind.Dungeon => Dungeons.DungeonAddress.TryParse(key, out var address) && address.Stage.Biome == trip.Tier
                    && address.Theme == trip.Theme && address.Difficulty == trip.Difficulty,
                _ => false,
            };
        if (!Enum.IsDefined(trip.Phase) || trip.LeaderName is not { Length: <= MaxNameLength } || !IsDuration(trip.SecondsLeft)) return false;
        if (trip.Coming is < 0 or > 6 || trip.Asked is < 0 or > 6) return false;
        // Reads as "From is null, or From is non-empty and not a valid zone id". Because && binds
        // tighter than ||, an empty From passes.
        if (trip.From is null || trip.From.Length > 0 && !Zones.ZoneAddress.IsValidId(trip.From)) return false;
        // With no trip (the None phase that clears it), Instance is not examined at all.
        return trip.Phase == Groups.TripPhase.None || Door(trip.Instance);
    }

    /// <summary>
    /// Name must be non-null with at most 64 characters, and Goods must be non-null with at most 16
    /// entries of 1..64 characters each. Radius must be positive and finite, and Tier must be 0 or
    /// a defined ZoneTier.
    /// </summary>
    static bool IsValid(HubInteractable use) => use is
    {
        // The pattern binds Goods to goods, so the later All runs on the array already checked for
        // null and size.
        ObjectId: > 0,
        Name.Length: <= 64,
        Goods: { Length: <= MaxGoods } goods,
        Radius: > 0,
    } && Enum.IsDefined(use.Service) && float.IsFinite(use.Radius) &&
        (use.Tier == 0 || Enum.IsDefined((Zones.ZoneTier)use.Tier)) &&
        goods.All(g => g is { Length: > 0 and <= 64 });
    /// <summary>
    /// A null side fails. Each side of the depth holds at most 32 levels, each with a positive
    /// price and count.
    /// </summary>
    static bool IsValid(MarketLevel[] levels) =>
        levels != null && levels.Length <= MaxDepthLevels &&
        levels.All(l => l.Price > 0 && l.Count > 0);

    /// <summary>
    /// A null lot fails. Id and Price must be positive, while Level, BuyPrice and Bids may be 0.
    /// </summary>
    static bool IsValid(AuctionLot lot) => lot is not null
        && lot.Id > 0 && lot.Level >= 0 && lot.Price > 0 && lot.BuyPrice >= 0 && lot.Bids >= 0
        && Enum.IsDefined(lot.Part);

    /// <summary>
    /// Null fails and empty passes. Any string of up to 32 characters is accepted, so this bounds
    /// the length only.
    /// </summary>
    static bool IsName(string? name) => name != null && name.Length <= MaxNameLength;

    /// <summary>
    /// Null lists and null entries fail. Incoming requests, outgoing requests and the block list
    /// each hold up to 500 players.
    /// </summary>
    static bool IsValid(PlayerEntry[]? players) =>
        players is { Length: <= MaxSocialList } && players.All(p => p is not null && IsName(p.PlayerId) && IsName(p.Name));

    /// <summary>
    /// 0 passes, while NaN, infinities and negatives fail. Every countdown and duration checked in
    /// server messages goes through this.
    /// </summary>
    static bool IsDuration(float seconds) => float.IsFinite(seconds) && seconds >= 0;

    /// <summary>
    /// Walks every value the StatKind enum defines. Each stat must be finite, and may be negative
    /// only for kinds where StatKinds.IsRes returns true. Base health, attack and defense must be
    /// finite and non-negative.
    /// </summary>
    static bool IsValid(StatSheet stats) =>
        Enum.GetValues<Progression.StatKind>().All(kind => double.IsFinite(stats[kind]) && (stats[kind] >= 0 ||
            Progression.StatKinds.IsRes(kind))) &&
        IsAmount(stats.BaseHealth) && IsAmount(stats.BaseAttack) && IsAmount(stats.BaseDefense);

    static bool IsAmount(double value) => double.IsFinite(value) && value >= 0;

    /// <summary>
    /// Both arrays must be non-null with at most 16 entries. Each stack needs a positive count, and
    /// each gear entry must be non-null with a Level of 0 or more.
    /// </summary>
    static bool IsValidLoot(ItemStack[]? stacks, GearItem[]? gear) =>
        stacks != null && stacks.Length <= MaxLootEntries &&
        stacks.All(s => s.Count > 0) &&
        gear != null && gear.Length <= MaxLootEntries &&
        gear.All(g => g is { Level: >= 0 });

    /// <summary>
    /// IsAim and many server arms rely on this. It is true only when all three components are
    /// finite.
    /// </summary>
    public static bool IsFinite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    /// <summary>
    /// Max must be positive and health must lie in 0..max: 0 of 100 passes, 101 of 100 fails, and
    /// any health with a max of 0 fails.
    /// </summary>
    static bool IsValidHealth(int health, int max) => max > 0 && health >= 0 && health <= max;

    /// <summary>
    /// A batch needs 1..8 inputs, a Sequence no smaller than the input count, and every input
    /// valid.
    /// </summary>
    static bool IsValid(MoveBatch batch)
    {
        if (batch.Inputs is not { Length: >= 1 and <= MaxBatchedInputs } inputs) return false;
        // Compared as long. With three inputs, Sequence 2 fails and Sequence 3 passes.
        if ((long)batch.Sequence < inputs.Length) return false;
        foreach (var input in inputs)
        {
            // One invalid input rejects the whole batch.
            if (!IsValid(input)) return false;
        }
        return true;
    }

    /// <summary>
    /// A null message fails. Equipped must be non-null with no null entries, and the bag and
    /// storage must each pass the InventoryState check.
    /// </summary>
    static bool IsValid(InventoryChanged inventory) =>
        inventory != null && inventory.Equipped != null && IsValid(inventory.Bag) && IsValid(inventory.Storage) &&
        inventory.Equipped.All(g => g != null);

    /// <summary>
    /// A null inventory or null slot array fails. Capacity and every slot count must be
    /// non-negative, and a slot holding gear must have a count of exactly 1, so a gear slot with
    /// count 0 or 2 fails.
    /// </summary>
    static bool IsValid(InventoryState inventory) =>
        inventory != null && inventory.Slots != null && inventory.Capacity >= 0 &&
        inventory.Slots.All(s => s.Count >= 0 && (s.Gear == null || s.Count == 1));
}
