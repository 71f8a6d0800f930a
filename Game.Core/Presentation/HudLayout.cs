/*
 * Turns a display size into rectangles and panels for every HUD item, keeping no state, so each
 * result is worked out again from the size alone. The layout stacks from the bottom up: the
 * experience bar sits on the bottom margin, the hotbar sits on it, and the health bar sits on the
 * hotbar. The health bar's top (ClusterTop) is the line that chat, toasts, the trade window and
 * cut-short panels stay above. The top-right corner holds the shortcut row, and the minimap and
 * windows start below its key labels at WindowTop. Side panels narrow on small displays, and
 * centred items are floored to whole units.
 */
using System.Numerics;

namespace Game.Core.Presentation;

/// <summary>
/// Where the HUD's items sit, worked by every presenter. One rectangle per
/// item, worked out from the display's size.
/// </summary>
public static class HudLayout
{
    /// <summary>
    /// How far from the screen's edges.
    /// </summary>
    public const float Margin = 16f;

    /// <summary>
    /// The square of one hotbar item.
    /// </summary>
    public const float SlotSize = 56f;
    /// <summary>The gap between two hotbar items.</summary>
    public const float SlotGap = 6f;

    /// <summary>
    /// One row of the HUD's text.
    /// </summary>
    public const float LineHeight = 26f;

    /// <summary>
    /// One line of the HUD's smaller text.
    /// </summary>
    public const float SmallLineHeight = 18f;

    /// <summary>
    /// The counters panel's width.
    /// </summary>
    public const float CounterWidth = 200f;

    /// <summary>One counter row's height.</summary>
    public const float CounterRowHeight = 40f;

    /// <summary>The counters panel's padding.</summary>
    public const float CounterPadding = 12f;

    /// <summary>A counter's swatch, width and height.</summary>
    public const float CounterSwatch = 24f;

    /// <summary>The gap between the panel above it and the prompt.</summary>
    public const float PromptGap = 24f;

    /// <summary>The gap between the prompt and the message.</summary>
    public const float MessageGap = 10f;

    /// <summary>A counter text's inset, of its row (the swatch's column).</summary>
    public const float CounterTextInset = 48f;

    /// <summary>The bag window's size.</summary>
    public const float InventoryWidth = 552f;

    /// <summary>The object window's width.</summary>
    public const float ObjectWindowWidth = 680f;

    /// <summary>The gap between two windows on a canvas' sides.</summary>
    public const float PanelGap = 16f;

    /// <summary>The hotbar's width.</summary>
    private const float HotbarWidth = 552f;

    /// <summary>
    /// The gap between the hotbar and the rows next to it.
    /// </summary>
    public const float ClusterGap = 8f;

    /// <summary>The collapsed shortcut row's square.</summary>
    public const float ShortcutSize = 40f;

    /// <summary>The collapsed shortcut row's gap between squares.</summary>
    public const float ShortcutGap = SlotGap + 2;

    /// <summary>
    /// How far a shortcut's key sits below its title's bottom edge.
    /// </summary>
    public const float ShortcutKeyDrop = SlotGap + 4;

    /// <summary>The collapsed shortcut row's bottom edge.</summary>
    public const float ShortcutBottom = Margin + ShortcutSize + ShortcutKeyDrop;

    /// <summary>
    /// The windows' top edge.
    /// </summary>
    public const float WindowTop = ShortcutBottom + ShortcutGap;

    /// <summary>The minimap's square.</summary>
    public const float MinimapSize = 184f;

    /// <summary>
    /// The health bar's height.
    /// </summary>
    public const float HealthBarHeight = 32f;

    /// <summary>
    /// How far above the bars the cluster stacks.
    /// </summary>
    public const float CombatGap = 16f;

    /// <summary>
    /// The experience bar's height.
    /// </summary>
    public const float XpBarHeight = 24f;

    /// <summary>One group member tile's width and height.</summary>
    public const float GroupMemberWidth = 186f;
    public const float GroupMemberHeight = 42f;
    /// <summary>The gap between two group member tiles.</summary>
    public const float GroupMemberGap = SlotGap;

    /// <summary>
    /// A chat toast's height.
    /// </summary>
    public const float ToastHeight = 36f;

    /// <summary>The gap between two stacked toasts.</summary>
    public const float ToastGap = 8f;

    /// <summary>The toast's widest size.</summary>
    public const float ToastMaxWidth = 420f;

    /// <summary>The chat panel's widest size.</summary>
    public const float ChatWidth = 400f;

    /// <summary>The closed and the opened chat panel's height.</summary>
    public const float ChatClosedHeight = 164f;
    public const float ChatOpenHeight = 290f;

