/*
 * Shows a window while a transfer runs and routes TransferProgress reports into its text and
 * progress bar. Closing the window before Dispose calls the cancel callback. Dispose sets
 * _completed first, so its own Close does not cancel and any later reports are ignored.
 */
using Buffer.Transfer; using System.Windows; using System.Windows.Controls;

namespace Buffer.App;

public sealed class UiOperationProgress : System.IDisposable
{
    private readonly Window _window;
    private bool _completed;
    public System.IProgress<TransferProgress> Progress { get; }

    public UiOperationProgress(Window window, TextBlock text, ProgressBar bar, System.Action cancel)
    {
        _window = window;
        _window.Closed += (_, _) => { if (!_completed) cancel(); };
        Progress = new System.Progress<TransferProgress>(value =>
        {
            if (_completed) return;
            // The "verify" stage gets its own message; every other stage shows completed and total
            // item counts.
            text.Text = value.Stage == "verify" ? "Проверка завершённого файла…" : $"Запись: {value.CompletedItems} из {value.TotalItems}";
            // A total of zero or less makes the bar indeterminate. For example, 3 of 12 gives 25.
            bar.IsIndeterminate = value.TotalItems <= 0; if (value.TotalItems > 0) bar.Value = 100.0 * value.CompletedItems / value.TotalItems;
        });
        _window.Show();
    }

    public void Dispose()
    {
        _completed = true;
        _window.Close();
    }
}
