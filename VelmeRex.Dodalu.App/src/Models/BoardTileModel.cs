/*
 * Immutable, init-only snapshot of one board for a tile display: its path and title, optional
 * timestamps, state, wallpaper bitmap and background color.
 */
using System;
using Avalonia.Media.Imaging;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Models;

public sealed class BoardTileModel
{
    public required string Path { get; init; }
    public required string Title { get; init; }
    public DateTimeOffset? LastActivityUtc { get; init; }
    public DateTimeOffset? CreatedUtc { get; init; }
    public DateTimeOffset? LastAccessUtc { get; init; }
    public DodaluState State { get; init; }
    public Bitmap Wallpaper { get; init; }
    public string BackgroundColor { get; init; }
}
