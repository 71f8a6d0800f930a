/*
 * Checks the client's presentation helpers: HUD layout, text fitting, bars, motion curves, hit
 * feedback, particles, the camera rig, saved settings, chat, status chips, gear and progress
 * screens, and the audio mixer. Each test calls static helpers or small stateful objects with
 * hand-chosen inputs on a 1280 x 720 display. Text width is measured with a fake 10 pixels per
 * character, so the expected strings can be checked by counting characters. The settings test
 * writes real files to a fresh temp folder, which the finally block removes even when an assertion
 * fails.
 */
using System.Numerics;
using Game.Core.Audio;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Physics;
using Game.Core.Presentation;
using Game.Core.Progression;
using Game.Core.Protocol;
using Game.Core.Social;

namespace Game.Tests;

public class PresentationTests
{
    static readonly Vector2 Display = new(1280, 720);
    /// <summary>
    /// Every character counts 10 px, so a width of 80 allows eight characters.
    /// </summary>
    static float Width(string s) => s.Length * 10f;

    [Fact]
    public void PS1_hud_panels_sit_on_screen_without_covering_each_other()
    {
        UiRect[] hud =
        [
            HudLayout.HotbarRect(Display), HudLayout.XpBarRect(Display), HudLayout.HealthBarRect(Display),
            HudLayout.MinimapRect(Display), HudLayout.CountersRect(Display, 3, 120), HudLayout.ChatRect(Display, false, 0),
            HudLayout.ShortcutRect(Display, 4, 0), HudLayout.AbilitySlotRect(Display, 0),
        ];
        // Every HUD rectangle must lie inside the display, and no two may overlap. Each failure
        // message names the rectangles involved.
        foreach (var rect in hud) Assert.True(rect.Inside(Display), rect.ToString());
        for (int i = 0; i < hud.Length; i++)
            for (int j = i + 1; j < hud.Length; j++)
                Assert.False(hud[i].Overlaps(hud[j]), $"{hud[i]} {hud[j]}");
        // A 1920 x 1080 window gives scale 1.5, and 800 x 600 gives 0.5.
        Assert.Equal(1.5f, UiScale.For(1920, 1080));
        Assert.Equal(0.5f, UiScale.For(800, 600));
    }

    [Fact]
    public void Numbers_and_text_are_cut_to_fit()
    {
        // Values up to 9999 are printed as they are. 999,500 shows as "999k", not rounded up. A
        // million switches to "M", and negatives keep their sign.
        Assert.Equal(["9999", "12.3k", "999k", "1.0M", "-12.3k"],
            new long[] { 9_999, 12_345, 999_500, 1_000_000, -12_345 }.Select(CompactNumber.Of));
        // long.MinValue has no positive counterpart, yet the output must still start with a minus
        // sign.
        Assert.StartsWith("-", CompactNumber.Of(long.MinValue));

        // "Hello..." is exactly eight characters, or 80 px, including the dots.
        Assert.Equal("Hello...", TextFit.Ellipsize("Hello world", 80, Width));
        // At 20 px not even the three dots fit, so the result is empty.
        Assert.Equal("", TextFit.Ellipsize("Hello", 20, Width));
        // "abcdefghij" is wider than 80 px on its own, so it is cut into "abcdefgh" and "ij".
        Assert.Equal(["one two", "three", "abcdefgh", "ij"], TextFit.WrapWords("one two three abcdefghij", 80, Width));
        // Items are joined with commas. "Close, Quit" is 11 characters, exactly 110 px, so it
        // still fits on one line.
        Assert.Equal(["Open,", "Close, Quit"], TextFit.Wrap(["Open", "Close", "Quit"], 110, Width));
    }

