/*
 * Fits text to a width using a measure the caller supplies. Ellipsize crops one line from the end,
 * WrapWords breaks text into lines at spaces, and Wrap packs comma-separated parts into lines,
 * cropping each one through Ellipsize. The measure is called once for every candidate cut or join,
 * so one string may be measured many times.
 */
using System.Text;

namespace Game.Core.Presentation;

/// <summary>
/// Width-aware text fitting for buffers and other fixed reference rects.
/// The measuring function is supplied by the caller (text width in UI pixels);
/// these helpers do no font reads of their own.
/// </summary>
public static class TextFit
{
    /// <summary>The ASCII ellipsis that ends a cropped label.</summary>
    public const string Ellipsis = "...";

    /// <summary>Trailing ellipsis crop for one-line values (file names and similar). Surrogate-pair safe:
    /// never cuts between a UTF-16 high and low surrogate, which can produce invalid Unicode.</summary>
    public static string Ellipsize(string text, float maxWidth, Func<string, float> width)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(width);

        if (width(text) <= maxWidth) { return text; }
        // Every shorter prefix is tried from the longest down, so the first one that fits is the
        // longest possible. end stays above zero, so at least one character remains. TrimEnd keeps
        // a space out of the gap before the ellipsis.
        for (int end = text.Length - 1; end > 0; end--)
        {
            // A cut is skipped when the last kept character is a high surrogate, since keeping it
            // would separate it from its low surrogate.
            if (char.IsHighSurrogate(text[end - 1])) { continue; }
            string cut = text[..end].TrimEnd() + Ellipsis;
            if (width(cut) <= maxWidth) { return cut; }
        }
        // No prefix that keeps a character fits, so the bare ellipsis is tried, and empty text is
        // returned if even that is too wide.
        return width(Ellipsis) <= maxWidth ? Ellipsis : "";
    }

    /// <summary>Greedy whitespace wrapping inside <paramref name="maxWidth"/>; spaces join words.
    /// A single word wider than the rect is hard-split so no character is lost.</summary>
    public static IReadOnlyList<string> WrapWords(string text, float maxWidth, Func<string, float> width)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(width);

        var lines = new List<string>();
        var line = "";

        // Splitting on single spaces turns a run of spaces into empty words.
        foreach (var rawWord in text.Split(' '))
        {
            var word = rawWord;
            if (line.Length > 0 && width(line + " " + word) <= maxWidth)
            {
                line += " " + word;
                continue;
            }
            if (line.Length > 0) { lines.Add(line); }
            // A word that is too wide is hard-split: the longest prefix that fits is peeled off,
            // but never less than one character, so even a character wider than maxWidth moves
            // forward on its own line. The tail that fits starts the next line.
            while (word.Length > 1 && width(word) > maxWidth)
            {
                int cut = word.Length - 1;
                while (cut > 1 && width(word[..cut]) > maxWidth) { cut--; }
                lines.Add(word[..cut]);
                word = word[cut..];
            }
            line = word;
        }

        if (line.Length > 0) { lines.Add(line); }
        return lines;
    }

    /// <summary>
    /// Segment-aware wrap for short actionable lines: accumulate
    /// <c>", "</c>-joined parts while they fit, end a line that continues with a comma,
    /// and trailing-crop a line that is still too wide.
    /// </summary>
    public static IReadOnlyList<string> Wrap(IReadOnlyList<string> parts, float maxWidth, Func<string, float> width)
    {
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentNullException.ThrowIfNull(width);

        var lines = new List<string>();
        int index = 0;
        while (index < parts.Count)
        {
            // take starts one past index, so every line holds at least one part even when that
            // part alone is too wide. Each candidate is measured with its trailing comma: for
            // parts Open, Close, Quit, "Open, Close," is tested before Close is taken.
            int take = index + 1;
            while (take < parts.Count &&
                   width(Line(parts, index, take + 1)) <= maxWidth) { take++; }
            // A single part wider than maxWidth is cropped here rather than split.
            lines.Add(Ellipsize(Line(parts, index, take), maxWidth, width));
            index = take;
        }
        return lines;
    }

    private static string Line(IReadOnlyList<string> parts, int start, int end)
    {
        var line = new StringBuilder();
        for (int i = start; i < end; i++)
        {
            if (i > start) { line.Append(", "); }
            line.Append(parts[i]);
        }
        // Only the line holding the last part ends without a comma.
        if (end < parts.Count) { line.Append(','); }
        return line.ToString();
    }
}
