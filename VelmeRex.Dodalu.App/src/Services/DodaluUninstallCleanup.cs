/*
 * Removes the app's outside registrations during uninstall in two independent steps: unregistering
 * MCP entries for the four built-in client adapters, then deactivating the license installation
 * when a license key is found. Each step catches and logs its own failure, so a failing first step
 * does not skip the second.
 */
using VelmeRex.Dodalu.App.Services.Licensing;
using VelmeRex.Dodalu.App.Services.Shell;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Best-effort cleanup run by Velopack during uninstall (before app files are removed).
/// </summary>
public static class DodaluUninstallCleanup
{
    /// <summary>
    /// Run is synchronous and blocks until RunAsync completes; failures are logged without awaiting
    /// the log write.
    /// </summary>
    public static void Run()
    {
        try
        {
            RunAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _ = DodaluLog.ErrorAsync("Uninstall cleanup failed", ex);
        }
    }

    /// <summary>
    /// Every dependency can be passed in; null ones get the default adapters, the default composite
    /// provider and the cached key.
    /// </summary>
    public static async Task RunAsync(
        McpRegistrationService? mcpRegistration = null,
        ILicenseCommerceProvider? licenseProvider = null,
        string? licenseKey = null,
        CancellationToken cancellationToken = default)
    {
        mcpRegistration ??= new McpRegistrationService(
        [
            new CodexMcpClientAdapter(),
            new CursorMcpClientAdapter(),
            new CopilotMcpClientAdapter(),
            new ClaudeMcpClientAdapter()
        ]);

        try
        {
            await mcpRegistration.UninstallAllAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _ = DodaluLog.ErrorAsync("MCP unregister during uninstall failed", ex);
        }

        try
        {
            licenseProvider ??= CompositeLicenseCommerceProvider.CreateDefault();
            licenseKey ??= await TryReadCachedLicenseKeyAsync(cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(licenseKey))
            {
                // Deactivation runs only for a non-blank key and is capped at 8 seconds by a
                // timeout linked to the caller's token.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                await licenseProvider.TryDeactivateInstallationAsync(licenseKey, timeout.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _ = DodaluLog.ErrorAsync("License deactivate during uninstall failed", ex);
        }
    }

    /// <summary>
    /// Reads the key from the saved app options; a blank key or any failure while loading gives
    /// null, which skips deactivation.
    /// </summary>
    private static async Task<string?> TryReadCachedLicenseKeyAsync(CancellationToken cancellationToken)
    {
        try
        {
            var options = new AppOptionsService(new RecentFolderService(), new NullRecentProjectsShellList());
            await options.EnsureLoadedAsync().ConfigureAwait(false);
            var key = options.Current.LicenseKey?.Trim();
            return string.IsNullOrWhiteSpace(key) ? null : key;
        }
        catch
        {
            return null;
        }
    }
}