    [Fact]
    public void Bars_shapes_and_labels_follow_their_rules()
    {
        var bar = new UiRect(Vector2.Zero, new Vector2(100, 10));
        // Five cells with 4 px gaps in 100 px are each (100 - 16) / 5 = 16.8 px wide. A fill of
        // 0.45 covers 2.25 cells, so there are three rectangles.
        var filled = CellBar.Filled(bar, 5, 4, 0.45f);
        Assert.Equal(3, filled.Length);
        // The third cell starts at 2 × 20.8 (cell plus gap), and a quarter of 16.8 of it is
        // filled.
        Assert.Equal(20.8f * 2 + 16.8f * 0.25f, filled[2].Max.X, 3);
        // Fraction(3, 0) has a zero denominator, and the bar must then show nothing.
        Assert.Empty(CellBar.Filled(bar, 5, 4, CellBar.Fraction(3, 0)));
        Assert.Throws<ArgumentOutOfRangeException>(() => CellBar.Cells(bar, 0, 1));

        var bands = StepShape.Bands(new UiRect(Vector2.Zero, new Vector2(40, 20)), StepShape.Window, 4);
        // A 40 x 20 window shape with step 4 gives five bands, whose heights add up to the full
        // 20.
        Assert.Equal(5, bands.Length);
        Assert.Equal(20f, bands.Sum(b => b.Size.Y));
        Assert.Single(StepShape.Bands(new UiRect(Vector2.Zero, new Vector2(4, 4)), 3, 4));
        Assert.Equal(2, StepShape.Clip(bands, 4, 12).Length);

        var chosen = CrowdLabels.Choose([
            (new(0, 0), new(50, 10), 30f), (new(10, 0), new(60, 10), 5f), (new(60, 0), new(90, 10), 26f), (new(200, 0), new(250, 10), 41f)]);
        // Label 0 overlaps label 1 and is dropped. Label 3 overlaps nothing but is still left out.
        // Label 2 is kept at alpha 0.675.
        Assert.Equal([(1, 1f), (2, 0.675f)], chosen.Select(c => (c.Index, MathF.Round(c.Alpha, 3))));
    }

    [Fact]
    public void Motion_trails_and_map_views_move_as_described()
    {
        var trail = new HealthTrail();
        Assert.Equal(1f, trail.Update(1f, 0));
        // Health drops to 0.4, but the trail holds at 1 while its hold time runs.
        Assert.Equal(1f, trail.Update(0.4f, 0.5));
        // From 1.3 s to 1.5 s the trail falls 0.3, a rate of 1.5 per second.
        Assert.Equal(0.7f, trail.Update(0.4f, 1.5), 3);   // the hold ran to 1.3 s
        // When health rises above the trail, the trail jumps straight to it.
        Assert.Equal(0.9f, trail.Update(0.9f, 1.6));

        // Halfway through, 1 - (1 - 0.5)³ = 0.875, which is a cubic ease-out.
        Assert.Equal(0.875f, UiMotion.EaseOut(0.08, 0.16), 3);
        // A count within a small step of its target lands on the target.
        Assert.Equal(100, UiMotion.Count(99.7, 100, 0.01));

        var viewport = new UiRect(Vector2.Zero, new Vector2(248, 148));
        var view = MapView.Fit(new UiRect(Vector2.Zero, new Vector2(100, 50)), viewport, 0.1f, 10);
        // The 100 x 50 map in a 248 x 148 viewport fits at zoom 2.
        Assert.Equal(2f, view.Zoom);
        var pointer = new Vector2(30, 40);
        var under = view.ToMap(pointer, viewport);
        // A step of 2 would pass the maximum, so the zoom stops at 3. The map point under the
        // pointer must stay put.
        var zoomed = view.ZoomedAt(pointer, viewport, 2, 0.1f, 3);
        Assert.Equal(3f, zoomed.Zoom);
        Assert.True(Vector2.Distance(under, zoomed.ToMap(pointer, viewport)) < 1e-3f);
    }

