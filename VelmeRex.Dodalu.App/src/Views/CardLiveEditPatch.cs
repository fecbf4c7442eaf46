/*
 * Immutable value holding a card's edited title, summary, document, tags and stage.
 */
namespace VelmeRex.Dodalu.App.Views;

public sealed record CardLiveEditPatch(
    string Title,
    string Summary,
    string BackingDoc,
    IReadOnlyList<string> TagIds,
    string StageId);
