/*
 * Hosts the message editor for a ComposeViewModel: the window pushes HTML into the editor when the
 * view model asks, reads it back for autosave, close and send, and forwards button clicks to the
 * view model. A 15-second timer and the Closing handler both save the editor's HTML as a draft,
 * while the _sent flag, set from the view model's Sent event, stops the close-time save. Sending
 * can wait out an undo countdown that a CancellationTokenSource ends early. Recipient boxes share
 * one suggestion popup whose list merges cached contacts with server search results for the token
 * under the caret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelreLor.Desktop.Services;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.ViewModels;
using System.Threading;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using Microsoft.Extensions.DependencyInjection;

namespace SelreLor.Desktop.Views;

public partial class ComposeWindow : Window
{
    /// <summary>
    /// Also the DataContext; its Sent, SeedBody and RequestInsertHtml events drive the editor
    /// content and closing.
    /// </summary>
    private readonly ComposeViewModel _vm;
    private readonly System.Windows.Threading.DispatcherTimer _autosave;
    /// <summary>
    /// Set only by the Sent handler; once true, the Closing handler lets the window close without
    /// saving a draft.
    /// </summary>
    private bool _sent;
    /// <summary>
    /// Lets the second Close call issued by the Closing handler go through instead of cancelling
    /// and saving again.
    /// </summary>
    private bool _draftSavedOnClose;
    /// <summary>
    /// Replaced at each countdown start; null until the first one, which is why Undo_Click uses a
    /// null-conditional call.
    /// </summary>
    private CancellationTokenSource _undoCts;
    /// <summary>
    /// Resolved from the app's service provider when the window is constructed; GetRequiredService
    /// throws if the type is not registered.
    /// </summary>
    private readonly CacheStore _cache = App.Services.GetRequiredService<CacheStore>();
    private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();

    public ComposeWindow(ComposeViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        // Dispatcher.Invoke runs the handler on the window's thread whichever thread raises the
        // event.
        _vm.Sent += () => Dispatcher.Invoke(() =>
        {
            _sent = true;
            // Setting _sent and stopping the timer before Close makes the Closing handler skip the
            // draft save.
            _autosave.Stop();
            Close();
        });

        _vm.SeedBody += html => Dispatcher.Invoke(() => Editor.SetHtml(html));
        // The view model's loads may have raised SeedBody before this window subscribed.
        Editor.SetHtml(_vm.InitialBodyHtml);
        // Prepends the requested HTML to what the editor holds: current "<p>b</p>" plus request
        // "<p>a</p>" gives "<p>a</p><p>b</p>". InvokeAsync is used because reading the editor is
        // awaited.
        _vm.RequestInsertHtml += html => Dispatcher.InvokeAsync(async () =>
        {
            var current = await Editor.GetHtmlAsync();
            Editor.SetHtml(html + current);
        });

        // Drag-and-drop attachments.
        AllowDrop = true;
        Drop += OnDrop;

        // Every 15 seconds while the window is open, each tick reads the editor and saves it as a
        // draft.
        _autosave = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _autosave.Tick += async (_, _) => await _vm.SaveDraftAsync(await Editor.GetHtmlAsync());
        _autosave.Start();

        Closing += async (_, e) =>
        {
            _autosave.Stop();
            // A draft is saved on close only when the message was not sent. The first close is held
            // back until the editor is read and the draft saved, then the window closes again.
            if (!_sent && !_draftSavedOnClose)
            {
                // Cancel has to be set before the first await, because the Closing event reads
                // e.Cancel as soon as the handler yields.
                e.Cancel = true;
                await _vm.SaveDraftAsync(await Editor.GetHtmlAsync());
                _draftSavedOnClose = true;
                // Closes again; with the flag now set, the handler only stops the timer and the
                // close proceeds.
                Close();
            }
        };
    }

    /// <summary>
    /// Opens a multi-select file picker; cancelling the dialog adds nothing.
    /// </summary>
    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "Attach files" };
        if (dlg.ShowDialog() == true)
        {
            _vm.AddAttachments(dlg.FileNames);
        }
    }

    /// <summary>
    /// Only file-list drops are taken; any other dragged data is ignored.
    /// </summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            _vm.AddAttachments(files);
        }
    }

    private void RemoveAttachment_Click(object sender, RoutedEventArgs e)
    {
        // Each attachment row's remove button carries its AttachmentItem in Tag.
        if (sender is FrameworkElement fe && fe.Tag is AttachmentItem item)
        {
            _vm.RemoveAttachment(item);
        }
    }

    /// <summary>
    /// The editor HTML is copied into Body before the countdown, so edits made while it runs are
    /// not sent. With UndoSendSeconds 5 the bar shows 5s, 4s, 3s, 2s, 1s, one second apart, then
    /// sends.
    /// </summary>
    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        SendButton.IsEnabled = false;
        _vm.Body = await Editor.GetHtmlAsync();

        var settings = App.Services.GetRequiredService<SettingsStore>().Current;
        if (settings.UndoSendEnabled && settings.UndoSendSeconds > 0)
        {
            _undoCts = new CancellationTokenSource();
            UndoBar.Visibility = Visibility.Visible;
            try
            {
                for (int s = settings.UndoSendSeconds; s > 0; s--)
                {
                    UndoText.Text = $"Sending in {s}s…";
                    await Task.Delay(1000, _undoCts.Token);
                }
            }
            catch (TaskCanceledException)
            {
                // Undo cancels the pending Delay, which throws here; the bar is hidden, Send
                // re-enabled and nothing sent.
                UndoBar.Visibility = Visibility.Collapsed;
                SendButton.IsEnabled = true;
                return;
            }
            UndoBar.Visibility = Visibility.Collapsed;
        }

        // Send is re-enabled only after SendAsync returns.
        await _vm.SendAsync();
        SendButton.IsEnabled = true;
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        _undoCts?.Cancel();
    }

    /// <summary>
    /// The AI handlers below only forward to the view model; the Generate ones are async void so
    /// the click returns while generation is awaited.
    /// </summary>
    private void ToggleAiCompose_Click(object sender, RoutedEventArgs e)
    {
        _vm.ToggleAiCompose();
    }

    private void ToggleAiReply_Click(object sender, RoutedEventArgs e)
    {
        _vm.ToggleAiReply();
    }

    private async void GenerateAiCompose_Click(object sender, RoutedEventArgs e)
    {
        await _vm.GenerateAiComposeAsync();
    }

    private async void GenerateAiReply_Click(object sender, RoutedEventArgs e)
    {
        await _vm.GenerateAiReplyAsync();
    }

    private void UseAiCompose_Click(object sender, RoutedEventArgs e)
    {
        _vm.UseAiComposeResult();
    }

    private void UseAiReply_Click(object sender, RoutedEventArgs e)
    {
        _vm.UseAiReplyResult();
    }

    // ---------------------------------------------------------------
    // Recipient autocomplete from cached and server-side contacts:
    // typing replaces only the token being edited (the semicolon- or
    // comma-separated segment under the caret), pressing Down from the
    // field jumps into the list, Enter accepts the highlighted address.
    // ---------------------------------------------------------------
    private TextBox _activeBox;

    private async void Recipient_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox box) return;
        _activeBox = box;
        var token = CurrentToken(box.Text, box.CaretIndex);
        if (token.Length < 2)
        {
            SuggestPopup.IsOpen = false;
            return;
        }

        // Cached contacts first, then live server results not already listed.
        var matches = await _cache.GetContactsAsync(token, 8);
        // A failing server search is swallowed, leaving only the cached matches.
        try
        {
            var liveContacts = await _api.SearchContactsAsync(token);
            if (liveContacts is { Count: > 0 })
            {
                var seen = new HashSet<string>(matches.Select(m => m.Address), StringComparer.OrdinalIgnoreCase);
                foreach (var c in liveContacts)
                {
                    if (seen.Add(c.Email))
                    {
                        matches.Add(new CachedContact { Address = c.Email, Name = c.DisplayName });
                    }
                }
            }
        }
        catch { }
        // A later keystroke runs its own search, so the results for an older token or field are dropped.
        if (box != _activeBox || CurrentToken(box.Text, box.CaretIndex) != token) return;

        // No matches from either source hides the popup.
        if (matches.Count == 0)
        {
            SuggestPopup.IsOpen = false;
            return;
        }

        // No row is highlighted until Down is pressed; the popup is anchored to the active box and
        // matched to its width.
        SuggestList.ItemsSource = matches;
        SuggestList.SelectedIndex = -1;
        SuggestPopup.PlacementTarget = box;
        SuggestPopup.Width = box.ActualWidth;
        SuggestPopup.IsOpen = true;
    }

    /// <summary>
    /// Acts only while the popup is open: Down moves focus into the list on its first row, Enter
    /// accepts the highlighted row or else the first, Escape closes the popup.
    /// </summary>
    private void Recipient_KeyDown(object sender, KeyEventArgs e)
    {
        if (!SuggestPopup.IsOpen) return;
        if (e.Key == Key.Down)
        {
            SuggestList.SelectedIndex = 0;
            SuggestList.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && SuggestList.Items.Count > 0)
        {
            AcceptSuggestion(SuggestList.SelectedItem ?? SuggestList.Items[0]);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            SuggestPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Enter here accepts only when a row is selected; Escape closes the popup and returns focus to
    /// the recipient box.
    /// </summary>
    private void Suggest_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (SuggestList.SelectedItem is not null)
            {
                AcceptSuggestion(SuggestList.SelectedItem);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Escape)
        {
            SuggestPopup.IsOpen = false;
            _activeBox?.Focus();
        }
    }

    /// <summary>
    /// A click accepts whatever row the click selected.
    /// </summary>
    private void Suggest_Click(object sender, MouseButtonEventArgs e)
    {
        if (SuggestList.SelectedItem is not null)
        {
            AcceptSuggestion(SuggestList.SelectedItem);
        }
    }

    private void AcceptSuggestion(object item)
    {
        if (_activeBox is null || item is not CachedContact contact) return;
        var text = _activeBox.Text;
        var caret = _activeBox.CaretIndex;
        var tokenStart = LastSeparator(text, caret) + 1;
        var before = text[..tokenStart].TrimEnd();
        var prefix = string.IsNullOrEmpty(before) ? "" : before + " ";
        var after = text[caret..].TrimStart();
        _activeBox.Text = $"{prefix}{contact.Address}; {after}";
        _activeBox.CaretIndex = (prefix + contact.Address + "; ").Length;
        SuggestPopup.IsOpen = false;
        _activeBox.Focus();
    }

    /// <summary>
    /// Text between the last separator before the caret and the caret, trimmed; with no separator
    /// it starts at index 0.
    /// </summary>
    private static string CurrentToken(string text, int caret)
    {
        var start = LastSeparator(text, caret) + 1;
        return text[start..caret].Trim();
    }

    /// <summary>
    /// Index of the last ';' or ',' before the caret, or -1 when there is none; the loop also stops
    /// at the text's end.
    /// </summary>
    private static int LastSeparator(string text, int caret)
    {
        var result = -1;
        for (int i = 0; i < caret && i < text.Length; i++)
        {
            if (text[i] == ';' || text[i] == ',') result = i;
        }
        return result;
    }
}
