using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SelreLor.Desktop.ViewModels;

namespace SelreLor.Desktop.Views;

/// <summary>
/// Same ownership pattern as <see cref="AddressBookWindow"/>: the window is owned by MainWindow.
/// </summary>
public partial class AiProviderSettingsWindow : Window
{
    public AiProviderSettingsWindow()
    {
        InitializeComponent();
        DataContext = new AiProviderSettingsViewModel();
        Owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
    }

    // PasswordBox.Password isn't a DependencyProperty (can't be TwoWay-bound in XAML); this is
    // the documented workaround — push the value back into the view model by hand, row by row.
    private void ApiKeyBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Each row's PasswordBox shares that row's DataContext, so the key is written to that row
        // only; any other DataContext is ignored.
        if (sender is PasswordBox box && box.DataContext is AiProviderRowViewModel row)
            row.ApiKey = box.Password;
    }
}
