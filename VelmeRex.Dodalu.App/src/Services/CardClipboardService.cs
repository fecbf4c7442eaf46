/*
 * Moves card payloads between the clipboard, drag-and-drop transfers and other running instances
 * of the app. CardClipboardUiService writes each payload as JSON twice: once under an application
 * format, and once as plain text behind a fixed prefix. Reads prefer one of these and fall back to
 * the other, and every read or probe catches exceptions and returns null or false instead.
 * CardCrossInstanceDragBridge records a drag in one JSON session file under the local state root.
 * The source instance calls Begin, then SignalReleased with the drop point, then EndIfOwned; other
 * instances poll TryGetForeignSession and call TryClaimReleased, which locks the file and empties
 * it so only one instance can claim the drop.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using VelmeRex.Dodalu.Core;
namespace VelmeRex.Dodalu.App.Services;
public sealed class CardClipboardUiService
{
    /// <summary>
    /// The trailing newline separates the marker from the JSON. TryParseText needs an exact ordinal
    /// match at the very start, so text without this prefix is ignored.
    /// </summary>
    public const string TextPrefix = "DODALU_CARD_CLIPBOARD_V1\n";
    public static readonly DataFormat<string> CardsFormat = DataFormat.CreateStringApplicationFormat("x-dodalu-card-clipboard");
    /// <summary>
    /// An in-process format, so it is only visible to drags within this process. It carries the
    /// local drag route text alongside the JSON.
    /// </summary>
    public static readonly DataFormat<string> LocalCardDragFormat = DataFormat.CreateInProcessFormat<string>("x-dodalu-card-drag");
    private readonly CardClipboardOperations _operations;
    /// <summary>
    /// When no store is passed, a new DodaluBoardStore is created for the operations object.
    /// </summary>
    public CardClipboardUiService(DodaluBoardStore? store = null)
    { _operations = new CardClipboardOperations(store ?? new DodaluBoardStore()); }
    public CardClipboardOperations Operations => _operations;
    public async Task WriteAsync(IClipboard clipboard, CardClipboardPayload payload)
    {
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(payload);
        var data = new DataTransfer();
        // Passing null adds no local drag route item, so the clipboard gets only the text and
        // application-format entries.
        PackPayload(data, payload, null);
        await clipboard.SetDataAsync(data);
    }

    /// <summary>
    /// Adds card clipboard JSON (and optionally a local card drag route) to a drag data transfer.
    /// </summary>
    public static void PackPayload(DataTransfer transfer, CardClipboardPayload payload, string? localCardDragText)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        ArgumentNullException.ThrowIfNull(payload);
        var json = payload.ToJson();
        // The text item is the prefix followed by the same JSON. A reader that only sees text can
        // still recover the payload through TryParseText.
        transfer.Add(DataTransferItem.Create(DataFormat.Text, TextPrefix + json));
        transfer.Add(DataTransferItem.Create(CardsFormat, json));
        if (!string.IsNullOrWhiteSpace(localCardDragText))
        {
            transfer.Add(DataTransferItem.Create(LocalCardDragFormat, localCardDragText));
        }
    }
    public async Task<CardClipboardPayload?> TryReadAsync(IClipboard clipboard)
    {
        ArgumentNullException.ThrowIfNull(clipboard);
        // Prefer the dedicated format; fall back to the prefixed clipboard text.
        try
        {
            using var data = await clipboard.TryGetDataAsync();
            // If the structured read yields null or throws, control falls through to the
            // plain-text read below.
            if (data is not null && await TryReadFromAsyncDataTransferAsync(data) is { } fromData)
            {
                return fromData;
            }
        }
        catch
        {
        }
        try
        {
            // Any failure while reading or parsing the text ends in null.
            return TryParseText(await clipboard.TryGetTextAsync());
        }
        catch
        {
            return null;
        }
    }
    /// <summary>Reads a card payload from an active Avalonia drag data transfer.</summary>
    public static CardClipboardPayload? TryReadFromDataTransfer(IDataTransfer? dataTransfer)
    {
        if (dataTransfer is null)
        {
            return null;
        }
        try
        {
            // Text is tried before the application format here, which is the reverse of the order
            // TryReadAsync uses.
            if (TryParseText(dataTransfer.TryGetText()) is { } parsed)
            {
                return parsed;
            }
            if (dataTransfer.Contains(CardsFormat))
            {
                // When CardsFormat is present, its parse result is returned as is, even if null,
                // without any further fallback.
                return CardClipboardPayload.TryParse(dataTransfer.TryGetValue(CardsFormat));
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// True when a transfer carries Dodalu card clipboard data.
    /// </summary>
    public static bool CanAcceptCardClipboardDrag(IDataTransfer? dataTransfer)
    {
        if (dataTransfer is null)
        {
            return false;
        }
        try
        {
            if (dataTransfer.Contains(LocalCardDragFormat))
            {
                return true;
            }
            if (dataTransfer.Contains(CardsFormat))
            {
                return true;
            }
            // Matches any format whose identifier contains the format name, ignoring case, even
            // when it is not equal to CardsFormat.
            foreach (var format in dataTransfer.Formats)
            {
                if ((format.Identifier ?? "").Contains("dodalu-card-clipboard", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            // Last resort: the text only has to start with TextPrefix. The JSON is not parsed
            // here, so a true result does not guarantee that a payload can be read.
            if (dataTransfer.Contains(DataFormat.Text))
            {
                var text = dataTransfer.TryGetText();
                return !string.IsNullOrWhiteSpace(text)
                    && text.StartsWith(TextPrefix, StringComparison.Ordinal);
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Returns drag text when the transfer carries Dodalu's same-process card drag format.
    /// </summary>
    public static string? TryGetLocalCardDragText(IDataTransfer? dataTransfer)
    {
        if (dataTransfer is null)
        {
            return null;
        }
        try
        {
            if (dataTransfer.Contains(LocalCardDragFormat))
            {
                var payload = dataTransfer.TryGetValue(LocalCardDragFormat);
                // A present but blank value falls through to the text check below.
                if (!string.IsNullOrWhiteSpace(payload))
                {
                    return payload;
                }
            }
        }
        catch
        {
        }
        try
        {
            var text = dataTransfer.TryGetText();
            // Plain text starting with "dodalu-card:", in any case, is also returned as a route,
            // even without the in-process format.
            if (!string.IsNullOrWhiteSpace(text)
                && text.StartsWith("dodalu-card:", StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }
        }
        catch
        {
        }
        return null;
    }

    private static async Task<CardClipboardPayload?> TryReadFromAsyncDataTransferAsync(IAsyncDataTransfer transfer)
    {
        // The application-format value is tried first; if it is missing or does not parse, the
        // prefixed text is used.
        var fmt = await transfer.TryGetValueAsync(CardsFormat);
        if (CardClipboardPayload.TryParse(fmt) is { } byFormat)
        {
            return byFormat;
        }
        return TryParseText(await transfer.TryGetTextAsync());
    }
    private static CardClipboardPayload? TryParseText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)
            || !text.StartsWith(TextPrefix, StringComparison.Ordinal))
        {
            return null;
        }
        // Only the part after the prefix is parsed, so "DODALU_CARD_CLIPBOARD_V1\n{...}" passes
        // "{...}" to TryParse.
        return CardClipboardPayload.TryParse(text[TextPrefix.Length..]);
    }
}

/// <summary>
/// Carries a card drag between separate app instances through a shared session file.
/// </summary>
public static class CardCrossInstanceDragBridge
{
    /// <summary>
    /// Stored as camelCase JSON. A null ReleasedUtcTicks means the drag has not been released yet.
    /// </summary>
    private sealed class SessionDto
    {
        public int SourceProcessId { get; set; }
        public string PayloadJson { get; set; } = "";
        public long StartedUtcTicks { get; set; }
        public long? ReleasedUtcTicks { get; set; }
        public int ReleaseScreenX { get; set; }
        public int ReleaseScreenY { get; set; }
        public string? GhostPngPath { get; set; }
    }

    /// <summary>
    /// Every read and write shares these options, so property names match between the writer and
    /// the readers.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new System.Text.Json.JsonSerializerOptions
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// One fixed file per state root, so at most one drag session exists at a time, and a new Begin
    /// replaces any earlier one.
    /// </summary>
    public static string SessionPath => System.IO.Path.Combine(DodaluLocalState.Root, "card-drag-session.json");

    public static string GhostDirectory => System.IO.Path.Combine(DodaluLocalState.Root, "card-drag-ghosts");

    public static void Begin(CardClipboardPayload payload, string? ghostPngPath = null)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // WriteAtomic does not create the directory, so it is created here first.
        System.IO.Directory.CreateDirectory(DodaluLocalState.Root);
        WriteAtomic(new SessionDto
        {
            SourceProcessId = Environment.ProcessId,
            PayloadJson = payload.ToJson(),
            StartedUtcTicks = DateTimeOffset.UtcNow.UtcTicks,
            GhostPngPath = ghostPngPath
        });
    }

    public static void SignalReleased(int screenX, int screenY)
    {
        // Only the process that started the session may mark it released. A missing or foreign
        // session is left untouched.
        if (!TryRead(out var session) || session!.SourceProcessId != Environment.ProcessId)
        {
            return;
        }
        session.ReleasedUtcTicks = DateTimeOffset.UtcNow.UtcTicks;
        session.ReleaseScreenX = screenX;
        session.ReleaseScreenY = screenY;
        WriteAtomic(session);
    }

    public static void EndIfOwned()
    {
        if (!TryRead(out var session) || session!.SourceProcessId != Environment.ProcessId)
        {
            return;
        }
        // TryDelete also removes the ghost image named in the session.
        TryDelete();
    }

    public readonly record struct SessionInfo(
        int SourceProcessId,
        bool Released,
        int ReleaseScreenX,
        int ReleaseScreenY,
        string? GhostPngPath);

    public static bool TryGetForeignSession(out CardClipboardPayload? payload, out SessionInfo info)
    {
        payload = null;
        info = default;
        // Sessions started by this process are skipped, so only other instances see a session as
        // foreign.
        if (!TryRead(out var session) || session!.SourceProcessId == Environment.ProcessId)
        {
            return false;
        }
        var age = DateTimeOffset.UtcNow - new DateTimeOffset(session.StartedUtcTicks, TimeSpan.Zero);
        // Sessions older than 90 seconds from their start are ignored, but they are not deleted.
        if (age > TimeSpan.FromSeconds(90))
        {
            return false;
        }
        payload = CardClipboardPayload.TryParse(session.PayloadJson);
        if (payload is null)
        {
            return false;
        }
        // A release only counts for 3 seconds. For example, a release 5 seconds ago gives Released
        // false, while the method still returns true.
        var released = session.ReleasedUtcTicks is { } tick
            && DateTimeOffset.UtcNow - new DateTimeOffset(tick, TimeSpan.Zero) < TimeSpan.FromSeconds(3);
        info = new SessionInfo(session.SourceProcessId, released, session.ReleaseScreenX, session.ReleaseScreenY, session.GhostPngPath);
        return true;
    }

    /// <summary>
    /// Atomically claims a released session so only one instance performs the drop.
    /// </summary>
    public static bool TryClaimReleased(out CardClipboardPayload? payload, out PixelPoint releaseScreen)
    {
        payload = null;
        releaseScreen = default;
        try
        {
            System.IO.Directory.CreateDirectory(DodaluLocalState.Root);
            // FileMode.Open throws FileNotFoundException when there is no session. FileShare.None
            // makes a second instance that opens the file at the same moment get an IOException,
            // so only one claim can proceed.
            using var hold = new System.IO.FileStream(
                SessionPath,
                System.IO.FileMode.Open,
                System.IO.FileAccess.ReadWrite,
                System.IO.FileShare.None);
            // The same 3-second window as TryGetForeignSession applies. Sessions owned by this
            // process, or not yet released, cannot be claimed.
            if (ReadFromStream(hold) is not { } session
                || session.SourceProcessId == Environment.ProcessId
                || session.ReleasedUtcTicks is not { } released
                || DateTimeOffset.UtcNow - new DateTimeOffset(released, TimeSpan.Zero) > TimeSpan.FromSeconds(3))
            {
                return false;
            }
            payload = CardClipboardPayload.TryParse(session.PayloadJson);
            if (payload is null)
            {
                return false;
            }
            releaseScreen = new PixelPoint(session.ReleaseScreenX, session.ReleaseScreenY);
            var ghostPath = session.GhostPngPath;
            // The file is truncated while still locked instead of being deleted. Afterwards
            // ReadFromStream returns null for it and TryRead fails to deserialize it, so the drop
            // cannot be claimed twice.
            hold.SetLength(0);
            TryDeleteGhostFile(ghostPath);
            return true;
        }
        catch (System.IO.FileNotFoundException)
        {
            return false;
        }
        catch (System.IO.IOException)
        {
            return false;
        }
        catch
        {
            // Any other failure, such as malformed session JSON, also yields false.
            return false;
        }
    }

    /// <summary>
    /// Reads without taking a lock. A session whose PayloadJson is blank counts as absent, and any
    /// read or parse error gives false.
    /// </summary>
    private static bool TryRead(out SessionDto? session)
    {
        session = null;
        try
        {
            if (!System.IO.File.Exists(SessionPath))
            {
                return false;
            }
            var loaded = System.Text.Json.JsonSerializer.Deserialize<SessionDto>(
                System.IO.File.ReadAllText(SessionPath),
                JsonOptions);
            if (loaded is null || string.IsNullOrWhiteSpace(loaded.PayloadJson))
            {
                return false;
            }
            session = loaded;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static SessionDto? ReadFromStream(System.IO.FileStream stream)
    {
        // A zero-length file, as left behind by a claim, reads as no session.
        if (stream.Length == 0)
        {
            return null;
        }
        stream.Position = 0;
        return System.Text.Json.JsonSerializer.Deserialize<SessionDto>(stream, JsonOptions);
    }

    /// <summary>
    /// The full JSON goes to a .tmp sibling first and is then moved over SessionPath, so the
    /// session file is replaced in one step instead of being written in place.
    /// </summary>
    private static void WriteAtomic(SessionDto session)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(session, JsonOptions);
        var temp = SessionPath + ".tmp";
        System.IO.File.WriteAllText(temp, json);
        System.IO.File.Move(temp, SessionPath, overwrite: true);
    }

    private static void TryDelete()
    {
        // The ghost path is read before the session file is deleted, because it is stored only in
        // that file.
        string? ghostPath = null;
        try
        {
            if (TryRead(out var session))
            {
                ghostPath = session!.GhostPngPath;
            }
        }
        catch
        {
        }

        try
        {
            if (System.IO.File.Exists(SessionPath))
            {
                System.IO.File.Delete(SessionPath);
            }
        }
        catch
        {
        }

        TryDeleteGhostFile(ghostPath);
    }

    /// <summary>
    /// Blank paths are ignored, and delete errors are swallowed.
    /// </summary>
    public static void TryDeleteGhostFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
