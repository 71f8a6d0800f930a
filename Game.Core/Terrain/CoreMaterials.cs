/*
 * Declares the built-in material ids as namespaced string constants, registers each of them with a
 * colour in a fresh MaterialRegistry, and fixes the ordered subset that model voxels use. Colours
 * are packed words: most are written as 0xRRGGBB and packed by Rgb, and a few go through Glowing,
 * which marks them emissive with an alpha of GlowAlpha instead of full opacity. ModelMaterials
 * only names ids, so its entries rely on CreateRegistry for their colours; all thirty of them are
 * registered there.
 */
namespace Game.Core.Terrain;

using System.Collections.Generic;

/// <summary>
/// Names the materials the core contracts themselves rely on (the starting-tool
/// model baselines and the content-pack validator's built-in list). A world and its mod
/// packs are otherwise free to define any vocabulary they want.
/// </summary>
public static class CoreMaterials
{
  /// <summary>
  /// The string, not the field name, is the id handed to the registry, so renaming a field leaves
  /// the id alone while editing a string changes the id every user of the constant looks up; all
  /// ids here share the core: prefix.
  /// </summary>
  public const string Grass = "core:grass";
  public const string Dirt = "core:dirt";
  public const string Rock = "core:rock";
  public const string Sand = "core:sand";
  public const string Steel = "core:steel";
  public const string DarkSteel = "core:dark_steel";
  public const string Gold = "core:gold";
  public const string Leather = "core:leather";
  public const string Planks = "core:planks";
  public const string DarkWood = "core:dark_wood";
  public const string Bark = "core:bark";
  public const string Leaves = "core:leaves";
  public const string DarkLeaves = "core:dark_leaves";
  public const string StoneBrick = "core:stone_brick";
  public const string Cobble = "core:cobble";
  public const string RoofRed = "core:roof_red";
  public const string ClothBlue = "core:cloth_blue";
  public const string ClothWhite = "core:cloth_white";
  public const string Charcoal = "core:charcoal";
  public const string Water = "core:water";
  public const string Glow = "core:glow";
  public const string Pink = "core:pink";
  public const string Purple = "core:purple";
  public const string Orange = "core:orange";
  public const string Trail = "core:trail";

  // Zone biome materials.
  public const string DryGrass = "core:dry_grass";
  public const string Clay = "core:clay";
  public const string Sandstone = "core:sandstone";
  public const string Ash = "core:ash";
  public const string Basalt = "core:basalt";
  public const string Lava = "core:lava";
  /// <summary>
  /// Copper through Teal are also the last ten entries of ModelMaterials, at indices 20 to 29, so
  /// their order in that list, not here, fixes their voxel bytes.
  /// </summary>
  public const string Copper = "core:copper";
  public const string Crystal = "core:crystal";
  public const string Obsidian = "core:obsidian";
  public const string Sulfur = "core:sulfur";
  public const string Straw = "core:straw";
  public const string LightLeaves = "core:light_leaves";
  public const string Starmetal = "core:starmetal";
  public const string Moss = "core:moss";
  public const string Slate = "core:slate";
  public const string Teal = "core:teal";
  public const string LushGrass = "core:lush_grass";
  public const string ForestFloor = "core:forest_floor";
  public const string Gravel = "core:gravel";

  // The ground vocabularies of the stone family.
  public const string RockDark = "core:rock_dark";
  /// <summary>
  /// The stone-family shades pair a base id with darker and lighter variants, but each is a
  /// separate id with its own colour, and nothing in this class links a variant to its base.
  /// </summary>
  public const string RockLight = "core:rock_light";
  public const string MossRock = "core:moss_rock";
  public const string SandstoneDark = "core:sandstone_dark";
  public const string SandstoneLight = "core:sandstone_light";
  public const string DustyGround = "core:dusty_ground";
  public const string BasaltLight = "core:basalt_light";
  public const string Cinders = "core:cinders";
  public const string PaleAsh = "core:pale_ash";

