/*
 * Wraps a card attachment's relative path in prefixed text for drag-and-drop and parses it back.
 * Text lacking the exact, case-sensitive prefix, or with nothing after it, is rejected.
 */
using System;
using Avalonia.Input;
using VelmeRex.Dodalu.Core;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>Internal drag-and-drop payloads for JPEG attachments.</summary>
public static class CardAttachmentDrag
{
    public const string Prefix = "dodalu-card-attachment:";

    public static string Payload(string relativePath) =>
        Prefix + BackingDocumentConventions.NormalizePath(relativePath);

    public static bool TryParsePayload(string? text, out string relativePath)
    {
        relativePath = "";
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        // The remainder is returned as is, not renormalized: "dodalu-card-attachment:a/b.jpg"
        // gives "a/b.jpg".
        relativePath = text[Prefix.Length..];
        return !string.IsNullOrWhiteSpace(relativePath);
    }

    public static bool TryParseDataTransfer(IDataTransfer? dataTransfer, out string relativePath)
    {
        // Only the drop's text form is read.
        if (TryParsePayload(dataTransfer?.TryGetText(), out relativePath))
            return true;

        relativePath = "";
        return false;
    }
}
