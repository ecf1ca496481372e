/*
 * Progress window for an update download; both setters go through Dispatcher.Invoke, so callers on
 * any thread can use them.
 */
using System;
using System.Windows;

namespace SelreLor.Desktop.Views;

public partial class UpdateProgressWindow : Window
{
    public UpdateProgressWindow()
    {
        InitializeComponent();
    }

    public void SetDownloadProgress(double fraction)
    {
        Dispatcher.Invoke(() =>
        {
            // A fraction of zero or below switches the bar to indeterminate.
            if (fraction <= 0)
            {
                Progress.IsIndeterminate = true;
            }
            else
            {
                Progress.IsIndeterminate = false;
                // The fraction is converted to a percentage and capped: 0.42 gives 42, and 1.3
                // gives 100.
                Progress.Value = Math.Min(100, fraction * 100);
            }
        });
    }

    public void SetStatus(string text) => Dispatcher.Invoke(() => StatusText.Text = text);
}
