/*
 * Shows a DashboardViewModel that loads when the window appears and again on Refresh. It is used
 * as a dialog: clicking a card stores that mailbox id and sets DialogResult true, which closes the
 * window and makes ShowDialog return true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SelreLor.Desktop.Services;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.ViewModels;

namespace SelreLor.Desktop.Views;

/// <summary>
/// Landing page: one card per mailbox; clicking a card picks that mailbox.
/// </summary>
public partial class DashboardWindow : Window
{
    /// <summary>
    /// Null until a card is clicked.
    /// </summary>
    public int? SelectedMailboxId { get; private set; }
    private readonly DashboardViewModel _vm = new();

    public DashboardWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        // The first open MainWindow, or null when none is open.
        Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        Loaded += async (_, _) => await _vm.LoadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await _vm.LoadAsync();

    private void Card_Click(object sender, RoutedEventArgs e)
    {
        // Clicks whose button Tag is not an int are ignored.
        if (sender is Button b && b.Tag is int id)
        {
            SelectedMailboxId = id;
            DialogResult = true;
        }
    }
}
