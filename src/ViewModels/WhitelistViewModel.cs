/*
 * Lets the user view and edit one mailbox's whitelist through the API client. The constructor
 * starts a load without awaiting it. Each command calls the API and then reloads the whole list
 * from the preferences endpoint instead of changing Entries locally. Authentication errors send
 * the app back to sign-in, and other API failures are shown in Status. With no mailbox id, the
 * commands return early and loading only sets a prompt.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.ViewModels;

/// <summary>
/// Whitelist management — add a sender address or domain, star one or remove one.
/// </summary>
public partial class WhitelistViewModel : ObservableObject
{
    private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();
    private readonly int? _mailboxId;

    public ObservableCollection<FilterEntryDto> Entries { get; } = new();

    [ObservableProperty] private string newValue = "";
    [ObservableProperty] private bool newIsDomain;
    [ObservableProperty] private string status;
    [ObservableProperty] private bool busy;

    public WhitelistViewModel(int? mailboxId)
    {
        _mailboxId = mailboxId;
        // The constructor cannot await, so LoadAsync handles its own errors and reports them
        // through Status.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_mailboxId is not int mailboxId) { Status = "Select a mailbox first."; return; }
        // Cleared before the request, so a failed load leaves an empty list rather than stale
        // entries.
        Entries.Clear();
        try
        {
            var prefs = await _api.GetPreferencesAsync(mailboxId);
            // A null preferences result or a null Whitelist gives an empty list.
            foreach (var e in prefs?.Whitelist ?? new List<FilterEntryDto>()) Entries.Add(e);
        }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); }
        catch { Status = "Couldn't load the whitelist — check your connection."; }
    }

    [RelayCommand]
    private async Task Add()
    {
        if (_mailboxId is not int mailboxId || string.IsNullOrWhiteSpace(NewValue)) return;
        Busy = true;
        try
        {
            // The guard above keeps a blank value from getting here. The value is trimmed before
            // it is sent.
            await _api.AddFilterAsync(mailboxId, "whitelist", NewIsDomain ? EntryType.Domain : EntryType.Email, NewValue.Trim());
            NewValue = "";
            NewIsDomain = false;
            await LoadAsync();
        }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); }
        catch (ApiException ex) { Status = ex.Message; }
        finally
        {
            // Busy is cleared whether the add succeeded or threw.
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleStar(FilterEntryDto? entry)
    {
        if (_mailboxId is not int mailboxId || entry is null) return;
        try
        {
            await _api.ToggleWhitelistStarAsync(mailboxId, entry.Id);
        }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); return; }
        catch (ApiException ex) { Status = ex.Message; return; }
        // Reached only on success, because each catch returns, so a failed toggle keeps the
        // current list on screen.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task Remove(FilterEntryDto? entry)
    {
        if (_mailboxId is not int mailboxId || entry is null) return;
        try
        {
            await _api.RemoveFilterAsync(mailboxId, "whitelist", entry.Id);
        }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); return; }
        catch (ApiException ex) { Status = ex.Message; return; }
        await LoadAsync();
    }
}
