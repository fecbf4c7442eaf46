namespace VelmeRex.Dodalu.App.Models;

/// <summary>
/// Order of the boards on the welcome page; stored through BoardSortModes. AsArranged keeps the
/// known-board order.
/// </summary>
public enum BoardSortBy
{
    AsArranged,
    LastAccess,
    LastUpdate,
    Created,
    Name,
}
