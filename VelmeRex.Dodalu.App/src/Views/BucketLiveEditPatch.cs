/*
 * Carries a title, tag ids and a stage id as one record that compares equal by value.
 */
namespace VelmeRex.Dodalu.App.Views;

public sealed record BucketLiveEditPatch(
    string Title,
    System.Collections.Generic.IReadOnlyList<string> TagIds,
    string StageId);
