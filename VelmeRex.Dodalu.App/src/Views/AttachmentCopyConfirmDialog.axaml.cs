/*
 * A modal window asks whether to save copies of attachment files into a project folder. It shows
 * the total size in one message and lists one row per file with that file's size. ShowAsync is the
 * entry point: it builds the window through the private constructor, which first runs the
 * parameterless one to bind the named controls and wire both buttons. It then shows the window
 * through DialogPlacementHelper. Each button closes the window with an accept or decline result,
 * and the colors follow the active theme variant.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class AttachmentCopyConfirmDialog : Window
{
	private readonly Border _dialogRoot;
	private readonly TextBlock _messageText;
	private readonly StackPanel _filesHost;
	private AttachmentCopyConfirmResult _result = new(false);

	public AttachmentCopyConfirmDialog()
	{
		InitializeComponent();
		_dialogRoot = this.FindControl<Border>("DialogRoot")!;
		_messageText = this.FindControl<TextBlock>("MessageText")!;
		_filesHost = this.FindControl<StackPanel>("FilesHost")!;
		var cancelButton = this.FindControl<Button>("CancelButton")!;
		var saveButton = this.FindControl<Button>("SaveButton")!;
		cancelButton.Click += (_, _) =>
		{
			_result = new AttachmentCopyConfirmResult(false);
			Close(_result);
		};
		saveButton.Click += (_, _) =>
		{
			_result = new AttachmentCopyConfirmResult(true);
			Close(_result);
		};
		// Re-applies colors when the theme variant changes while the dialog is open; the call that
		// follows covers the starting theme.
		ActualThemeVariantChanged += (_, _) => ApplyTheme();
		ApplyTheme();
	}

	/// <summary>
	/// Chains to the parameterless constructor so the controls exist before the text and rows are
	/// filled in.
	/// </summary>
	private AttachmentCopyConfirmDialog(string projectRoot, IReadOnlyList<AttachmentCopySizing.Entry> entries)
		: this()
	{
		var totalBytes = entries.Sum(e => e.Bytes);
		var total = AttachmentCopySizing.FormatMegabytes(totalBytes);
		var folder = ProjectPathDisplay.Format(projectRoot);
		// One entry gives "this file"; two or more give "these files".
		var objectPhrase = entries.Count == 1 ? "this" : "these";
		var filesWord = entries.Count == 1 ? "file" : "files";
		_messageText.Text = $"Save a {total} copy of {objectPhrase} {filesWord} to {folder}?";

		foreach (var entry in entries)
		{
			// The name column stretches and trims with an ellipsis, while the size column sizes to
			// its text on the right.
			var row = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("*,Auto"),
				Margin = new Avalonia.Thickness(0, 0, 0, 4)
			};
			row.Children.Add(new TextBlock
			{
				Text = entry.DisplayName,
				TextWrapping = TextWrapping.NoWrap,
				TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
				VerticalAlignment = VerticalAlignment.Center
			});
			var size = new TextBlock
			{
				Text = AttachmentCopySizing.FormatMegabytes(entry.Bytes),
				Opacity = 0.75,
				Margin = new Avalonia.Thickness(12, 0, 0, 0),
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
			};
			Grid.SetColumn(size, 1);
			row.Children.Add(size);
			_filesHost.Children.Add(row);
		}
	}

	private void ApplyTheme()
	{
		var bg = new SolidColorBrush(Avalonia.Media.Color.Parse(IsDark ? "#222832" : "#ffffff"));
		Background = bg;
		_dialogRoot.Background = bg;
		_messageText.Foreground = new SolidColorBrush(
			Avalonia.Media.Color.Parse(IsDark ? "#b8c0cc" : "#3d4754"));
	}

	private bool IsDark =>
		ActualThemeVariant == ThemeVariant.Dark;

	public static async Task<AttachmentCopyConfirmResult> ShowAsync(
		Window owner,
		string projectRoot,
		IReadOnlyList<AttachmentCopySizing.Entry> entries,
		DialogPlacementMode placement = DialogPlacementMode.NearLauncher,
		Control? launcher = null)
	{
		// An empty list counts as accepted without showing any window.
		if (entries.Count == 0)
			return new AttachmentCopyConfirmResult(true);

		var dialog = new AttachmentCopyConfirmDialog(projectRoot, entries);
		var result = await DialogPlacementHelper.ShowAsync<AttachmentCopyConfirmResult>(dialog, owner, placement, launcher: launcher);
		// A null result from the placement helper is treated as declined.
		return result ?? new AttachmentCopyConfirmResult(false);
	}
}
