namespace VelmeRex.Dodalu.Core;

/// <summary>
/// Shared local machine state for Dodalu: board shadows, the project catalog,
/// logs, the <c>live.json</c> registry, the per-user wallpapers directory,
/// plus the Velopack install-folder detector.
/// </summary>
public static class DodaluLocalState
{
    public const string StateFolderName = "Dodalu";

    /// <summary>
    /// Optional override for <see cref="Root"/>; null falls back to LOCALAPPDATA.
    /// </summary>
    private static string? _rootOverride;

    public static void SetRootOverride(string? root)
    {
        // A blank value clears the override. Otherwise the trimmed path is made absolute against
        // the current directory at call time.
        _rootOverride = string.IsNullOrWhiteSpace(root)
            ? null
            : Path.GetFullPath(root.Trim());
    }

    /// <summary>
    /// <c>%LOCALAPPDATA%\Dodalu\</c> unless overridden. Not created on read.
    /// </summary>
    public static string Root => _rootOverride ?? Path.Combine(LocalAppDataRoot, StateFolderName);

    /// <summary>Project catalog cache.</summary>
    public static string ProjectCatalogPath => Path.Combine(Root, "project-catalog.json");

    /// <summary>Log directory.</summary>
    public static string LogsDirectory => Path.Combine(Root, "logs");

    /// <summary>Live-instance registry file.</summary>
    public static string LiveRegistryPath => Path.Combine(Root, "live.json");

    /// <summary>Last NagCli status snapshot (plain text).</summary>
    public static string NagCliStatusPath => Path.Combine(Root, "nag-cli-last.txt");

    /// <summary>Boards directory — per-project shadow directories live below this.</summary>
    public static string BoardsDirectory => Path.Combine(Root, "boards");

    /// <summary>Board templates directory.</summary>
    public static string TemplatesDirectory => Path.Combine(Root, "templates");

    /// <summary>Shadow directory for one project inside Dodalu.</summary>
    public static string GetBoardShadowDirectory(string projectId) =>
        Path.Combine(BoardsDirectory, SanitizeProjectId(projectId));

    /// <summary>True when <paramref name="path"/> lives under the Dodalu boards directory.</summary>
    public static bool IsAppDataBoard(string? path) => IsUnderDirectory(path, BoardsDirectory);

    /// <summary>Safe folder/file segment for a project id (not a full path).</summary>
    public static string SanitizeProjectId(string? projectId)
    {
        // Null, empty or whitespace ids map to "unknown".
        var trimmed = projectId?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(trimmed)) trimmed = "unknown";
        // Anything but letters, digits, '-', '.' and '_' becomes '-', then edge dashes are
        // dropped: " my proj/1 " gives "my-proj-1", and "///" gives "unknown".
        var safe = new string(trimmed.Select(ch =>
            char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' ? ch : '-').ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }

    /// <summary>True when <paramref name="path"/> is under or equal to <paramref name="root"/>.</summary>
    public static bool IsUnderDirectory(string? path, string? root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
        try
        {
            var fullPath = Path.GetFullPath(path.Trim());
            // Trailing separators are stripped from the root, so "C:\a\" and "C:\a" compare alike.
            var fullRoot = Path.GetFullPath(root).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (fullPath.Length < fullRoot.Length) return false;
            // The prefix match ignores case.
            if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) return false;
            if (fullPath.Length == fullRoot.Length) return true;
            // The next character must be a separator, so "C:\boards2" is not under "C:\boards".
            var next = fullPath[fullRoot.Length];
            return next == Path.DirectorySeparatorChar
                || next == Path.AltDirectorySeparatorChar;
        }
        catch
        {
            // A path that GetFullPath rejects counts as not under the root.
            return false;
        }
    }

    /// <summary><c>%LOCALAPPDATA%\Dodalu\wallpapers</c>.</summary>
    public static string WallpapersDirectory => Path.Combine(Root, "wallpapers");

    // ---- root creation time ---------------------------------------------

    /// <summary>Creates <see cref="Root"/> if needed and returns its UTC creation time, or now when unavailable.</summary>
    public static DateTimeOffset EnsureRootBirthUtc()
    {
        // Created before reading its time, so the first call's creation time is effectively now.
        Directory.CreateDirectory(Root);
        try
        {
            var current = Directory.GetCreationTimeUtc(Root);
            // Creation times before the year 2000 are treated as unusable, and the current time is
            // returned instead.
            if (current.Year >= 2000)
                return new DateTimeOffset(DateTime.SpecifyKind(current, DateTimeKind.Utc));
        }
        catch
        {
        }

        return DateTimeOffset.UtcNow;
    }

    /// <summary>Best-effort: stamp the creation time of <see cref="Root"/>.</summary>
    public static bool TrySetRootBirthUtc(DateTimeOffset utc)
    {
        try
        {
            Directory.CreateDirectory(Root);
            // Any failure, such as permissions or a file system without creation times, returns
            // false instead of throwing.
            Directory.SetCreationTimeUtc(Root, utc.UtcDateTime);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string LocalAppDataRoot =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>
    /// True when the folder looks like a Velopack install directory.
    /// </summary>
    public static bool LooksLikeVelopackInstall(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return false;
        if (!Directory.Exists(directory)) return false;
        // Velopack ships as <vault>\current\<exe> plus <vault>\Update.exe.
        if (Directory.Exists(Path.Combine(directory, "current"))) return true;
        if (File.Exists(Path.Combine(directory, "Update.exe"))) return true;
        // Any other top-level .exe also makes the folder count as an install.
        foreach (var file in Directory.EnumerateFiles(directory, "*.exe", SearchOption.TopDirectoryOnly))
        {
            if (!Path.GetFileName(file).Equals("Update.exe", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