    /// <summary>
    /// Halves each axis and floors, so centred items land on whole units; a 1921 by 1081 display
    /// gives (960, 540).
    /// </summary>
    public static Vector2 Centre(Vector2 display) =>
        new(float.Floor(display.X / 2f), float.Floor(display.Y / 2f));

    /// <summary>
    /// The hotbar's items' row, centred above the experience bar.
    /// </summary>
    public static UiRect HotbarRect(Vector2 display)
    {
        // Centred on the floored centre; on a 1920 by 1080 display the left edge is 960 - 276 =
        // 684.
        float left = Centre(display).X - HotbarWidth / 2f;
        // The hotbar's bottom is the experience bar's top less ClusterGap: 1040 - 8 = 1032 at 1080
        // high, so the hotbar spans 976 to 1032.
        float bottom = XpBarRect(display).Min.Y - ClusterGap;
        return new UiRect(new(left, bottom - SlotSize), new(left + HotbarWidth, bottom));
    }

    /// <summary>
    /// One quick slot's square, in a centred row of <paramref name="count"/>
    /// along the hotbar's top edge.
    /// </summary>
    public static UiRect QuickSlotRect(Vector2 display, int index, int count)
    {
        // The row's width is count squares plus the gaps between them; three slots give 168 + 12 =
        // 180, so at 1920 wide slot 0 starts at 960 - 90 = 870.
        float width = count * SlotSize + (count - 1) * SlotGap;
        // The square's top edge is the hotbar's top edge, and each further index steps one square
        // plus one gap to the right.
        Vector2 at = new(Centre(display).X - width / 2f + index * (SlotSize + SlotGap), HotbarRect(display).Min.Y);
        return new UiRect(at, at + new Vector2(SlotSize));
    }

    /// <summary>
    /// The counters panel's size: its rows, each text under its width, and
    /// the rows' own container.
    /// </summary>
    public static UiRect CountersRect(Vector2 display, int rows, float textWidth)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(rows);
        ArgumentOutOfRangeException.ThrowIfNegative(textWidth);

