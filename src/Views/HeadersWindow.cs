/*
 * Builds its whole layout in code: a DockPanel with a hint docked on top, Copy and Close buttons
 * docked at the bottom, and a read-only monospace text box filling the rest. Theme brushes and
 * button styles are looked up by resource key, with fixed brushes as fallbacks when a brush key is
 * missing. Copy puts the displayed text on the clipboard, and blank headers are replaced by an
 * explanatory message before display.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelreLor.Desktop.Views;

/// <summary>
/// Shows an email's raw headers read-only, with a button to copy them.
/// </summary>
public class HeadersWindow : Window
{
    public HeadersWindow(string subject, string rawHeaders)
    {
        Title = $"Message headers — {subject}";
        Width = 780;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // TryFindResource gives null for a missing key and "as" gives null for a non-brush value,
        // so either falls back to white.
        Background = Application.Current.TryFindResource("Bg") as System.Windows.Media.Brush
                     ?? System.Windows.Media.Brushes.White;

        var panel = new DockPanel { Margin = new Thickness(14) };
        var hint = new TextBlock
        {
            Text = "Read the Received: lines bottom-up — the lowest one is the server that actually sent this message. Return-Path is the real bounce address; Authentication-Results shows the SPF/DKIM/DMARC verdicts.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        hint.Foreground = Application.Current.TryFindResource("Muted") as System.Windows.Media.Brush
                          ?? System.Windows.Media.Brushes.Gray;
        DockPanel.SetDock(hint, Dock.Top);
        panel.Children.Add(hint);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // A missing style key leaves Style null, so the button keeps its default look.
        var copy = new Button { Content = "Copy all", Style = Application.Current.TryFindResource("GhostButton") as Style,
            Padding = new Thickness(12, 6, 12, 6) };
        var closeBtn = new Button { Content = new TextBlock { Text = "Close", Foreground = System.Windows.Media.Brushes.White },
            Style = Application.Current.TryFindResource("PrimaryButton") as Style, Width = 90, Margin = new Thickness(8, 0, 0, 0) };
        // IsCancel makes Escape press this button, closing the window.
        closeBtn.IsCancel = true;
        buttons.Children.Add(copy);
        buttons.Children.Add(closeBtn);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);

        // Null, empty or whitespace-only headers are replaced by a notice, and Copy then copies
        // that notice too.
        var text = string.IsNullOrWhiteSpace(rawHeaders)
            ? "Headers weren't captured for this message — it was received before header storage was added.\r\nNew mail stores its full headers automatically."
            : rawHeaders;
        var box = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            AcceptsReturn = true
        };
        // Added last so the DockPanel gives it the space the docked hint and buttons leave.
        panel.Children.Add(box);

        // Clipboard.SetText can throw when another process holds the clipboard; the error is
        // ignored and nothing is copied.
        copy.Click += (_, _) => { try { Clipboard.SetText(text); } catch { } };
        closeBtn.Click += (_, _) => Close();

        Content = panel;
    }
}
