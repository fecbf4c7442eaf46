/*
 * Records for an update check's outcome: the offered release, the check time and the status text.
 */
namespace VelmeRex.Dodalu.App.Services.Updates;

public sealed record AppUpdateInfo(string Version, string ReleaseNotesHtml, bool IsDownloaded);

public sealed record AppUpdateCheckResult(AppUpdateInfo? Update, DateTimeOffset CheckedUtc, string StatusMessage);
