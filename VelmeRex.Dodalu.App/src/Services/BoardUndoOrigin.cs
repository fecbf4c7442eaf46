namespace VelmeRex.Dodalu.App.Services;

/// <summary>Whether an undo entry came from this window or from a change made outside it.</summary>
public enum BoardUndoOrigin
{
    Local,
    External,
}
