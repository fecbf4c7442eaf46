/*
 * Keeps one process-wide zoom value and range in static state, so every caller shares them.
 * Normalize clamps into the active range and snaps to 0.05 steps, and SetActive, ConfigureRange,
 * StepUp and StepDown all go through it. ConfigureRange snaps the requested bounds and clamps them
 * into the absolute limits, then re-normalizes Active so it stays inside the new range.
 */
using System;

namespace VelmeRex.Dodalu.App.Models;

/// <summary>
/// UI zoom as a multiplier (1.0 = design size).
/// Defaults allow 0.5–1.5; the active range can be widened to 0.25–2.0 via
/// <see cref="ConfigureRange"/>.
/// </summary>
public static class UiZoomLevels
{
    public const double AbsoluteMin = 0.25;
    public const double AbsoluteMax = 2.0;
    public const double DefaultMin = 0.5;
    public const double DefaultMax = 1.5;
    public const double Step = 0.05;
    public const double Default = 1.0;

    private static double _min = DefaultMin;
    private static double _max = DefaultMax;

    public static double Active { get; private set; } = Default;

    public static double Min => _min;

    public static double Max => _max;

    public static void SetActive(double value) => Active = Normalize(value);

    public static void ConfigureRange(double min, double max)
    {
        var lo = NormalizeBound(min, DefaultMin);
        var hi = NormalizeBound(max, DefaultMax);
        if (lo > hi)
            (lo, hi) = (hi, lo);
        _min = lo;
        _max = hi;
        // Without this step, a narrowed range could leave Active outside it.
        Active = Normalize(Active);
    }

    public static double Normalize(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return Default;
        var clamped = Math.Clamp(value, _min, _max);
        // Snaps to the nearest step: 1.23 becomes 24.6 steps, which rounds to 25, giving 1.25.
        var snapped = Math.Round(clamped / Step, MidpointRounding.AwayFromZero) * Step;
        // Rounding to two decimals strips floating-point residue left by multiplying by the step.
        return Math.Clamp(Math.Round(snapped, 2, MidpointRounding.AwayFromZero), _min, _max);
    }

    /// <summary>
    /// Normalizing first means an off-grid input steps from its snapped value; at Max the result
    /// stays at Max.
    /// </summary>
    public static double StepUp(double value) => Normalize(Normalize(value) + Step);

    public static double StepDown(double value) => Normalize(Normalize(value) - Step);

    /// <summary>
    /// Bounds are snapped like values, then clamped to 0.25–2.0, so ConfigureRange(0.1, 3) yields
    /// 0.25–2.0, and NaN or infinity falls back to the default bound.
    /// </summary>
    private static double NormalizeBound(double value, double fallback)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return fallback;
        var snapped = Math.Round(value / Step, MidpointRounding.AwayFromZero) * Step;
        return Math.Clamp(Math.Round(snapped, 2, MidpointRounding.AwayFromZero), AbsoluteMin, AbsoluteMax);
    }
}
