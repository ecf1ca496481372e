using System.Windows.Forms;

namespace SelreLor.Desktop.Services;

/// <summary>The icon in the system tray: open or exit the app, the unread count, and new-mail notices.</summary>
public sealed class TrayService : IDisposable
{
    private const string AppName = "SelreLor Mail";
    private readonly NotifyIcon _icon;
    private Action? _noticeClicked;

    public TrayService()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => App.Current.ShowMain());
        menu.Items.Add("Exit", null, (_, _) => App.Current.ExitApp());
        _icon = new NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = AppName, ContextMenuStrip = menu };
        _icon.DoubleClick += (_, _) => App.Current.ShowMain();
        _icon.BalloonTipClicked += (_, _) =>
        {
            App.Current.ShowMain();
            _noticeClicked?.Invoke();
        };
    }

    public void Show() => _icon.Visible = true;
    public void Hide() => _icon.Visible = false;

    public void SetUnread(int count) => _icon.Text = count > 0 ? $"{AppName} — {count} unread" : AppName;

    /// <summary>Shows a notice; <paramref name="clicked"/> runs when the user clicks it.</summary>
    public void Notify(string title, string text, Action? clicked)
    {
        _noticeClicked = clicked;
        _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