    [Fact]
    public void PS2_hits_merge_into_one_number_and_the_body_flashes()
    {
        var numbers = new DamageNumbers();
        numbers.Add(3, Vector3.Zero, 10, own: true, heavy: false, now: 0);
        numbers.Add(3, Vector3.Zero, 5, own: true, heavy: true, now: 0.1);
        numbers.Add(3, Vector3.Zero, 7, own: true, heavy: false, now: 0.3);
        numbers.Add(3, Vector3.Zero, 2, own: true, heavy: false, now: 0.3, critical: true);
        // Hits at 0 and 0.1 s merge into 15. The hit at 0.3 s is too late to merge, and the
        // critical hit is always shown on its own.
        Assert.Equal([15, 7, 2], numbers.Shown(0.3).Select(n => n.Amount));
        // At 0.1 s the merged number shows pop scale times heavy scale, since a heavy hit joined
        // it.
        Assert.Equal(DamageNumbers.PopScale * DamageNumbers.HeavyScale, numbers.Shown(0.1).First().Scale, 3);
        numbers.Update(1.05);
        // By 1.05 s the number first shown at 0 has expired, leaving the other two.
        Assert.Equal(2, numbers.Count);

        var body = new HitReaction();
        body.Hit(0, Vector3.UnitX, heavy: true, HitFeel.StopSeconds(light: true, kill: true));
        // The flash goes from white to red and then ends within 0.2 s.
        Assert.Equal((FlashStage.White, FlashStage.Red, FlashStage.None), (body.Flash(0.01), body.Flash(0.1), body.Flash(0.2)));
        Assert.True(body.Frozen(0.1));
        // While frozen, pose time stays at 0.
        Assert.Equal(0, body.PoseTime(0.1));
        Assert.False(body.Frozen(HitFeel.KillSeconds));
        Assert.NotEqual(Matrix4x4.Identity, body.Transform(Vector3.Zero, 0.2));
        // Two seconds after the hit the body's transform is back to identity.
        Assert.Equal(Matrix4x4.Identity, body.Transform(Vector3.Zero, 2));
    }

    [Fact]
    public void Particles_fall_rest_ride_their_character_and_expire()
    {
        // Rider ties the particles to character 4, so Carry can move them with it.
        var particles = new Particles { Rider = (4, Vector3.Zero) };
        particles.Burst(new Vector3(0, 1, 0), 0, Vector3.UnitY, 10, 2, 0.5f, 2, 0.1f, [1, 2], 1);
        Assert.Equal(10, particles.Count);
        for (int i = 0; i < 60; i++) particles.Update(1 / 60f);
        // After a second of falling, every particle rests with its centre at least half its size
        // above the ground.
        Assert.All(particles.Items.ToArray(), p => Assert.True(p.Position.Y >= p.Size / 2 - 1e-4f));

        particles.Burst(new Vector3(0, 5, 0), 0, Vector3.UnitY, 1, 0, 0, 2, 0.1f, [1], 0.01f);
        var before = particles.Items[^1].Position;
        particles.Carry(id => id == 4 ? new Vector3(1, 0, 0) : null);
        // Carry adds character 4's one-metre move to the particles it carries.
        Assert.Equal(before + Vector3.UnitX, particles.Items[^1].Position);

        for (int i = 0; i < 200; i++) particles.Update(1 / 60f);
        Assert.Equal(0, particles.Count);
        // With an empty list passed to Burst, no particles are made.
        particles.Burst(Vector3.Zero, 0, Vector3.UnitY, 5, 1, 0, 1, 0.1f, [], 1);
        Assert.Equal(0, particles.Count);
    }

