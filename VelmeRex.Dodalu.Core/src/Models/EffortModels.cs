using System.Globalization;

namespace VelmeRex.Dodalu.Core.Models;

/// <summary><c>dodalu.work.json</c>: effort logs keyed by card id.</summary>
public sealed class DodaluWorkFile
{
    public int SchemaVersion { get; set; } = 1;
    public Dictionary<string, CardWorkLog> Cards { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static DodaluWorkFile CreateEmpty() => new();
}

/// <summary>One card's effort: an optional first estimate and the work logged since.</summary>
public sealed class CardWorkLog
{
    public decimal? InitialEstimate { get; set; }
    public List<WorkEntry> Entries { get; set; } = [];
}

/// <summary>One work log line: time spent on a day, and what the worker thought was left.</summary>
public sealed class WorkEntry
{
    public string Id { get; set; } = "";

    /// <summary>YYYY-MM-DD.</summary>
    public string Date { get; set; } = "";

    /// <summary>HH:mm, or null when only the day is known.</summary>
    public string? Time { get; set; }

    public decimal Spent { get; set; }
    public decimal Remaining { get; set; }

    public WorkEntry Clone() => new()
    {
        Id = Id,
        Date = Date,
        Time = Time,
        Spent = Spent,
        Remaining = Remaining
    };
}

/// <summary>A card's effort totals, as of its latest work entry.</summary>
public sealed record CardEffortSnapshot(
    string CardId,
    decimal? InitialEstimate,
    decimal SpentTotal,
    decimal Remaining,
    DateOnly? LastWorkDate,
    TimeOnly? LastWorkTime)
{
    public bool LastWorkHasTime => LastWorkTime is not null;
}

/// <summary>
/// Rules over a card's work log. Remaining is the latest entry's remaining, or the initial
/// estimate while nothing is logged; entries are ordered by date, then time, untimed first.
/// </summary>
public static class CardWorkRules
{
    private const string DateFormat = "yyyy-MM-dd";
    private static readonly string[] TimeFormats = ["HH:mm", "H:mm"];

    public static bool TryParseDate(string? text, out DateOnly date)
    {
        date = default;
        return !string.IsNullOrWhiteSpace(text)
            && DateOnly.TryParseExact(text.Trim(), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    public static bool TryParseTime(string? text, out TimeOnly time)
    {
        time = default;
        return !string.IsNullOrWhiteSpace(text)
            && TimeOnly.TryParseExact(text.Trim(), TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
    }

    public static string FormatDate(DateOnly date) => date.ToString(DateFormat, CultureInfo.InvariantCulture);

    public static string FormatTime(TimeOnly time) => time.ToString("HH:mm", CultureInfo.InvariantCulture);

    public static string NewEntryId() => Guid.NewGuid().ToString("N");

    /// <summary>Oldest first; entries on the same day and time keep their stored order.</summary>
    public static IEnumerable<WorkEntry> OrderChronologically(IEnumerable<WorkEntry> entries) =>
        entries
            .OrderBy(entry => TryParseDate(entry.Date, out var date) ? date : DateOnly.MinValue)
            .ThenBy(entry => TryParseTime(entry.Time, out var time) ? time.Ticks + 1 : 0);

    public static bool HasWorkEntries(CardWorkLog? log) => log?.Entries is { Count: > 0 };

    public static bool HasEffortSet(CardWorkLog? log) => log is not null && (log.InitialEstimate is not null || HasWorkEntries(log));

    public static decimal SpentTotalOf(CardWorkLog? log) =>
        log?.Entries is null ? 0 : EffortFormat.Normalize(log.Entries.Sum(entry => entry.Spent));

    public static decimal RemainingOf(CardWorkLog? log) =>
        Latest(log)?.Remaining ?? log?.InitialEstimate ?? 0;

    /// <summary>Spent so far plus what is left: the card's projected total.</summary>
    public static decimal ProjectedOf(CardWorkLog? log) => EffortFormat.Normalize(SpentTotalOf(log) + RemainingOf(log));

    /// <summary>What a new entry's remaining starts from: the remaining the log ends on now.</summary>
    public static decimal PreviousRemainingForAutofill(CardWorkLog log) => RemainingOf(log);

    /// <summary>The previous remaining less the time just spent, never below zero.</summary>
    public static decimal AutofillRemaining(decimal previousRemaining, decimal spent) =>
        EffortFormat.Normalize(Math.Max(0, previousRemaining - spent));

    public static CardEffortSnapshot Snapshot(string cardId, CardWorkLog? log)
    {
        var latest = Latest(log);
        DateOnly? lastDate = latest is not null && TryParseDate(latest.Date, out var date) ? date : null;
        TimeOnly? lastTime = latest is not null && TryParseTime(latest.Time, out var time) ? time : null;
        return new CardEffortSnapshot(cardId, log?.InitialEstimate, SpentTotalOf(log), RemainingOf(log), lastDate, lastTime);
    }

    private static WorkEntry? Latest(CardWorkLog? log) =>
        HasWorkEntries(log) ? OrderChronologically(log!.Entries).Last() : null;
}
