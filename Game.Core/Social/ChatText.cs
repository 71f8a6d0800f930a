/*
 * Validates and normalizes player-typed text for chat and names. Clean rejects the whole input on
 * any disallowed character or pile-up of marks, collapses runs of spaces and returns NFC text.
 * Name strips offending characters for display instead of rejecting. Both share IsAllowed and
 * IsMark, so a change there affects validation and display together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Game.Core.Island;

namespace Game.Core.Social;

public static class ChatText
{
    /// <summary>
    /// The longest run of consecutive combining marks Clean accepts after NFC; a letter followed by
    /// three marks that stay separate is rejected.
    /// </summary>
    public const int MaxMarks = 2;

    static readonly HashSet<int> Invisible = new()
    {
        0x034F, // COMBINING GRAPHEME JOINER
        0x115F, // HANGUL CHOSEONG FILLER
        0x1160, // HANGUL JUNGSEONG FILLER
        0x17B4, // KHMER VOWEL INHERENT AQ
        0x17B5, // KHMER VOWEL INHERENT AA
        0x2800, // BRAILLE PATTERN BLANK
        0x3164, // HANGUL FILLER
        0xFFA0, // HALFWIDTH HANGUL FILLER
        0xFFFC, // OBJECT REPLACEMENT CHARACTER
    };

    /// <remarks>
    /// Uppercase preserved. Format characters reject the text, runs of space
    /// separators collapse to one space, then more than <see cref="MaxMarks"/>
    /// diacritics on a letter reject the text so no name or message can pile up
    /// on a single character.
    /// </remarks>
    public static RuleError Clean(string raw, int maxLength, out string text)
    {
        ArgumentNullException.ThrowIfNull(raw);
        // text stays empty on every rejection path.
        text = "";

        // This is a cheap early cutoff before any work. The real limit is checked on the cleaned
        // string, so raw input longer than maxLength can still pass once spaces collapse.
        if (raw.Length > 4 * maxLength)
            return RuleError.TextTooLong;

        StringBuilder sb = new(raw.Length);

        // EnumerateRunes yields U+FFFD for lone surrogates, and IsAllowed rejects that, so
        // malformed UTF-16 never gets through.
        foreach (Rune rune in raw.EnumerateRunes())
        {
            if (!IsAllowed(rune))
                return RuleError.TextNotAllowed;

            if (Rune.GetUnicodeCategory(rune) == UnicodeCategory.SpaceSeparator)
            {
                // The length check drops leading spaces and the last-char check collapses runs, so
                // a, space, ideographic space, b becomes "a b"; Trim removes a trailing space.
                if (sb.Length > 0 && sb[^1] != ' ')
                    sb.Append(' ');
            }
            else
            {
                sb.Append(rune);
            }
        }

        // Composing to NFC before counting lets a mark with a precomposed form merge into its
        // letter, so only marks that stay separate count.
        string stripped = sb.ToString().Trim().Normalize(NormalizationForm.FormC);

        int marks = 0;
        bool first = true;
        foreach (Rune rune in stripped.EnumerateRunes())
        {
            // marks counts the current run of consecutive marks and resets on any other rune. For
            // example, x with three combining marks gives 1, 2, 3, and the third rejects. A mark
            // as the first rune also rejects, since it has no base.
            marks = IsMark(rune) ? marks + 1 : 0;
            if (marks > MaxMarks || (first && marks > 0))
                return RuleError.TextNotAllowed;
            first = false;
        }

        // Input of only spaces trims to empty here. Length is in UTF-16 units, so a rune outside
        // the BMP counts as two.
        if (stripped.Length == 0)
            return RuleError.TextNotAllowed;
        if (stripped.Length > maxLength)
            return RuleError.TextTooLong;

        text = stripped;
        return RuleError.None;
    }

    /// <summary>
    /// Drops disallowed characters and diacritics for display; a name with
    /// nothing left is shown as "?".
    /// </summary>
    public static string Name(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        StringBuilder sb = new(name.Length);
        foreach (Rune rune in name.EnumerateRunes())
        {
            // This skips offending runes instead of failing and drops every mark whatever the
            // count. No NFC step runs, so precomposed letters keep their accents while decomposed
            // ones lose them.
            if (!IsAllowed(rune) || IsMark(rune))
                continue;
            sb.Append(rune);
        }

        string stripped = sb.ToString().Trim();
        return stripped.Length > 0 ? stripped : "?";
    }

    /// <summary>
    /// Rejects the listed fillers, the variation selectors U+FE00 to U+FE0F, U+FFFD, and whole
    /// categories of control, format, line/paragraph separator, private-use and unassigned code
    /// points.
    /// </summary>
    static bool IsAllowed(Rune rune) =>
        !Invisible.Contains(rune.Value) &&
        rune.Value is not (>= 0xFE00 and <= 0xFE0F) &&
        rune != Rune.ReplacementChar &&
        Rune.GetUnicodeCategory(rune) is not (UnicodeCategory.Control
            or UnicodeCategory.Format
            or UnicodeCategory.LineSeparator
            or UnicodeCategory.ParagraphSeparator
            or UnicodeCategory.PrivateUse
            or UnicodeCategory.Surrogate
            or UnicodeCategory.OtherNotAssigned);

    static bool IsMark(Rune rune) =>
        Rune.GetUnicodeCategory(rune) is UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark
            or UnicodeCategory.EnclosingMark;
}
