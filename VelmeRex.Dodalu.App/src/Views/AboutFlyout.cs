/*
 * Builds, in code, one of two panels chosen by the mode given to the constructor. One is the app
 * settings panel with theme, update and licence sections; the other lists AI clients with their
 * Dodalu MCP registration state. The constructor wraps the body in a named Border, registers that
 * name so popup helpers can find the frame, and re-colours the frame when the theme changes.
 * Settings edits go straight to the options, licence and update services or to the optional
 * callbacks. The agents list is read asynchronously and rebuilt after every registration change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.App.Services.Licensing;
using VelmeRex.Dodalu.App.Services.Updates;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>Which part of the flyout shows: the app settings pane or the machine-wide agents list.</summary>
public enum AboutFlyoutMode
{
    AppSettings,
    MachineAgents,
}

/// <summary>
/// App settings (theme, updates, licence) on the boards page, or the per-client Dodalu MCP
/// registration on this computer. Pane-hosted content has no frame of its own; in a popup it is a
/// framed card like <see cref="AgentsFlyout"/>.
/// </summary>
public sealed class AboutFlyout : UserControl
{
    private readonly AppOptionsService _appOptions;
    private readonly ILicenseService _licenses;
    private readonly IAppUpdateService _updates;
    private readonly McpRegistrationService _mcpRegistration;
    /// <summary>
    /// Optional callbacks; when one is null its control is built disabled rather than hidden.
    /// </summary>
    private readonly Func<Task>? _checkForUpdates;
    private readonly Func<string, Task>? _setTheme;
    private readonly Border _root;
    private readonly bool _isPaneHosted;
    private readonly TextBlock _updateStatus = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
    private readonly TextBlock _licenseStatus = new() { TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _clientRows = new() { Spacing = 8 };
    /// <summary>
    /// Hidden until an error or a missing server executable needs explaining.
    /// </summary>
    private readonly TextBlock _agentsMessage = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.8, IsVisible = false };

    public AboutFlyout(
        AppOptionsService appOptions,
        ILicenseService licenses,
        IAppUpdateService updates,
        McpRegistrationService mcpRegistration,
        Func<Task>? checkForUpdates = null,
        Func<string, Task>? setTheme = null,
        AboutFlyoutMode mode = AboutFlyoutMode.AppSettings,
        bool isPaneHosted = false)
    {
        _appOptions = appOptions;
        _licenses = licenses;
        _updates = updates;
        _mcpRegistration = mcpRegistration;
        _checkForUpdates = checkForUpdates;
        _setTheme = setTheme;
        _isPaneHosted = isPaneHosted;

        var body = new StackPanel { Spacing = 12 };
        if (mode == AboutFlyoutMode.MachineAgents)
            BuildMachineAgents(body);
        else
            BuildAppSettings(body);

        // In a pane the frame has no border, no rounding and less padding, so it blends into the
        // pane.
        _root = new Border
        {
            Name = "RootBorder",
            Padding = new Thickness(isPaneHosted ? 16 : 20),
            CornerRadius = new CornerRadius(isPaneHosted ? 0 : 10),
            BorderThickness = new Thickness(isPaneHosted ? 0 : 1),
            Child = body
        };
        Content = _root;
        // The popup helper looks the frame up by name, as in the flyouts loaded from markup.
        var names = new NameScope();
        // The name set above is registered in a scope owned by this control, since controls built
        // in code get no name scope from markup.
        names.Register(_root.Name, _root);
        NameScope.SetNameScope(this, names);
        // The frame brushes are fixed per theme, so they are recomputed whenever the effective
        // theme changes.
        ActualThemeVariantChanged += (_, _) => ApplyThemeBrushes();
        ApplyThemeBrushes();
    }

    private void ApplyThemeBrushes()
    {
        // Pane-hosted content shows the pane's own background.
        if (_isPaneHosted)
            return;
        var dark = ActualThemeVariant == ThemeVariant.Dark;
        _root.Background = new SolidColorBrush(Color.Parse(dark ? "#222832" : "#ffffff"));
        _root.BorderBrush = new SolidColorBrush(Color.Parse(dark ? "#566173" : "#d8dee8"));
    }

    private void BuildAppSettings(StackPanel body)
    {
        body.Children.Add(new TextBlock { Text = "Dodalu " + _updates.CurrentVersion, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });

        // The stored mode is normalized before lookup; if it still is not in the list, IndexOf
        // gives -1 and nothing is selected.
        var themeBox = new ComboBox
        {
            ItemsSource = ProjectThemeModes.All.Select(ProjectThemeModes.DisplayName).ToList(),
            SelectedIndex = Array.IndexOf(ProjectThemeModes.All, ProjectThemeModes.Normalize(_appOptions.Current.ThemeMode)),
            IsEnabled = _setTheme is not null,
            MinWidth = 160
        };
        // Attached after SelectedIndex is set, so the initial selection does not call the theme
        // callback; a cleared selection of -1 is ignored.
        themeBox.SelectionChanged += async (_, _) =>
        {
            if (_setTheme is not null && themeBox.SelectedIndex >= 0)
                await _setTheme(ProjectThemeModes.All[themeBox.SelectedIndex]);
        };
        body.Children.Add(Section("Theme", themeBox));

        // As with the theme box, IsChecked is set before the handler is attached, so building the
        // panel does not save the options.
        var autoCheck = new CheckBox { Content = "Check for updates when Dodalu starts", IsChecked = _appOptions.Current.AutoCheckUpdatesOnStart };
        autoCheck.IsCheckedChanged += async (_, _) =>
        {
            // The shared options object is changed in place and then saved whole.
            _appOptions.Current.AutoCheckUpdatesOnStart = autoCheck.IsChecked == true;
            await _appOptions.SaveAsync(_appOptions.Current);
        };
        var checkButton = new Button { Content = "Check for Updates", IsEnabled = _checkForUpdates is not null };
        checkButton.Click += async (_, _) =>
        {
            // Disabling blocks a second check while one runs. The button is only enabled when the
            // callback exists, which the null-forgiving call below depends on.
            checkButton.IsEnabled = false;
            try
            {
                await _checkForUpdates!();
            }
            finally
            {
                // Runs even when the check throws, so the button comes back and the status shows
                // whatever the service last recorded.
                checkButton.IsEnabled = true;
                RefreshUpdateStatus();
            }
        };
        RefreshUpdateStatus();
        body.Children.Add(Section("Updates", _updateStatus, autoCheck, checkButton));

        var keyBox = new TextBox { PlaceholderText = "Paste your license key" };
        var registerButton = new Button { Content = "Register" };
        registerButton.Click += async (_, _) =>
        {
            registerButton.IsEnabled = false;
            try
            {
                var snapshot = await _licenses.ApplyKeyAsync(keyBox.Text);
                _licenseStatus.Text = LicenseNagView.DescribeKeyResult(snapshot);
                // The key is cleared only on success, leaving a rejected key in the box to
                // correct.
                if (snapshot.State == LicenseState.Licensed)
                    keyBox.Text = "";
            }
            finally
            {
                registerButton.IsEnabled = true;
            }
        };
        var current = _licenses.Current;
        // An unregistered state with no detail shows just "Unregistered. ".
        _licenseStatus.Text = current.State == LicenseState.Licensed
            ? current.RegistrationBadgeText
            : "Unregistered. " + (current.Detail ?? "");
        body.Children.Add(Section("License", _licenseStatus, keyBox, registerButton));
    }

    private void RefreshUpdateStatus()
    {
        // Local time in the culture's general short date and time pattern; with no check yet it
        // reads "never".
        var lastCheck = _updates.LastCheckUtc is { } utc ? utc.ToLocalTime().ToString("g") : "never";
        // Example: with a last status of "Up to date" on a copy not installed by the installer,
        // the third line ends " — Up to date" and a fourth line says the copy cannot update
        // itself.
        _updateStatus.Text =
            $"Channel: {_updates.UpdateChannelDisplay}\nFeed: {_updates.UpdateFeedDisplay}\nLast check: {lastCheck}"
            + (string.IsNullOrWhiteSpace(_updates.LastCheckStatus) ? "" : " — " + _updates.LastCheckStatus)
            + (_updates.IsPackagedInstall ? "" : "\nThis copy was not installed by the installer, so it cannot update itself.");
    }

    private void BuildMachineAgents(StackPanel body)
    {
        body.Children.Add(new TextBlock { Text = "Agents on this computer", FontSize = 16, FontWeight = FontWeight.SemiBold });
        body.Children.Add(new TextBlock
        {
            Text = "Register Dodalu MCP with the AI clients installed here so their agents can work with your boards.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8
        });
        body.Children.Add(_clientRows);
        body.Children.Add(_agentsMessage);
        // Started without awaiting so the constructor returns at once; rows appear when the status
        // read finishes.
        _ = RefreshClientsAsync();
    }

    private async Task RefreshClientsAsync()
    {
        // Resolved on every refresh, so an executable that appears while the panel is open is
        // found on the next refresh.
        var canInstall = McpRegistrationService.TryResolveMcpExecutablePath(out _, out var reason);
        IReadOnlyList<McpClientStatus> statuses;
        try
        {
            // On a read failure the message is shown and the rows already built stay as they were.
            statuses = await _mcpRegistration.GetStatusAllAsync();
        }
        catch (Exception ex)
        {
            ShowAgentsMessage("Could not read the clients' MCP settings: " + ex.Message);
            return;
        }

        _clientRows.Children.Clear();
        foreach (var status in statuses)
        {
            // First throws if no adapter has the status's kind, so each reported kind needs a
            // matching adapter.
            var adapter = _mcpRegistration.Adapters.First(candidate => candidate.Kind == status.Kind);
            (string Text, string? Action) shown = status switch
            {
                { Error: not null } => ("Error", null),
                { IsDetected: false } => ("Not Detected", null),
                { IsInstalled: true, IsStale: false } => ("Ready", "Remove"),
                { IsInstalled: true } => ("Out of Date", "Update"),
                _ => ("Not Set Up", "Set Up")
            };
            // The switch above tries its arms in order. An error wins, then an undetected client,
            // then installed and current (Ready, Remove), then installed but stale (Out of Date,
            // Update), else Not Set Up. A detected, installed, stale client therefore shows Out of
            // Date with an Update button.
            var action = shown.Action;
            var statusText = new TextBlock { Text = shown.Text, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.8 };
            ToolTip.SetTip(statusText, status.Error ?? status.ConfigPath);
            // The name column takes spare width, the status sizes to its text, and the button
            // column is fixed at 90 so buttons line up across rows.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,90"), ColumnSpacing = 12 };
            row.Children.Add(new TextBlock { Text = adapter.DisplayName, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(statusText.WithGridColumn(1));
            if (action is not null)
            {
                var button = new Button
                {
                    Content = action,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    // Writing a registration needs the server executable; removing one does not.
                    IsEnabled = canInstall || action == "Remove"
                };
                // Each handler captures its own adapter and action, since both are declared inside
                // the loop.
                button.Click += async (_, _) => await ChangeRegistrationAsync(adapter, action == "Remove");
                row.Children.Add(button.WithGridColumn(2));
            }

            _clientRows.Children.Add(row);
        }

        // Runs after the rows are built, so rows still show when the server executable is missing.
        if (!canInstall)
            ShowAgentsMessage(reason + " Publish Dodalu with its MCP server to set up clients.");
        else
            _agentsMessage.IsVisible = false;
    }

    private async Task ChangeRegistrationAsync(IMcpClientAdapter adapter, bool remove)
    {
        try
        {
            if (remove)
                await adapter.UninstallAsync();
            else
                await _mcpRegistration.InstallOrUpdateAsync([adapter.Kind]);
        }
        catch (Exception ex)
        {
            // The list is refreshed before the error is shown, because a refresh with a resolvable
            // executable hides the message; the reverse order would hide it at once.
            await RefreshClientsAsync();
            ShowAgentsMessage($"Could not change {adapter.DisplayName}: {ex.Message}");
            return;
        }

        await RefreshClientsAsync();
    }

    private void ShowAgentsMessage(string text)
    {
        _agentsMessage.Text = text;
        _agentsMessage.IsVisible = true;
    }

    private static StackPanel Section(string title, params Control[] children)
    {
        var section = new StackPanel { Spacing = 6 };
        // The top margin adds space between sections beyond the panel's spacing.
        section.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
        section.Children.AddRange(children);
        return section;
    }
}