  // The per-biome ground vocabulary: each world's ground family names all its shades — summer,
  // spring, moss, bog and jungle.
  public const string SummerGrass = "core:summer_grass";
  /// <summary>
  /// The families share a naming pattern of grass, lush, trail and water shades, yet the registry
  /// treats every name as independent; a new shade gets a colour from this class only if it gets
  /// both a constant and a Register call.
  /// </summary>
  public const string SummerLush = "core:summer_lush";
  public const string TilledSoil = "core:tilled_soil";
  public const string SpringGrass = "core:spring_grass";
  public const string SpringLush = "core:spring_lush";
  public const string MossGrass = "core:moss_grass";
  public const string MossLush = "core:moss_lush";
  public const string BogGrass = "core:bog_grass";
  public const string BogLush = "core:bog_lush";
  public const string Mud = "core:mud";
  public const string Peat = "core:peat";
  public const string BogTrail = "core:bog_trail";
  public const string BogWater = "core:bog_water";
  public const string JungleGrass = "core:jungle_grass";
  public const string JungleLush = "core:jungle_lush";
  public const string Laterite = "core:laterite";
  public const string JungleTrail = "core:jungle_trail";
  public const string JungleLitter = "core:jungle_litter";
  public const string JungleWater = "core:jungle_water";

  // The frost world's ground vocabulary.
  public const string Snow = "core:snow";
  public const string DeepSnow = "core:deep_snow";
  public const string FrozenSoil = "core:frozen_soil";
  public const string SnowTrail = "core:snow_trail";
  public const string FrozenGround = "core:frozen_ground";
  public const string Ice = "core:ice";

  // The cave world's ground vocabulary, and its water.
  public const string CaveFloor = "core:cave_floor";
  /// <summary>
  /// The sky ids below sit under this heading but are ordinary entries like the rest; grouping
  /// constants has no effect on lookup.
  /// </summary>
  public const string CaveMoss = "core:cave_moss";
  public const string CaveSoil = "core:cave_soil";
  public const string DeepRock = "core:deep_rock";
  public const string DeepRockLight = "core:deep_rock_light";
  public const string AmethystBand = "core:amethyst_band";
  public const string CaveTrail = "core:cave_trail";
  public const string CaveGravel = "core:cave_gravel";
  public const string GlowPool = "core:glow_pool";
  public const string SkyGrass = "core:sky_grass";
  public const string SkyLush = "core:sky_lush";
  public const string SkyRock = "core:sky_rock";
  public const string SkyRockDark = "core:sky_rock_dark";
  public const string SkyRockLight = "core:sky_rock_light";
  public const string SkyRockBand = "core:sky_rock_band";
  public const string Cloud = "core:cloud";

  // The hollow world's ground vocabulary.
  public const string HollowAsh = "core:hollow_ash";
  public const string HollowLush = "core:hollow_lush";
  public const string HollowRock = "core:hollow_rock";
  public const string HollowRockLight = "core:hollow_rock_light";
  public const string HollowRockBand = "core:hollow_rock_band";
  public const string Void = "core:void";

  /// <summary>
  /// The alpha that marks an emissive material.
  /// </summary>
  public const byte GlowAlpha = 254;