    [Fact]
    public void Camera_dips_and_shakes_on_a_hard_landing_and_the_boom_eases_out()
    {
        var rig = new CameraRig();
        var feet = Vector3.Zero;
        rig.Follow(feet, new CharacterState(feet, new Vector3(0, -20, 0), false, 0), 0.016f);
        rig.Follow(feet, new CharacterState(feet, Vector3.Zero, true, 0), 0.016f);
        // Landing at 20 m/s downward raises trauma above 0.15, and the shake is then non-zero.
        Assert.True(rig.Trauma > 0.15f);
        Assert.NotEqual(default, rig.Shake(reduced: false));
        rig.Follow(feet, new CharacterState(feet, Vector3.Zero, true, 0), CameraRig.DipSeconds);
        // After DipSeconds the dip has reached its full tuned depth.
        Assert.Equal(CameraTuning.Current.LandingDipMetres, rig.Dip, 3);
        rig.Follow(feet, new CharacterState(feet, Vector3.Zero, true, 0), 1f);
        // A further second of calm ground decays trauma to 0.
        Assert.Equal(0f, rig.Trauma);

        Assert.Equal(1f, rig.Boom(1, 4));
        // With a whole second gone, the boom reaches the full wanted length of 4.
        Assert.Equal(4f, rig.Boom(4, 4));   // a whole second after the last frame
        rig.Follow(new Vector3(20, 0, 0), new CharacterState(feet, Vector3.Zero, true, 0), 0.016f);
        // Pivot returns the position passed to Follow, not the state's position.
        Assert.Equal(new Vector3(20, 0, 0), rig.Pivot(feet));
    }

    [Fact]
    public void PS3_settings_load_what_was_saved_and_clamp_bad_values()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        try
        {
            // A missing file yields the Default instance itself.
            Assert.Same(GameSettings.Default, GameSettings.Load(path));
            var saved = GameSettings.Default with
            {
                Audio = new AudioSettings(Master: 40),
                Controls = KeyBindings.Rebind(GameSettings.Default.Controls, InputAction.Jump, "F"),
            };
            saved = saved.WithQuickSlot(1, "bread");
            saved.Save(path);
            var loaded = GameSettings.Load(path);
            Assert.Equal(40, loaded.Audio.Master);
            // Quick slots always load as four entries, with empty ones as "".
            Assert.Equal(["", "bread", "", ""], loaded.QuickSlots);
            Assert.Equal("F", loaded.Controls.KeyOf(InputAction.Jump));
            // Only Jump was rebound; SetAbility keeps Space.
            Assert.Equal("Space", loaded.Controls.KeyOf(InputAction.SetAbility));

            File.WriteAllText(path, """
                {"video":{"mode":"Windowed","width":99999,"height":10,"fpsLimit":5,"renderDistance":-3},
                 "controls":{"keys":{"Jump":"W","Nonsense":"X","Ability":"Escape"},"mouseSensitivity":50},
                 "audio":{"master":150,"music":-5},"interface":null,"quickSlots":["a",null]}
                """);
            var bad = GameSettings.Load(path);
            // Out-of-range values are clamped to 7680 and 360 for size, 20 fps, and a render
            // distance of 0.
            Assert.Equal((7680, 360, 20, 0), (bad.Video.Width, bad.Video.Height, bad.Video.FpsLimit, bad.Video.RenderDistance));
            // Master volume is capped at 100, and music is raised to 0.
            Assert.Equal((100, 0), (bad.Audio.Master, bad.Audio.Music));
            Assert.Equal(5f, bad.Controls.MouseSensitivity);
            // A null interface section falls back to a scale of 1.
            Assert.Equal(1f, bad.Interface.UiScale);
            Assert.Equal(["a", "", "", ""], bad.QuickSlots);
            // The unknown "Nonsense" key is ignored. Jump keeps Space, because W belongs to
            // MoveForward, and Escape is refused for Ability, which stays on Q.
            Assert.Equal(("W", "Space", "Q"), (bad.Controls.KeyOf(InputAction.MoveForward), bad.Controls.KeyOf(InputAction.Jump), bad.Controls.KeyOf(InputAction.Ability)));

            File.WriteAllText(path, "{ not json");
            // Unreadable JSON also falls back to Default.
            Assert.Same(GameSettings.Default, GameSettings.Load(path));
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }

