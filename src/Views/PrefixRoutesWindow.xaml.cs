using System.Linq;
using System.Windows;
using SelreLor.Desktop.ViewModels;

namespace SelreLor.Desktop.Views;

public partial class PrefixRoutesWindow : Window
{
    public PrefixRoutesWindow()
    {
        InitializeComponent();
        DataContext = new PrefixRoutesViewModel();
        // Owned by the main window; stays null when no MainWindow is open.
        Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
    }
}
