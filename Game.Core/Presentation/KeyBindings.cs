/*
 * Supplies the default key for every action along with the two operations that keep a layout
 * consistent. Normalized runs on every load through GameSettings.Clamped and yields at most one
 * action per key, and Rebind applies a single change by swapping keys. Both refuse blank and
 * reserved keys and compare key names ignoring case.
 */
namespace Game.Core.Presentation;

/// <summary>
/// the default key layout and the rules a layout is held to in the options menu: reserved keys are
/// refused when rebinding; normalised keeps overlapping binds off a file that predates the
/// uniqueness rule, without losing whatever still holds.
/// </summary>
public static class KeyBindings
{
    /// <summary>
    /// Normalized indexes this dictionary for every InputAction value, so each action needs an
    /// entry here or the lookup throws, and the defaults must differ from one another or an action
    /// gets dropped.
    /// </summary>
    public static readonly IReadOnlyDictionary<InputAction, string> Default = new Dictionary<InputAction, string>
    {
        [InputAction.MoveForward] = "W",
        [InputAction.MoveBack] = "S",
        [InputAction.MoveLeft] = "A",
        [InputAction.MoveRight] = "D",
        [InputAction.Jump] = "Space",
        [InputAction.Interact] = "E",
        [InputAction.Ability] = "Q",
        [InputAction.BuildMode] = "B",
        [InputAction.Inventory] = "Tab",
        [InputAction.Chat] = "Return",
        [InputAction.Social] = "O",
        [InputAction.AnswerYes] = "Y",
        [InputAction.AnswerNo] = "N",
        [InputAction.Sprint] = "Left Shift",
        [InputAction.Dodge] = "Left Alt",
        [InputAction.Character] = "C",
        [InputAction.Storage] = "V",
        [InputAction.Map] = "M",
        [InputAction.Progress] = "K",
        [InputAction.MoveObject] = "G",
        [InputAction.Rotate] = "R",
        [InputAction.SetAbility] = "F"
    };

    /// <returns>whether rebinding an action to this key is refused: escape, <c>F3</c> and <c>1</c>-<c>9</c>.</returns>
    public static bool Reserved(string key) => key.Equals("Escape", StringComparison.OrdinalIgnoreCase)
        || key.Equals("F3", StringComparison.OrdinalIgnoreCase)
        || key.Length == 1 && key[0] is >= '1' and <= '9';

    /// <returns>each action's own key, or its default where it has none, where it is reserved or where it is already
    /// bound; an action whose default is bound as well is left out.</returns>
    public static IReadOnlyDictionary<InputAction, string> Normalized(IReadOnlyDictionary<InputAction, string>? keys)
    {
        var resolved = new Dictionary<InputAction, string>();
        // case-insensitive, so "w" and "W" count as the same key.
        var bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // actions are taken in enum order, so an earlier action wins a contested key.
        foreach (var action in Enum.GetValues<InputAction>())
        {
            // a missing, blank or reserved key falls back to the action's default.
            var key = keys is not null && keys.TryGetValue(action, out var k) && !string.IsNullOrWhiteSpace(k) && !Reserved(k) ? k : Default[action];

            // e.g. a file binding both Interact and Ability to "Q": if Interact comes first it
            // keeps Q, and Ability then tries its default, which is also Q.
            if (!bound.Add(key))
            {
                key = Default[action];

                // the action is then left out entirely, so callers of the result must cope with an
                // action that has no entry.
                if (!bound.Add(key)) continue;
            }

            resolved[action] = key;
        }

        return resolved;
    }

    /// <returns>the layout with this action bound to key; refuses reserved and empty keys. a key another action held takes
    /// the rebound action's old key off it, so the layout stays normalised rather than leaving two actions on one key.</returns>
    public static ControlSettings Rebind(ControlSettings controls, InputAction action, string key)
    {
        ArgumentNullException.ThrowIfNull(controls);

        // refused keys return the same instance unchanged.
        if (string.IsNullOrWhiteSpace(key) || Reserved(key))
            return controls;

        // every action gets an entry, filled from controls.KeyOf.
        var next = Enum.GetValues<InputAction>().ToDictionary(a => a, controls.KeyOf);
        var previous = next[action];

        // e.g. Jump on Space and Interact on E: rebinding Interact to "space" moves Jump to E,
        // matching the existing key whatever its case.
        foreach (var other in next.Keys.ToArray())
            if (other != action && next[other].Equals(key, StringComparison.OrdinalIgnoreCase))
                next[other] = previous;

        // the new key is stored with the caller's casing.
        next[action] = key;

        return controls with { Keys = next };
    }
}
