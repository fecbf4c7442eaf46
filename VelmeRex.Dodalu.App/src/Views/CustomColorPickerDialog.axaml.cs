/*
 * Hosts a color picker inside a bordered dialog, seeding it from an optional hex string and
 * passing each color change to a preview callback as hex. The border's fill and outline follow the
 * light or dark theme variant and are reapplied whenever the variant changes.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using VelmeRex.MetalOculus.Avalonia;
using System;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class CustomColorPickerDialog : UserControl
{
    private readonly Border _dialogRoot;
    private readonly MetalOculusColorPicker _picker;

    public CustomColorPickerDialog()
        : this(null, null)
    {
    }

    public CustomColorPickerDialog(string? initialHex, Action<string>? livePreview)
    {
        InitializeComponent();

        _dialogRoot = this.FindControl<Border>("DialogRoot")!;
        _picker = this.FindControl<MetalOculusColorPicker>("ColorPicker")!;

        // If parsing fails, the picker keeps its own default color.
        if (MetalOculusColorPicker.TryParseHex(initialHex, out var startColor))
        {
            _picker.Color = startColor;
        }

        _picker.ColorChanged += (_, color) => livePreview?.Invoke(MetalOculusColorPicker.ToHex(color));

        ActualThemeVariantChanged += (_, _) =>
        {
            ApplyTheme();
        };

        ApplyTheme();
        // Reports the starting color once, so the preview matches before any user change.
        livePreview?.Invoke(CurrentHex);
    }

    public string CurrentHex => _picker.Hex;

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void ApplyTheme()
    {
        _dialogRoot.Background = new SolidColorBrush(Color.Parse(IsDark ? "#222832" : "#ffffff"));
        _dialogRoot.BorderBrush = new SolidColorBrush(Color.Parse(IsDark ? "#566173" : "#cfd6e1"));
    }

    private bool IsDark => ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
}
