/*
 * Hosts the signature editor: the view model pushes HTML into the editor control through its
 * LoadEditor event, and Save reads the editor's HTML back and hands it to the view model to store.
 */
using System.Linq;
using System.Windows;
using SelreLor.Desktop.Controls;
using SelreLor.Desktop.ViewModels;

namespace SelreLor.Desktop.Views;

public partial class SignaturesWindow : Window
{
    private readonly SignaturesViewModel _vm = new();

    public SignaturesWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        // Dispatcher.Invoke runs the update on the window's thread, whichever thread raises the
        // event.
        _vm.LoadEditor += html => Dispatcher.Invoke(() => Editor.SetHtml(html));
        // The owner is the first open MainWindow, or null if none is open.
        Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var html = await Editor.GetHtmlAsync();
        await _vm.SaveAsync(html);
    }
}
