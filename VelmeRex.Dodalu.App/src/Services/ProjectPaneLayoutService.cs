/*
 * Translates the saved dock layouts of the card-document and Help panes into DockablePaneState
 * objects and back. Restore methods copy persisted values into the state and fall back to defaults
 * for widths that are zero or negative. Save methods copy the state back, passing each size
 * through DockablePaneState.NormalizeSize with a per-pane minimum and fallback. Placement goes
 * through ParsePlacement and FormatPlacement, with Right passed as the default.
 */
using VelmeRex.Dodalu.App.Models;
using VelmeRex.MetalOculus.Avalonia;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>Maps persisted shell pane layout to framework state and back.</summary>
public sealed class ProjectPaneLayoutService
{
  /// <summary>
  /// Card-document sizes are the minimum and fallback dock widths and the fallback floating size;
  /// the floating values match the defaults of CardDocumentShellLayout.
  /// </summary>
  private const double CardDocumentMinimumDockWidth = 360;
  private const double CardDocumentFallbackDockWidth = 640;
  private const double CardDocumentFloatingWidth = 760;
  private const double CardDocumentFloatingHeight = 820;

  private const double HelpMinimumDockWidth = 320;
  private const double HelpFallbackDockWidth = 480;
  private const double HelpFloatingWidth = 520;
  private const double HelpFloatingHeight = 640;

  /// <summary>
  /// Shared floor passed for the floating width and height of both panes.
  /// </summary>
  private const double MinimumFloatingSize = 320;

  /// <summary>Applies the persisted card-document layout to its framework state.</summary>
  public void RestoreCardDocument(
    ProjectShellSession session,
    DockablePaneState state,
    double defaultDockWidth)
  {
    ArgumentNullException.ThrowIfNull(session);
    ArgumentNullException.ThrowIfNull(state);

    // Creates an empty layout on the session when it has none, so restoring can also change the
    // session.
    var layout = session.CardDocument ??= new CardDocumentShellLayout();
    var defaultWidth = NormalizeCardDocumentDefaultWidth(defaultDockWidth);
    state.Placement = DockablePaneState.ParsePlacement(
      layout.Placement,
      DockablePanePlacement.Right);
    // A stored width of zero or less takes the caller's default after it is normalized against the
    // 360 minimum and the 640 fallback.
    state.LeftWidth = layout.LeftWidth > 0 ? layout.LeftWidth : defaultWidth;
    state.RightWidth = layout.RightWidth > 0 ? layout.RightWidth : defaultWidth;
    state.FloatingX = layout.FloatingX;
    state.FloatingY = layout.FloatingY;
    // Floating size is copied as stored, without the fallback that Help uses.
    state.FloatingWidth = layout.FloatingWidth;
    state.FloatingHeight = layout.FloatingHeight;
  }

  /// <summary>Stores the current card-document layout on its shell session.</summary>
  public void SaveCardDocument(ProjectShellSession session, DockablePaneState state)
  {
    ArgumentNullException.ThrowIfNull(session);
    ArgumentNullException.ThrowIfNull(state);

    var layout = session.CardDocument ??= new CardDocumentShellLayout();
    layout.Placement = DockablePaneState.FormatPlacement(state.Placement);
    layout.LeftWidth = DockablePaneState.NormalizeSize(
      state.LeftWidth,
      CardDocumentMinimumDockWidth,
      CardDocumentFallbackDockWidth);
    layout.RightWidth = DockablePaneState.NormalizeSize(
      state.RightWidth,
      CardDocumentMinimumDockWidth,
      CardDocumentFallbackDockWidth);
    // Floating position is stored unchanged, including null.
    layout.FloatingX = state.FloatingX;
    layout.FloatingY = state.FloatingY;
    layout.FloatingWidth = DockablePaneState.NormalizeSize(
      state.FloatingWidth,
      MinimumFloatingSize,
      CardDocumentFloatingWidth);
    layout.FloatingHeight = DockablePaneState.NormalizeSize(
      state.FloatingHeight,
      MinimumFloatingSize,
      CardDocumentFloatingHeight);
  }

  /// <summary>Applies the persisted Help layout to its framework state.</summary>
  public void RestoreHelp(HelpPaneLayout layout, DockablePaneState state)
  {
    ArgumentNullException.ThrowIfNull(layout);
    ArgumentNullException.ThrowIfNull(state);

    state.Placement = DockablePaneState.ParsePlacement(
      layout.Placement,
      DockablePanePlacement.Right);
    // Help has no caller default: unset widths take 480, and unset floating sizes take 520 by 640.
    state.LeftWidth = layout.LeftWidth > 0 ? layout.LeftWidth : HelpFallbackDockWidth;
    state.RightWidth = layout.RightWidth > 0 ? layout.RightWidth : HelpFallbackDockWidth;
    state.FloatingX = layout.FloatingX;
    state.FloatingY = layout.FloatingY;
    state.FloatingWidth = layout.FloatingWidth > 0 ? layout.FloatingWidth : HelpFloatingWidth;
    state.FloatingHeight = layout.FloatingHeight > 0 ? layout.FloatingHeight : HelpFloatingHeight;
  }

  /// <summary>
  /// Writes the Help pane state back into its persisted layout, normalizing each size like
  /// SaveCardDocument but with the Help minimum and fallbacks.
  /// </summary>
  public void SaveHelp(HelpPaneLayout layout, DockablePaneState state)
  {
    ArgumentNullException.ThrowIfNull(layout);
    ArgumentNullException.ThrowIfNull(state);

    layout.Placement = DockablePaneState.FormatPlacement(state.Placement);
    layout.LeftWidth = DockablePaneState.NormalizeSize(
      state.LeftWidth,
      HelpMinimumDockWidth,
      HelpFallbackDockWidth);
    layout.RightWidth = DockablePaneState.NormalizeSize(
      state.RightWidth,
      HelpMinimumDockWidth,
      HelpFallbackDockWidth);
    layout.FloatingX = state.FloatingX;
    layout.FloatingY = state.FloatingY;
    layout.FloatingWidth = DockablePaneState.NormalizeSize(
      state.FloatingWidth,
      MinimumFloatingSize,
      HelpFloatingWidth);
    layout.FloatingHeight = DockablePaneState.NormalizeSize(
      state.FloatingHeight,
      MinimumFloatingSize,
      HelpFloatingHeight);
  }

  /// <summary>
  /// Applies to the caller's default the same bounds that saved card-document dock widths get.
  /// </summary>
  private static double NormalizeCardDocumentDefaultWidth(double value) =>
    DockablePaneState.NormalizeSize(
      value,
      CardDocumentMinimumDockWidth,
      CardDocumentFallbackDockWidth);
}
