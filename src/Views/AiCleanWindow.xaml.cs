using System.Linq;
using System.Windows;
using SelreLor.Desktop.ViewModels;

namespace SelreLor.Desktop.Views;

/// <summary>
/// Window for an AI clean pass, owned by the main window
/// (same pattern as <see cref="AddressBookWindow"/>/<see cref="AiProviderSettingsWindow"/>).
/// </summary>
public partial class AiCleanWindow : Window
{
    public AiCleanWindow(int? currentMailboxId)
    {
        InitializeComponent();
        // The mailbox id, which may be null, is handed to the view model unchanged.
        DataContext = new AiCleanViewModel(currentMailboxId);
        // Owner is null if no MainWindow is open.
        Owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
    }
}
