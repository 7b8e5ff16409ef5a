namespace SoltaLor.Services;

using System.Text.RegularExpressions;

internal static class SaveVariablesFileCheck
{
    internal static bool IsSettingsFileEntry(string entryName)
    {
        return SettingsFileEntry.IsMatch(entryName);
    }

    /// <summary>
    /// Matches SaveVariables.lua or SaveVariables-suffix.lua, either at the root or one folder
    /// deep, for example "Acct/SaveVariables-x.lua". Deeper paths do not match.
    /// </summary>
    private static readonly Regex SettingsFileEntry = new(
        @"^(?:[^/]+/)?SaveVariables(?:-[^/]+)?\.lua$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private const string CorruptMarkerSuffix = ".corrupt";

    internal static bool TryGetCorruptMarkerTarget(string entryName, out string settingsEntryName)
    {
        if (entryName.EndsWith(CorruptMarkerSuffix, StringComparison.OrdinalIgnoreCase))
        {
            string candidate = entryName[..^CorruptMarkerSuffix.Length];
            if (IsSettingsFileEntry(candidate))
            {
                settingsEntryName = candidate;
                return true;
            }
        }

        settingsEntryName = string.Empty;
        return false;
    }

    internal static string CorruptMarkerFor(string settingsEntryName)
    {
        return settingsEntryName + CorruptMarkerSuffix;
    }

    /// <summary>
    /// Classifies the bytes of a SaveVariables file. Processes the prefix of a
    /// file in one pass and treats Lua strings/comments as opaque
    /// tokens, so a brace or comma inside a string cannot manufacture a
    /// balanced prefix. UTF-8 continuation bytes cannot match any Lua token and
    /// are passed through unchanged. A string at EOF is truncated even in the
    /// simplest `a = "` form.
    /// </summary>
    internal static SaveVariablesState Classify(ReadOnlySpan<byte> content)
    {
        // A NUL byte never appears in a well-formed text settings file. Its presence points to a
        // zero-filled or torn write.
        if (content.IndexOf((byte)0) >= 0)
        {
            return SaveVariablesState.NulBytes;
        }

        int depth = 0;
        byte last = 0;
        bool topLevelAssignment = false;
        bool sawValueAfterAssignment = false;
        int index = 0;

        while (index < content.Length)
        {
            byte c = content[index];
            switch (c)
            {
                case (byte)'\n':
                case (byte)'\r':
                    // A top-level line end closes the pending assignment, but only once the next
                    // token is seen. That lets "a =" followed by a newline and then a value still
                    // read as one statement.
                    if (depth == 0 && last != (byte)'=')
                    {
                        sawValueAfterAssignment = true;
                    }
                    index++;
                    continue;
                case (byte)' ':
                case (byte)'\t':
                case (byte)'\v':
                case (byte)'\f':
                    index++;
                    continue;
                case (byte)'-' when index + 1 < content.Length && content[index + 1] == (byte)'-':
                    index = SkipComment(content, index + 2);
                    if (index < 0)
                    {
                        return SaveVariablesState.Truncated;
                    }
                    continue;            // a comment is not a token
            }

            if (sawValueAfterAssignment)
            {
                topLevelAssignment = false;
                sawValueAfterAssignment = false;
            }

            switch (c)
            {
                case (byte)'"':
                case (byte)'\'':
                    index = SkipShortString(content, index);
                    if (index < 0)
                    {
                        return SaveVariablesState.Truncated;
                    }
                    last = c;
                    continue;
                case (byte)'[' when TryOpenLongBracket(content, index, out int level, out int bodyStart):
                    index = SkipLongBracketBody(content, bodyStart, level);
                    if (index < 0)
                    {
                        return SaveVariablesState.Truncated;
                    }
                    last = (byte)']';
                    continue;
                case (byte)'{':
                    depth++;
                    break;
                case (byte)'}':
                    // A closing brace with no matching opener means the content is not a coherent
                    // prefix.
                    if (--depth < 0)
                    {
                        return SaveVariablesState.Truncated;
                    }

                    break;
                case (byte)'=' when depth == 0:
                    topLevelAssignment = true;
                    break;
            }

            last = c;
            index++;
        }

        // last stays 0 only when no token was seen, so whitespace and comments alone count as
        // empty.
        if (last == 0)
        {
            return SaveVariablesState.Empty;
        }

        // The file is sound only at depth 0 and not ending on "=". A trailing bare name outside an
        // assignment is treated as a cut-off statement, for example "a = 1 b" ends truncated,
        // while "a = b" is sound.
        bool statementResetAllowed = depth == 0 && !topLevelAssignment && IsNameByte(last);
        if (depth == 0 && last != (byte)'=' && !statementResetAllowed)
        {
            return SaveVariablesState.Sound;
        }

        return SaveVariablesState.Truncated;
    }

    private static bool IsNameByte(byte value) =>
        value is >= (byte)'A' and <= (byte)'Z'
            or >= (byte)'a' and <= (byte)'z'
            or (>= (byte)'0' and <= (byte)'9')
            or (byte)'_';

    /// <summary>Skips a Lua comment (the leading <c>--</c> already consumed): `--[[ ]]` spans lines, anything else ends at the newline. Returns -1 when a long comment never closes.</summary>
    private static int SkipComment(ReadOnlySpan<byte> content, int index)
    {
        if (TryOpenLongBracket(content, index, out int level, out int bodyStart))
        {
            return SkipLongBracketBody(content, bodyStart, level);
        }

        while (index < content.Length
            && content[index] != (byte)'\n'
            && content[index] != (byte)'\r')
        {
            index++;
        }

        return index;
    }

    /// <summary>Skips a double- or single-quoted string, honouring backslash escapes (including the line-continuation escape) and the short-string rule that a bare newline cannot appear in one.</summary>
    private static int SkipShortString(ReadOnlySpan<byte> content, int index)
    {
        byte quote = content[index++];
        while (index < content.Length)
        {
            byte c = content[index];
            if (c == quote)
            {
                // Returns the index just past the closing quote, or -1 when the string is
                // unterminated.
                return index + 1;
            }

            if (c == (byte)'\n' || c == (byte)'\r')
            {
                return -1;
            }

            if (c != (byte)'\\')
            {
                index++;
                continue;
            }

            index++;
            if (index >= content.Length)
            {
                return -1;
            }

            byte escaped = content[index++];
            // An escaped CR LF or LF CR pair counts as one line continuation, so its second byte
            // is not read as a bare newline.
            if (index < content.Length)
            {
                if (escaped == (byte)'\r' && content[index] == (byte)'\n'
                    || escaped == (byte)'\n' && content[index] == (byte)'\r')
                {
                    index++;  // a two-character newline counts once
                }
            }
        }

        return -1;
    }

    /// <summary>Recognises a Lua long-bracket opener (`[==[`): the body starts after the bracket at `bodyStart`, and `level` is the number of `=` signs.</summary>
    private static bool TryOpenLongBracket(ReadOnlySpan<byte> content, int index, out int level, out int bodyStart)
    {
        level = 0;
        bodyStart = 0;
        if (index >= content.Length || content[index] != (byte)'[')
        {
            return false;
        }

        int cursor = index + 1;
        while (cursor < content.Length && content[cursor] == (byte)'=')
        {
            cursor++;
        }

        // A lone "[" or "[=" with no second bracket is ordinary indexing, not a long string.
        if (cursor >= content.Length || content[cursor] != (byte)'[')
        {
            return false;
        }

        level = cursor - index - 1;
        bodyStart = cursor + 1;
        return true;
    }

    /// <summary>Skips a long-bracket body through its matching close (`]==]` with the same `level`); returns the index just past it, or -1 at end of file.</summary>
    private static int SkipLongBracketBody(ReadOnlySpan<byte> content, int index, int level)
    {
        while (index < content.Length)
        {
            int close = content.Slice(index).IndexOf((byte)']');
            if (close < 0)
            {
                return -1;
            }

            int cursor = index + close + 1;
            int candidateLevel = 0;
            while (cursor < content.Length && content[cursor] == (byte)'=')
            {
                candidateLevel++;
                cursor++;
            }

            // A close bracket with a different number of "=" signs, such as "]=]" inside a level-0
            // body, does not end the body, so scanning resumes just past it.
            if (candidateLevel == level && cursor < content.Length && content[cursor] == (byte)']')
            {
                return cursor + 1;
            }

            index += close + 1;
        }

        return -1;
    }
}
