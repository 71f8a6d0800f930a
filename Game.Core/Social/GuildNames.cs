/*
 * Builds a comparison key for guild names, so spellings that differ only by case, accents,
 * spacing, punctuation or lookalike characters map to the same string. TryKey first rejects names
 * on length and shape. It then decomposes, lowercases and folds letters, and finally rewrites
 * digits and letter pairs that read alike.
 */
using System.Linq;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Globalization;
using System;

namespace Game.Core.Social;

public static class GuildNames
{
    /// <summary>
    /// The end of Latin Extended-B; any char above it makes the name invalid before folding.
    /// </summary>
    const char LastLatin = '\u024F';

    // Latin letters with no NFKD decomposition, folded to their plain Latin spelling.
    static readonly Dictionary<char, string> Letters = new()
    {
        ['ß'] = "ss", ['æ'] = "ae", ['ø'] = "o", ['œ'] = "oe",
        ['đ'] = "d", ['ł'] = "l", ['þ'] = "th", ['ð'] = "d",
    };

    /// <param name="key">
    /// Lowercased, with spaces, apostrophes, hyphens and diacritics removed.
    /// Letters fold to plain Latin, then digit leetspeak and i are undone and
    /// rn/vv mean m and w. Any other character makes the name invalid.
    /// </param>
    public static bool TryKey(string name, int minLength, int maxLength, [NotNullWhen(true)] out string? key)
    {
        key = null;
        // Length limits apply to the raw name, not to the key, which can be shorter.
        if (name is null || name.Length < minLength || name.Length > maxLength) return false;
        if (name.Contains("  ") || name[^1] == ' ' || !char.IsLetter(name[0])
            || name.Any(static c => c > LastLatin)) return false;

        StringBuilder sb = new(name.Length);
        // NFKD splits accented letters into a base plus a nonspacing mark so the mark can be
        // skipped. Lowercasing first lets the lowercase-only Letters keys also catch uppercase
        // forms such as Æ.
        string folded = name.Normalize(NormalizationForm.FormKD).ToLowerInvariant();
        for (int i = 0; i < folded.Length; i++)
        {
            char ch = folded[i];
            if (ch is ' ' or '\'' or '-' ||
                CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;
            if (Letters.TryGetValue(ch, out string? latin)) sb.Append(latin);
            else if (char.IsAsciiLetterOrDigit(ch)) sb.Append(ch);
            else return false;
        }

        // Worked example: "B1rn 4ever" folds to "b1rn4ever", becomes "blrnaever" here, and becomes
        // "blmaever" after the pair rewrite.
        for (int i = 0; i < sb.Length; i++)
        {
            sb[i] = sb[i] switch
            {
                '0' => 'o',
                '1' or 'i' => 'l',
                '3' => 'e',
                '4' => 'a',
                '5' => 's',
                '7' => 't',
                '8' => 'b',
                char c => c,
            };
        }
        // Each Replace runs left to right without overlap, so "vvv" yields "wv".
        key = sb.Replace("rn", "m").Replace("vv", "w").ToString();
        return true;
    }
}
