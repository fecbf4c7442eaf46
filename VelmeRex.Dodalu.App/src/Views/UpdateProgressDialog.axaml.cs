/*
 * Shows a modal progress window that the user cannot close while update work runs. RunAsync opens
 * it, yields once so it can appear, hands it to the work delegate and always unlocks and closes it
 * afterwards. The status and progress setters may be called from any thread, and off the UI thread
 * they post their changes to it.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class UpdateProgressDialog : Window
{
    private readonly TextBlock _statusText;
    private readonly TextBlock _detailText;
    private readonly ProgressBar _progressBar;

    public UpdateProgressDialog()
    {
        AvaloniaXamlLoader.Load(this);
        _statusText = this.FindControl<TextBlock>("StatusText")!;
        _detailText = this.FindControl<TextBlock>("DetailText")!;
        _progressBar = this.FindControl<ProgressBar>("ProgressBar")!;

        // Cancels every close attempt, including the title-bar button, until AllowClose is set, so
        // RunAsync sets it before its own Close call.
        Closing += (_, e) =>
        {
            if (!AllowClose)
            {
                e.Cancel = true;
            }
        };
    }

    public bool AllowClose { get; set; }

    public void SetStatus(string status, string? detail = null)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyStatus();
        }
        else
        {
            // Post queues the change without waiting, so the text may update after this method
            // returns.
            Dispatcher.UIThread.Post(ApplyStatus);
        }

        void ApplyStatus()
        {
            _statusText.Text = status;
            _detailText.Text = detail ?? "";
        }
    }

    public void SetDownloadProgress(int percent)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyProgress();
        }
        else
        {
            Dispatcher.UIThread.Post(ApplyProgress);
        }

        void ApplyProgress()
        {
            _progressBar.IsIndeterminate = false;
            // Only the bar is clamped and the text shows the raw number, so 150 shows a full bar
            // with the text 150%.
            _progressBar.Value = Math.Clamp(percent, 0, 100);
            _detailText.Text = $"{percent}%";
        }
    }

    public void SetIndeterminate(string status, string? detail = null)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyIndeterminate();
        }
        else
        {
            Dispatcher.UIThread.Post(ApplyIndeterminate);
        }

        void ApplyIndeterminate()
        {
            _statusText.Text = status;
            _detailText.Text = detail ?? "";
            _progressBar.IsIndeterminate = true;
        }
    }

    public static async Task RunAsync(Window owner, string initialStatus, Func<UpdateProgressDialog, Task> work)
    {
        var dialog = new UpdateProgressDialog();
        dialog.SetIndeterminate(initialStatus);

        var showTask = dialog.ShowDialog(owner);
        // Awaiting an empty job at Background priority lets higher-priority dispatcher work, such
        // as laying out the new dialog, run before the work starts.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

        try
        {
            await work(dialog);
        }
        finally
        {
            dialog.AllowClose = true;
            dialog.Close();
            try
            {
                // Waiting for the ShowDialog task means RunAsync returns only after the dialog has
                // finished closing.
                await showTask;
            }
            catch
            {
                // Ignore when owner window is already shutting down.
            }
        }
    }
}
