/*
 * Client-side codes: rebindable input actions, window modes, silhouette flash colours, map node
 * states and equipment menu tabs. It also holds the per-particle record an emitter steps.
 * InputAction has no explicit values, so each stored number is simply the action's place in the
 * list.
 */
namespace Game.Core.Presentation;

/// <summary>A rebindable action, stored per player. Append-only order: the number is what is stored.</summary>
public enum InputAction
{
    /// <summary>
    /// MoveForward is 0 and SetAbility, the last, is 21. A member inserted above another would
    /// shift the stored binding of every action after it.
    /// </summary>
    MoveForward,
    MoveBack,
    MoveLeft,
    MoveRight,
    Jump,

    /// <summary>Open the thing in front, and take the nearest resource.</summary>
    Interact,

    /// <summary>Throw or swing the held weapon.</summary>
    Ability,

    /// <summary>Aim and place.</summary>
    BuildMode,
    Inventory,
    Chat,
    Social,
    AnswerYes,
    AnswerNo,
    Sprint,

    /// <summary>Roll the way travel is pointed.</summary>
    Dodge,
    Character,
    Storage,
    Map,
    Progress,
    MoveObject,
    Rotate,

    /// <summary>Hold and move the cursor to choose an ability; release to equip it.</summary>
    SetAbility,
}

/// <summary>The window modes the settings offer.</summary>
public enum WindowMode
{
    /// <summary>A movable, resizable window.</summary>
    Windowed,

    /// <summary>The whole monitor as a window.</summary>
    Borderless,

    /// <summary>The whole monitor, exclusively.</summary>
    Fullscreen,
}

/// <summary>Which flat colour a model flashes in its own silhouette.</summary>
public enum FlashStage
{
    None,
    White,
    Red
}

/// <summary>Where a map node stands: known-but-locked stays drawn but unclickable; unknown shows only its place.</summary>
public enum MapNodeState : byte
{
    /// <summary>
    /// Hidden at 0 is the default value of a node state.
    /// </summary>
    Hidden = 0,

    /// <summary>An uncleared stage: shown as just that it exists.</summary>
    Unknown = 1,
    Locked = 2,
    Open = 3,
    Here = 4,
}

/// <summary>Which row of the equipment menu is showing.</summary>
public enum UpgradeTab
{
    Level,
    Ascend,
    Refine,
}

/// <summary>One particle of an emitter.</summary>
public struct Particle
{
    public System.Numerics.Vector3 Position;

    public System.Numerics.Vector3 Velocity;

    /// <summary>Seconds since it started.</summary>
    public float Age;

    /// <summary>Its own lifetime, so the emitter holds more than one generation of members at once.</summary>
    public float Life;
    public float Size;

    public float Weight;

    public float Floor;

    public float Flat;

    public byte Colour;
    public bool Resting;

    /// <summary>
    /// Nullable, so a particle may have no Rider; when one is set, it pairs the character's int Id
    /// with the Vector3 its feet were At.
    /// </summary>
    public (int Id, System.Numerics.Vector3 At)? Rider;
}
