/*
 * Wraps a single flag that records whether the attachment copy was confirmed.
 */
namespace VelmeRex.Dodalu.App.Views;

public sealed record AttachmentCopyConfirmResult(bool Confirmed);
