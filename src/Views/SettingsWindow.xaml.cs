using System.Windows;
using SelreLor.Desktop.ViewModels;

namespace SelreLor.Desktop.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        var vm = new SettingsViewModel();
        DataContext = vm;
        // Save raises Closed once the settings are stored.
        vm.Closed += Close;
    }

    // Nothing else in the app opens these two windows.
    private void Signatures_Click(object sender, RoutedEventArgs e) => new SignaturesWindow().ShowDialog();

    private void Devices_Click(object sender, RoutedEventArgs e) => new DevicesWindow().ShowDialog();
}
