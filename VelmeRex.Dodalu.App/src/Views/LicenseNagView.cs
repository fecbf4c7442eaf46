/*
 * Shows a full-window licence overlay and holds the caller until it closes, which happens when the
 * user presses Continue or the licence service reports an entered key as Licensed. ShowAsync
 * fetches the checkout info, builds the view, places it in the host, and can first open key entry
 * and checkout. It then awaits _closed and clears the host afterwards. The buy, key-entry and
 * Register buttons lead to OpenCheckoutAsync, ShowKeyEntry and ApplyKeyAsync, which share the
 * hidden key panel, its text box and its result line. The wording depends on whether the service
 * is still in its welcome period, with an extra red line when the stored key is InvalidKey.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using VelmeRex.Dodalu.App.Services.Licensing;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// The full-window licence nag, the big sibling of <see cref="LicenseCornerNag"/>: it covers the
/// window until the user continues, and offers the checkout page and key entry. Only a key the
/// licence service accepts as Licensed closes it by itself.
/// </summary>
public sealed class LicenseNagView : UserControl
{
    private static readonly IBrush Gold = new SolidColorBrush(Color.Parse("#FFF0B429"));
    private static readonly IBrush RefusalBrush = new SolidColorBrush(Color.Parse("#f07178"));

    private readonly ILicenseService _licenses;
    private readonly LicenseCheckoutInfo _checkout;
    /// <summary>
    /// Continuations run asynchronously, so the teardown in ShowAsync does not run inline inside
    /// the click handler that completes this source. Continue and an accepted key both call
    /// TrySetResult. Only the first call completes the source, and later ones return false.
    /// </summary>
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly StackPanel _keyPanel;
    private readonly TextBox _keyBox = new() { Name = "LicenseKeyBox", PlaceholderText = "Paste your license key" };
    private readonly TextBlock _keyResult = new() { Name = "LicenseKeyResult", TextWrapping = TextWrapping.Wrap, IsVisible = false };

    private LicenseNagView(ILicenseService licenses, LicenseCheckoutInfo checkout)
    {
        _licenses = licenses;
        _checkout = checkout;

        // Read once here, so the wording does not change while the view is shown, even if the
        // service's state does.
        var welcome = licenses.IsWelcomePeriod;
        var body = new StackPanel { Spacing = 14 };
        body.Children.Add(new TextBlock
        {
            Text = welcome ? "Thanks for trying Dodalu" : "Still unregistered",
            FontSize = 24,
            FontWeight = FontWeight.SemiBold,
            Foreground = Gold
        });
        body.Children.Add(new TextBlock
        {
            Text = welcome
                ? "Every feature works while you try it. If you like it, why not buy a license? $20, once."
                : "You have used Dodalu for more than 30 days. Everything still works, and this screen keeps coming back until a license key is entered. $20 ends the stare.",
            TextWrapping = TextWrapping.Wrap
        });
        // Detail is appended as it is, so a null Detail leaves the sentence ending at the colon.
        if (licenses.Current.State == LicenseState.InvalidKey)
            body.Children.Add(new TextBlock { Text = "The stored license key was refused: " + licenses.Current.Detail, TextWrapping = TextWrapping.Wrap, Foreground = RefusalBrush });

        var buyButton = new Button
        {
            Name = "LicenseNagBuyButton",
            Content = checkout.ButtonLabel,
            Classes = { "dodalu-gold" },
            Background = Gold,
            Foreground = new SolidColorBrush(Color.Parse("#FF1A1408")),
            FontWeight = FontWeight.SemiBold
        };
        buyButton.Click += async (_, _) => await OpenCheckoutAsync();
        var enterKeyButton = new Button { Name = "LicenseNagEnterKeyButton", Content = "Enter License Key…" };
        enterKeyButton.Click += (_, _) => ShowKeyEntry();
        var continueButton = new Button { Name = "LicenseNagContinueButton", Content = "Continue" };
        // A repeated press reaches TrySetResult again and changes nothing once the task has
        // completed.
        continueButton.Click += (_, _) => _closed.TrySetResult();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        buttons.Children.AddRange([buyButton, enterKeyButton, continueButton]);
        body.Children.Add(buttons);

        var registerButton = new Button { Name = "LicenseNagRegisterButton", Content = "Register" };
        registerButton.Click += async (_, _) =>
        {
            // The button is disabled for the duration of the await, so a second press cannot start
            // a parallel ApplyKeyAsync. The finally block re-enables it even when applying the key
            // throws.
            registerButton.IsEnabled = false;
            try
            {
                await ApplyKeyAsync();
            }
            finally
            {
                registerButton.IsEnabled = true;
            }
        };
        // Stays hidden until ShowKeyEntry runs, whether that is from Enter License Key, after
        // checkout, or in the buy-first flow.
        _keyPanel = new StackPanel { Spacing = 8, IsVisible = false };
        _keyPanel.Children.AddRange([_keyBox, registerButton, _keyResult]);
        body.Children.Add(_keyPanel);

        var card = new Border
        {
            MaxWidth = 560,
            Margin = new Thickness(24),
            Padding = new Thickness(28),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.Parse("#14181f")),
            BorderBrush = Gold,
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = body
        };
        // The nag keeps its dark look in either app theme, and covers the whole window.
        Content = new ThemeVariantScope
        {
            RequestedThemeVariant = ThemeVariant.Dark,
            Child = new Border { Background = new SolidColorBrush(Color.Parse("#E6101418")), Child = card }
        };
    }

    /// <summary>Shows the nag in <paramref name="host"/> when the licence service wants it, until the user continues.</summary>
    public static async Task ShowIfNeededAsync(ContentControl host, ILicenseService licenses)
    {
        // Returns before fetching checkout info, so the host is never touched when no nag is
        // wanted.
        if (!licenses.ShowNagUi)
            return;
        await ShowAsync(host, licenses, buyFirst: false);
    }

    /// <summary>Opens the checkout page, then shows the nag with key entry open for the key bought there.</summary>
    public static Task ShowBuyThenKeyEntryAsync(ContentControl host, ILicenseService licenses) =>
        ShowAsync(host, licenses, buyFirst: true);

    /// <summary>The badge for an accepted key, or the provider's reason for refusing it.</summary>
    internal static string DescribeKeyResult(LicenseSnapshot snapshot) =>
        snapshot.State == LicenseState.Licensed
            ? snapshot.RegistrationBadgeText
            : "Key refused: " + (snapshot.Detail ?? "it is not a valid Dodalu license key.");

    private static async Task ShowAsync(ContentControl host, ILicenseService licenses, bool buyFirst)
    {
        // Checkout info is awaited before anything is shown. If that call throws, the host is
        // never changed.
        var view = new LicenseNagView(licenses, await licenses.GetCheckoutInfoAsync());
        host.Content = view;
        host.IsVisible = true;
        try
        {
            if (buyFirst)
            {
                // Key entry is opened before the browser launch is awaited, so the box is already
                // there when the user comes back with a key.
                view.ShowKeyEntry();
                await view.OpenCheckoutAsync();
            }

            // Completes only through Continue or an accepted key. A refused key leaves the view in
            // place.
            await view._closed.Task;
        }
        finally
        {
            // Content is cleared only if the host still holds this view, so anything placed there
            // meanwhile is kept. The host is hidden in either case.
            if (ReferenceEquals(host.Content, view))
                host.Content = null;
            host.IsVisible = false;
        }
    }

    private void ShowKeyEntry()
    {
        _keyPanel.IsVisible = true;
        _keyBox.Focus();
    }

    private async Task OpenCheckoutAsync()
    {
        // The launcher is null while the view is not inside a TopLevel, and that case is treated
        // like a failed launch.
        var launcher = TopLevel.GetTopLevel(this)?.Launcher;
        // This is false both when no launcher exists and when LaunchUriAsync reports failure. Both
        // cases fall through to showing the address.
        var opened = launcher is not null && await launcher.LaunchUriAsync(new Uri(_checkout.CheckoutUrl));
        ShowKeyEntry();
        // Without a browser the address is shown, so it can be copied.
        if (!opened)
            ShowResult("Open " + _checkout.CheckoutUrl + " in your browser to buy a license.", refused: false);
    }

    private async Task ApplyKeyAsync()
    {
        // The text box value goes to the service unchanged, with no trimming.
        var snapshot = await _licenses.ApplyKeyAsync(_keyBox.Text);
        // Any state other than Licensed is painted as a refusal. DescribeKeyResult supplies a
        // fallback sentence when the snapshot has no Detail.
        ShowResult(DescribeKeyResult(snapshot), refused: snapshot.State != LicenseState.Licensed);
        if (snapshot.State == LicenseState.Licensed)
            _closed.TrySetResult();
    }

    private void ShowResult(string text, bool refused)
    {
        _keyResult.Text = text;
        // Gold is used for an accepted badge and for the open-in-browser hint. The refusal brush
        // is used for rejected keys.
        _keyResult.Foreground = refused ? RefusalBrush : Gold;
        _keyResult.IsVisible = true;
    }
}
