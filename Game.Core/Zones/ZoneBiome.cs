/*
 * Each zone is a static, immutable instance of this record. The positional constructor gives it
 * its core ground, rock, water and prop names, and an object initializer overrides only the init
 * properties whose defaults do not fit. Of maps a zone tier to its instance and throws for any
 * tier outside the twelve. FogAt scales the base Fog linearly with level: Mirefen at level 6 gives
 * 0.007 × (1 + 0.2 × 5) = 0.014, and any level of 1 or below gives the base unchanged. Palette is
 * where these string ids meet terrain building: it looks up every "core:" ground and rock name in
 * a MaterialRegistry, while the "zone:" prop names stay plain strings here.
 */
using System;
using Game.Core.Terrain;

namespace Game.Core.Zones;

/// <summary>
/// How one zone reads to the player.
/// </summary>
public sealed record ZoneBiome(
    ZoneTier Tier,
    string Name, string Landform,
    string Top, string Soil, string Rock, string RockBand, string Trail, string Special, bool SpecialBlocks,
    string[] Trees, string[] Rocks, string[] Plants, string Arch, string Overhang, string Cave, string Portal)
{
    /// <summary>The sky colour.</summary>
    public uint Sky { get; init; } = 0x8CC4F2;

    /// <summary>
    /// An intensity, not a depth.
    /// </summary>
    public float Fog { get; init; } = 0.0025f;

    /// <summary>What a player is told.</summary>
    public string Lore { get; init; } = "";

    /// <summary>Its colour on the map. No two zones share one.</summary>
    public uint MapColour { get; init; } = 0x8CC4F2;

    /// <summary>
    /// Its angle on the map, in degrees.
    /// </summary>
    public float MapAngle { get; init; }

    /// <summary>
    /// How thick this zone's mist is on a given zone LEVEL: a fifth of the base more for every level past the first.
    /// </summary>
    public float FogAt(int level) => Fog * (1f + 0.2f * Math.Max(0, level - 1));

    // -- Ground ------------------------------------------------------------------------------

    /// <summary>Playing field and pastures.</summary>
    public string Lush
    {
        // Meadow leaves this unset and keeps the default. Canyon sets it to the same name as its
        // Top, so one material may serve both roles. Palette resolves this value, so whatever a
        // zone puts here must be registered.
        get;
        init;
    } = "core:lush_grass";

    /// <summary>Under the trees.</summary>
    public string ForestFloor
    {
        // Meadow, Fields, Blossom, Wildwood and Skyreach keep this default. Every other zone
        // replaces it, and Mirefen gives this and Gravel the same mud.
        get;
        init;
    } = "core:forest_floor";

    /// <summary>Loose gravel.</summary>
    public string Gravel
    {
        // The value need not be gravel. Canyon uses sand, Volcanic and Hollow use charcoal,
        // VerdantTangle uses laterite, and Glimmerdeep reuses the name of its ForestFloor.
        get;
        init;
    } = "core:gravel";

    /// <summary>Darker, lighter and mossy variants of the rock.</summary>
    public string RockDark
    {
        // Palette resolves RockDark, RockLight and MossRock separately. MossRock need not be rock
        // at all: Canyon sets it to dry grass, Rimefrost to snow, and Skyreach to its own Top.
        get;
        init;
    } = "core:rock_dark";
    public string RockLight
    {
        get;
        init;
    } = "core:rock_light";
    public string MossRock
    {
        get;
        init;
    } = "core:moss_rock";

    /// <summary>
    /// Outcrop props.
    /// </summary>
    public string[] Outcrops
    {
        // Every zone below sets exactly two outcrop names. The empty default is reached only by a
        // biome built from the constructor alone.
        get;
        init;
    } = [];

    /// <summary>Props scattered over the floor.</summary>
    public string[] Shrubs
    {
        // Each of the twelve zones sets exactly one shrub name here, and six of them use a name of
        // their own.
        get;
        init;
    } = [];
    /// <summary>
    /// Repeated entries are kept as written: Meadow's seven entries hold grass_tuft three times and
    /// fern twice. Canyon, Volcanic and Hollow leave this empty.
    /// </summary>
    public string[] Undergrowth
    {
        get;
        init;
    } = [];
    /// <summary>
    /// Entries are not all wood. VerdantTangle lists ruin pillars, Rimefrost a snow boulder,
    /// Glimmerdeep a boulder and a crystal cluster, and Hollow a boulder and obsidian. Canyon,
    /// Volcanic, Fields and Blossom leave this empty.
    /// </summary>
    public string[] Deadwood
    {
        get;
        init;
    } = [];

    /// <summary>Props along the water's edge.</summary>
    public string[] Shore
    {
        // Canyon, Volcanic, Fields, Skyreach and Hollow leave this empty. Mirefen's four entries
        // alternate reeds and lily pads.
        get;
        init;
    } = [];

    /// <summary>
    /// What the flower patches show.
    /// </summary>
    public string[] Blooms
    {
        // Canyon and Volcanic leave this empty, while Blossom lists five kinds. Not every entry is
        // a flower: Mirefen lists reeds, and Rimefrost lists a snow drift.
        get;
        init;
    } = [];

    /// <summary>Size scales; one is the default.</summary>
    public float GladeScale
    {
        // Across the zones, GladeScale runs from 1.05 for Wildwood to 1.35, and CorridorScale from
        // 1.3 to 1.9. Canyon and Volcanic keep both at 1.
        get;
        init;
    } = 1f;
    public float CorridorScale
    {
        get;
        init;
    } = 1f;
    /// <summary>
    /// This has no initializer, so it is zero unless set. Canyon, Volcanic, Fields, Skyreach and
    /// Hollow leave it at zero, and Mirefen sets the most, with 8.
    /// </summary>
    public int Ponds
    {
        get;
        init;
    }
    /// <summary>
    /// Only three zones change this, and each of them also sets Ponds: Mirefen to 1.5, Rimefrost to
    /// 1.3 and Glimmerdeep to 1.2.
    /// </summary>
    public float PondScale
    {
        get;
        init;
    } = 1f;
    /// <summary>
    /// This is zero unless set. Only Mirefen sets it, to 0.52, and Mirefen is also the only zone
    /// that names a MarshCrop.
    /// </summary>
    public float Marsh
    {
        get;
        init;
    }
    /// <summary>
    /// Only Volcanic changes this, raising it to 1.2.
    /// </summary>
    public float LandmarkScale
    {
        get;
        init;
    } = 1f;

    // -- The bed, and the slope under it -----------------------------------------------------

    /// <summary>
    /// Earth between the top and the rock.
    /// </summary>
    public int BankEarth
    {
        // Palette copies this int straight into the palette; it never looks it up as a material.
        // Values run from 3 in Rimefrost and Glimmerdeep to 12, and Canyon, Volcanic, Wildwood and
        // VerdantTangle keep 4.
        get;
        init;
    } = 4;
    /// <summary>
    /// Terraces, TerraceMetres and MesaMetres are all zero unless set. Canyon sets 4 terraces of
    /// 2.4 and a 6 mesa, and Rimefrost and Glimmerdeep set all three. Skyreach and Hollow set
    /// terraces but leave MesaMetres at zero.
    /// </summary>
    public int Terraces
    {
        get;
        init;
    }
    public float TerraceMetres
    {
        get;
        init;
    }
    public float MesaMetres
    {
        get;
        init;
    }
    /// <summary>
    /// Only Canyon sets this.
    /// </summary>
    public bool Riverbed
    {
        get;
        init;
    }
    /// <summary>
    /// Palette copies this flag into the palette unchanged, as it does BankEarth. It is true on
    /// Canyon, Glimmerdeep, Skyreach and Hollow.
    /// </summary>
    public bool Strata
    {
        get;
        init;
    }

    /// <summary>Rock needles, such as the canyon's sandstone spires.</summary>
    public string[] Spires
    {
        // Only Canyon fills this, ordered from the short spire to the tall one.
        get;
        init;
    } = [];

    /// <summary>
    /// This is true only on Volcanic, Skyreach and Hollow, whose Special materials are lava, cloud
    /// and void. Every other zone keeps false.
    /// </summary>
    public bool SpecialGuarded
    {
        get;
        init;
    }

    // -- Water -----------------------------------------------------------------------------

    /// <summary>Floating islands, each carrying an <see cref="Islet"/>.</summary>
    public bool Isles
    {
        // Skyreach and Hollow set Isles. Only Hollow replaces Islet, using hollow_shard, while
        // every other zone still carries the default Islet whether or not Isles is set.
        get;
        init;
    }
    public string Islet
    {
        get;
        init;
    } = "zone:sky_islet";

    /// <summary>
    /// Volcanic, Mirefen and VerdantTangle each set two streams, and each of them also names a
    /// Bridge. No other zone sets either property.
    /// </summary>
    public int Streams
    {
        get;
        init;
    }
    public string Bridge
    {
        get;
        init;
    } = "";

    /// <summary>Spikes standing in fields.</summary>
    public string[] SpikeFields
    {
        // Volcanic, Rimefrost, Glimmerdeep and Hollow fill this, and Hollow lists only obsidian.
        get;
        init;
    } = [];
    /// <summary>
    /// This defaults to 1. Fields (0.3), Blossom (0.15), Skyreach (0.6), Glimmerdeep (0.7) and
    /// Hollow (0.45) go below it, and Wildwood (2.5) and VerdantTangle (2.3) go above it.
    /// </summary>
    public float Woods
    {
        get;
        init;
    } = 1f;

    /// <summary>Soil in amongst rock.</summary>
    public float FloorPatches
    {
        // This is zero unless set. It runs from 0.4 in Wildwood down to 0.12 in Rimefrost.
        get;
        init;
    }

    /// <summary>
    /// The cave marker shown beside the portal at spawn: the entrance to the ordinary dungeon.
    /// </summary>
    public string DungeonEntrance
    {
        // Meadow is the only zone that keeps this default. Every other zone names its own
        // entrance.
        get;
        init;
    } = "zone:dungeon_entrance";

    /// <summary>
    /// Ground of the furrows. Null follows Special.
    /// </summary>
    public string Furrow
    {
        // This has no initializer, so it is null on every zone but Fields, which sets dirt. The
        // Special of Fields is tilled soil, so without that setting Palette would give Fields's
        // furrows tilled soil.
        get;
        init;
    }

    /// <summary>The landmark on top of the hill.</summary>
    public string Hilltop
    {
        // Meadow, Canyon and Volcanic set neither this nor HillMetres, so Hilltop stays null and
        // HillMetres stays zero for them. Palette reads neither property.
        get;
        init;
    }
    public float HillMetres
    {
        get;
        init;
    }
    /// <summary>
    /// This is true only on Skyreach and Hollow, the same two zones that set Isles.
    /// </summary>
    public bool LandmarkHasStones
    {
        get;
        init;
    }

    // -- Life ------------------------------------------------------------------------------

    /// <summary>At or over this, the ground flowers.</summary>
    public float BloomThreshold
    {
        // Every zone except Meadow, Canyon, Volcanic and Fields lowers this. Blossom goes
        // furthest, down to 0.34.
        get;
        init;
    } = 0.64f;
    /// <summary>
    /// This is true on Blossom, Wildwood, VerdantTangle, Glimmerdeep, Skyreach and Hollow. Of
    /// these, only Blossom, Glimmerdeep and Hollow name a BloomCrop, so the other three keep it
    /// null.
    /// </summary>
    public bool BloomDrifts
    {
        get;
        init;
    }

    /// <summary>
    /// What a bloom DRIFTS as.
    /// </summary>
    public string BloomCrop
    {
        get;
        init;
    }

    /// <summary>
    /// The three crop names are null unless set. RingCrop is set only on Wildwood, MarshCrop only
    /// on Mirefen, and GroveCrop on VerdantTangle, Rimefrost and Skyreach. Palette resolves none of
    /// them.
    /// </summary>
    public string RingCrop
    {
        get;
        init;
    }
    public string MarshCrop
    {
        get;
        init;
    }
    public string GroveCrop
    {
        get;
        init;
    }

    // -- The zones -------------------------------------------------------------------------

    public static readonly ZoneBiome Meadow = new(ZoneTier.Meadow, "Greenreach Meadows", "the Tablestone, a giant mesa",
        "core:grass", "core:dirt", "core:rock", "core:stone_brick", "core:trail", "core:water", true,
        ["zone:oak", "zone:pine", "zone:oak_round", "zone:pine_tall", "zone:oak_tall", "zone:pine_short"],
        ["zone:moss_boulder"], ["zone:bush", "zone:flowers"],
        "zone:meadow_arch", "zone:meadow_overhang", "zone:meadow_cave", "zone:portal_meadow")
    {
        Lore = "The Tablestone has not moved an inch since the Riving. People come here to remember what firm ground feels like.",
        MapColour = 0x5BAE4E,
        MapAngle = 120f,
        Outcrops = ["zone:cliff_rock", "zone:rock_pillar"],
        Shrubs = ["zone:shrub"],
        Undergrowth = ["zone:grass_tuft", "zone:grass_tuft", "zone:grass_tuft", "zone:fern", "zone:fern", "zone:flowers", "zone:mushrooms"],
        Deadwood = ["zone:fallen_log", "zone:stump"],
        Shore = ["zone:reeds"],
        Blooms = ["zone:flowers"],
        GladeScale = 1.25f,
        CorridorScale = 1.9f,
        Ponds = 6,
        BankEarth = 12,
    };

    /// <summary>
    /// This is the only zone that passes false for SpecialBlocks. Its Soil, RockBand and Trail all
    /// name clay, so Palette looks up the same id three times. Its fog of 0.0034 grows to 0.0034 ×
    /// 1.4 = 0.00476 at level 3.
    /// </summary>
    public static readonly ZoneBiome Canyon = new(ZoneTier.Canyon, "Sunscar Canyon", "the Spire Garden, rock needles in a winding canyon",
        "core:dry_grass", "core:clay", "core:sandstone", "core:clay", "core:clay", "core:sand", false,
        ["zone:cactus", "zone:dead_tree", "zone:cactus_candelabra", "zone:dead_tree_forked"],
        ["zone:sandstone_boulder"], ["zone:dry_shrub"],
        "zone:canyon_arch", "zone:canyon_overhang", "zone:canyon_cave", "zone:portal_canyon")
    {
        Lore = "One anchor once, now a hundred needles. As long as enough of them stand, the canyon holds.",
        Sky = 0xEBC9A0,
        Fog = 0.0034f,
        MapColour = 0xD8914F,
        DungeonEntrance = "zone:dungeon_entrance_canyon",
        MapAngle = 60f,
        Lush = "core:dry_grass",
        ForestFloor = "core:dusty_ground",
        Gravel = "core:sand",
        RockDark = "core:sandstone_dark",
        RockLight = "core:sandstone_light",
        MossRock = "core:dry_grass",
        Outcrops = ["zone:canyon_cliff_rock", "zone:canyon_rock_pillar"],
        Shrubs = ["zone:desert_shrub"],
        Terraces = 4,
        TerraceMetres = 2.4f,
        MesaMetres = 6f,
        Riverbed = true,
        Strata = true,
        Spires = ["zone:sand_spire_short", "zone:sand_spire", "zone:sand_spire_tall"],
    };

    /// <summary>
    /// Obsidian appears both in Rocks and in SpikeFields. The Special here is lava and
    /// SpecialGuarded is set, and its two streams use a basalt bridge. Its base fog of 0.0035
    /// equals Meadow's fog at level 3.
    /// </summary>
    public static readonly ZoneBiome Volcanic = new(ZoneTier.Volcanic, "Cinderfall Caldera", "the Caldera, a crater with a lava pool beside a jagged ridge",
        "core:ash", "core:basalt", "core:basalt", "core:cobble", "core:charcoal", "core:lava", true,
        ["zone:charred_tree", "zone:charred_tree_forked"],
        ["zone:ash_boulder", "zone:obsidian"], ["zone:ember_plant"],
        "zone:volcanic_arch", "zone:volcanic_overhang", "zone:volcanic_cave", "zone:portal_volcanic")
    {
        Lore = "This anchor did not break, it melted. The lake in the crater is still trying to set.",
        Sky = 0x8A4A3C,
        Fog = 0.0035f,
        MapColour = 0xE2582F,
        DungeonEntrance = "zone:dungeon_entrance_volcanic",
        MapAngle = 45f,
        Lush = "core:pale_ash",
        ForestFloor = "core:cinders",
        Gravel = "core:charcoal",
        RockDark = "core:obsidian",
        RockLight = "core:basalt_light",
        MossRock = "core:ash",
        Outcrops = ["zone:volcanic_cliff_rock", "zone:volcanic_rock_pillar"],
        Shrubs = ["zone:ash_shrub"],
        LandmarkScale = 1.2f,
        SpecialGuarded = true,
        Streams = 2,
        Bridge = "zone:basalt_bridge",
        SpikeFields = ["zone:obsidian_spire", "zone:obsidian"],
    };

    /// <summary>
    /// This zone reuses Meadow's arch, overhang and cave, and only its portal differs. Furrow sets
    /// dirt against a Special of tilled soil. Fog is not set, so it keeps the default.
    /// </summary>
    public static readonly ZoneBiome Fields = new(ZoneTier.Fields, "Goldacre Fields", "the windmill on its hill over a patchwork of fields",
        "core:summer_grass", "core:dirt", "core:rock", "core:stone_brick", "core:trail", "core:tilled_soil", true,
        ["zone:oak", "zone:oak_round", "zone:oak_tall"],
        ["zone:moss_boulder"], ["zone:bush", "zone:flowers"],
        "zone:meadow_arch", "zone:meadow_overhang", "zone:meadow_cave", "zone:portal_fields")
    {
        Lore = "Nobody has sown these fields in living memory. The mill still turns, and the wheat still comes up in rows.",
        Sky = 0xA4CFEA,
        MapColour = 0xE3C064,
        MapAngle = 150f,
        DungeonEntrance = "zone:dungeon_entrance_fields",
        Lush = "core:summer_lush",
        Furrow = "core:dirt",
        Outcrops = ["zone:cliff_rock", "zone:rock_pillar"],
        Shrubs = ["zone:shrub"],
        Undergrowth = ["zone:grass_tuft", "zone:flowers"],
        Blooms = ["zone:flowers"],
        GladeScale = 1.35f,
        CorridorScale = 1.9f,
        BankEarth = 12,
        Woods = 0.3f,
        Hilltop = "zone:windmill",
        HillMetres = 4f,
    };

    /// <summary>
    /// Rocks lists moss_boulder five times and bee_skep once, and Trees lists blossom_tree twice.
    /// This zone has the lowest BloomThreshold and the lowest Woods of all twelve.
    /// </summary>
    public static readonly ZoneBiome Blossom = new(ZoneTier.Blossom, "Blossomvale", "the Hive Tree, a lone old tree hung with a giant wild hive on a low hill amid the flowers",
        "core:spring_grass", "core:dirt", "core:rock", "core:stone_brick", "core:trail", "core:water", true,
        ["zone:blossom_tree", "zone:blossom_tree_white", "zone:oak", "zone:blossom_tree", "zone:oak_round"],
        ["zone:moss_boulder", "zone:moss_boulder", "zone:moss_boulder", "zone:moss_boulder", "zone:moss_boulder", "zone:bee_skep"],
        ["zone:bush", "zone:lavender"],
        "zone:meadow_arch", "zone:meadow_overhang", "zone:meadow_cave", "zone:portal_blossom")
    {
        Lore = "The bees patch the old tree with wax, crack by crack. The flowers are how the land pays them.",
        Sky = 0xB3D9F2,
        MapColour = 0xD97FB6,
        MapAngle = 165f,
        DungeonEntrance = "zone:dungeon_entrance_blossom",
        Lush = "core:spring_lush",
        Outcrops = ["zone:cliff_rock", "zone:rock_pillar"],
        Shrubs = ["zone:shrub"],
        Undergrowth = ["zone:grass_tuft", "zone:grass_tuft", "zone:daisies"],
        Shore = ["zone:reeds"],
        Blooms = ["zone:poppies", "zone:daisies", "zone:bluebells", "zone:buttercups", "zone:lavender"],
        BloomThreshold = 0.34f,
        BloomDrifts = true,
        BloomCrop = "zone:crop_wildflowers",
        GladeScale = 1.35f,
        CorridorScale = 1.9f,
        Ponds = 3,
        BankEarth = 12,
        Woods = 0.15f,
        Hilltop = "zone:hive_tree",
        HillMetres = 2.5f,
    };

    /// <summary>
    /// With Woods at 2.5 this is the densest zone, and it is the only one that names a RingCrop.
    /// Its fog of 0.0045 becomes 0.0063 at level 3.
    /// </summary>
    public static readonly ZoneBiome Wildwood = new(ZoneTier.Wildwood, "Wildwood", "the Elderheart, a giant ancient tree on a mossy rise, its roots sloping out over the ground",
        "core:moss_grass", "core:dirt", "core:rock", "core:stone_brick", "core:trail", "core:water", true,
        ["zone:dark_oak", "zone:pine_tall", "zone:dark_oak_round", "zone:pine", "zone:dark_oak_tall"],
        ["zone:moss_boulder"], ["zone:bush", "zone:mushrooms"],
        "zone:meadow_arch", "zone:meadow_overhang", "zone:meadow_cave", "zone:portal_wildwood")
    {
        Lore = "The Binders set a post of green wood, and it grew. The whole forest is one tree's way of holding on.",
        Sky = 0x9CBFA8,
        Fog = 0.0045f,
        MapColour = 0x2F7A3A,
        MapAngle = 95f,
        DungeonEntrance = "zone:dungeon_entrance_wildwood",
        Lush = "core:moss_lush",
        Outcrops = ["zone:cliff_rock", "zone:rock_pillar"],
        Shrubs = ["zone:shrub"],
        Undergrowth = ["zone:fern", "zone:fern", "zone:fern", "zone:grass_tuft", "zone:mushrooms"],
        Deadwood = ["zone:fallen_log", "zone:stump", "zone:fallen_log"],
        Shore = ["zone:reeds"],
        Blooms = ["zone:bluebells", "zone:fern"],
        BloomThreshold = 0.42f,
        BloomDrifts = true,
        GladeScale = 1.05f,
        CorridorScale = 1.4f,
        Ponds = 2,
        Woods = 2.5f,
        FloorPatches = 0.4f,
        RingCrop = "zone:crop_mushrooms",
        Hilltop = "zone:elderheart",
        HillMetres = 1f,
    };

    /// <summary>
    /// This zone has the highest base fog (0.007), the most ponds (8) and the largest PondScale
    /// (1.5). Its BankEarth of 8 lies between the default and 12.
    /// </summary>
    public static readonly ZoneBiome Mirefen = new(ZoneTier.Mirefen, "Mirefen", "the Fenwatch, an old stilt house on a hummock in the bog",
        "core:bog_grass", "core:peat", "core:rock", "core:stone_brick", "core:bog_trail", "core:bog_water", true,
        ["zone:willow", "zone:willow_leaning", "zone:willow", "zone:bog_snag", "zone:bog_snag_forked"],
        ["zone:moss_boulder"], ["zone:bush", "zone:reeds"],
        "zone:meadow_arch", "zone:meadow_overhang", "zone:meadow_cave", "zone:portal_mirefen")
    {
        Lore = "The anchor sank here, and the land is following it down. Someone still lights the lamps in the Fenwatch.",
        Sky = 0x8A968A,
        Fog = 0.007f,
        MapColour = 0x5E7A5A,
        MapAngle = 15f,
        DungeonEntrance = "zone:dungeon_entrance_mirefen",
        Lush = "core:bog_lush",
        ForestFloor = "core:mud",
        Gravel = "core:mud",
        Outcrops = ["zone:cliff_rock", "zone:rock_pillar"],
        Shrubs = ["zone:shrub"],
        Undergrowth = ["zone:grass_tuft", "zone:grass_tuft", "zone:reeds", "zone:fern"],
        Deadwood = ["zone:fallen_log", "zone:stump", "zone:fallen_log"],
        Shore = ["zone:reeds", "zone:lily_pads", "zone:reeds", "zone:lily_pads"],
        Blooms = ["zone:reeds"],
        BloomThreshold = 0.46f,
        Marsh = 0.52f,
        MarshCrop = "zone:crop_cattails",
        GladeScale = 1.35f,
        CorridorScale = 1.6f,
        Ponds = 8,
        PondScale = 1.5f,
        BankEarth = 8,
        FloorPatches = 0.2f,
        Streams = 2,
        Bridge = "zone:boardwalk",
        Hilltop = "zone:fenwatch",
        HillMetres = 0.5f,
    };

    /// <summary>
    /// At 348 its MapAngle is the largest of the twelve. Its eight Trees entries hold jungle_tree
    /// and kapok twice each.
    /// </summary>
    public static readonly ZoneBiome VerdantTangle = new(ZoneTier.VerdantTangle, "Verdant Tangle", "the Sunstep Temple, a stepped temple of the old ruins, overgrown, on a rise in the jungle",
        "core:jungle_grass", "core:laterite", "core:rock", "core:stone_brick", "core:jungle_trail", "core:jungle_water", true,
        ["zone:jungle_tree", "zone:kapok", "zone:palm", "zone:strangler_fig", "zone:banana", "zone:jungle_tree", "zone:twin_palm", "zone:kapok"],
        ["zone:moss_boulder"], ["zone:elephant_ear", "zone:bush"],
        "zone:meadow_arch", "zone:meadow_overhang", "zone:meadow_cave", "zone:portal_tangle")
    {
        Lore = "The law was carved here in jade, for all to read. The jungle has been covering it up ever since.",
        Sky = 0xA8C4A0,
        Fog = 0.005f,
        MapColour = 0x2E8A3A,
        MapAngle = 348f,
        DungeonEntrance = "zone:dungeon_entrance_tangle",
        Lush = "core:jungle_lush",
        ForestFloor = "core:jungle_litter",
        Gravel = "core:laterite",
        Outcrops = ["zone:cliff_rock", "zone:rock_pillar"],
        Shrubs = ["zone:shrub"],
        Undergrowth = ["zone:fern", "zone:fern", "zone:elephant_ear", "zone:grass_tuft"],
        Deadwood = ["zone:ruin_pillar", "zone:fallen_log", "zone:ruin_pillar"],
        Shore = ["zone:reeds", "zone:elephant_ear"],
        Blooms = ["zone:heliconia", "zone:fern"],
        BloomThreshold = 0.44f,
        BloomDrifts = true,
        GladeScale = 1.1f,
        CorridorScale = 1.4f,
        Ponds = 3,
        Woods = 2.3f,
        FloorPatches = 0.35f,
        Streams = 2,
        Bridge = "zone:rope_bridge",
        GroveCrop = "zone:crop_bamboo",
        Hilltop = "zone:sunstep_temple",
        HillMetres = 0.75f,
    };

    /// <summary>
    /// Its arch, overhang, cave and portal ids are its own rather than the shared meadow ones. Its
    /// BankEarth of 3 is the thinnest, together with Glimmerdeep's.
    /// </summary>
    public static readonly ZoneBiome Rimefrost = new(ZoneTier.Rimefrost, "Rimefrost Peaks", "the Frostfang, a spire of glacier ice on a rise among the peaks",
        "core:snow", "core:frozen_soil", "core:rock", "core:slate", "core:snow_trail", "core:ice", true,
        ["zone:snow_pine", "zone:snow_pine_tall", "zone:snow_pine", "zone:snow_pine_short", "zone:frost_snag", "zone:frost_snag_forked"],
        ["zone:snow_boulder"], ["zone:snow_shrub", "zone:frost_tuft"],
        "zone:arch_rimefrost", "zone:overhang_rimefrost", "zone:cave_rimefrost", "zone:portal_rimefrost")
    {
        Lore = "The Binders froze this anchor to keep it still. An expedition camps at its foot, and its fire is always warm.",
        Sky = 0xC8D8E6,
        Fog = 0.0032f,
        MapColour = 0xBCD8EA,
        MapAngle = 205f,
        DungeonEntrance = "zone:dungeon_entrance_rimefrost",
        Lush = "core:deep_snow",
        ForestFloor = "core:frozen_ground",
        MossRock = "core:snow",
        Outcrops = ["zone:rime_cliff_rock", "zone:rime_rock_pillar"],
        Shrubs = ["zone:frost_shrub"],
        Undergrowth = ["zone:frost_tuft", "zone:frost_tuft", "zone:snow_drift", "zone:snow_shrub"],
        Deadwood = ["zone:snow_log", "zone:snow_boulder"],
        Shore = ["zone:frost_tuft", "zone:snow_drift"],
        Blooms = ["zone:snow_drift"],
        BloomThreshold = 0.58f,
        GroveCrop = "zone:crop_winterberries",
        GladeScale = 1.2f,
        CorridorScale = 1.6f,
        Terraces = 3,
        TerraceMetres = 2.2f,
        MesaMetres = 5f,
        Ponds = 4,
        PondScale = 1.3f,
        BankEarth = 3,
        FloorPatches = 0.12f,
        SpikeFields = ["zone:ice_spire", "zone:ice_shard"],
        Hilltop = "zone:frostfang",
        HillMetres = 1.5f,
    };

    /// <summary>
    /// Its mesa of 7 is the tallest set by any zone. It also sets Strata, and its Special is a glow
    /// pool, which Palette resolves like any other material.
    /// </summary>
    public static readonly ZoneBiome Glimmerdeep = new(ZoneTier.Glimmerdeep, "Glimmerdeep", "the Heartgeode, a great geode split open on a rise, lined with glowing amethyst",
        "core:cave_floor", "core:cave_soil", "core:deep_rock", "core:amethyst_band", "core:cave_trail", "core:glow_pool", true,
        ["zone:stalagmite", "zone:amethyst_column", "zone:stalagmite_tall"],
        ["zone:cave_boulder"], ["zone:cave_tuft", "zone:crystal_tuft"],
        "zone:arch_glimmer", "zone:overhang_glimmer", "zone:cave_glimmer", "zone:portal_glimmer")
    {
        Lore = "When the Heartgeode cracked, its light ran into the walls. Every crystal down here hums the same note.",
        Sky = 0x18142C,
        Fog = 0.0055f,
        MapColour = 0x7A5AC8,
        MapAngle = 232f,
        DungeonEntrance = "zone:dungeon_entrance_glimmer",
        Lush = "core:cave_moss",
        ForestFloor = "core:cave_gravel",
        Gravel = "core:cave_gravel",
        RockDark = "core:basalt",
        RockLight = "core:deep_rock_light",
        MossRock = "core:cave_moss",
        Outcrops = ["zone:glimmer_cliff_rock", "zone:glimmer_rock_pillar"],
        Shrubs = ["zone:cave_shrub"],
        Undergrowth = ["zone:cave_tuft", "zone:cave_tuft", "zone:crystal_tuft"],
        Deadwood = ["zone:cave_boulder", "zone:crystal_cluster"],
        Shore = ["zone:crystal_tuft", "zone:cave_tuft"],
        Blooms = ["zone:cave_tuft", "zone:crystal_tuft"],
        BloomCrop = "zone:crop_glowbells",
        BloomThreshold = 0.56f,
        BloomDrifts = true,
        GladeScale = 1.2f,
        CorridorScale = 1.5f,
        Terraces = 2,
        TerraceMetres = 2f,
        MesaMetres = 7f,
        Strata = true,
        Ponds = 3,
        PondScale = 1.2f,
        BankEarth = 3,
        Woods = 0.7f,
        FloorPatches = 0.25f,
        SpikeFields = ["zone:glimmer_spire", "zone:crystal_cluster"],
        Hilltop = "zone:heartgeode",
        HillMetres = 1.25f,
    };

    /// <summary>
    /// Isles is set while Islet keeps its default, and LandmarkHasStones is true. Its Special,
    /// cloud, is guarded.
    /// </summary>
    public static readonly ZoneBiome Skyreach = new(ZoneTier.Skyreach, "Skyreach Isles", "the Anchorstone, a floating isle chained down over a hill, a waterfall spilling from its edge",
        "core:sky_grass", "core:dirt", "core:sky_rock", "core:sky_rock_band", "core:trail", "core:cloud", true,
        ["zone:wind_pine", "zone:oak", "zone:wind_pine_forked", "zone:oak_round"],
        ["zone:sky_boulder"], ["zone:bush", "zone:flowers"],
        "zone:meadow_arch", "zone:meadow_overhang", "zone:meadow_cave", "zone:portal_sky")
    {
        Lore = "The ground let go, and the chains did not. When the bell on the Anchorstone rings by itself, the isles have moved.",
        Sky = 0x9CCFF2,
        Fog = 0.005f,
        MapColour = 0x8EC8F0,
        MapAngle = 128f,
        DungeonEntrance = "zone:dungeon_entrance_sky",
        Lush = "core:sky_lush",
        RockDark = "core:sky_rock_dark",
        RockLight = "core:sky_rock_light",
        MossRock = "core:sky_grass",
        Outcrops = ["zone:sky_cliff_rock", "zone:sky_rock_pillar"],
        Shrubs = ["zone:sky_shrub"],
        Undergrowth = ["zone:grass_tuft", "zone:grass_tuft", "zone:daisies", "zone:flowers"],
        Deadwood = ["zone:sky_boulder", "zone:fallen_log"],
        Blooms = ["zone:daisies", "zone:bluebells", "zone:grass_tuft"],
        BloomThreshold = 0.5f,
        BloomDrifts = true,
        GladeScale = 1.25f,
        CorridorScale = 1.3f,
        Terraces = 3,
        TerraceMetres = 2.5f,
        Strata = true,
        BankEarth = 12,
        Woods = 0.6f,
        Isles = true,
        SpecialGuarded = true,
        GroveCrop = "zone:crop_cloudcotton",
        Hilltop = "zone:anchorstone",
        LandmarkHasStones = true,
        HillMetres = 1.5f,
    };

    /// <summary>
    /// This is the only zone with Isles that replaces Islet. It sets BankEarth to 6, and its
    /// SpikeFields hold only obsidian, which it also lists in Rocks and Deadwood.
    /// </summary>
    public static readonly ZoneBiome Hollow = new(ZoneTier.Hollow, "The Hollow", "the Riven Spire, a great spire of dark rock split in two, its upper half floating over a dim violet core",
        "core:hollow_ash", "core:basalt", "core:hollow_rock", "core:hollow_rock_band", "core:charcoal", "core:void", true,
        ["zone:hollow_tree", "zone:hollow_tree_bent"],
        ["zone:hollow_boulder", "zone:obsidian"], ["zone:hollow_shrub"],
        "zone:arch_hollow", "zone:overhang_hollow", "zone:cave_hollow", "zone:portal_hollow")
    {
        Lore = "Here the world tore first. Half the spire still floats where it stood, as if nobody had told it.",
        Sky = 0x2E2440,
        Fog = 0.006f,
        MapColour = 0x8E6ACC,
        MapAngle = 32f,
        DungeonEntrance = "zone:dungeon_entrance_hollow",
        Lush = "core:hollow_lush",
        ForestFloor = "core:cinders",
        Gravel = "core:charcoal",
        RockDark = "core:obsidian",
        RockLight = "core:hollow_rock_light",
        MossRock = "core:hollow_ash",
        Outcrops = ["zone:hollow_cliff_rock", "zone:hollow_rock_pillar"],
        Shrubs = ["zone:hollow_shrub"],
        Deadwood = ["zone:hollow_boulder", "zone:obsidian"],
        Blooms = ["zone:hollow_tuft"],
        BloomCrop = "zone:crop_duskthistle",
        BloomThreshold = 0.54f,
        BloomDrifts = true,
        GladeScale = 1.2f,
        CorridorScale = 1.3f,
        Terraces = 2,
        TerraceMetres = 2.5f,
        Strata = true,
        BankEarth = 6,
        Woods = 0.45f,
        Isles = true,
        Islet = "zone:hollow_shard",
        SpecialGuarded = true,
        SpikeFields = ["zone:obsidian"],
        Hilltop = "zone:riven_spire",
        LandmarkHasStones = true,
        HillMetres = 1.5f,
    };

    /// <summary>The biome of a zone tier.</summary>
    public static ZoneBiome Of(ZoneTier tier) => tier switch
    {
        ZoneTier.Meadow => Meadow,
        ZoneTier.Canyon => Canyon,
        ZoneTier.Volcanic => Volcanic,
        ZoneTier.Fields => Fields,
        ZoneTier.Blossom => Blossom,
        ZoneTier.Wildwood => Wildwood,
        ZoneTier.Mirefen => Mirefen,
        ZoneTier.VerdantTangle => VerdantTangle,
        ZoneTier.Rimefrost => Rimefrost,
        ZoneTier.Glimmerdeep => Glimmerdeep,
        ZoneTier.Skyreach => Skyreach,
        ZoneTier.Hollow => Hollow,
        _ => throw new ArgumentOutOfRangeException(nameof(tier), tier, "Zone tiers are 1 to 12."),
    };

    /// <summary>Resolves every material this biome names; a missing one is an error.</summary>
    public ZonePalette Palette(MaterialRegistry materials)
    {
        // This check has to run first. The local Get calls TryGet on materials, so a null registry
        // would otherwise fail there with a NullReferenceException instead of a clear argument
        // error.
        ArgumentNullException.ThrowIfNull(materials);
        // The six constructor arguments are resolved first and the initializer's names after them,
        // in the order written. The first unregistered name throws, and no palette is returned.
        // BankEarth and Strata are copied unchanged, and Furrow falls back to Special before it is
        // looked up.
        return new ZonePalette(Get(Top), Get(Soil), Get(Rock), Get(RockBand), Get(Trail), Get(Special))
        {
            Lush = Get(Lush),
            ForestFloor = Get(ForestFloor),
            Gravel = Get(Gravel),
            RockDark = Get(RockDark),
            RockLight = Get(RockLight),
            MossRock = Get(MossRock),
            BankEarth = BankEarth,
            Strata = Strata,
            Furrow = Get(Furrow ?? Special),
        };

        // This local function captures the materials parameter. It returns the id TryGet finds, or
        // throws InvalidOperationException with the missing name in its message, so every material
        // use in Palette fails the same way.
        MaterialId Get(string id) =>
            materials.TryGet(id, out MaterialId material)
                ? material
                : throw new InvalidOperationException("The zone needs the material '" + id + "'.");
    }
}