        // The display size plays no part; the width is the swatch column's inset, then the text
        // width rounded up, then the right padding, so text 101.2 gives 48 + 102 + 12 = 162.
        float width = CounterTextInset + float.Ceiling(textWidth) + CounterPadding;
        // No vertical padding is added, so zero rows give a zero-height panel at the margin
        // corner.
        float height = CounterRowHeight * rows;
        return new UiRect(new(Margin), new Vector2(Margin) + new Vector2(width, height));
    }

    /// <summary>
    /// The prompt's centred strip, just below the display's centre.
    /// </summary>
    public static UiRect PromptRect(Vector2 display, float width)
    {
        Vector2 centre = Centre(display);
        // The strip's top sits PromptGap below the centre, and the strip is two text lines (52)
        // tall.
        return Centred(centre.X, centre.Y + PromptGap, width, LineHeight * 2);
    }

    /// <summary>
    /// The status line's one row, centred along the top edge and kept clear
    /// of the corners.
    /// </summary>
    public static UiRect StatusRect(Vector2 display, float width)
    {
        // The room left is the display's width less a fixed 464, never negative, so a display
        // narrower than that gives a zero-width strip; at 1920 wide it allows up to 1456.
        float span = float.Max(0f, display.X - 464f);
        return Centred(Centre(display).X, Margin, float.Min(width, span), SmallLineHeight);
    }

    /// <summary>
    /// One shortcut row's square, the row ending at the top-right corner.
    /// </summary>
    public static UiRect ShortcutRect(Vector2 display, int count, int index)
    {
        // The row is laid out from its right end: with three shortcuts at 1920 wide, index 0
        // starts at 1920 - 16 - 120 - 16 = 1768 and index 2 starts at 1864, ending at 1904, one
        // margin from the edge.
        float left = display.X - Margin - count * ShortcutSize - (count - 1) * ShortcutGap + index * (ShortcutSize + ShortcutGap);
        return new UiRect(new(left, Margin), new(left + ShortcutSize, Margin + ShortcutSize));
    }

    /// <summary>
    /// The minimap's square, off the top-right corner.
    /// </summary>
    public static UiRect MinimapRect(Vector2 display)
    {
        float right = display.X - Margin;
        // WindowTop is 16 + 40 + 10 + 8 = 74, below the shortcut squares and the key labels
        // dropped under them, so the minimap stays clear of that row.
        float top = WindowTop;
        return new UiRect(new(right - MinimapSize, top), new(right, top + MinimapSize));
    }

    /// <summary>
    /// The health bar's row: the hotbar's width, just above it.
    /// </summary>
    public static UiRect HealthBarRect(Vector2 display)
    {
        UiRect hotbar = HotbarRect(display);
        // At 1080 high the hotbar's top is 976, so the bar spans 936 to 968; that top edge is what
        // ClusterTop returns.
        float bottom = hotbar.Min.Y - ClusterGap;
        return new UiRect(
            new(hotbar.Min.X, bottom - HealthBarHeight),
            new(hotbar.Max.X, bottom));
    }

    /// <summary>
    /// The top of the combat cluster (the health bar's).
    /// </summary>
    public static float ClusterTop(Vector2 display) => HealthBarRect(display).Min.Y;

    /// <summary>
    /// One ability slot's square, in a row to the hotbar's right.
    /// </summary>
    public static UiRect AbilitySlotRect(Vector2 display, int index)
    {
        UiRect hotbar = HotbarRect(display);
        // The row starts three slot gaps (18) past the hotbar's right edge, at 1236 + 18 = 1254
        // when the display is 1920 wide, and shares the hotbar's top edge.
        Vector2 at = new(hotbar.Max.X + SlotGap * 3 + index * (SlotSize + SlotGap), hotbar.Min.Y);
        return new UiRect(at, at + new Vector2(SlotSize, SlotSize));
    }

    /// <summary>
    /// The experience bar's row: the hotbar's width, along the canvas'
    /// bottom edge.
    /// </summary>
    public static UiRect XpBarRect(Vector2 display)
    {
        float left = Centre(display).X - HotbarWidth / 2f;
        // The bottom is 1080 - 16 = 1064 and the top 1040; HotbarRect reads this top, so the whole
        // cluster moves with the display's height.
        float bottom = display.Y - Margin;
        return new UiRect(new(left, bottom - XpBarHeight), new(left + HotbarWidth, bottom));
    }

    /// <summary>
    /// One group member tile, stacked below the counters.
    /// </summary>
    public static UiRect GroupMemberRect(Vector2 display, int counterRows, int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);

        // Only the counters' height matters, so zero is passed as the text width; two counter rows
        // and index 1 give a top of 16 + 80 + 12 + 48 = 156.
        float top = CountersRect(display, counterRows, 0).Max.Y
            + CounterPadding + index * (GroupMemberHeight + GroupMemberGap);
        return new UiRect(
            new(Margin, top),
            new(Margin + GroupMemberWidth, top + GroupMemberHeight));
    }

    /// <summary>
    /// A chat toast's rectangle, at the stack's <paramref name="index"/>:
    /// right-anchored above the combat cluster, each further one higher.
    /// </summary>
    public static UiRect ToastRect(Vector2 display, int index, float width)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);

        float left = display.X - Margin;
        // The width is held under the given width, ToastMaxWidth and 40% of the display's width
        // floored; at 1920 wide a 300-wide toast keeps its 300.
        float span = float.Min(float.Min(width, ToastMaxWidth), float.Floor(display.X * 0.4f));
        // Each further toast rises one height plus one gap (44); at 1080 high index 0 spans 890 to
        // 926 and index 1 spans 846 to 882.
        float bottom = ClusterTop(display) - ShortcutKeyDrop - index * (ToastHeight + ToastGap);
        return new UiRect(new(left - span, bottom - ToastHeight), new(left, bottom));
    }

    /// <summary>
    /// The chat panel's rectangle: left-anchored above the combat cluster,
    /// taller when open, never above <paramref name="top"/> or the margin.
    /// </summary>
    public static UiRect ChatRect(Vector2 display, bool open, float top)
    {
        // Uses the same bottom line as the toasts, 926 at 1080 high.
        float bottom = ClusterTop(display) - ShortcutKeyDrop;
        // The top aims for one panel height above the bottom (762 when closed at 1080 high) but is
        // pushed down to top or to the margin when either lies lower.
        float floor = float.Max(float.Max(Margin, top),
            bottom - (open ? ChatOpenHeight : ChatClosedHeight));
        // At most 400 wide and at most 40% of the display, so a 900-wide display gives 360.
        float span = float.Min(ChatWidth, float.Floor(display.X * 0.4f));
        // Taking the smaller of floor and bottom keeps the rectangle from inverting; a top below
        // the bottom yields a zero-height panel.
        return new UiRect(new(Margin, float.Min(floor, bottom)), new(Margin + span, bottom));
    }

    /// <summary>
    /// The left panel: anchored at the left edge's middle, its width scaled
    /// with the display's.
    /// </summary>
    public static UiPanel LeftPanel(Vector2 display)
    {
        const float left = Margin;
        // The width comes from PanelWidths, so the panel is a full 552 on displays 1280 wide or
        // wider.
        float right = left + PanelWidths(display).Left;
        // The anchor point is the left edge at the vertical centre, paired with (0, 0.5), where
        // RightPanel uses (1, 0.5) at its right edge.
        return new UiPanel(
            PanelArea(display, left, right),
            new(left, Centre(display).Y), new(0, 0.5f));
    }

    /// <summary>
    /// A left panel of the given width, bounded by the display's.
    /// </summary>
    public static UiPanel WideLeftPanel(Vector2 display, float width)
    {
        const float left = Margin;

        // The requested width is held between zero and the display's width less 32, so a negative
        // width gives an empty panel.
        float right = left + float.Max(0f,
            float.Min(width, display.X - HealthBarHeight));
        return new UiPanel(
            PanelArea(display, left, right),
            new(left, Centre(display).Y), new(0, 0.5f));
    }

    /// <summary>
    /// The right panel: anchored at the right edge's middle, its width
    /// scaled with the display's.
    /// </summary>
    public static UiPanel RightPanel(Vector2 display)
    {
        float right = display.X - Margin;
        float left = right - PanelWidths(display).Right;
        return new UiPanel(
            PanelArea(display, left, right),
            new(right, Centre(display).Y), new(1, 0.5f));
    }

    /// <summary>
    /// The trade window: the right panel's columns, from the windows' top
    /// edge down to above the combat cluster.
    /// </summary>
    public static UiPanel TradePanel(Vector2 display)
    {
        // Only the right panel's left and right edges are kept; the top and bottom are replaced.
        UiRect rightArea = RightPanel(display).Area;
        float top = WindowTop;
        Vector2 min = rightArea.Min with { Y = top };
        // The bottom is ClusterTop less CombatGap, 936 - 16 = 920 at 1080 high, but never above
        // the top, so a very short display yields a zero-height window.
        Vector2 max = rightArea.Max with { Y = float.Max(top, ClusterTop(display) - CombatGap) };
        UiRect area = new(min, max);
        // The anchor sits on the right edge at the new vertical middle: floor((74 + 920) / 2) =
        // 497 at 1080 high.
        return new UiPanel(area,
            new Vector2(area.Max.X, float.Floor((area.Min.Y + area.Max.Y) / 2f)),
            new(1, 0.5f));
    }

    /// <summary>
    /// A panel cut short above the combat cluster, its anchor moved to the
    /// new middle.
    /// </summary>
    public static UiPanel AboveHotbar(UiPanel panel, Vector2 display)
    {
        UiRect area = panel.Area;
        // The bottom is clamped between the panel's own top and bottom, so the panel is only ever
        // shortened to ClusterTop less ClusterGap, never lengthened or inverted.
        float bottom = float.Max(area.Min.Y, float.Min(area.Max.Y,
            ClusterTop(display) - ClusterGap));
        area = new UiRect(area.Min, area.Max with { Y = bottom });
        // The with-copy keeps the panel's other members and the anchor's X; only the area and the
        // anchor's Y change.
        return panel with
        {
            Area = area,
            Anchor = panel.Anchor with { Y = float.Floor((area.Min.Y + area.Max.Y) / 2f) },
        };
    }

    /// <summary>
    /// The left and right panels' widths, shrunk with a display narrower
    /// than the reference one.
    /// </summary>
    private static (float Left, float Right) PanelWidths(Vector2 display)
    {
        // The scale is the display's width less three margins, over 1232, clamped to 0 to 1; at
        // 1000 wide (952 / 1232 ≈ 0.773) the widths floor to 426 and 525.
        float shrink = System.Math.Clamp((display.X - Margin * 2f - Margin) / 1232f, 0f, 1f);
        return (float.Floor(InventoryWidth * shrink), float.Floor(ObjectWindowWidth * shrink));
    }

    /// <summary>
    /// A panel's full-height area between its edges.
    /// </summary>
    private static UiRect PanelArea(Vector2 display, float left, float right)
    {
        // Twice the floored centre equals the height when it is even and is one less when it is
        // odd, so 1081 high gives a bottom of 1064; the max keeps the bottom from going above the
        // top margin.
        float bottom = float.Max(Margin, 2f * Centre(display).Y - Margin);
        return new UiRect(new(left, Margin), new(right, bottom));
    }

    /// <summary>
    /// A centred strip's rectangle, its top edge fixed and its centre on
    /// the canvas'.
    /// </summary>
    private static UiRect Centred(float centreX, float top, float width, float height)
    {
        // Only the left edge is floored; the width is kept exactly, so a fractional width leaves a
        // fractional right edge.
        float left = float.Floor(centreX - width / 2f);
        return new UiRect(new(left, top), new(left + width, top + height));
    }
}
