/*
 * Opens a card's document in an external editor by turning a user-configured command line into a
 * process start. OpenAsync reads the command from the app options, falling back to "code", and
 * BuildEditorStartInfo puts the quoted file path in place of a {file} placeholder or appends it.
 * SplitCommand then separates the executable from its arguments. A null document gives a
 * NoDocument result, and any exception is logged and returned as a Failed result instead of being
 * thrown.
 */
using System.Diagnostics;
using VelmeRex.Dodalu.App.Services;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>Logic for opening a card document with an external editor command.</summary>
public sealed class ExternalMarkdownEditorCommandController
{
    private readonly AppOptionsService _appOptions;
    /// <summary>
    /// Defaults to Process.Start; the second constructor lets a caller supply another launcher.
    /// </summary>
    private readonly Func<ProcessStartInfo, Process?> _startProcess;

    public ExternalMarkdownEditorCommandController(AppOptionsService appOptions)
        : this(appOptions, Process.Start)
    {
    }

    public ExternalMarkdownEditorCommandController(
        AppOptionsService appOptions,
        Func<ProcessStartInfo, Process?> startProcess)
    {
        _appOptions = appOptions;
        _startProcess = startProcess;
    }

    public async Task<ExternalMarkdownEditorCommandResult> OpenAsync(
        CardDocumentInfo? document)
    {
        if (document is null)
            return ExternalMarkdownEditorCommandResult.NoDocument();

        try
        {
            var settings = _appOptions.Current;
            var command = string.IsNullOrWhiteSpace(settings.ExternalMarkdownEditorCommand)
                ? "code"
                : settings.ExternalMarkdownEditorCommand.Trim();
            // The returned Process is discarded, so success only means the start call did not
            // throw.
            _startProcess(BuildEditorStartInfo(command, document.AbsolutePath));
            return ExternalMarkdownEditorCommandResult.Opened(document);
        }
        catch (Exception ex)
        {
            await DodaluLog.ErrorAsync(
                "Could not open card document externally",
                ex,
                new Dictionary<string, string>
                {
                    ["path"] = document.AbsolutePath,
                });
            return ExternalMarkdownEditorCommandResult.Failed(document, ex.Message);
        }
    }

    internal static ProcessStartInfo BuildEditorStartInfo(string command, string filePath)
    {
        // The placeholder is matched case-insensitively: "ed --wait {file}" with path C:\a b.md
        // gives ed --wait "C:\a b.md", and plain "ed" gives ed "C:\a b.md".
        var (fileName, arguments) = SplitCommand(
            command.Contains("{file}", StringComparison.OrdinalIgnoreCase)
                ? command.Replace("{file}", QuoteArgument(filePath), StringComparison.OrdinalIgnoreCase)
                : command + " " + QuoteArgument(filePath));

        return new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true,
        };
    }

    private static (string FileName, string Arguments) SplitCommand(string command)
    {
        command = command.Trim();
        // An empty command falls back to "code" with no arguments.
        if (command.Length == 0)
            return ("code", "");

        // A quoted executable ends at the first closing quote not preceded by a backslash: "C:\My
        // Tools\ed.exe" -n gives FileName C:\My Tools\ed.exe and Arguments -n. With no closing
        // quote, the code falls through to splitting at the first space.
        if (command[0] == '"')
        {
            var end = command.IndexOf('"', 1);
            while (end > 0 && command[end - 1] == '\\')
                end = command.IndexOf('"', end + 1);
            if (end > 0)
                return (command[1..end], command[(end + 1)..].TrimStart());
        }

        // Unquoted, the first space ends the executable, so a path containing spaces must be
        // quoted.
        var split = command.IndexOf(' ');
        return split < 0
            ? (command, "")
            : (command[..split], command[(split + 1)..].TrimStart());
    }

    /// <summary>
    /// Embedded quotes get a backslash before them, but existing backslashes are left as they are.
    /// </summary>
    private static string QuoteArgument(string value) =>
        "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
}
