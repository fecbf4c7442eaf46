/*
 * Shows a popup form that collects a template name and which parts of a board (structure, starter
 * cards, look) to save. ShowAsync builds the dialog, opens it through LightDismissPopupHelper near
 * the launcher control with null as the dismiss result, and stores the returned session. The Save
 * and Cancel handlers complete that shared session, so the awaited task yields either the chosen
 * options or null on cancel. The starter-cards option is tied to the structure checkbox, and the
 * border colours follow the light or dark theme.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class SaveBoardTemplateDialog : UserControl
{
    private readonly Border _dialogRoot;
    private readonly TextBox _nameBox;
    private readonly CheckBox _structureCheck;
    private readonly CheckBox _starterCardsCheck;
    private readonly CheckBox _lookCheck;
    private readonly Button _saveButton;
    private readonly Button _cancelButton;

    /// <summary>
    /// Set by ShowAsync only after the popup is shown, so it is null until then and the button
    /// handlers use ?. to do nothing in that window.
    /// </summary>
    private LightDismissPopupSession<BoardTemplateSaveOptions> _session;

    public SaveBoardTemplateDialog()
    {
        InitializeComponent();
        _dialogRoot = this.FindControl<Border>("DialogRoot");
        _nameBox = this.FindControl<TextBox>("NameBox");
        _structureCheck = this.FindControl<CheckBox>("StructureCheck");
        _starterCardsCheck = this.FindControl<CheckBox>("StarterCardsCheck");
        _lookCheck = this.FindControl<CheckBox>("LookCheck");
        _saveButton = this.FindControl<Button>("SaveButton");
        _cancelButton = this.FindControl<Button>("CancelButton");

        _structureCheck.IsCheckedChanged += (_, _) => SyncStarterEnabled();
        _saveButton.Click += (_, _) => TryComplete();
        _cancelButton.Click += (_, _) => _session?.Complete(null);

        SyncStarterEnabled();
        ActualThemeVariantChanged += (_, _) => ApplyTheme();
        ApplyTheme();
    }

    /// <summary>
    /// Starter cards can be chosen only while structure is checked; unchecking structure also
    /// clears the starter tick so a hidden true is not kept.
    /// </summary>
    private void SyncStarterEnabled()
    {
        var include = _structureCheck.IsChecked == true;
        _starterCardsCheck.IsEnabled = include;
        if (!include)
            _starterCardsCheck.IsChecked = false;
    }

    /// <summary>
    /// Save keeps the dialog open when the name is blank (focusing the box) or when neither
    /// structure nor look is checked; a name like "  Sprint " is saved as "Sprint".
    /// </summary>
    private void TryComplete()
    {
        var name = _nameBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            _nameBox.Focus();
            return;
        }

        var include = _structureCheck.IsChecked == true;
        var includeLook = _lookCheck.IsChecked == true;
        if (!include && !includeLook)
            return;

        // IncludeStarterCards is ANDed with include again, so it cannot be true without structure.
        _session?.Complete(new BoardTemplateSaveOptions
        {
            Name = name,
            IncludeStructure = include,
            IncludeStarterCards = include && _starterCardsCheck.IsChecked == true,
            IncludeLook = includeLook
        });
    }

    /// <summary>
    /// New brushes are built on every theme change, since this also runs from
    /// ActualThemeVariantChanged.
    /// </summary>
    private void ApplyTheme()
    {
        var dark = ActualThemeVariant == ThemeVariant.Dark;
        _dialogRoot.Background = new SolidColorBrush(Color.Parse(dark ? "#222832" : "#ffffff"));
        _dialogRoot.BorderBrush = new SolidColorBrush(Color.Parse(dark ? "#566173" : "#d8dee8"));
    }

    public static async System.Threading.Tasks.Task<BoardTemplateSaveOptions> ShowAsync(
        Window owner, Control launcher, string suggestedName = null)
    {
        var dialog = new SaveBoardTemplateDialog();
        if (!string.IsNullOrWhiteSpace(suggestedName))
            dialog._nameBox.Text = suggestedName.Trim();

        var session = LightDismissPopupHelper.ShowNearAsync<BoardTemplateSaveOptions>(
            owner,
            launcher,
            dialog,
            dismissResult: null,
            400,
            220);
        dialog._session = session;
        dialog._nameBox.Focus();
        // Completes when Save or Cancel calls Complete on the session, or with the null dismiss
        // result.
        return await session.Task;
    }
}
