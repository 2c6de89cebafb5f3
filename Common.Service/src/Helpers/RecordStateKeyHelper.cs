/*
 * Builds and orders composite keys from four text parts, level, type, code and state, after
 * trimming each one and turning null or blank parts into empty strings. Build writes each part as
 * its length, a colon and its text, joined by bars. GetPartLength works out the exact buffer size
 * beforehand, which string.Create needs to fill the string.
 */
using System.Buffers;

namespace Common.Service.Helpers;

/// <summary>
/// 记录状态键算法。
/// 统一按 level -> type -> code -> state 的顺序拼接。
/// </summary>
public static class RecordStateKeyHelper
{
    public static string Build(string level, string type, string code, string state)
    {
        // Example: ("A", " bc ", null, "x") becomes "1:A|2:bc|0:|1:x", which is 15 chars: the
        // parts take 3+4+2+3 and the bars add 3. The length prefixes stop a bar or colon inside a
        // part from making two inputs collide.
        return string.Create(
            GetPartLength(level) + GetPartLength(type) + GetPartLength(code) + GetPartLength(state) + 3,
            (Normalize(level), Normalize(type), Normalize(code), Normalize(state)),
            (span, value) =>
            {
                var index = 0;
                WritePart(span, ref index, value.Item1);
                span[index++] = '|';
                WritePart(span, ref index, value.Item2);
                span[index++] = '|';
                WritePart(span, ref index, value.Item3);
                span[index++] = '|';
                WritePart(span, ref index, value.Item4);
            });
    }

    public static int Compare(
        string? leftLevel,
        string? leftType,
        string? leftCode,
        string? leftState,
        string? rightLevel,
        string? rightType,
        string? rightCode,
        string? rightState)
    {
        // Compares the normalized parts field by field, not the built keys, so "b" sorts after
        // "aa" here even though its key "1:b" sorts first.
        var levelComparison = string.CompareOrdinal(Normalize(leftLevel), Normalize(rightLevel));
        if (levelComparison != 0)
        {
            return levelComparison;
        }

        var typeComparison = string.CompareOrdinal(Normalize(leftType), Normalize(rightType));
        if (typeComparison != 0)
        {
            return typeComparison;
        }

        var codeComparison = string.CompareOrdinal(Normalize(leftCode), Normalize(rightCode));
        if (codeComparison != 0)
        {
            return codeComparison;
        }

        return string.CompareOrdinal(Normalize(leftState), Normalize(rightState));
    }

    public static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    private static int GetPartLength(string? value)
    {
        var normalized = Normalize(value);
        // Counts the text, the digits of its length, and one more for the colon.
        return normalized.Length + normalized.Length.ToString().Length + 1;
    }

    private static void WritePart(Span<char> span, ref int index, string value)
    {
        var lengthText = value.Length.ToString();
        lengthText.AsSpan().CopyTo(span[index..]);
        index += lengthText.Length;
        span[index++] = ':';
        value.AsSpan().CopyTo(span[index..]);
        index += value.Length;
    }
}
