/*
 * Declares positional records for stage requests: a new title or integer width keyed by stage id,
 * and column-edit or card-creation launches that pair a stage definition or id with the launching
 * control.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Avalonia;
using VelmeRex.MetalChain.Abstractions;

namespace VelmeRex.Dodalu.App.Views;

public sealed record StageTitleChangedRequest(string StageId, string Title);
public sealed record StageWidthChangedRequest(string StageId, int Width);
public sealed record ColumnEditLaunchRequest(StageDefinition Stage, Control Launcher);
public sealed record CreateCardLaunchRequest(string StageId, Control Launcher);