  /// <summary>
  /// Builds a new registry on every call, so each caller gets its own instance and can add more
  /// materials without touching another caller's; there is one Register call per constant, in
  /// declaration order, with no id repeated.
  /// </summary>
  public static MaterialRegistry CreateRegistry()
  {
    var materials = new MaterialRegistry();
    // The first four colours are written directly as packed words rather than through Rgb, so
    // their digits are already in packed byte order with 0xFF on top, as Rgb would set; rewriting
    // one in Rgb form means reversing its three low bytes.
    materials.Register(new MaterialDefinition(Grass, 0xFF4CB06A));
    materials.Register(new MaterialDefinition(Dirt, 0xFF44628B));
    materials.Register(new MaterialDefinition(Rock, 0xFF918D8A));
    materials.Register(new MaterialDefinition(Sand, 0xFFA0D3E3));
    // Rgb moves the low byte up to bits 16 to 23, keeps the middle byte, moves bits 16 to 23 down
    // to the low byte and sets the top byte to 0xFF; 0x112233 becomes 0xFF332211, and any input
    // bits above the 24 colour bits are masked off.
    materials.Register(new MaterialDefinition(Steel, Rgb(0xD5DAE1)));
    materials.Register(new MaterialDefinition(DarkSteel, Rgb(0x5E6878)));
    materials.Register(new MaterialDefinition(Gold, Rgb(0xE8B33A)));
    materials.Register(new MaterialDefinition(Leather, Rgb(0x7A4A2A)));
    materials.Register(new MaterialDefinition(Planks, Rgb(0xC98A4B)));
    materials.Register(new MaterialDefinition(DarkWood, Rgb(0x6B4226)));
    materials.Register(new MaterialDefinition(Bark, Rgb(0x4B311E)));
    materials.Register(new MaterialDefinition(Leaves, Rgb(0x5DB847)));
    materials.Register(new MaterialDefinition(DarkLeaves, Rgb(0x3E8A37)));
    materials.Register(new MaterialDefinition(StoneBrick, Rgb(0xA3A7AD)));
    materials.Register(new MaterialDefinition(Cobble, Rgb(0x6F747A)));
    materials.Register(new MaterialDefinition(RoofRed, Rgb(0xC2412D)));
    materials.Register(new MaterialDefinition(ClothBlue, Rgb(0x2EA6D9)));
    materials.Register(new MaterialDefinition(ClothWhite, Rgb(0xEDEDE6)));
    materials.Register(new MaterialDefinition(Charcoal, Rgb(0x2E2F33)));
    materials.Register(new MaterialDefinition(Water, Rgb(0x3A8FD9)));
    // Glowing keeps Rgb's three colour bytes and replaces the top byte with GlowAlpha, so 0x112233
    // becomes 0xFE332211; because Rgb always writes 0xFF there, a top byte of 254 sets emissive
    // entries apart from every opaque one.
    materials.Register(new MaterialDefinition(Glow, Glowing(0xFFD966)));
    materials.Register(new MaterialDefinition(Pink, Rgb(0xE86FA3)));
    materials.Register(new MaterialDefinition(Purple, Rgb(0x8C5BD6)));
    materials.Register(new MaterialDefinition(Orange, Rgb(0xE8862E)));
    materials.Register(new MaterialDefinition(Trail, Rgb(0xC09A62)));
    materials.Register(new MaterialDefinition(DryGrass, Rgb(0xB9AE4E)));
    materials.Register(new MaterialDefinition(Clay, Rgb(0xB0553A)));
    materials.Register(new MaterialDefinition(Sandstone, Rgb(0xDB9256)));
    materials.Register(new MaterialDefinition(Ash, Rgb(0x857D76)));
    materials.Register(new MaterialDefinition(Basalt, Rgb(0x3D393B)));
    // Only Glow, Lava and GlowPool go through Glowing; every other colour in this table has 0xFF
    // as its top byte.
    materials.Register(new MaterialDefinition(Lava, Glowing(0xFF6A1F)));
    materials.Register(new MaterialDefinition(Copper, Rgb(0xE08A4A)));
    materials.Register(new MaterialDefinition(Crystal, Rgb(0x7FE7F2)));
    materials.Register(new MaterialDefinition(Obsidian, Rgb(0x2B2238)));
    materials.Register(new MaterialDefinition(Sulfur, Rgb(0xF2DC4A)));
    materials.Register(new MaterialDefinition(Straw, Rgb(0xE3C064)));
    materials.Register(new MaterialDefinition(LightLeaves, Rgb(0x9AD95E)));
    materials.Register(new MaterialDefinition(Starmetal, Rgb(0x9FB7FF)));
    materials.Register(new MaterialDefinition(Moss, Rgb(0x6E9A3A)));
    materials.Register(new MaterialDefinition(Slate, Rgb(0x4A5A6E)));
    materials.Register(new MaterialDefinition(Teal, Rgb(0x2DB3A6)));
    materials.Register(new MaterialDefinition(LushGrass, Rgb(0x3F8A35)));
    materials.Register(new MaterialDefinition(ForestFloor, Rgb(0x6E7A3A)));
    materials.Register(new MaterialDefinition(Gravel, Rgb(0x8F8B82)));
    materials.Register(new MaterialDefinition(RockDark, Rgb(0x5E6066)));
    materials.Register(new MaterialDefinition(RockLight, Rgb(0xB3AFA3)));
    materials.Register(new MaterialDefinition(MossRock, Rgb(0x5E7F3B)));
    materials.Register(new MaterialDefinition(SandstoneDark, Rgb(0xB8713F)));
    materials.Register(new MaterialDefinition(SandstoneLight, Rgb(0xE6AE72)));
    materials.Register(new MaterialDefinition(DustyGround, Rgb(0xA89A52)));
    materials.Register(new MaterialDefinition(BasaltLight, Rgb(0x58524F)));
    materials.Register(new MaterialDefinition(Cinders, Rgb(0x4A3F3B)));
    materials.Register(new MaterialDefinition(PaleAsh, Rgb(0xA8A29B)));
    materials.Register(new MaterialDefinition(SummerGrass, Rgb(0x9DBE4F)));
    materials.Register(new MaterialDefinition(SummerLush, Rgb(0x7EA63F)));
    materials.Register(new MaterialDefinition(TilledSoil, Rgb(0x6A4A2C)));
    materials.Register(new MaterialDefinition(SpringGrass, Rgb(0x84C95E)));
    materials.Register(new MaterialDefinition(SpringLush, Rgb(0x69B34C)));
    materials.Register(new MaterialDefinition(MossGrass, Rgb(0x427E36)));
    materials.Register(new MaterialDefinition(MossLush, Rgb(0x33692E)));
    materials.Register(new MaterialDefinition(BogGrass, Rgb(0x5E6B3A)));
    materials.Register(new MaterialDefinition(BogLush, Rgb(0x4E5A30)));
    materials.Register(new MaterialDefinition(Mud, Rgb(0x544636)));
    materials.Register(new MaterialDefinition(Peat, Rgb(0x3E3226)));
    materials.Register(new MaterialDefinition(BogTrail, Rgb(0x7A6648)));
    materials.Register(new MaterialDefinition(BogWater, Rgb(0x48685A)));
    materials.Register(new MaterialDefinition(JungleGrass, Rgb(0x4E9424)));
    materials.Register(new MaterialDefinition(JungleLush, Rgb(0x3A7A1C)));
    materials.Register(new MaterialDefinition(Laterite, Rgb(0x8A4E2E)));
    materials.Register(new MaterialDefinition(JungleTrail, Rgb(0xA8643A)));
    materials.Register(new MaterialDefinition(JungleLitter, Rgb(0x6A5A2A)));
    materials.Register(new MaterialDefinition(JungleWater, Rgb(0x3A8A76)));
    materials.Register(new MaterialDefinition(Snow, Rgb(0xDCE6EE)));
    materials.Register(new MaterialDefinition(DeepSnow, Rgb(0xEEF4F8)));
    materials.Register(new MaterialDefinition(FrozenSoil, Rgb(0x5E5650)));
    materials.Register(new MaterialDefinition(SnowTrail, Rgb(0xA8A49A)));
    materials.Register(new MaterialDefinition(FrozenGround, Rgb(0x7A7E74)));
    materials.Register(new MaterialDefinition(Ice, Rgb(0x74B2DE)));
    materials.Register(new MaterialDefinition(CaveFloor, Rgb(0x5E586E)));
    materials.Register(new MaterialDefinition(CaveMoss, Rgb(0x2E6A64)));
    materials.Register(new MaterialDefinition(CaveSoil, Rgb(0x3A3446)));
    materials.Register(new MaterialDefinition(DeepRock, Rgb(0x4C485A)));
    materials.Register(new MaterialDefinition(DeepRockLight, Rgb(0x6E6880)));
    materials.Register(new MaterialDefinition(AmethystBand, Rgb(0x5E4A86)));
    materials.Register(new MaterialDefinition(CaveTrail, Rgb(0x86808E)));
    materials.Register(new MaterialDefinition(CaveGravel, Rgb(0x45404F)));
    // The emissive flag does not depend on brightness: this dark colour still gets the GlowAlpha
    // top byte.
    materials.Register(new MaterialDefinition(GlowPool, Glowing(0x0C2A34)));
    materials.Register(new MaterialDefinition(SkyGrass, Rgb(0x6CBA48)));
    materials.Register(new MaterialDefinition(SkyLush, Rgb(0x8CCF5A)));
    materials.Register(new MaterialDefinition(SkyRock, Rgb(0xB0A898)));
    materials.Register(new MaterialDefinition(SkyRockDark, Rgb(0x8C8476)));
    materials.Register(new MaterialDefinition(SkyRockLight, Rgb(0xD0CABE)));
    materials.Register(new MaterialDefinition(SkyRockBand, Rgb(0x9E9282)));
    materials.Register(new MaterialDefinition(Cloud, Rgb(0xF2F6FA)));
    materials.Register(new MaterialDefinition(HollowAsh, Rgb(0x4A4352)));
    materials.Register(new MaterialDefinition(HollowLush, Rgb(0x5C5466)));
    materials.Register(new MaterialDefinition(HollowRock, Rgb(0x3E3846)));
    materials.Register(new MaterialDefinition(HollowRockLight, Rgb(0x5E5868)));
    materials.Register(new MaterialDefinition(HollowRockBand, Rgb(0x4A4254)));
    // The last registration; by this point each of the hundred constants above has exactly one
    // Register call.
    materials.Register(new MaterialDefinition(Void, Rgb(0x120A1C)));
    // ModelMaterials needs no registration of its own, because all thirty of its ids are
    // registered above; Steel sits at index 0 and Teal at 29, so inserting or reordering in that
    // list changes which material every existing voxel byte selects, while appending keeps earlier
    // bytes unchanged.
    return materials;
  }

  /// <summary>Converts an <c>0xRRGGBB</c> hex literal to packed ABGR.</summary>
  public static uint Rgb(uint rgb) => 0xFF00_0000u
    | ((rgb & 0xFF) << 16) | (rgb & 0xFF00) | ((rgb >> 16) & 0xFF);

  /// <summary>As <see cref="Rgb"/>, flagged as a light source.</summary>
  public static uint Glowing(uint rgb) => (Rgb(rgb) & 0x00FF_FFFFu) | ((uint)GlowAlpha << 24);

  /// <summary>
  /// The fixed, ordered material table every model voxel byte indexes into — a model's materials are
  /// engine-wide constants, NOT world content.
  /// </summary>
  public static readonly IReadOnlyList<string> ModelMaterials =
  [
    Steel, DarkSteel, Gold, Leather, Planks, DarkWood, Bark, Leaves, DarkLeaves,
    StoneBrick, Cobble, RoofRed, ClothBlue, ClothWhite, Charcoal, Water, Glow, Pink, Purple, Orange,
    Copper, Crystal, Obsidian, Sulfur, Straw, LightLeaves, Starmetal, Moss, Slate, Teal,
  ];
}