    [Fact]
    public void Rebinding_swaps_a_taken_key_and_refuses_reserved_ones()
    {
        var controls = new ControlSettings();
        var rebound = KeyBindings.Rebind(controls, InputAction.Interact, "space");
        // "space" matches Jump's Space regardless of case, so Jump takes Interact's old key, E.
        Assert.Equal(("space", "E"), (rebound.KeyOf(InputAction.Interact), rebound.KeyOf(InputAction.Jump)));
        // "3" and a blank key are refused, and the unchanged controls instance comes back.
        Assert.Same(controls, KeyBindings.Rebind(controls, InputAction.Jump, "3"));
        Assert.Same(controls, KeyBindings.Rebind(controls, InputAction.Jump, " "));
        // Setting the same item in the same slot twice clears the slot again.
        Assert.Equal(["", "", "", ""], GameSettings.Default.WithQuickSlot(0, "a").WithQuickSlot(0, "a").QuickSlots);
        // There are four quick slots, so index 4 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => GameSettings.Default.WithQuickSlot(4, "a"));
    }

    [Fact]
    public void PS4_chat_lines_parse_route_and_count_unread()
    {
        // A quoted name lets a whisper target contain a space.
        var whisper = ChatInput.Parse("/w \"Red Fox\" hi there", ChatChannel.Nearby, "", "");
        Assert.Equal(new ChatCommand(ChatChannel.Whisper, "Red Fox", "hi there"), whisper.Command);
        Assert.Equal(ChatChannel.Group, ChatInput.Parse("/g", ChatChannel.Nearby, "", "").Channel);
        // "/g" with no text only switches the channel and sends nothing.
        Assert.Null(ChatInput.Parse("/g", ChatChannel.Nearby, "", "").Command);
        Assert.NotNull(ChatInput.Parse("/dance", ChatChannel.Guild, "", "").Problem);
        // "/r" replies to the fourth argument, the last whisper sender, which is empty here.
        Assert.Equal("", ChatInput.Parse("/r hello", ChatChannel.Nearby, "bob", "").WhisperTo);

        var history = new ChatHistory();
        history.Add(new ChatLine(ChatChannel.Whisper, "carol", "Carol", "psst"), 0, read: false);
        history.Add(new ChatLine(ChatChannel.WhisperSent, "carol", "Carol", "yes?"), 1, read: false);
        history.Add(new ChatLine(ChatChannel.Nearby, "dan", "Dan", "hey"), 2, read: false);
        // Only the received whisper counts as unread. The sent whisper does not, and the Nearby
        // line gives 0.
        Assert.Equal((1, 0, "carol"), (history.Unread(ChatChannel.Whisper), history.Unread(ChatChannel.Nearby), history.LastWhisper));
        Assert.Equal("carol", ChatInput.Parse("/r ok", ChatChannel.Nearby, "", history.LastWhisper).Command!.Target);
        Assert.True(ChatHistory.ShowsOn(ChatChannel.Whisper, history.Lines[1].Line));
        history.Read(ChatChannel.WhisperSent);
        // Reading the WhisperSent tab also clears unread whispers.
        Assert.Equal(0, history.Unread(ChatChannel.Whisper));
        for (int i = 0; i < ChatHistory.Max; i++) history.Add(new ChatLine(ChatChannel.Group, "e", "E", $"{i}"), 3 + i, read: true);
        // Adding Max group lines to three earlier lines pushes the three oldest out, so "0" comes
        // first.
        Assert.Equal("0", history.Lines[0].Line.Text);

        Assert.Equal("Online as Ann (visitor)", ConnectionStatus.Describe(ConnectionState.Connected, CloseReason.None, "Ann", IslandRole.Visitor));
        Assert.StartsWith("Disconnected: ", ConnectionStatus.Describe(ConnectionState.Closed, CloseReason.ClientQuit, "Ann", IslandRole.Owner));
    }

