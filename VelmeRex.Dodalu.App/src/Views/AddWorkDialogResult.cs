using Avalonia.Controls;
using Avalonia.Input;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>Result of a successful Add Work dialog submit.</summary>
public sealed record AddWorkDialogResult(
    string Date,
    string Time,
    decimal Spent,
    decimal Remaining);

/// <summary>
/// How the Add / Edit Work dialog was closed: saved with a result, cancelled, or with a delete request.
/// </summary>
public sealed record AddWorkDialogClose(AddWorkDialogResult? Saved, bool Deleted)
{
    /// <summary>
    /// Saved close: carries the result with Deleted false, so callers tell the three outcomes apart
    /// by a non-null Saved, a true Deleted, or neither.
    /// </summary>
    public static AddWorkDialogClose Save(AddWorkDialogResult result)
        => new(result, false);

    /// <summary>Dialog was cancelled.</summary>
    public static AddWorkDialogClose Cancelled { get; } = new(null, false);

    /// <summary>DELETED was clicked.</summary>
    public static AddWorkDialogClose DeleteRequested { get; } = new(null, true);
}
