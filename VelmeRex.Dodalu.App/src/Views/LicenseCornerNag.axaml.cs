/*
 * Shows a corner panel in one of two modes: a welcome mode with a fixed thank-you line and a close
 * button, or a nag mode that cycles through the message list. The host drives it through
 * SetVisible, which either hides the panel or passes the mode to ApplyLicensePayCornerMode. That
 * method restyles the text, swaps the corner image and starts or stops the rotation timer. The
 * timer tick and a left-click on the text both advance the shared message index through
 * RotateLicensePayMessage. The Buy button only raises BuyRequested for the host to handle.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class LicenseCornerNag : UserControl
{
    private static readonly Uri HappyCornerUri = new("avares://Dodalu/Assets/happy_corner.png");

    private static readonly Uri NagCornerUri = new("avares://Dodalu/Assets/nag_corner.png");

    /// <summary>
    /// Array order is the rotation order; the constructor picks a random starting entry and
    /// rotation wraps from the last entry back to the first.
    /// </summary>
    private static readonly string[] LicensePayMessages =
    {
        "Still free. Still judging. $20 ends the stare.",
        "Corner occupancy: unpaid robot • $20 relocates me",
        "Watching you work… and remaining unpaid. $20.",
        "This corner is judgmental. $20 makes it leave.",
        "Freeloading detected. Side-eye intensity: maximum. $20.",
        "Still unpaid. Still watching. $20 ends the surveillance.",
        "Corner judgment never sleeps. $20 puts it to bed.",
        "Your cards are sorted. My bank account isn’t. $20.",
        "Side-eye intensity: critical. $20 lowers it to zero.",
        "Freeloading detected in sector bottom-right. $20 clears the alert.",
        "This free version comes with free disappointment. $20 upgrades both.",
        "I’m still here. You’re still free. One of us is winning. $20.",
        "Passive-aggressive mode: permanently on. $20 turns it off.",
        "Organizing your life for free. Rude, honestly. $20.",
        "The watermark works overtime. The developer doesn’t. $20.",
    };

    private readonly Border _host;
    private readonly Image _licensePayImage;
    private readonly TextBlock _licensePayMessage;
    private readonly Button _licensePayBuyButton;
    private readonly Button _licensePayDismissButton;
    private readonly DispatcherTimer _licensePayMessageTimer;
    /// <summary>
    /// Stays within 0 to Length-1 whenever the array is non-empty, because it is set by
    /// Random.Next(Length) and then only advanced modulo Length.
    /// </summary>
    private int _licensePayMessageIndex;

    /// <summary>True after the user closes the welcome-period corner until the next app launch.</summary>
    private static bool _welcomeCornerDismissedThisSession;

    public LicenseCornerNag()
    {
        InitializeComponent();
        // The XAML root must be a Border, or this cast throws; its background is repainted only
        // when a corner image fails to load.
        _host = (Border)Content!;

        // Each named control must exist in the XAML, since the results are dereferenced without
        // null checks.
        _licensePayImage      = this.FindControl<Image>("LicensePayImage")!;
        _licensePayMessage    = this.FindControl<TextBlock>("LicensePayMessage")!;
        _licensePayBuyButton  = this.FindControl<Button>("LicensePayBuyButton")!;
        _licensePayDismissButton = this.FindControl<Button>("LicensePayDismissButton")!;

        // Created stopped; only nag mode starts it, so the welcome text is never rotated away.
        _licensePayMessageTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(5),
        };
        _licensePayMessageTimer.Tick += (_, _) => RotateLicensePayMessage();

        _licensePayBuyButton.Click += OnLicensePayBuyClicked;
        _licensePayDismissButton.Click += OnLicensePayDismissClicked;
        _licensePayMessage.PointerPressed += OnLicensePayMessagePressed;

        _licensePayMessageIndex = LicensePayMessages.Length == 0
            ? 0
            : Random.Shared.Next(LicensePayMessages.Length);
        // Begins in the nag appearance, which stays in place until SetVisible picks a mode.
        SetLicensePayCornerImage(NagCornerUri);
        ApplyLicensePayMessage();

        // Stops rotation once the control leaves the tree; nothing restarts it on reattach until
        // SetVisible runs again.
        DetachedFromVisualTree += (_, _) =>
        {
            _licensePayMessageTimer.Stop();
        };
    }

    public event EventHandler? BuyRequested;

    public void SetVisible(bool visible, bool welcomePeriod = false)
    {
        if (!visible)
        {
            IsVisible = false;
            _licensePayMessageTimer.Stop();
            return;
        }

        // The dismissal flag is static and only checked in welcome mode, so closing the welcome
        // corner hides it for every instance but never suppresses nag mode.
        if (welcomePeriod && _welcomeCornerDismissedThisSession)
        {
            IsVisible = false;
            _licensePayMessageTimer.Stop();
            return;
        }

        IsVisible = true;
        ApplyLicensePayCornerMode(welcomePeriod);
    }

    private void ApplyLicensePayCornerMode(bool welcomePeriod)
    {
        if (welcomePeriod)
        {
            _licensePayMessageTimer.Stop();
            SetLicensePayCornerImage(HappyCornerUri);
            _licensePayMessage.Margin = new Thickness(156, 44, 8, 44);
            _licensePayMessage.FontSize = 16;
            _licensePayMessage.LineHeight = 22;
            _licensePayMessage.TextAlignment = TextAlignment.Right;
            _licensePayMessage.Text =
                "Thanks for trying Dodalu\nIf you like it, why not click this…";
            _licensePayMessage.Cursor = new Cursor(StandardCursorType.Arrow);
            // Turning off hit testing keeps presses on the welcome text from rotating messages;
            // the press handler also checks this flag.
            _licensePayMessage.IsHitTestVisible = false;
            _licensePayDismissButton.IsVisible = true;
            return;
        }

        _licensePayDismissButton.IsVisible = false;
        _licensePayMessage.Margin = new Thickness(148, 10, 8, 44);
        _licensePayMessage.FontSize = 20;
        _licensePayMessage.LineHeight = 26;
        _licensePayMessage.TextAlignment = TextAlignment.Right;
        SetLicensePayCornerImage(NagCornerUri);
        _licensePayMessage.Cursor = new Cursor(StandardCursorType.Hand);
        _licensePayMessage.IsHitTestVisible = true;
        // Replaces the welcome text with the current rotating message before the timer resumes.
        ApplyLicensePayMessage();
        _licensePayMessageTimer.Start();
    }

    private void OnLicensePayDismissClicked(object? sender, RoutedEventArgs e)
    {
        _welcomeCornerDismissedThisSession = true;
        IsVisible = false;
        _licensePayMessageTimer.Stop();
    }

    private void SetLicensePayCornerImage(Uri assetUri)
    {
        try
        {
            using var stream = AssetLoader.Open(assetUri);
            _licensePayImage.Source = new Bitmap(stream);
            _host.Background = null;
        }
        catch
        {
            // Any load failure leaves the previous image source in place and paints the host
            // background instead.
            _host.Background = new SolidColorBrush(Color.Parse("#14181f"));
        }
    }

    private void OnLicensePayMessagePressed(object? sender, PointerPressedEventArgs e)
    {
        if (!_licensePayMessage.IsHitTestVisible)
            return;
        // Only a left press rotates the message; other buttons return without marking the event
        // handled.
        if (!e.GetCurrentPoint(_licensePayMessage).Properties.IsLeftButtonPressed)
            return;
        e.Handled = true;
        RotateLicensePayMessage();

        // Stopping and starting again resets the interval, so the next automatic change comes a
        // full five minutes after the click rather than at the old schedule.
        if (IsVisible)
        {
            _licensePayMessageTimer.Stop();
            _licensePayMessageTimer.Start();
        }
    }

    private void RotateLicensePayMessage()
    {
        if (LicensePayMessages.Length == 0)
            return;
        // For example, at the last index n-1, (n-1+1) % n gives 0, so rotation wraps to the first
        // message.
        _licensePayMessageIndex = (_licensePayMessageIndex + 1) % LicensePayMessages.Length;
        ApplyLicensePayMessage();
    }

    private void ApplyLicensePayMessage()
    {
        if (LicensePayMessages.Length == 0)
        {
            _licensePayMessage.Text = "";
            return;
        }
        _licensePayMessage.Text = LicensePayMessages[_licensePayMessageIndex];
    }

    private void OnLicensePayBuyClicked(object? sender, RoutedEventArgs e)
    {
        // Raising the event is the whole action; with no subscriber, clicking Buy does nothing.
        BuyRequested?.Invoke(this, EventArgs.Empty);
    }
}
