namespace VelmeRex.Dodalu.Core;

/// <summary>Clipboard format constants for cut / paste operations.</summary>
public static class CardClipboardFormats
{
    /// <summary>Current version of the clipboard payload schema.</summary>
    public const int CurrentVersion = 1;
}
