using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelmeRex.MetalOculus.Avalonia;

/// <summary>
/// Window show-state vocabulary.
/// </summary>
internal enum MetalOculusWindowShowState { Normal, Maximized, Minimized }
