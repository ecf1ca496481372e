using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.Views;

/// <summary>A short welcome on the first run of a profile; remembered in OnboardingSeen.</summary>
public static class Onboarding
{
    public static void ShowIfFirstRun(Window owner)
    {
        var store = App.Services.GetRequiredService<SettingsStore>();
        if (store.Current.OnboardingSeen) return;
        MessageBox.Show(owner,
            "Welcome to SelreLor Mail.\n\n"
            + "• Your mailboxes and views are on the left; right-click or drag messages to act on several at once.\n"
            + "• Mail is kept on this PC, so it opens at once and works offline; sending while offline queues it in the Outbox.\n"
            + "• Closing the window keeps the app in the tray, where new-mail notices appear.\n"
            + "• Settings, the Dashboard and the User manual are under Tools, at the foot of the list on the left.",
            "Welcome", MessageBoxButton.OK, MessageBoxImage.Information);
        store.Current.OnboardingSeen = true;
        store.Save(store.Current);
    }
}
