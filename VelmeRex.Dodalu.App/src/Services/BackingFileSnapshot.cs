namespace VelmeRex.Dodalu.App.Services;

/// <summary>The bytes of one card markdown file, by its normalized project-relative path.</summary>
public sealed record BackingFileSnapshot(string RelativePath, byte[] Utf8Bytes);
