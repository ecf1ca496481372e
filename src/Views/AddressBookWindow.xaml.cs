/*
 * Opens an address book window bound to a new AddressBookViewModel and owned by the first open
 * MainWindow, if any.
 */
using System.Linq;
using System.Windows;
using SelreLor.Desktop.ViewModels;

namespace SelreLor.Desktop.Views;

public partial class AddressBookWindow : Window
{
    public AddressBookWindow()
    {
        InitializeComponent();
        DataContext = new AddressBookViewModel();
        // Owned by the main window.
        Owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
    }
}
