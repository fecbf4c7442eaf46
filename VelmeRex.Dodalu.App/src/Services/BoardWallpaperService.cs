using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using VelmeRex.Dodalu.Core;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>Resolves and registers board wallpapers.</summary>
public sealed class BoardWallpaperService
{
	/// <summary>Bundled first-launch wallpaper (not copied into the project).</summary>
	private static readonly Uri DefaultTileAssetUri =
		new("avares://Dodalu/Assets/bg_tile.png");

	/// <summary>
	/// Checked against the source file's extension, ignoring case.
	/// </summary>
	private static readonly HashSet<string> AllowedExtensions =
		new(StringComparer.OrdinalIgnoreCase)
		{
			".png",
			".jpg",
			".jpeg",
			".bmp",
			".gif",
			".webp"
		};

	private readonly DodaluLookStore _lookStore;
	private readonly WallpaperHistoryService _history;

	public BoardWallpaperService()
		: this(new DodaluLookStore(), new WallpaperHistoryService())
	{
	}

	public BoardWallpaperService(DodaluLookStore lookStore)
		: this(lookStore, new WallpaperHistoryService())
	{
	}

	public BoardWallpaperService(DodaluLookStore lookStore, WallpaperHistoryService history)
	{
		ArgumentNullException.ThrowIfNull(lookStore);
		ArgumentNullException.ThrowIfNull(history);
		_lookStore = lookStore;
		_history = history;
	}

	/// <summary>True when the file name refers to the bundled default wallpaper.</summary>
	public static bool IsBuiltInDefault(string? wallpaperFile) =>
		!string.IsNullOrWhiteSpace(wallpaperFile) &&
		string.Equals(wallpaperFile.Trim(), "bg_tile.png", StringComparison.OrdinalIgnoreCase);

	public static Bitmap? LoadBuiltInDefaultBitmap()
	{
		try
		{
			return new Bitmap(AssetLoader.Open(DefaultTileAssetUri));
		}
		catch
		{
			// Null when the bundled asset cannot be opened or decoded; callers need a fallback.
			return null;
		}
	}

	/// <summary>
	/// projectId is ignored.
	/// </summary>
	public string? ResolveWallpaperAbsolutePath(string projectRoot, string projectId, string? wallpaperFile) =>
		ResolveWallpaperAbsolutePath(projectRoot, wallpaperFile);

	public string? ResolveWallpaperAbsolutePath(string projectRoot, string? wallpaperFile)
	{
		// The built-in default has no file path; it is loaded through LoadBuiltInDefaultBitmap
		// instead.
		if (string.IsNullOrWhiteSpace(wallpaperFile) || IsBuiltInDefault(wallpaperFile))
			return null;

		return _lookStore.ResolveWallpaperAbsolutePath(projectRoot, wallpaperFile);
	}

	public Task<string> CopyWallpaperAsync(string projectRoot, string sourcePath) =>
		CopyWallpaperAsync(projectRoot, null, sourcePath);

	/// <summary>
	/// Returns the wallpaper file name to store for the board: a project-relative path when the source
	/// already lies inside the project, otherwise the name recorded by the wallpaper history.
	/// </summary>
	public async Task<string> CopyWallpaperAsync(string projectRoot, string? projectId, string sourcePath)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
		ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

		if (!File.Exists(sourcePath))
			throw new FileNotFoundException("Wallpaper source file was not found.", sourcePath);

		var extension = Path.GetExtension(sourcePath);
		if (!AllowedExtensions.Contains(extension))
			throw new InvalidOperationException($"Unsupported wallpaper type '{extension}'. Use png, jpg, jpeg, bmp, gif, or webp.");

		var sourceFull = Path.GetFullPath(sourcePath);
		// The appended separator stops a sibling such as "C:\Boards\A2" from matching root
		// "C:\Boards\A". A source at "C:\Boards\A\img\x.png" is stored as "img/x.png".
		var projectPrefix = Path.GetFullPath(projectRoot).TrimEnd(
			Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
		if (sourceFull.StartsWith(projectPrefix, StringComparison.OrdinalIgnoreCase))
			return Path.GetRelativePath(projectRoot, sourceFull).Replace('\\', '/');

		// Files outside the project go through the wallpaper history with "fit" mode, and the
		// board stores the name it returns.
		return (await _history.RememberAsync(sourcePath, "fit")).FileName;
	}

	public void ClearWallpaper(string projectRoot, string? wallpaperFile = null) =>
		ClearWallpaper(projectRoot, null, wallpaperFile);

	/// <summary>Does nothing; wallpaper files are left on disk.</summary>
	public void ClearWallpaper(string projectRoot, string? projectId, string? wallpaperFile = null) { }

	/// <summary>
	/// Selects the bundled default wallpaper without copying anything.
	/// <paramref name="bundledTile"/> and <paramref name="projectId"/> are ignored.
	/// </summary>
	public Task<string> ApplyDefaultTileAsync(string? projectId, Stream? bundledTile) =>
		Task.FromResult("bg_tile.png");
}
