/*
 * Code-behind for the main mail window. It sets a MainViewModel as DataContext, hosts the WebView2
 * reader that shows HTML raised by the view model, and turns list selections, keys, menus and
 * drags into bulk or move calls on that view model. HTML that arrives before the reader is ready
 * is held in _pendingHtml and shown once OnLoaded sets _webReady. Closing either hides the window
 * to the tray or exits the app, unless ForceClose has set _reallyExit first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using SelreLor.Desktop.Services;
using SelreLor.Desktop.ViewModels;

namespace SelreLor.Desktop;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private bool _webReady;
    /// <summary>
    /// Holds only the latest HTML; if two renders arrive before the reader is ready, the earlier
    /// one is overwritten and never shown.
    /// </summary>
    private string? _pendingHtml;
    /// <summary>
    /// Set only by ForceClose, so that OnClosing lets the close finish without hiding the window or
    /// queuing ExitApp.
    /// </summary>
    private bool _reallyExit;

    public MainWindow()
    {
        InitializeComponent();
        if (AppPaths.ProfileName != null) Title = "SelreLor Mail — " + AppPaths.ProfileName;
        _vm = new MainViewModel();
        DataContext = _vm;
        _vm.RenderHtml += OnRenderHtml;
        // Regrouping runs on every change of GroupByConversation; other property changes are
        // ignored here.
        _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.GroupByConversation)) ApplyGrouping(); };
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // If any step of reader setup throws, the error is logged and _webReady stays false,
            // so later HTML only accumulates in _pendingHtml.
            var env = await WebView2Env.GetEnvironmentAsync();
            await Reader.EnsureCoreWebView2Async(env);
            Reader.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            Reader.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Pin the page to light mode, independent of the app theme.
            Reader.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;
            // Popups are never created inside the WebView; the link is handed to the system instead.
            Reader.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;                      // never create scriptable popup frames
                TryOpen(args.Uri);
            };
            // Same reasoning for in-document navigation targets.
            Reader.CoreWebView2.NavigationStarting += (_, args) =>
            {
                // Only http and https targets are cancelled and handed to TryOpen; navigations
                // with any other scheme proceed inside the reader.
                if (args.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || args.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    args.Cancel = true;
                    TryOpen(args.Uri);
                }
            };
            // This is set only after both handlers are attached, so even the first
            // NavigateToString runs with link handling in place.
            _webReady = true;
            ApplyReaderTheme();
            if (_pendingHtml != null)
            {
                Reader.NavigateToString(_pendingHtml);
                _pendingHtml = null;
            }
        }
        catch (Exception ex)
        {
            App.LogError("MainWindow.Reader.Init", ex);
        }

        // Onboarding runs whether or not the reader set up, and any exception it throws is
        // swallowed.
        try { Views.Onboarding.ShowIfFirstRun(this); } catch { }
    }

    private void OnRenderHtml(string html)
    {
        // The event may be raised off the UI thread, so the work is marshalled to the dispatcher;
        // Invoke blocks the caller until it is done.
        Dispatcher.Invoke(() =>
        {
            if (_webReady) Reader.NavigateToString(html);
            else _pendingHtml = html;
        });
    }

    /// <summary>Match the reader's default background to the app theme.</summary>
    public void ApplyReaderTheme()
    {
        var settings = App.Services.GetRequiredService<SettingsStore>();
        var windowDark = settings.Current.DarkMode;
        // Before initialisation CoreWebView2 is null and the background is skipped; OnLoaded calls
        // this method again once the reader is ready.
        if (Reader.CoreWebView2 != null)
            Reader.DefaultBackgroundColor = windowDark ? System.Drawing.Color.FromArgb(18, 21, 28) : System.Drawing.Color.White;
        _vm.RefreshReadingPaneTheme();
    }

    /// <summary>Open an http(s) link in the default browser; silently ignore anything else.</summary>
    internal static void TryOpen(string uri)
    {
        if (uri == null
            || !(uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                 || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); } catch { }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try { Reader.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser); } catch { }
    }

    private async void SavePdf_Click(object sender, RoutedEventArgs e)
    {
        if (Reader.CoreWebView2 == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "PDF|*.pdf", FileName = "message.pdf", Title = "Save message as PDF" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The saved PDF is opened with its shell handler only when PrintToPdfAsync reports
            // success; exceptions are shown in a message box instead.
            var ok = await Reader.CoreWebView2.PrintToPdfAsync(dlg.FileName, null);
            if (ok) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Couldn't save PDF: " + ex.Message);
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        var settings = App.Services.GetRequiredService<SettingsStore>();
        if (settings.Current.MinimizeToTray && !_reallyExit)
        {
            e.Cancel = true;
            Hide();
        }
        // With the tray setting off, closing the window ends the app once this close is done.
        else if (!_reallyExit) Dispatcher.InvokeAsync(App.Current.ExitApp);
    }

    private void ApplyGrouping()
    {
        // Grouping is set on the default view, which is shared by every binding to _vm.Messages,
        // not on a private copy.
        var view = CollectionViewSource.GetDefaultView(_vm.Messages);
        if (view == null) return;
        view.GroupDescriptions.Clear();
        if (_vm.GroupByConversation)
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(MessageRow.ThreadKey)));
    }

    // ----- bulk selection + client-side drag -----
    private List<int> SelectedIds() => MessageList.SelectedItems.OfType<MessageRow>().Where(r => !r.IsOutgoing && !r.IsDraft).Select(r => r.Id).ToList();

    /// <summary>
    /// All bulk actions pass only incoming ids, so outgoing and draft rows in the selection are
    /// ignored and the list may be empty.
    /// </summary>
    private async void Ctx_MarkRead(object s, RoutedEventArgs e) => await _vm.BulkAsync(SelectedIds(), "read");
    private async void Ctx_MarkUnread(object s, RoutedEventArgs e) => await _vm.BulkAsync(SelectedIds(), "unread");
    private async void Ctx_Flag(object s, RoutedEventArgs e) => await _vm.BulkAsync(SelectedIds(), "flag");
    private async void Ctx_Spam(object s, RoutedEventArgs e) => await _vm.BulkAsync(SelectedIds(), "spam");
    private async void Ctx_Delete(object s, RoutedEventArgs e) => await _vm.BulkAsync(SelectedIds(), "delete");
    private async void Ctx_Block(object s, RoutedEventArgs e)
    {
        var ids = SelectedIds();
        if (ids.Count == 0) return;
        // The prompt appears only when at least one incoming message is selected; answering No
        // leaves everything unchanged.
        var ans = MessageBox.Show($"Block the sender(s) of {ids.Count} selected message(s)? Future mail from them will be deleted automatically — never filed anywhere.", "Block sender", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (ans != MessageBoxResult.Yes) return;
        await _vm.BulkAsync(ids, "block");
    }

    // Delete-key shortcut on the message list.
    private async void MessageList_KeyDown(object sender, KeyEventArgs e)
    {
        // Only the Delete key is marked handled, so other keys keep the list's default behaviour.
        if (e.Key == Key.Delete)
        {
            await _vm.BulkAsync(SelectedIds(), "delete");
            e.Handled = true;
        }
    }

    // Select-all header checkbox stays in sync with the message list's actual multi-selection.
    private bool _syncingSelectAll;
    private void MessageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedCount counts only incoming rows, but the checkbox compares all selected items.
        // For example, with 3 messages, one of them a draft, and all selected, SelectedCount is 2
        // and the box is checked.
        _vm.SelectedCount = SelectedIds().Count;
        // The flag is raised while IsChecked is set, so the Checked and Unchecked handlers don't
        // call SelectAll or UnselectAll back into the list.
        _syncingSelectAll = true;
        // An empty message list always leaves the box unchecked.
        SelectAllCheckBox.IsChecked = _vm.Messages.Count > 0 && MessageList.SelectedItems.Count == _vm.Messages.Count;
        _syncingSelectAll = false;
    }

    private void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (_syncingSelectAll) return;
        MessageList.SelectAll();
    }

    private void SelectAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_syncingSelectAll) return;
        MessageList.UnselectAll();
    }

    private void BulkCancel_Click(object sender, RoutedEventArgs e) => MessageList.UnselectAll();

    private async void BulkDelete_Click(object sender, RoutedEventArgs e) => await _vm.BulkAsync(SelectedIds(), "delete");

    private async void BulkMarkSpam_Click(object sender, RoutedEventArgs e) => await _vm.BulkAsync(SelectedIds(), "spam");

    private async void BulkRegisterSpamDelete_Click(object sender, RoutedEventArgs e) => await _vm.RegisterSpamAndDeleteAsync(SelectedIds());

    private async void BulkBlockSender_Click(object sender, RoutedEventArgs e)
    {
        var ids = SelectedIds();
        if (ids.Count == 0) return;
        var ans = MessageBox.Show($"Block the sender(s) of {ids.Count} selected message(s)? Future mail from them will be deleted automatically — never filed anywhere.", "Block sender", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (ans != MessageBoxResult.Yes) return;
        await _vm.BulkAsync(ids, "block");
    }

    private void BulkMove_Click(object sender, RoutedEventArgs e)
    {
        var ids = SelectedIds();
        if (ids.Count == 0) return;
        var menu = new ContextMenu { PlacementTarget = BulkMoveButton };
        var inbox = new MenuItem { Header = "Inbox" };
        // The ids are captured when the menu is built, and a null folder id moves the messages to
        // the Inbox.
        inbox.Click += async (_, __) => await _vm.MoveManyAsync(ids, null);
        menu.Items.Add(inbox);
        foreach (var folder in _vm.Folders)
        {
            var item = new MenuItem { Header = folder.DisplayName };
            // Copying the id into a per-iteration local gives each menu item's lambda its own
            // folder.
            var folderId = folder.Id;
            item.Click += async (_, __) => await _vm.MoveManyAsync(ids, folderId);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    // A folder picked in the "Move to folder" popup closes it; the button's command does the move.
    private void MoveToFolder_Click(object sender, RoutedEventArgs e) => MoveToggle.IsChecked = false;

    private System.Windows.Point _dragStart;
    private void MessageList_MouseDown(object sender, MouseButtonEventArgs e) => _dragStart = e.GetPosition(null);
    private void MessageList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(null);
        // A drag starts only after the pointer moves 8 units or more on either axis from the press
        // point. For example, from (100,100), a move to (105,107) is ignored, while (109,100)
        // starts a drag.
        if (Math.Abs(p.X - _dragStart.X) < 8 && Math.Abs(p.Y - _dragStart.Y) < 8) return;
        var ids = SelectedIds();
        if (ids.Count == 0) return;
        // The payload is an int[] under "ssMsgIds"; Folder_DragOver and Folder_Drop look for the
        // same key, and Folder_Drop expects the same type.
        try { DragDrop.DoDragDrop(MessageList, new DataObject("ssMsgIds", ids.ToArray()), DragDropEffects.Move); } catch { }
    }
    private void Folder_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent("ssMsgIds") ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }
    private async void Folder_Drop(object sender, DragEventArgs e)
    {
        // A drop counts only on an element whose DataContext is a FolderRow; drops anywhere else
        // are ignored.
        if (sender is not FrameworkElement fe || fe.DataContext is not FolderRow folder) return;
        if (e.Data.GetData("ssMsgIds") is not int[] ids || ids.Length == 0) return;
        await _vm.MoveManyAsync(ids, folder.Id);
    }

    // Closes the window for real, bypassing the close-to-tray behaviour.
    public void ForceClose()
    {
        _reallyExit = true;
        // The view model is detached before Close. With _reallyExit already true, OnClosing
        // neither cancels the close nor queues ExitApp.
        _vm.Detach();
        Close();
    }
}
