/*
 * Handles command-line switches that clear the stored license or move the nag stage, then reports
 * what changed. TryApplyAsync builds its own options and license services, refreshes them, then
 * clears the license before advancing the stage. It writes the summary to the status file and,
 * where a console exists, to standard output.
 */
using VelmeRex.Dodalu.Core;

namespace VelmeRex.Dodalu.App.Services.Licensing;

/// <summary>Offline escape hatches for dogfooding nag/evaluation UI (no license UI surface required).</summary>
public static class LicenseNagCli
{
    public static string StatusFilePath => DodaluLocalState.NagCliStatusPath;

    /// <summary>
    /// Matches with or without the leading dashes, ignoring case.
    /// </summary>
    public static bool IsAdvanceNagArg(string arg) =>
        string.Equals(arg, "--advance-nag", StringComparison.OrdinalIgnoreCase)
        || string.Equals(arg, "advance-nag", StringComparison.OrdinalIgnoreCase);

    public static bool IsClearLicenseArg(string arg) =>
        string.Equals(arg, "--clear-license", StringComparison.OrdinalIgnoreCase)
        || string.Equals(arg, "clear-license", StringComparison.OrdinalIgnoreCase)
        || string.Equals(arg, "--unregister", StringComparison.OrdinalIgnoreCase)
        || string.Equals(arg, "unregister", StringComparison.OrdinalIgnoreCase);

    public static bool IsCliOnlyArg(string arg) =>
        string.Equals(arg, "--nag-cli-only", StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns true if this run was nag-CLI-only (exit after applying).</summary>
    public static async Task<bool> TryApplyAsync(string[] args)
    {
        // Only these two switches trigger work; otherwise nothing is created, and returning false
        // lets startup go on normally.
        var clearLicense = args.Any(IsClearLicenseArg);
        var advanceNag = args.Any(IsAdvanceNagArg);
        if (!clearLicense && !advanceNag)
            return false;

        // RefreshAsync must run on these fresh instances before the before and after values are
        // read, so that Current and NagStage reflect stored state.
        var settings = new AppOptionsService(new RecentFolderService(), new Shell.NullRecentProjectsShellList());
        var licenses = new LicenseService(settings, CompositeLicenseCommerceProvider.CreateDefault());
        await licenses.RefreshAsync();

        var lines = new List<string>();
        if (clearLicense)
        {
            var before = licenses.Current.State;
            // Clearing goes through ApplyKeyAsync(null), which saves settings after validating the
            // empty key.
            await licenses.ClearKeyAsync();
            lines.Add($"License: {before} → {licenses.Current.State}");
            lines.Add(licenses.ShowNagUi
                ? "Nag UI should show again (full-screen + corner)."
                : "Warning: nag UI still hidden after clear.");
            lines.Add($"Cleared LicenseKey from %AppData%\\Dodalu\\settings.json");
        }

        if (advanceNag)
        {
            var before = licenses.NagStage;
            var after = await licenses.AdvanceNagStageAsync();
            lines.Add($"Nag stage: {before} → {after}");
            lines.Add(after == LicenseNagStage.Welcome
                ? "Expected UI: evaluation / free-trial nag + corner thanks."
                : "Expected UI: freeloader nag + rotating corner sayings.");
            // AdvanceNagStageAsync works by rewriting the local state root's creation time, so an
            // unchanged stage means that rewrite had no effect.
            if (before == after)
                lines.Add("Warning: filesystem did not change LocalAppData/Dodalu birth time; advance-nag may be a no-op on this OS.");
            if (!clearLicense)
                lines.Add(licenses.ShowNagUi
                    ? "License: unlicensed (nag UI should show)."
                    : $"License: {licenses.Current.State} — run clear-license if you expected a nag screen.");
            lines.Add($"Local state root: {DodaluLocalState.Root}");
        }

        var text = string.Join(Environment.NewLine, lines) + Environment.NewLine;
        // The directory is created first, because the status file may be the first thing written
        // there.
        Directory.CreateDirectory(Path.GetDirectoryName(StatusFilePath)!);
        await File.WriteAllTextAsync(StatusFilePath, text);

        // Console output is best effort, and any exception from it is swallowed.
        try
        {
            Console.WriteLine(text);
        }
        catch
        {
            // WinExe — file is the channel.
        }

        return true;
    }
}
