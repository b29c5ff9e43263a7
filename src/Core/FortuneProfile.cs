using System.Globalization;

namespace ObviZo.Core;

/// <summary>
/// The user's birth moment, and whether its hour is known.
/// </summary>
public readonly record struct FortuneProfile(DateTime Birth, bool HourKnown)
{
    /// <summary>Supported range of birth years.</summary>
    public static readonly int MinYear = 1901;
    public static readonly int MaxYear = 2099;

    private const string Format = "yyyy-MM-ddTHH:mm:ss";

    /// <summary>
    /// Invariant culture keeps the stored text readable whatever the user's locale; "h" marks a
    /// known hour, "x" an unknown one.
    /// </summary>
    public string Serialize() => Birth.ToString(Format, CultureInfo.InvariantCulture) + "|" + (HourKnown ? "h" : "x");

    /// <summary>Reads a stored profile; null when it is missing, malformed or out of range.</summary>
    public static FortuneProfile? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        string[] parts = raw.Split('|');
        // Split always yields at least one element, so this check never fails on its own; the
        // parse of the first part decides.
        if (parts.Length < 1
            || !DateTime.TryParseExact(parts[0], Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime birth)
            || !InRange(birth.Year))
        {
            return null;
        }

        // A missing or unrecognised flag reads as hour unknown, so a stored value without "|"
        // still parses.
        bool hourKnown = parts.Length > 1 && parts[1] == "h";
        return new FortuneProfile(birth, hourKnown);
    }

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    public static bool InRange(int year) => year >= MinYear && year <= MaxYear;

    public BaziChart BuildChart() => BaziChart.Build(Birth, HourKnown);
}