    [Fact]
    public void Status_chips_name_each_status_and_hold_with_whole_seconds_left()
    {
        var now = DateTimeOffset.UnixEpoch;
        var statuses = new ClientStatuses();
        statuses.Apply(new StatusApplied(9, 1, 2.3f), now);
        statuses.Apply(new StatusApplied(9, 7, 5f), now);
        statuses.Hold(9, WeaponMod.Freeze, 2, 1f, now);
        ElementDef[] elements = [new("steel", "Steel", 0), new("fire", "Fire", 0) { Effect = ElementEffect.Burn }];
        // The fire status shows as Burning with 2.3 - 0.5 = 1.8 s left, rounded up to 2. Frozen
        // has 0.5 s left, shown as 1. The status with index 7 has no element and gets no chip.
        Assert.Equal([new StatusChip("Burning", 1, 2), new StatusChip("Frozen", 2, 1)],
            StatusChips.Statuses(statuses, 9, elements, now + TimeSpan.FromSeconds(0.5)));
        // After 3 s every shown status has run out.
        Assert.Empty(StatusChips.Statuses(statuses, 9, elements, now + TimeSpan.FromSeconds(3)));
    }

    // Two helmets of different main stats, a sword without a kit and a stack of wood.
    static (ContentRegistry Content, ItemId Helm, ItemId Cap, ItemId Sword) Gear()
    {
        // Only Health (100) and Defense (20) have base values, so a level-1 helmet gives +100 HP
        // or +20 DEF from its main stat.
        var stats = Enum.GetValues<StatKind>().Select(k => k switch
        {
            StatKind.Health => new StatDef(100, 0),
            StatKind.Defense => new StatDef(20, 0),
            _ => new StatDef(0, 0),
        }).ToArray();
        var content = new ContentRegistry { Progression = ProgressionRules.None with { Stats = stats } };
        var helm = content.AddItem(new ItemDef("t:helm", "Iron Helm", ItemKind.Gear, 1, new GearDef(20) { Slot = GearSlot.Helmet, MainStats = [StatKind.Health] }));
        var cap = content.AddItem(new ItemDef("t:cap", "Cloth Cap", ItemKind.Gear, 1, new GearDef(20) { Slot = GearSlot.Helmet, MainStats = [StatKind.Defense] }));
        var sword = content.AddItem(new ItemDef("t:sword", "Sword", ItemKind.Gear, 1, new GearDef(20) { Slot = GearSlot.Weapon }));
        content.AddItem(new ItemDef("t:wood", "Wood", ItemKind.Resource));
        return (content, helm, cap, sword);
    }

