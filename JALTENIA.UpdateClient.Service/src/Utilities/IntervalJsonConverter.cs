using System.Globalization;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// Reads an interval written either as a TimeSpan ("00:30:00", "1.00:00:00") or as a number with a unit:
/// "500ms", "30s", "15m", "6h", "1d" ("1.5h" works too).
/// </summary>
internal static class IntervalJsonConverter
{
    private static readonly (string Unit, TimeSpan Length)[] s_units =
    [
        ("ms", TimeSpan.FromMilliseconds(1)),
        ("s", TimeSpan.FromSeconds(1)),
        ("m", TimeSpan.FromMinutes(1)),
        ("h", TimeSpan.FromHours(1)),
        ("d", TimeSpan.FromDays(1)),
    ];

    public static TimeSpan Parse(string text)
    {
        text = text.Trim();
        if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var value))
            return value;

        // "ms" is listed before "s", so "500ms" is read as milliseconds.
        foreach (var (unit, length) in s_units)
        {
            if (text.EndsWith(unit, StringComparison.OrdinalIgnoreCase)
                && double.TryParse(text[..^unit.Length], NumberStyles.Float, CultureInfo.InvariantCulture, out var count))
                return count * length;
        }

        throw new FormatException($"Invalid interval \"{text}\"");
    }
}
