/*
 * Drives a dashboard of per-mailbox cards and a follow-up list, both fetched through the API
 * client. LoadAsync is the single refresh path: it replaces both collections, raises change
 * notices for the summed totals and reports failures through Status. Each follow-up command makes
 * one API call. On an ApiException it shows the message and stops; otherwise it reloads everything
 * so the view matches the server. ShowingDone is shared state that decides which follow-ups
 * LoadAsync requests.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;
using SelreLor.Desktop.Views;

namespace SelreLor.Desktop.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();
    public ObservableCollection<MailboxCardDto> Cards { get; } = new();
    public ObservableCollection<FollowUpDto> FollowUps { get; } = new();

    [ObservableProperty] private bool busy;
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool showingDone;

    /// <summary>
    /// These totals are computed on each read, and refilling Cards does not notify them, so
    /// LoadAsync raises their notifications by hand after the refill.
    /// </summary>
    public int TotalUnread => Cards.Sum(c => c.UnreadCount);
    public int TotalOpen => Cards.Sum(c => c.TasksOpen);
    public int TotalDueToday => Cards.Sum(c => c.TasksDueToday);

    public async Task LoadAsync()
    {
        Busy = true;
        Status = "";
        try
        {
            // A null response counts as an empty list, so the collection is cleared rather than
            // left with stale cards.
            var cards = await _api.GetDashboardAsync() ?? new();
            Cards.Clear();
            foreach (var c in cards) Cards.Add(c);

            // This request comes after the cards are replaced, so if it throws, the new cards stay
            // while the follow-up list keeps its previous items.
            var followUps = await _api.GetFollowUpsAsync(ShowingDone) ?? new();
            FollowUps.Clear();
            foreach (var f in followUps) FollowUps.Add(f);

            OnPropertyChanged(nameof(TotalUnread));
            OnPropertyChanged(nameof(TotalOpen));
            OnPropertyChanged(nameof(TotalDueToday));

            // Status was cleared at the start, so a successful load that returns cards leaves it
            // empty.
            if (Cards.Count == 0) Status = "No mailboxes are assigned to your account yet.";
        }
        catch (ApiException ex) { Status = ex.Message; }
        catch (Exception ex) { Status = ex.Message; }
        finally { Busy = false; }
    }

    /// <summary>
    /// The filter is flipped before the reload so that LoadAsync requests the other set of
    /// follow-ups.
    /// </summary>
    [RelayCommand]
    private async Task ToggleDone() { ShowingDone = !ShowingDone; await LoadAsync(); }

    [RelayCommand]
    private async Task Complete(FollowUpDto item)
    {
        if (item == null) return;
        try { await _api.CompleteDueAsync(item.Id); }
        catch (ApiException ex) { Status = ex.Message; return; }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task Reopen(FollowUpDto item)
    {
        if (item == null) return;
        try { await _api.ReopenDueAsync(item.Id); }
        catch (ApiException ex) { Status = ex.Message; return; }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task EditNote(FollowUpDto item)
    {
        if (item == null) return;
        // A null subject or note is shown as empty text, and the note is sent only when the dialog
        // returns true, so cancelling or closing changes nothing.
        var win = new NoteWindow(item.Subject ?? "", item.Note ?? "");
        if (win.ShowDialog() != true) return;
        try { await _api.SetDueNoteAsync(item.Id, win.Note); }
        catch (ApiException ex) { Status = ex.Message; return; }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task Remove(FollowUpDto item)
    {
        if (item == null) return;
        // Setting the due value to null is how a follow-up leaves the list here.
        try { await _api.SetDueAsync(item.Id, null); }
        catch (ApiException ex) { Status = ex.Message; return; }
        await LoadAsync();
    }
}