    [Fact]
    public void PS5_gear_screens_compare_list_and_sum_what_is_worn()
    {
        var (content, helm, cap, sword) = Gear();
        var worn = new GearItem(Guid.NewGuid(), cap, 1);
        var piece = new GearItem(Guid.NewGuid(), helm, 1);
        // Swapping the Defense cap for the Health helm gains 100 HP and loses 20 DEF. The loss is
        // marked as not better.
        Assert.Equal([new StatDifference("+100 HP", true), new StatDifference("-20 DEF", false)], GearComparison.Of(content, piece, worn));
        Assert.Empty(GearComparison.Of(content, worn, worn));
        Assert.Same(worn, GearComparison.Worn(content, helm, [piece, worn], null, new WornGear<Guid>(worn.Id, null, null, null, null)));
        Assert.Contains("+100 HP", GearTooltip.Lines(content, piece));
        Assert.Equal("Lv. 1/10 · Stage 1/1", GearTooltip.Progress(content, piece));

        // The helm stack with a count of 0 is left out, so the grid shows three entries, and only
        // the worn cap is equipped.
        var bag = new InventoryState([new(content.Item("t:wood"), 5, null), new(helm, 1, piece), new(helm, 0, null), new(cap, 1, worn)], 4);
        var entries = InventoryGrid.Entries(bag, null, new WornGear<Guid>(worn.Id, null, null, null, null));
        Assert.Equal([false, false, true], entries.Select(e => e.Equipped));
        // Three items need 18 slots and 19 need 24, while a limit of 9 caps the count at 9.
        Assert.Equal((18, 24, 9), (InventoryGrid.SlotCount(3), InventoryGrid.SlotCount(19), InventoryGrid.SlotCount(3, 9)));

        var sheet = CharacterSheet.Attributes(content, StatSheet.Base, null, [worn], []);
        var def = sheet.Vitals.Single(r => r.Label == "DEF");
        Assert.Contains(new StatSource("Helmet", "+20 DEF"), def.Sources);
        Assert.Equal(5, sheet.Elements.Count);

        Assert.Equal([UpgradeTab.Level, UpgradeTab.Ascend, UpgradeTab.Refine], GearUpgrade.Tabs(content, new GearItem(Guid.NewGuid(), sword, 1)));
        var spare = new GearItem(Guid.NewGuid(), helm, 5);
        var spareLow = spare with { Id = Guid.NewGuid(), Level = 2 };
        // Only copies of the same helm count, excluding the piece itself, ordered by level: 2
        // before 5.
        Assert.Equal([spareLow, spare], GearUpgrade.Duplicates([piece, spare, spareLow, worn], piece, id => id == worn.Id));
        // Fodder also takes the worn cap. It leaves out the sword, and is ordered by level.
        Assert.Equal([worn, spareLow, spare], GearUpgrade.Fodder(content, [piece, spare, spareLow, worn, new GearItem(Guid.NewGuid(), sword, 1)], piece, _ => false));

        Assert.Equal(("Chest x3", "[LMB] Place   [R] Rotate   [RMB] Cancel"), Prompt.ForBuild("Chest", 3, valid: true));
        Assert.Equal(("Moving Chest", "[R] Rotate   [RMB] Cancel"), Prompt.ForMove("Chest", valid: false));
    }

    [Fact]
    public void PS6_progress_sheet_lays_out_talents_and_announces_rises()
    {
        // Zero and 4000 fall back to plain digits.
        Assert.Equal(["XIV", "MCMXCIX", "0", "4000"], new[] { 14, 1999, 0, 4000 }.Select(ProgressSheet.Numeral));

        TalentNodeDef Node(string id, params string[] requires) =>
            new(id, id, TalentBranch.Combat, 3, [new StatAmount(StatKind.Attack, 2)], [new PerkAmount(TalentPerk.CombatXp, 5)], requires);
        var branch = new TalentBranchDef(TalentBranch.Combat, "Combat", [Node("a"), Node("b", "a"), Node("c", "a"), Node("d", "b", "c")]);
        var places = ProgressSheet.Layout(branch).ToDictionary(p => p.Node.Id, p => (p.Row, p.Column));
        Assert.Equal((0, 0f), places["a"]);
        // Nodes are placed in rows by depth. Siblings b and c are centred around column 0, and d,
        // which needs both, sits below at 0.
        Assert.Equal((1, -0.5f), places["b"]);
        Assert.Equal((1, 0.5f), places["c"]);
        Assert.Equal((2, 0f), places["d"]);
        // At rank 3, 2 ATK becomes +6 and 5% combat XP becomes +15%.
        Assert.Equal("+6 ATK, +15% combat XP", ProgressSheet.Effects(branch.Nodes[0], 3));

        var content = new ContentRegistry
        {
            Collections = new CollectionRules([new CollectionDef("t:wood", [10, 50], [new(), new()])], BestiaryRules.None),
            Talents = new TalentRules(1, 1, 1, 2, 0, [branch]),
        };
        content.AddItem(new ItemDef("t:wood", "Wood", ItemKind.Resource));
        var before = new ProgressParts(3, 1, 1, new Dictionary<string, long> { ["t:wood"] = 5 }, new Dictionary<string, long>());
        var after = before with { CombatLevel = 4, Collections = new Dictionary<string, long> { ["t:wood"] = 60 } };
        // Wood going from 5 to 60 passes both thresholds, 10 and 50, so it reaches tier II.
        Assert.Equal(["Wood collection II", "Character level 3", "New talent points: +1 General, +1 Combat"], ProgressSheet.Notices(content, before, after));
        // With Kills null, only the collection notice remains.
        Assert.Equal(["Wood collection II"], ProgressSheet.Notices(content, before, after with { Kills = null }));
        Assert.Equal(new TalentPoints(1, 0, 0, 0), ProgressSheet.Left(content.Talents, new Dictionary<string, int> { ["a"] = 3 }, new TalentPoints(2, 2, 0, 0)));
    }

