/*
 * Wires the main window's help pane, card-document pane, project catalog and agent-client setup
 * into the window's lifecycle. Opening the window runs a fixed sequence: options load first so
 * that theme, zoom and help layout can be applied from them, then instances, placement, licenses,
 * updates and finally the project are handled. Event handlers stay thin and forward to async
 * methods. Close handlers funnel into completion methods that clear pane content, refresh toolbar
 * state and return focus to the element that held it before the pane opened. Agent setup draws on
 * a fixed list of four client kinds, then applies guidance, saves the enabled set and registers
 * MCP, in that order.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.App.Services.Shell;
using VelmeRex.MetalOculus.Avalonia;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class MainWindow
{
    private static readonly TimeSpan LocalStateWriteSuppress = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// The About button reveals the current project folder instead of showing a dialog.
    /// </summary>
    private void AboutButton_Click(object? sender, RoutedEventArgs e) =>
        FolderReveal.TryOpen(_currentProjectRoot);

    /// <summary>
    /// Event handlers must be async void, so an exception from closing surfaces on the UI
    /// synchronization context rather than being returned to a caller.
    /// </summary>
    private async void AgentsDockCloseButton_Click(object? sender, RoutedEventArgs e) =>
        await CloseAgentsPaneAsync();

    private void CardDocumentPanel_CloseRequested(
        object? sender,
        MetalOculusPaneCloseRequestedEventArgs e) =>
        CompleteCardDocumentClose();

    /// <summary>
    /// The pane raised this request itself, so only the shared cleanup runs here, without the
    /// explicit _helpPanel.Close that CloseHelp performs.
    /// </summary>
    private void HelpPanel_CloseRequested(
        object? sender,
        MetalOculusPaneCloseRequestedEventArgs e) =>
        CompleteHelpClose();

    /// <summary>
    /// The welcome view raises this when board state was reloaded from outside this window, and the
    /// handler forwards that root and state.
    /// </summary>
    private async void Welcome_ProjectStateReloaded(object? sender, ProjectStateReloadedEventArgs args)
        => await OnForeignBoardStateReloadedAsync(args.ProjectRoot, args.State);

    /// <summary>
    /// Post queues the button refresh on the UI thread instead of running it inline, so history
    /// changes raised on any thread update the buttons safely.
    /// </summary>
    private void OnUndoRedoHistoryChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(UpdateUndoRedoButtons);

    private async void CardDocumentPanel_NavigationRequested(object? sender,
        MarkdownDocumentNavigationRequestedEventArgs args)
        => await NavigateCardDocumentAsync(args.Href);

    private void CardDocumentBackButton_Click(object? sender, EventArgs e) =>
        CloseCardDocument();

    private async void HelpPanel_NavigationRequested(object? sender,
        MarkdownDocumentNavigationRequestedEventArgs args)
        => await NavigateHelpAsync(args.Href);

    /// <summary>
    /// The heartbeat itself does nothing while no project root is set.
    /// </summary>
    private async void CatalogHeartbeatTimer_Tick(object? sender, EventArgs e)
        => await HeartbeatCatalogAsync();

    private async void MainWindow_Opened(object? sender, EventArgs e)
    {
        // The taskbar icon is applied only on Windows.
        if (OperatingSystem.IsWindows())
            WindowsTaskbarIcon.ApplyFromProcessExecutable(this);

        // Options must finish loading first, because the theme, zoom and help-layout steps below
        // all read _appOptions.Current.
        await _appOptions.LoadAsync();
        ApplyAppTheme(_appOptions.Current.ThemeMode);
        RebuildZoomControls();
        ApplyUiZoom(_appOptions.Current.UiZoom);
        // This sets _helpLayoutRestored. Until it runs, SaveHelpLayoutAsync returns without
        // writing anything.
        RestoreHelpLayout();
        _instances.Register();
        RestoreMainWindowPlacement();
        // License state is refreshed before the nag view decides whether to appear.
        await _licenses.RefreshAsync();
        await LicenseNagView.ShowIfNeededAsync(_licenseNagHost, _licenses);
        await MaybePromptForUpdateAsync();
        // The project opens last, after all window-level setup has finished.
        await OpenFromLaunchOrWelcomeAsync();
    }

    private void OnLicenseChanged(object? sender, EventArgs e) =>
        RefreshLicenseCornerNag();

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // Brushes are fresh instances chosen from IsDark at the moment of the call, so a theme
        // change must assign them again.
        Background = AppBackgroundBrush();
        ApplyShellThemeBrushes();
    }

    // Brushes are resolved from the current theme variant manually.
    private bool IsDark => ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>
    /// Every call builds a new brush. Controls keep whatever brush they were given until it is
    /// reassigned.
    /// </summary>
    private IBrush AppBackgroundBrush() =>
        new SolidColorBrush(Color.Parse(IsDark ? "#111418" : "#f5f7fa"));

    private IBrush SurfaceBrush() =>
        new SolidColorBrush(Color.Parse(IsDark ? "#1c2128" : "#ffffff"));

    private IBrush DividerBrush() =>
        new SolidColorBrush(Color.Parse(IsDark ? "#343d4a" : "#d8dee8"));

    private IBrush MutedBrush() =>
        new SolidColorBrush(Color.Parse(IsDark ? "#a8b1bf" : "#667085"));

    private IBrush IconForegroundBrush() =>
        new SolidColorBrush(Color.Parse(IsDark ? "#f7f9fc" : "#18202b"));

    /// <summary>
    /// The accent color is the same in both variants.
    /// </summary>
    private IBrush AccentBrush() =>
        new SolidColorBrush(Color.Parse("#f0b429"));

    /// <summary>
    /// iconPath is path markup for Geometry.Parse, which throws on invalid data.
    /// </summary>
    private static void ConfigureIconButton(Button button, string iconPath, string tooltip, double iconSize = 18)
    {
        // Buttons carry an icon at a caller-given size (toolbar default 18).
        button.Content = new PathIcon
        {
            Data = Geometry.Parse(iconPath),
            Width = iconSize,
            Height = iconSize
        };
        ToolTip.SetTip(button, tooltip);
    }

    // The agent image is used as an opacity mask over a theme-foreground fill,
    // so the glyph follows the current theme.
    private void ConfigureAgentsButton(Button button, string tooltip, double iconSize = 18)
    {
        // The asset is loaded on every call. A missing resource makes AssetLoader.Open throw.
        var bitmap = new Bitmap(AssetLoader.Open(new Uri("avares://Dodalu/Assets/agent.png")));

        // The bitmap's alpha decides where the fill shows through. The fill color is read from the
        // theme once, at this call.
        _agentsIcon = new Border
        {
            Width = iconSize,
            Height = iconSize,
            Background = IconForegroundBrush(),
            OpacityMask = new ImageBrush(bitmap)
            {
                Stretch = Stretch.Uniform,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            }
        };

        // The Border is kept in _agentsIcon, replacing any earlier reference.
        button.Content = _agentsIcon;
        ToolTip.SetTip(button, tooltip);
    }

    private void UpdateHelpBackButton()
    {
        _helpBackButton.IsEnabled = _helpPane.CanNavigateBack;
        // With no back history the button is disabled and dimmed to 0.45 opacity.
        _helpBackButton.Opacity = _helpBackButton.IsEnabled ? 1 : 0.45;
    }

    private void UpdateHelpToggleAppearance()
    {
        var isOpen = _helpPanel.IsOpen;
        // IsChecked is written only when it differs from the panel's actual open state.
        if (_helpButton.IsChecked != isOpen)
            _helpButton.IsChecked = isOpen;

        ToolTip.SetTip(_helpButton, isOpen ? "Close Help (F1)" : "Help for this board (F1)");

        // The welcome view is told as well, so its own help indicator agrees with the panel.
        if (_welcomeHost.Content is WelcomeView welcome)
            welcome.SetHelpOpen(isOpen);
    }

    private void CloseHelp(bool closeFloatingWindow = true)
    {
        // The panel is closed first, optionally along with its floating window, and then the
        // shared cleanup runs.
        _helpPanel.Close(closeFloatingWindow);
        CompleteHelpClose();
    }

    /// <summary>
    /// This is shared by the explicit close and the pane-initiated close. The save is skipped
    /// during shutdown and started without awaiting; SaveHelpLayoutAsync logs its own failures.
    /// </summary>
    private void CompleteHelpClose()
    {
        _helpPanel.PaneContent = null;
        _helpPane.Clear();
        UpdateHelpBackButton();
        UpdateHelpToggleAppearance();
        RestorePaneFocusReturn(_helpPanel);
        if (!_isShuttingDown)
            _ = SaveHelpLayoutAsync();
    }

    private void CapturePaneFocusReturn(MetalOculusPane pane)
    {
        // The first capture wins. Reopening while an entry exists keeps the earlier focus, so it
        // is not overwritten by an element inside the pane.
        if (_paneFocusReturn.ContainsKey(pane))
            return;

        _paneFocusReturn[pane] = FocusManager?.GetFocusedElement();
    }

    private void RestorePaneFocusReturn(MetalOculusPane pane)
    {
        // The entry is removed whether or not focus comes back. If the saved element has left the
        // visual tree or is hidden, focus stays where it is.
        if (!_paneFocusReturn.Remove(pane, out var focused))
            return;

        if (focused is InputElement element
            && element.IsAttachedToVisualTree()
            && element.IsEffectivelyVisible)
        {
            element.Focus();
        }
    }

    private void RestoreHelpLayout()
    {
        // The current layout is captured, passed to the restorer together with the saved options,
        // and then applied back to the panel.
        var state = _helpPanel.CaptureLayout();
        _paneLayouts.RestoreHelp(_appOptions.Current.HelpPane, state);
        _helpPanel.RestoreLayout(state);
        _helpLayoutRestored = true;
    }

    private void EnsureHelpLayoutRestored()
    {
        // The guard makes this a no-op after the first successful restore.
        if (!_helpLayoutRestored)
            RestoreHelpLayout();
    }

    private async Task SaveHelpLayoutAsync()
    {
        // Saving before the restore would overwrite the stored layout with the panel's unrestored
        // state.
        if (!_helpLayoutRestored)
            return;

        try
        {
            var state = _helpPanel.CaptureLayout();
            // A new layout object is built from the captured state on every save.
            var layout = new HelpPaneLayout();
            _paneLayouts.SaveHelp(layout, state);
            await _appOptions.SaveHelpPaneAsync(layout);
        }
        catch (Exception ex)
        {
            await DodaluLog.ErrorAsync("Could not save Help pane layout", ex);
        }
    }

    private async Task RegisterCatalogAsync(string projectRoot)
    {
        try
        {
            var displayName = (await _projectOptions.GetAsync(projectRoot)).DisplayName;
            // A blank stored name falls back to the folder name. For example, a root ending in the
            // folder Board registers as Board.
            if (string.IsNullOrWhiteSpace(displayName))
                displayName = new DirectoryInfo(projectRoot).Name;

            await _projectCatalog.RegisterAsync(_instanceId, projectRoot, displayName);
        }
        catch (Exception ex)
        {
            await DodaluLog.ErrorAsync("Could not register open project catalog entry", ex);
        }
    }

    private async Task HeartbeatCatalogAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentProjectRoot))
            return;

        try
        {
            await _projectCatalog.HeartbeatAsync(_instanceId);
        }
        catch (Exception ex)
        {
            await DodaluLog.ErrorAsync("Could not heartbeat open project catalog entry", ex);
        }
    }

    private async Task UnregisterCatalogAsync()
    {
        try
        {
            // Unlike the heartbeat, this does not check for an open project root.
            await _projectCatalog.UnregisterAsync(_instanceId);
        }
        catch (Exception ex)
        {
            await DodaluLog.ErrorAsync("Could not unregister open project catalog entry", ex);
        }
    }

    private async Task AttachMcpSetupPanelAsync(WelcomeView welcome)
    {
        // Setup stays hidden once it has been dismissed this session or when the launch arguments
        // ask to leave MCP alone.
        if (_mcpSetupDismissedThisSession || LaunchArguments.LeaveMcp)
            return;

        var allowed = AllClientKinds();
        if (allowed.Count == 0)
            return;

        // Every call adds new handlers to this welcome view. They are attached before the publish
        // check, so they exist even when only the notice is shown.
        welcome.McpSetupDismissed += (_, _) => _mcpSetupDismissedThisSession = true;
        welcome.McpSetupInstallRequested += async (_, selected) =>
        {
            // Any install request counts as a dismissal, even one with nothing selected.
            _mcpSetupDismissedThisSession = true;
            welcome.HideMcpSetup();
            if (selected.Count == 0)
                return;

            try
            {
                await _mcpRegistration.InstallOrUpdateAsync(selected);
            }
            catch (Exception ex)
            {
                await ConfirmDialog.ShowMessageAsync(this, "Could not register Dodalu MCP", ex.Message, "OK",
                    DialogPlacementMode.NearLauncher);
            }
        };

        // Without a resolvable MCP executable, a notice with the resolver's reason replaces the
        // setup panel.
        if (!McpRegistrationService.TryResolveMcpExecutablePath(out _, out var reason))
        {
            welcome.ShowMcpSetupNotice("Dodalu MCP not published",
                reason + " You can keep using the kanban board without MCP, use VelmeRex.Dodalu.Mcp.Cli from a published build, or publish and relaunch to register agent clients.");
            return;
        }

        IReadOnlyList<McpClientStatus> needing;
        try
        {
            // Stale registrations are repaired first, and only then is the list of clients that
            // still need setup read. A failure in either step is logged and the panel is not
            // shown.
            await _mcpRegistration.RepairStaleRegistrationsAsync(allowed);
            needing = await _mcpRegistration.GetNeedingSetupAsync(allowed);
        }
        catch (Exception ex)
        {
            await DodaluLog.ErrorAsync("Could not inspect MCP client registration", ex);
            return;
        }

        if (needing.Count == 0)
            return;

        // The third argument is the selected flag, as in BuildClientOptions, so every client that
        // needs setup starts checked.
        var options = needing
            .Select(status => new AgentClientOption(status.Kind, DisplayName(status.Kind), true, true))
            .ToList();
        welcome.ShowMcpSetup("Set up Dodalu MCP",
            "Dodalu detected these AI clients on your machine and can register Dodalu MCP for them so agents can work with your boards.",
            options);
    }

    private async Task PromptInitialAgentClientsAsync(string projectRoot)
    {
        // The picker starts with no client selected. Cancelling or confirming an empty selection
        // changes nothing.
        var options = BuildClientOptions(Array.Empty<McpClientKind>());
        if (options.Count == 0)
            return;

        var result = await AgentClientPickerDialog.ShowAsync(this, "Agent clients",
            "Choose which AI clients should get Dodalu MCP guidance for this project. Dodalu will also register MCP for the selected clients when possible.",
            options);
        if (result.Outcome != AgentClientPickerOutcome.Install || result.Selected.Count == 0)
            return;

        await ApplyAgentClientSelectionAsync(projectRoot, result.Selected);
    }

    private async Task MaybeRefreshProjectAgentSetupAsync(string projectRoot)
    {
        var project = await _projects.LoadProjectAsync(projectRoot);
        var allowed = AllClientKinds().ToHashSet();
        // Client names stored in the project are parsed and filtered to the known kinds, so
        // unknown names are dropped.
        var enabled = McpClientKindNames.ParseMany(project.AgentClients.EnabledClients)
            .Where(allowed.Contains)
            .ToList();
        if (enabled.Count == 0)
            return;

        try
        {
            await _mcpRegistration.RepairStaleRegistrationsAsync(enabled);
        }
        catch (Exception ex)
        {
            // A repair failure is only logged, and the guidance check still runs.
            await DodaluLog.ErrorAsync("Could not repair stale MCP registrations", ex);
        }

        // The prompt is skipped only when guidance is current and the stored version is at least
        // 12. For example, current guidance with version 11 still asks.
        if (await _agentGuidance.IsGuidanceCurrentAsync(projectRoot, enabled)
            && project.AgentClients.GuidanceVersion >= 12)
            return;

        if (!await ConfirmDialog.ShowAsync(this, "Refresh agent guidance?",
                "Enabled agent clients for this project have missing or outdated Dodalu MCP guidance. Refresh now?",
                "Refresh", "Not now", DialogPlacementMode.NearLauncher))
            return;

        await ApplyAgentClientSelectionAsync(projectRoot, enabled);
    }

    private async Task ApplyAgentClientSelectionAsync(string projectRoot, IReadOnlyList<McpClientKind> selected)
    {
        try
        {
            // The steps run in this order: guidance files, then the saved enabled set, then
            // registration. An exception stops the remaining steps and is shown to the user.
            await _agentGuidance.ApplyGuidanceAsync(projectRoot, selected);
            await _agentGuidance.SaveEnabledClientsAsync(_projects, projectRoot, selected);
            // An empty selection is still saved but registers nothing.
            if (selected.Count > 0)
                await _mcpRegistration.InstallOrUpdateAsync(selected);
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(this, "Could not update agent clients", ex.Message, "OK",
                DialogPlacementMode.NearLauncher);
        }
    }

    private List<AgentClientOption> BuildClientOptions(IEnumerable<McpClientKind> selected)
    {
        var selectedSet = selected.ToHashSet();
        return AllClientKinds()
            .Select(kind => new AgentClientOption(kind, ClientOptionLabel(kind), selectedSet.Contains(kind), true))
            .ToList();
    }

    /// <summary>
    /// A new list is built on each call, and its order sets the order in which options appear.
    /// </summary>
    private static IReadOnlyList<McpClientKind> AllClientKinds() =>
    [
        McpClientKind.Codex,
        McpClientKind.Cursor,
        McpClientKind.Copilot,
        McpClientKind.Claude
    ];

    /// <summary>
    /// Each label names the files that kind touches. Enum values not listed fall back to their
    /// names.
    /// </summary>
    private static string ClientOptionLabel(McpClientKind kind) => kind switch
    {
        McpClientKind.Codex => "Codex (AGENTS.md + ~/.codex/config.toml)",
        McpClientKind.Cursor => "Cursor (.cursor/rules/dodalu.mdc + ~/.cursor/mcp.json)",
        McpClientKind.Copilot => "Copilot / VS Code (.github/copilot-instructions.md + Code User mcp.json)",
        McpClientKind.Claude => "Claude Desktop (CLAUDE.md + claude_desktop_config.json)",
        _ => kind.ToString()
    };

    /// <summary>
    /// These are the short names used in the welcome setup panel.
    /// </summary>
    private static string DisplayName(McpClientKind kind) => kind switch
    {
        McpClientKind.Codex => "Codex",
        McpClientKind.Cursor => "Cursor",
        McpClientKind.Copilot => "Copilot / VS Code",
        McpClientKind.Claude => "Claude Desktop",
        _ => kind.ToString()
    };
}
