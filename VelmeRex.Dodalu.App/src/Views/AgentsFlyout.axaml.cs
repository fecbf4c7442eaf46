/*
 * Shows one row per MCP client adapter, each with a colored status dot, a status label and a Setup
 * or Remove button, and lets the user test the MCP server. The constructor builds the table from
 * the registration service's adapters and then starts a status refresh without awaiting it. The
 * refresh classifies each client from four inputs: its detection and registration state, the
 * project's enabled-client list, and whether the client's guidance file exists. Setup and Remove
 * confirm through dialogs owned by a resolved window and placed near the clicked button. They then
 * change the registration, the guidance files and the saved enabled list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class AgentsFlyout : UserControl
{
    /// <summary>
    /// Controls for one row, kept so a refresh can update that row in place. Kind is the key under
    /// which the row is stored in _clientRows.
    /// </summary>
    sealed record ClientRowControls(Ellipse StatusDot, TextBlock StatusText, ContentControl ActionHost, McpClientKind Kind);

    /// <summary>
    /// Each value maps to one dot color, one label and one action in ApplyClientRow.
    /// </summary>
    enum ClientUiStatus
    {
        NotDetected,
        NotSetup,
        Ready,
    }

    /// <summary>
    /// Static brushes, so every row shares the same brush instances.
    /// </summary>
    static readonly IBrush StatusGreen = new SolidColorBrush(Color.Parse("#3dd68c"));
    static readonly IBrush StatusYellow = new SolidColorBrush(Color.Parse("#f5c518"));
    static readonly IBrush StatusRed = new SolidColorBrush(Color.Parse("#f07178"));
    static readonly IBrush TableDivider = new SolidColorBrush(Color.Parse("#566173"));
    readonly Border _rootBorder;
    readonly StackPanel _mcpClientsPanel;
    readonly string _projectRoot;
    readonly DodaluProjectService _projects;
    readonly McpRegistrationService _mcpRegistration;
    readonly AgentGuidanceService _agentGuidance;
    /// <summary>
    /// Filled by BuildClientTable and keyed by adapter kind. If two adapters share a kind, both
    /// rows are shown, but only the later row's controls stay in the map and get status updates.
    /// </summary>
    readonly Dictionary<McpClientKind, ClientRowControls> _clientRows = new();
    /// <summary>
    /// Optional callback set by AttachDismiss. CloseHostingPopup invokes it before closing any
    /// popup that hosts this control.
    /// </summary>
    Action? _dismissHost;

    /// <summary>
    /// Uses the current directory as the project root and passes an empty collection to the
    /// registration service.
    /// </summary>
    public AgentsFlyout()
        : this(".", new DodaluProjectService(), new McpRegistrationService([]), new AgentGuidanceService())
    {
    }

    public AgentsFlyout(
        string projectRoot,
        DodaluProjectService projects,
        McpRegistrationService mcpRegistration,
        AgentGuidanceService agentGuidance)
    {
        _projectRoot = projectRoot;
        _projects = projects;
        _mcpRegistration = mcpRegistration;
        _agentGuidance = agentGuidance;
        // Named controls are looked up after the XAML loads. The null-forgiving operators mean a
        // missing name throws later, at first use, not here.
        InitializeComponent();
        _rootBorder = this.FindControl<Border>("RootBorder")!;
        _mcpClientsPanel = this.FindControl<StackPanel>("McpClientsPanel")!;
        this.FindControl<Button>("TestMcpServerButton")!.Click += async (_, _) => await TestMcpAsync();
        this.FindControl<Button>("RefreshMcpStatusButton")!.Click += async (_, _) => await RefreshMcpStatusAsync();
        // Brushes are reapplied on every theme variant change. The next call applies them once for
        // the current variant.
        ActualThemeVariantChanged += (_, _) => ApplyThemeBrushes();
        ApplyThemeBrushes();
        // The table must exist before the refresh so that statuses can find their rows. Until the
        // un-awaited refresh finishes, rows show the red Not Detected defaults.
        BuildClientTable();
        _ = RefreshMcpStatusAsync();
    }

    void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    void ApplyThemeBrushes()
    {
        // Only the Dark variant gets dark colors. Light and any other variant get the light ones.
        var dark = ActualThemeVariant == ThemeVariant.Dark;
        _rootBorder.Background = new SolidColorBrush(Color.Parse(dark ? "#222832" : "#ffffff"));
        _rootBorder.BorderBrush = new SolidColorBrush(Color.Parse(dark ? "#566173" : "#d8dee8"));
    }

    void BuildClientTable()
    {
        // Clears both the visual rows and the map, so a rebuild leaves no stale entries.
        _mcpClientsPanel.Children.Clear();
        _clientRows.Clear();

        foreach (var adapter in _mcpRegistration.Adapters)
        {
            // Every row starts red and Not Detected until a refresh classifies it.
            var statusDot = new Ellipse
            {
                Width = 10,
                Height = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Fill = StatusRed,
            };
            var statusText = new TextBlock
            {
                Text = "Not Detected",
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
            };
            var statusCell = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            statusCell.Children.Add(statusDot);
            statusCell.Children.Add(statusText);

            // Holds a Setup button, a Remove button or nothing. Its MinWidth of 84 matches the
            // button MinWidth, so the column keeps its width when the button is removed.
            var actionHost = new ContentControl
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 84,
            };

            var row = new ClientRowControls(statusDot, statusText, actionHost, adapter.Kind);

            var agentClientRow = CreateClientDataRow(
                adapter.DisplayName,
                statusCell,
                actionHost);

            _clientRows[row.Kind] = row;
            _mcpClientsPanel.Children.Add(agentClientRow);
        }

        // Runs before the empty-table message is added, so that message, being a TextBlock and not
        // a Border, is never restyled.
        RestyleClientTableBorders();

        if (_clientRows.Count == 0)
        {
            _mcpClientsPanel.Children.Add(new TextBlock
            {
                Text = "No agent client adapters are registered in this build.",
                Margin = new Thickness(12),
                Opacity = 0.8,
            });
        }
    }

    /// <summary>
    /// Builds a three-column grid: the name takes the remaining width (*) and trims with an
    /// ellipsis, while status and action size to their content. The result is wrapped in a Border
    /// because RestyleClientTableBorders finds rows by that type.
    /// </summary>
    static Border CreateClientDataRow(
        string name,
        Control statusCell,
        Control actionHost)
    {
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 12,
            MinWidth = 0,
        };
        content.Children.Add(new TextBlock
        {
            Text = name,
            Margin = new Thickness(12, 10, 0, 10),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        content.Children.Add(new Border
        {
            Margin = new Thickness(0, 10),
            VerticalAlignment = VerticalAlignment.Center,
            Child = statusCell,
        }.WithGridColumn(1));
        content.Children.Add(new Border
        {
            Margin = new Thickness(0, 8, 12, 8),
            VerticalAlignment = VerticalAlignment.Center,
            Child = actionHost,
        }.WithGridColumn(2));

        return new Border
        {
            BorderBrush = TableDivider,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = content,
        };
    }

    void RestyleClientTableBorders()
    {
        // Only Border children count as rows. With 3 rows, indices 0 and 1 keep a 1px bottom
        // divider and index 2 gets none.
        var rows = _mcpClientsPanel.Children.OfType<Border>().ToList();
        for (var i = 0; i < rows.Count; i++)
        {
            rows[i].BorderThickness = i == rows.Count - 1
                ? new Thickness(0)
                : new Thickness(0, 0, 0, 1);
        }
    }

    async Task RefreshMcpStatusAsync()
    {
        IReadOnlyList<McpClientStatus> statuses;
        HashSet<McpClientKind> enabled;
        try
        {
            // Repair failures are swallowed so they do not block the status display. Failures in
            // the status query, project load or name parsing abort with a message.
            try
            {
                await _mcpRegistration.RepairStaleRegistrationsAsync();
            }
            catch
            {
            }

            statuses = await _mcpRegistration.GetStatusAllAsync();
            var project = await _projects.LoadProjectAsync(_projectRoot);
            // A set is built because the loop below checks membership once per status.
            enabled = McpClientKindNames.ParseMany(project.AgentClients.EnabledClients).ToHashSet();
        }
        catch (Exception ex)
        {
            // The rows keep their previous state. The message helper also closes the hosting
            // popup.
            await ShowOwnedMessageAsync("Could not refresh agent status", ex.Message);
            return;
        }

        foreach (var status in statuses)
        {
            // Statuses for kinds that have no row are skipped.
            if (!_clientRows.TryGetValue(status.Kind, out var row))
            {
                continue;
            }

            var projectEnabled = enabled.Contains(status.Kind);
            // The guidance file is only checked for enabled clients. A disabled client counts as
            // having no guidance, and it could not be Ready anyway.
            var guidancePresent = projectEnabled
                ? await _agentGuidance.IsClientGuidancePresentAsync(_projectRoot, status.Kind)
                : false;
            var uiStatus = ClassifyClientStatus(status, projectEnabled, guidancePresent);
            ApplyClientRow(row, uiStatus);
        }
    }

    async Task TestMcpAsync()
    {
        // A success message shows the version, or "Unknown" when it is null, plus the executable
        // path. A failure shows the probe's Detail text.
        var result = await McpRegistrationService.ProbeServerAsync();
        if (result.IsOnline)
        {
            await ShowOwnedMessageAsync(
                "MCP test passed",
                $"Dodalu MCP responded to initialize and ping.\n\nVersion: {result.Version ?? "Unknown"}\n{result.ExecutablePath}");
        }
        else
        {
            await ShowOwnedMessageAsync("MCP test failed", result.Detail);
        }
    }

    /// <summary>
    /// Each call creates a new button and replaces the host's previous content. Ready gives green,
    /// "Ready" and Remove; NotSetup gives yellow, "Not Setup" and Setup; anything else gives red
    /// with no action.
    /// </summary>
    void ApplyClientRow(ClientRowControls row, ClientUiStatus uiStatus)
    {
        row.StatusDot.Fill = uiStatus switch
        {
            ClientUiStatus.Ready => StatusGreen,
            ClientUiStatus.NotSetup => StatusYellow,
            _ => StatusRed,
        };

        row.StatusText.Text = uiStatus switch
        {
            ClientUiStatus.Ready => "Ready",
            ClientUiStatus.NotSetup => "Not Setup",
            _ => "Not Detected",
        };

        if (uiStatus == ClientUiStatus.Ready)
        {
            var removeButton = CreateActionButton("Remove");
            // The button itself is passed along so that later dialogs open near it.
            removeButton.Click += async (_, _) => await RemoveClientFromProjectAsync(row.Kind, removeButton);
            row.ActionHost.Content = removeButton;
            return;
        }

        if (uiStatus == ClientUiStatus.NotSetup)
        {
            var setupButton = CreateActionButton("Setup");
            setupButton.Click += async (_, _) => await SetupClientAsync(row.Kind, setupButton);
            row.ActionHost.Content = setupButton;
            return;
        }

        row.ActionHost.Content = null;
    }

    static Button CreateActionButton(string label)
    {
        return new Button
        {
            Content = label,
            MinWidth = 84,
            Padding = new Thickness(10, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
    }

    /// <summary>
    /// Examples: not detected returns NotDetected whatever the other flags are. Detected,
    /// installed, not stale, enabled and with guidance returns Ready. Detected and installed but
    /// stale returns NotSetup.
    /// </summary>
    static ClientUiStatus ClassifyClientStatus(
        McpClientStatus status,
        bool projectEnabled,
        bool guidancePresent)
    {
        if (!status.IsDetected)
        {
            return ClientUiStatus.NotDetected;
        }

        if (status.IsInstalled && !status.IsStale && projectEnabled && guidancePresent)
        {
            return ClientUiStatus.Ready;
        }

        return ClientUiStatus.NotSetup;
    }

    async Task RemoveClientFromProjectAsync(McpClientKind kind, Button actionButton)
    {
        // Returns silently when no owner window can be found or no adapter matches the kind.
        var adapter = _mcpRegistration.Adapters.FirstOrDefault(item => item.Kind == kind);
        var owner = ResolveOwnerWindow();
        if (owner is null || adapter is null)
        {
            return;
        }

        // The button's bounds place both the confirmation dialog and any error dialog near it.
        var launcherBounds = DialogPlacementHelper.CaptureLauncherBounds(actionButton);
        var confirmed = await ConfirmDialog.ShowAsync(
            owner,
            $"Remove {adapter.DisplayName} from this project?",
            $"Dodalu will remove {adapter.DisplayName} guidance from this project. " +
            $"MCP registration in {adapter.DisplayName} is left alone.",
            "Remove",
            "Cancel",
            DialogPlacementMode.NearLauncher,
            null,
            launcherBounds);
        if (!confirmed)
        {
            return;
        }

        try
        {
            var project = await _projects.LoadProjectAsync(_projectRoot);
            var enabled = McpClientKindNames.ParseMany(project.AgentClients.EnabledClients).ToList();
            // Drops every occurrence of the kind, so enabled [A, B, A] with A removed becomes [B].
            // The remaining list is passed to guidance removal and is also what gets saved.
            var remaining = enabled.Where(item => item != kind).ToList();
            await _agentGuidance.RemoveClientGuidanceAsync(_projectRoot, kind, remaining);
            await _agentGuidance.SaveEnabledClientsAsync(_projects, _projectRoot, remaining);
            // Re-reads all statuses, so the removed client's row changes from Ready.
            await RefreshMcpStatusAsync();
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(
                owner,
                "Could not remove agent client",
                ex.Message,
                "OK",
                DialogPlacementMode.NearLauncher,
                null,
                launcherBounds);
        }
    }

    async Task SetupClientAsync(McpClientKind kind, Button actionButton)
    {
        // The checks run in this order: owner window, then adapter, then MCP executable. An
        // adapter or executable failure shows a message near the button. A missing owner returns
        // without any message.
        var adapter = _mcpRegistration.Adapters.FirstOrDefault(item => item.Kind == kind);
        var owner = ResolveOwnerWindow();
        if (owner is null)
        {
            return;
        }

        // Captured before CloseHostingPopup, while the button is still laid out.
        var launcherBounds = DialogPlacementHelper.CaptureLauncherBounds(actionButton);
        if (adapter is null)
        {
            await ShowOwnedMessageAsync(
                "Could not set up agent client",
                $"No adapter is registered for {kind}.",
                launcherBounds);
            return;
        }

        // The resolved command is what the confirmation preview's install snippet is built from.
        if (!McpRegistrationService.TryResolveMcpExecutablePath(out var command, out var resolveError))
        {
            await ShowOwnedMessageAsync(
                "Could not set up agent client",
                resolveError ?? "VelmeRex.Dodalu.Mcp was not found beside the desktop app.",
                launcherBounds);
            return;
        }

        // The popup closes only after every check has passed and before the confirmation dialog
        // opens.
        CloseHostingPopup();

        var sections = await BuildSetupConfirmationSectionsAsync(adapter, command);
        var confirmed = await AgentSetupConfirmDialog.ShowAsync(
            owner,
            $"Set up {adapter.DisplayName}?",
            $"Dodalu will make these changes for {adapter.DisplayName}.",
            sections,
            DialogPlacementMode.NearLauncher,
            null,
            launcherBounds);
        if (!confirmed)
        {
            return;
        }

        try
        {
            // Registers the MCP server for this one client first. The kind is then added to the
            // enabled list only if it is missing, which prevents duplicates. Guidance is written
            // for the whole enabled list before that list is saved.
            await _mcpRegistration.InstallOrUpdateAsync([kind]);
            var project = await _projects.LoadProjectAsync(_projectRoot);
            var enabled = McpClientKindNames.ParseMany(project.AgentClients.EnabledClients).ToList();
            if (!enabled.Contains(kind))
            {
                enabled.Add(kind);
            }

            await _agentGuidance.ApplyGuidanceAsync(_projectRoot, enabled);
            await _agentGuidance.SaveEnabledClientsAsync(_projects, _projectRoot, enabled);
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(
                owner,
                "Could not set up agent client",
                ex.Message,
                "OK",
                DialogPlacementMode.NearLauncher,
                null,
                launcherBounds);
        }
    }

    /// <summary>
    /// When no bounds are given, the dialog is placed near the flyout itself. With no owner window
    /// the message is not shown at all.
    /// </summary>
    async Task ShowOwnedMessageAsync(string title, string message, PixelRect? launcherBounds = null)
    {
        var owner = ResolveOwnerWindow();
        if (owner is null)
        {
            return;
        }

        launcherBounds ??= DialogPlacementHelper.CaptureLauncherBounds(this);
        CloseHostingPopup();
        await ConfirmDialog.ShowMessageAsync(
            owner,
            title,
            message,
            "OK",
            DialogPlacementMode.NearLauncher,
            null,
            launcherBounds);
    }

    /// <summary>
    /// Search order: the control's own top level if it is a Window. Next, walking up popup roots:
    /// the parent top level if it is a Window, otherwise the popup's placement target's window,
    /// otherwise continue to the parent top level. Then the nearest ancestor Window. Finally the
    /// desktop lifetime's main window, or null for any other lifetime.
    /// </summary>
    Window? ResolveOwnerWindow()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is Window window)
        {
            return window;
        }

        while (topLevel is PopupRoot popupRoot)
        {
            if (popupRoot.ParentTopLevel is Window popupOwner)
            {
                return popupOwner;
            }

            if (popupRoot.Parent is Popup popup && popup.PlacementTarget is { } target)
            {
                // If the placement target's top level is not a Window, its ancestor Window is
                // used. That ancestor may be null, which ends the search with null.
                return TopLevel.GetTopLevel(target) as Window ?? target.FindAncestorOfType<Window>(includeSelf: false);
            }

            topLevel = popupRoot.ParentTopLevel;
        }

        var ancestor = this.FindAncestorOfType<Window>(includeSelf: false);
        if (ancestor is not null)
        {
            return ancestor;
        }

        return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.MainWindow
            : null;
    }

    void CloseHostingPopup()
    {
        // The host callback runs first. Then the popup that owns this control's top level is
        // closed, or otherwise the nearest ancestor popup.
        _dismissHost?.Invoke();

        if (TopLevel.GetTopLevel(this) is { Parent: Popup popup })
        {
            popup.Close();
            return;
        }

        this.FindAncestorOfType<Popup>(includeSelf: false)?.Close();
    }

    public void AttachDismiss(Action dismiss)
    {
        _dismissHost = dismiss;
    }

    /// <summary>
    /// Produces the three preview sections for the setup dialog: the user-level MCP config snippet
    /// at the adapter's config path, the project guidance files, and the machine-local settings
    /// file.
    /// </summary>
    async Task<IReadOnlyList<AgentSetupConfirmSection>> BuildSetupConfirmationSectionsAsync(
        IMcpClientAdapter adapter,
        string command)
    {
        // The root is made absolute so every previewed path is absolute.
        var projectRoot = System.IO.Path.GetFullPath(_projectRoot);
        var agentsPath = System.IO.Path.Combine(projectRoot, "AGENTS.md");
        var project = await _projects.LoadProjectAsync(projectRoot);
        // The settings path depends on the loaded project's ProjectId, so the project file has to
        // load before the preview can be built.
        var localSettingsPath = new ProjectShellSessionService().GetPath(projectRoot, project.ProjectId);

        var guidanceTarget = AgentGuidanceService.ResolveGuidancePath(projectRoot, adapter.Kind);
        // AGENTS.md is always listed, and its preview is always built for the Codex kind,
        // whichever client is being set up.
        var projectFiles = new List<AgentSetupConfirmFile>
        {
            new(
                agentsPath,
                _agentGuidance.BuildGuidanceFilePreview(McpClientKind.Codex),
                "Upsert this marked block. Existing content outside the markers is kept."),
        };

        // A second file is added only when the client has a guidance target whose file name is not
        // AGENTS.md. The comparison ignores case, so a target named agents.md in another folder is
        // also skipped.
        if (guidanceTarget is not null &&
            !string.Equals(System.IO.Path.GetFileName(guidanceTarget), "AGENTS.md", StringComparison.OrdinalIgnoreCase))
        {
            projectFiles.Add(new AgentSetupConfirmFile(
                guidanceTarget,
                _agentGuidance.BuildGuidanceFilePreview(adapter.Kind),
                "Create or update the client-specific guidance file."));
        }

        // The section titles carry their own numbering, and the dialog receives them in this fixed
        // order.
        return new[]
        {
            new AgentSetupConfirmSection(
                "1. User-level MCP registration",
                "Upsert the Dodalu MCP server entry. Other servers in the file are left alone.",
                new[]
                {
                    new AgentSetupConfirmFile(
                        adapter.ConfigPath,
                        adapter.BuildInstallSnippet(command)),
                }),
            new AgentSetupConfirmSection(
                "2. Project agent guidance",
                "Add Dodalu MCP guidance so agents know how to use the board tools in this repo.",
                projectFiles),
            new AgentSetupConfirmSection(
                "3. Local agent prefs",
                $"Enable {adapter.DisplayName} in this board's machine-local agent-client list (AppData shell session).",
                new[]
                {
                    new AgentSetupConfirmFile(localSettingsPath),
                }),
        };
    }
}
