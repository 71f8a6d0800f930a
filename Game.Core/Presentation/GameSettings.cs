/*
 * Holds the player's options as an immutable record, reads them from JSON and writes them back to
 * a file, and keeps every value inside fixed bounds. FromJson strips control keys that name no
 * action, deserializes what is left and passes the result through Clamped. That means every
 * settings object returned by Load has its nulls replaced with defaults, its numbers clamped and
 * its key layout normalised by KeyBindings. Edits are made as with-copies, and Save writes a
 * sibling temp file that is then moved over the target.
 */
namespace Game.Core.Presentation;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// what the game remembers between runs: the options screen, and the quick slots it holds.
/// everything it holds is kept inside its bounds when read, and <see cref="FromJson"/> drops
/// keys naming no action.
/// </summary>
public sealed record GameSettings(VideoSettings Video, ControlSettings Controls, AudioSettings Audio,
    InterfaceSettings Interface)
{
    /// <summary>
    /// Clamped always rewrites Version to this value, so a version read from a file does not
    /// survive loading.
    /// </summary>
    public const int CurrentVersion = 1;

    public int Version { get; init; } = CurrentVersion;

    public const int QuickSlotCount = 4;

    /// <summary>
    /// one shared array of four empty strings, used both as the starting value and as the fallback
    /// for a null list.
    /// </summary>
    private static readonly string[] NoQuickSlots = [.. Enumerable.Repeat("", QuickSlotCount)];

    public static GameSettings Default { get; } = new(
        Video: new VideoSettings(WindowMode.Windowed, 1280, 720, VSync: true, RenderDistance: 0, FpsLimit: 0),
        Controls: new ControlSettings(),
        Audio: new AudioSettings(),
        Interface: new InterfaceSettings());

    /// <summary>
    /// camelCase names are why FromJson looks for "controls" and "keys" in lower case; changing the
    /// policy means changing those lookups too.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// the quick slots, <see cref="QuickSlotCount"/> long and stored whole, empty where unbound.
    /// </summary>
    public IReadOnlyList<string> QuickSlots { get; init; } = NoQuickSlots;

    /// <returns>a copy with item bound to slot and taken off any other slot that held it; binding the item a slot
    /// already holds unbinds it.</returns>
    public GameSettings WithQuickSlot(int slot, string item)
    {
        // valid slots run from 0 to QuickSlotCount - 1, so slot 4 throws here.
        ArgumentOutOfRangeException.ThrowIfNegative(slot);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(slot, QuickSlotCount);

        // reading from a clamped copy guarantees four non-null entries even when this record holds
        // a short or null list, although only the quick slots of the result come from that copy.
        var slots = Clamped().QuickSlots;
        var off = slots[slot] == item;

        // e.g. slots ["a","b","",""]: binding "a" to slot 2 gives ["","b","a",""], and binding "b"
        // to slot 1 gives ["a","","",""].
        return this with { QuickSlots = [.. slots.Select((id, i) => i == slot ? off ? "" : item : id == item ? "" : id)] };
    }

    /// <returns>a copy held inside its bounds; a null inside the record, which is what a file with the key and no
    /// value reads as, takes the defaults.</returns>
    public GameSettings Clamped()
    {
        // e.g. a volume of 150 becomes 100 and -5 becomes 0.
        static int Volume(int value) => Math.Clamp(value, 0, 100);

        // the same video values as Default, so a file with "video": null loads as a 1280x720
        // window.
        var video = Video ?? new VideoSettings(WindowMode.Windowed, 1280, 720, VSync: true, RenderDistance: 0, FpsLimit: 0);
        var controls = Controls ?? new ControlSettings();
        var audio = Audio ?? new AudioSettings();
        var interfaceSettings = Interface ?? new InterfaceSettings();
        // the list is kept as it is only when it has exactly four entries, none null and none
        // longer than 64 characters; otherwise it is rebuilt to four, with missing, null or
        // over-long entries becoming "", e.g. ["a", null] becomes ["a","","",""].
        var quick = QuickSlots ?? NoQuickSlots;

        // undefined window modes fall back to Windowed, non-finite floats fall back to 1, and a
        // zero or negative render distance or fps limit stays 0, while positive ones are clamped,
        // e.g. an fps limit of 5 becomes 20. Audio is rebuilt from its four clamped volumes.
        return this with {
            Version = CurrentVersion,
            QuickSlots = quick.Count != QuickSlotCount
                || !quick.All(id => id is not null && id.Length <= 64)
                ? [.. Enumerable.Range(0, QuickSlotCount).Select(i => i < quick.Count && quick[i] is { Length: <= 64 } id ? id : "")]
                : quick,
            Video = video with {
                Mode = Enum.IsDefined(video.Mode) ? video.Mode : WindowMode.Windowed,
                Width = Math.Clamp(video.Width, 640, 7680),
                Height = Math.Clamp(video.Height, 360, 4320),
                RenderDistance = video.RenderDistance <= 0 ? 0 : Math.Clamp(video.RenderDistance, 64, 1024),
                FpsLimit = video.FpsLimit <= 0 ? 0 : Math.Clamp(video.FpsLimit, 20, 1000)
            },
            Controls = controls with {
                Keys = KeyBindings.Normalized(controls.Keys),
                MouseSensitivity = float.IsFinite(controls.MouseSensitivity) ? Math.Clamp(controls.MouseSensitivity, 0.1f, 5f) : 1f
            },
            Audio = new AudioSettings(
                Volume(audio.Master),
                Volume(audio.Music),
                Volume(audio.Effects),
                Volume(audio.Interface)),
            Interface = interfaceSettings with {
                UiScale = float.IsFinite(interfaceSettings.UiScale) ? Math.Clamp(interfaceSettings.UiScale, 0.5f, 2f) : 1f,
                TextScale = float.IsFinite(interfaceSettings.TextScale) ? Math.Clamp(interfaceSettings.TextScale, 1f, 1.5f) : 1f
            }
        };
    }

    /// <returns>the json this is stored as.</returns>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>keys of controls naming no action are dropped; a file that is not valid json reads as the defaults.</summary>
    public static GameSettings FromJson(string json)
    {
        // only JsonException is turned into the defaults; any other exception reaches the caller.
        try
        {
            // parsing into a mutable node tree first lets unknown action names be removed before
            // the typed read, which then only sees keys that parse as an InputAction, compared
            // ignoring case.
            var root = System.Text.Json.Nodes.JsonNode.Parse(json);

            // the names are copied with ToArray because the object is modified inside the loop.
            if (root?["controls"]?["keys"] is System.Text.Json.Nodes.JsonObject keys)
                foreach (var name in keys.Select(k => k.Key).ToArray())
                    if (!Enum.TryParse<InputAction>(name, ignoreCase: true, out _))
                        keys.Remove(name);

            var settings = JsonSerializer.Deserialize<GameSettings>(root!, Options);

            // the result is clamped here, so nothing deserialized is returned without its bounds
            // applied.
            return settings is null ? Default : settings.Clamped();
        }
        catch (JsonException)
        {
            return Default;
        }
    }

    /// <returns>the games own settings, the defaults where it has never written any.</returns>
    public static GameSettings Load(string path)
    {
        try
        {
            // a missing file gives the defaults without touching the disk again.
            return File.Exists(path) ? FromJson(File.ReadAllText(path)) : Default;
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            // read failures and missing permissions also give the defaults; other exceptions
            // propagate.
            return Default;
        }
    }

    /// <summary>
    /// a temp file and a move rather than a write in place, so a game closed over a
    /// half-written file does not lose the settings.
    /// </summary>
    public void Save(string path)
    {
        // resolving the full path first means a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        // the temp file sits beside the target, so the move stays within the same directory.
        var temp = path + ".tmp";

        File.WriteAllText(temp, ToJson());
        // overwrite replaces an existing settings file; if the write above throws, the old file is
        // left as it was.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>under the user's own data rather than beside the executable, which a deployment may not be able to write to.</summary>
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "stonksgame", "settings.json");
}
