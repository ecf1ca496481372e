/*
 * Lists devices from ApiClient when the window loads. Revoke asks for confirmation, calls
 * RevokeDeviceAsync with the row's Tag id and reloads the list; failures from either call are
 * swallowed, leaving the list as it was.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SelreLor.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace SelreLor.Desktop.Views;

public partial class DevicesWindow : Window
{
    private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();

    public DevicesWindow()
    {
        InitializeComponent();
        Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // On failure the list keeps its previous items, which is empty on the first load.
        try { DevList.ItemsSource = await _api.GetDevicesAsync(); } catch { }
    }

    private async void Revoke_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is int id)
        {
            // Any answer but Yes leaves the device untouched.
            if (MessageBox.Show("Sign this device out?", "Revoke device",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // The list is reloaded only when the revoke call succeeds.
                await _api.RevokeDeviceAsync(id);
                await LoadAsync();
            }
            catch { }
        }
    }
}
