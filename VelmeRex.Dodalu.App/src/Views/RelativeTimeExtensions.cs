namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// Short "… ago" wording for past local times, as the card effort tooltips show them.
/// </summary>
internal static class RelativeTimeExtensions
{
    /// <summary>
    /// Under a minute (or in the future) reads "just now", then whole minutes, hours and days ago;
    /// from 30 days on it is the short date.
    /// </summary>
    public static string ToRelativeTime(this DateTime time)
    {
        var elapsed = DateTime.Now - time;
        if (elapsed.TotalMinutes < 1)
            return "just now";
        if (elapsed.TotalHours < 1)
            return Ago((int)elapsed.TotalMinutes, "minute");
        if (elapsed.TotalDays < 1)
            return Ago((int)elapsed.TotalHours, "hour");
        return elapsed.TotalDays < 30 ? Ago((int)elapsed.TotalDays, "day") : time.ToString("d");
    }

    private static string Ago(int count, string unit) => count == 1 ? $"1 {unit} ago" : $"{count} {unit}s ago";
}
