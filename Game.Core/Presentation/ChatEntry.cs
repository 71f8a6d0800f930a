/*
 * Turns chat box text into a ChatEntry. A leading slash word picks the channel; /w also takes a
 * target, and /r reuses the last whisper's sender. The caller passes in the current channel and
 * whisper target and gets them back, changed or not, so the box can keep them between lines.
 */
using Game.Core.Protocol;
using Game.Core.Social;

namespace Game.Core.Presentation;

/// <summary>A chat line resolved from box text: the command to send, the
/// channel it speaks on and who a whisper goes to, as typed, or a help line
/// when the command or the target makes no sense.</summary>
public sealed record ChatEntry(
    ChatCommand? Command,
    ChatChannel Channel,
    string WhisperTo,
    string? Problem);

/// <summary>Chat box text into a <see cref="ChatCommand"/>: a <c>/s</c>,
/// <c>/g</c>, <c>/w</c> or <c>/r</c> command, or nearby talk on the current
/// channel.</summary>
public static class ChatInput
{
    public static ChatEntry Parse(string input, ChatChannel channel, string whisperTo, string lastWhisper)
    {
        ArgumentNullException.ThrowIfNull(input);

        string text = input.Trim();
        if (text.StartsWith('/'))
        {
            // The command word ends at the first space; a bare /g leaves the text empty, which
            // only switches channel.
            int space = text.IndexOf(' ');
            (string name, text) = space < 0 ? (text, "") : (text[..space], text[space..].Trim());

            switch (name.ToLowerInvariant())
            {
                case "/s":
                case "/say":
                    channel = ChatChannel.Nearby;
                    break;
                case "/g":
                case "/group":
                    channel = ChatChannel.Group;
                    break;
                case "/guild":
                case "/gu":
                    channel = ChatChannel.Guild;
                    break;
                case "/w":
                case "/whisper":
                    channel = ChatChannel.Whisper;
                    (whisperTo, text) = Split(text);
                    break;
                case "/r":
                case "/reply":
                    whisperTo = lastWhisper;
                    channel = ChatChannel.Whisper;
                    break;
                default:
                    // Unknown commands send nothing, keep the current channel and target, and
                    // return the help text as the problem.
                    return new(null, channel, whisperTo, "/s nearby, /g group, /gu guild, /w name, /r reply");
            }
        }

        // This check also runs when the channel was already Whisper, so plain text on the whisper
        // tab without a valid id or display name is refused and the target is cleared.
        if (channel == ChatChannel.Whisper
            && !Island.PlayerIdentity.IsValidId(whisperTo)
            && !Island.PlayerIdentity.IsValidDisplayName(whisperTo))
        {
            return new(null, channel, "", "Whisper to whom? /w name text");
        }
        if (text.Length == 0)
            return new(null, channel, whisperTo, null);   // switched channel, nothing to send
        // The target travels only on whispers; other channels send an empty one, while the entry
        // still hands whisperTo back to the caller.
        return new(
            new ChatCommand(channel, channel == ChatChannel.Whisper ? whisperTo : "", text),
            channel,
            whisperTo,
            null);
    }

    /// <summary>The next word of a whisper, with quotes for a two-word name.</summary>
    private static (string Target, string Remainder) Split(string text)
    {
        // A leading quote makes the name run to the next quote; otherwise it runs to the first
        // space. For "Red Fox" hi, end is 8, giving the target Red Fox and the text hi. With no
        // closing quote or no space, the whole text with its quotes trimmed becomes the target and
        // nothing is left to send.
        int end = text.StartsWith('"') ? text.IndexOf('"', 1) : text.IndexOf(' ');
        return end < 0
            ? (text.Trim('"'), "")
            : (text[..end].Trim('"'), text[(end + 1)..].Trim());
    }
}
