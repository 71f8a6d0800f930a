/*
 * Keeps the last 200 chat lines with their arrival time, remembers who sent the last incoming
 * whisper for replies, and counts unread lines per tab. Sent whispers are folded onto the whisper
 * tab through Shown, both for counting and for display.
 */
using System.Collections.Generic;
using Game.Core.Protocol;
using Game.Core.Social;

namespace Game.Core.Presentation;

/// <summary>What chat the player is looking at: a bounded log of lines
/// with when they arrived, who the last whisper came from, and which
/// channels have talk not yet read.</summary>
public sealed class ChatHistory
{
    public const int Max = 200;

    private readonly List<(ChatLine Line, double At)> _lines = new();
    private readonly Dictionary<ChatChannel, int> _unread = new();

    public IReadOnlyList<(ChatLine Line, double At)> Lines => _lines;

    /// <summary>Who a /r reply goes to: the last whisper's sender.</summary>
    public string LastWhisper { get; private set; } = "";

    public int Unread(ChatChannel channel) => _unread.GetValueOrDefault(Shown(channel));

    public void Add(ChatLine line, double now, bool read)
    {
        ArgumentNullException.ThrowIfNull(line);

        _lines.Add((line, now));
        // Only one line is added per call, so dropping the first line keeps the log at Max, oldest
        // out first.
        if (_lines.Count > Max)
            _lines.RemoveAt(0);
        if (line.Channel == ChatChannel.Whisper)
            LastWhisper = line.PlayerId;
        // Nearby talk and the player's own sent whispers never raise a count, and a line already
        // read adds nothing.
        if (!read && line.Channel is not ChatChannel.Nearby and not ChatChannel.WhisperSent)
            _unread[Shown(line.Channel)] = Unread(line.Channel) + 1;
    }

    /// <summary>
    /// Removing the entry resets the tab to zero, because Unread defaults missing channels to zero.
    /// </summary>
    public void Read(ChatChannel channel) => _unread.Remove(Shown(channel));

    /// <summary>Nearby shows everything; each other channel shows its own lines
    /// (a whisper you sent lands on the whisper tab too).</summary>
    public static bool ShowsOn(ChatChannel channel, ChatLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        return channel == ChatChannel.Nearby || Shown(line.Channel) == channel;
    }

    private static ChatChannel Shown(ChatChannel channel)
        => channel == ChatChannel.WhisperSent ? ChatChannel.Whisper : channel;
}