    [Fact]
    public void AU1_mixer_sounds_while_an_effect_plays_and_falls_silent_after()
    {
        var mixer = new Mixer();
        var hit = new SoundBank().Effect(Sfx.Hit);
        var voice = mixer.Play(hit, AudioGroup.Effects);
        // The buffer is stereo and one frame longer than the sound, so the effect ends within a
        // single mix.
        var buffer = new float[(int)(hit.Seconds * Mixer.SampleRate) * 2 + 2];
        mixer.Mix(buffer);
        Assert.Contains(buffer, s => MathF.Abs(s) > 0.01f);
        // Samples must be audible but stay below full scale.
        Assert.All(buffer, s => Assert.True(MathF.Abs(s) < 1f));
        Assert.False(mixer.IsPlaying(voice));
        mixer.Mix(buffer);
        // Once the voice has finished, a second mix writes pure silence.
        Assert.All(buffer, s => Assert.Equal(0f, s));
    }

    [Fact]
    public void Mixer_loops_fades_mutes_pans_and_evicts_the_quietest()
    {
        var mixer = new Mixer();
        var buffer = new float[256];
        // A two-sample loop read three samples a frame wraps more than once in one step.
        var loop = mixer.Play(new Sound([0.5f, 0.5f]), AudioGroup.Music, pitch: 3, loop: true);
        mixer.Mix(buffer);
        Assert.True(mixer.IsPlaying(loop));
        Assert.Contains(buffer, s => s > 0.1f);

        mixer.SetVolumes(80, 0, 80, 80);
        mixer.Mix(buffer);
        // The second volume is set to 0 and mutes the music loop completely.
        Assert.All(buffer, s => Assert.Equal(0f, s));
        mixer.SetVolumes(100, 100, 100, 100);
        // A fade to 0 over zero seconds stops the loop at the next mix.
        mixer.Fade(loop, 0, 0);
        mixer.Mix(buffer);
        Assert.False(mixer.IsPlaying(loop));

        mixer.SetListener(Vector3.Zero, Vector3.UnitX);
        mixer.Play(new Sound([0.5f, 0.5f]), AudioGroup.Effects, at: new Vector3(5, 0, 0), loop: true);
        mixer.Mix(buffer);
        // With the listener set this way, a source at x = 5 plays more than three times louder in
        // the right sample than in the left.
        Assert.True(buffer[1] > buffer[0] * 3);
        mixer.StopAll();

        var quiet = mixer.Play(new Sound(new float[100]), AudioGroup.Effects, gain: 0.1f);
        // Fills every voice; the first one, at gain 0.1, is the quietest.
        for (int i = 1; i < Mixer.MaxVoices; i++) mixer.Play(new Sound(new float[100]), AudioGroup.Effects, loop: i > 1);
        Assert.NotEqual(0, mixer.Play(new Sound(new float[100]), AudioGroup.Effects));
        // A new sound when all voices are busy evicts the quietest voice and gets a non-zero id.
        Assert.False(mixer.IsPlaying(quiet));
        // An empty sound is not played and returns 0.
        Assert.Equal(0, mixer.Play(new Sound([]), AudioGroup.Effects));
    }
}
