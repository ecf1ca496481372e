/*
 * Window for temporary email settings that binds to a fresh view model and is owned by the main
 * window when one is open.
 */
using System.Linq;
using System.Windows;
using SelreLor.Desktop.ViewModels;

namespace SelreLor.Desktop.Views;

public partial class TemporaryEmailSettingsWindow : Window
{
    public TemporaryEmailSettingsWindow()
    {
        InitializeComponent();
        DataContext = new TemporaryEmailSettingsViewModel();
        Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
    }
}
