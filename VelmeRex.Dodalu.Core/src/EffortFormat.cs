/*
 * Defines the single form of work hours used across the core: non-negative decimals no larger than
 * MaxValue, rounded to two places with halves away from zero. TryParse turns user text into that
 * form, accepting plain numbers or one fraction, and returns false rather than throwing for
 * out-of-range results. The Format methods normalize again before rendering with the invariant
 * culture, so output always uses a dot and at most two decimals.
 */
using System.Globalization;

namespace VelmeRex.Dodalu.Core;

/// <summary>
/// Parsing, normalization, and display for decimal work-hour values.
/// </summary>
public static class EffortFormat
{
    public const decimal MaxValue = 1_000_000m;

    public static decimal Normalize(decimal value)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Effort must be >= 0.");
        }

        if (value > MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Effort is too large.");
        }

        // For example, 2.345 becomes 2.35 and 0.005 becomes 0.01.
        return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    public static bool TryParse(string? text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        if (trimmed.Contains('/'))
        {
            // Splitting into at most two parts means "1/2/3" yields "1" and "2/3", whose second
            // part fails to parse, so the whole input is refused.
            var parts = trimmed.Split('/', 2, StringSplitOptions.TrimEntries);
            // A zero denominator is rejected before dividing; "3/4" gives 0.75 and "1/3" gives
            // 0.33 after normalization.
            if (parts.Length == 2
                && decimal.TryParse(parts[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var n)
                && decimal.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
                && d != 0)
            {
                try
                {
                    value = Normalize(n / d);
                    return true;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return false;
                }
            }

            return false;
        }

        // The invariant culture is tried first, and neither parse allows thousands separators, so
        // "1,5" reads as 1.5 where the current culture uses a decimal comma and is refused where it
        // does not.
        if (decimal.TryParse(trimmed, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var raw)
            || decimal.TryParse(trimmed, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out raw))
        {
            try
            {
                value = Normalize(raw);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        return false;
    }

    public static string FormatDisplay(decimal value)
    {
        value = Normalize(value);
        // Whole values print without decimals, so 3.00 becomes "3"; the cast to long fits because
        // Normalize caps the value at MaxValue.
        if (value == decimal.Truncate(value))
        {
            return ((long)value).ToString(CultureInfo.InvariantCulture);
        }

        // The "0.##" pattern drops trailing zeros, so 2.50 prints as "2.5".
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public static string FormatCeiling(decimal value)
    {
        value = Normalize(value);
        // Any fraction rounds up, so 2.01 displays as "3".
        var ceiling = decimal.Ceiling(value);
        return ((long)ceiling).ToString(CultureInfo.InvariantCulture);
    }

    public static string FormatWithSuffix(decimal value, string? suffix, bool ceilingWhole = false, bool withLeadingSpace = false)
    {
        // The optional space precedes the number, and a null or blank suffix is omitted, so (1.5,
        // " h ") gives "1.5 h".
        var number = (withLeadingSpace ? " " : "") + (ceilingWhole ? FormatCeiling(value) : FormatDisplay(value));
        var trimmedSuffix = (suffix ?? "").Trim();
        return trimmedSuffix.Length == 0 ? number : $"{number} {trimmedSuffix}";
    }

    public static string FormatLeftLabel(decimal value, string? suffix, bool ceilingWhole = false)
        => FormatWithSuffix(value, suffix, ceilingWhole);

    public static string FormatDoneLabel(decimal value, string? suffix, bool ceilingWhole = false)
        => FormatWithSuffix(value, suffix, ceilingWhole);

    /// <summary>
    /// Both labels share one suffix and are joined by a space; remaining 4, spent 1.5 and suffix
    /// "h" give "4 h 1.5 h".
    /// </summary>
    public static string FormatCombinedLeftDone(decimal remaining, decimal spent, string? suffix)
        => $"{FormatLeftLabel(remaining, suffix)} {FormatDoneLabel(spent, suffix)}";
}
