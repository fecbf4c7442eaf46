namespace VelmeRex.Dodalu.App.Models;

/// <summary>Where a dialog opens: beside the control that launched it, or centred on its owner.</summary>
public enum DialogPlacementMode
{
    NearLauncher,
    CenterOwner,
}
