/*
 * Window for the whitelist that passes the caller's mailbox id, which may be null, to its view
 * model and is owned by the main window when one is open.
 */
using System.Linq;
using System.Windows;
using SelreLor.Desktop.ViewModels;

namespace SelreLor.Desktop.Views;

public partial class WhitelistWindow : Window
{
    public WhitelistWindow(int? currentMailboxId)
    {
        InitializeComponent();
        DataContext = new WhitelistViewModel(currentMailboxId);
        Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
    }
}
