using Avalonia;
using Avalonia.Controls;
using AvaloniaEdit.TextMate;
using Markdig;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Timer = System.Threading.Timer;
namespace VelmeRex.MetalOculus.Avalonia;

/// <summary>
/// Strongly names whether a syntax-help catalog describes a structured card
/// summary or a Markdown document.
/// </summary>
public enum MarkdownSyntaxHelpScope { CardSummary, Document, CompactOption = CardSummary, Mini = CardSummary }
