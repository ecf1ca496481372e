/*
 * Lists and edits header-prefix routes for one mailbox at a time. Mailboxes and folders come from
 * the local cache, while routes come from the API and are sorted by prefix text. Changing
 * SelectedMailbox reloads both lists through the toolkit's generated change hook. The Edit*
 * properties hold the state of a single form, which Save sends to the server before reloading.
 * Auth failures sign the user out; other API errors appear in Status.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.ViewModels;

/// <summary>
/// Folder Prefixes (User Guide §18) — routes keyed off a custom-header prefix value, e.g. an
/// X-Category value "Aware Training" → Training folder. Target folders are picked from
/// cached folders (§18.2 — create the folder first in the Folder Manager; no inline
/// creation here).
/// </summary>
public partial class PrefixRoutesViewModel : ObservableObject
{
    /// <summary>
    /// Both services are resolved from the app-wide container in field initializers, so
    /// App.Services must be built before this view model is constructed.
    /// </summary>
    private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();
    private readonly CacheStore _cache = App.Services.GetRequiredService<CacheStore>();

    public ObservableCollection<CachedMailbox> Mailboxes { get; } = [];
    public ObservableCollection<PrefixRouteDto> Prefixes { get; } = [];
    public ObservableCollection<CachedFolder> Folders { get; } = [];

    [ObservableProperty] private CachedMailbox? selectedMailbox;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private bool isEmpty;

    // Add/Edit form — null when adding (server insert), an id when editing.
    [ObservableProperty] private bool editing;
    [ObservableProperty] private int? editId;
    [ObservableProperty] private string editPrefixText = "";
    [ObservableProperty] private CachedFolder? editFolder;
    [ObservableProperty] private string? status;

    /// <summary>
    /// Count changes on Mailboxes don't raise this property, so InitAsync raises it by hand after
    /// filling the collection.
    /// </summary>
    public bool ShowMailboxPicker => Mailboxes.Count > 1;

    public PrefixRoutesViewModel()
    {
        // The constructor does not wait for loading; the collections fill in after the view has
        // bound to them.
        _ = InitAsync();
    }

    public async Task InitAsync()
    {
        Mailboxes.Clear();
        foreach (var m in await _cache.GetMailboxesAsync())
        {
            Mailboxes.Add(m);
        }
        var before = SelectedMailbox;
        SelectedMailbox = Mailboxes.FirstOrDefault();
        OnPropertyChanged(nameof(ShowMailboxPicker));
        // Setting the selection above reloads only when the value actually changes, so this call
        // runs the load only when it stays null or the same.
        if (SelectedMailbox == before) await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Closing the form here keeps an edit started under one mailbox from being saved against
        // another.
        Prefixes.Clear();
        Folders.Clear();
        Editing = false;
        if (SelectedMailbox is null)
        {
            IsEmpty = true;
            return;
        }

        Busy = true;
        try
        {
            foreach (var f in await _cache.GetFoldersAsync(SelectedMailbox.Id))
            {
                Folders.Add(f);
            }

            // A null response counts as no routes. OrderBy gives an alphabetical list, for example
            // "Aware Training" before "Billing".
            foreach (var p in (await _api.GetPrefixRoutesAsync(SelectedMailbox.Id)
                    ?? new List<PrefixRouteDto>())
                .OrderBy(p => p.PrefixText))
            {
                Prefixes.Add(p);
            }
            // This is set only after a successful fetch; if an ApiException is thrown, IsEmpty
            // keeps its earlier value.
            IsEmpty = Prefixes.Count == 0;
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            App.Current.SignOutToLogin();
        }
        catch (ApiException ex)
        {
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void Add()
    {
        EditId = null;
        EditPrefixText = "";
        // Defaults to the first cached folder, or null when none are cached, and Save rejects a
        // null folder.
        EditFolder = Folders.FirstOrDefault();
        Editing = true;
    }

    [RelayCommand]
    private void Edit(PrefixRouteDto? p)
    {
        if (p is null)
        {
            return;
        }
        EditId = p.Id;
        EditPrefixText = p.PrefixText;
        // Resolve to the exact cached-folder instance so the ComboBox selection takes.
        EditFolder = Folders.FirstOrDefault(f => f.Id == p.FolderId);
        Editing = true;
    }

    [RelayCommand]
    private void CancelEdit() => Editing = false;

    [RelayCommand]
    private async Task Save()
    {
        if (SelectedMailbox is null)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(EditPrefixText))
        {
            Status = "Enter a prefix.";
            return;
        }
        if (EditFolder is null)
        {
            Status = "Choose a folder — create one first if none exist.";
            return;
        }
        try
        {
            // The prefix is trimmed before sending, so "  Aware Training " is stored as "Aware
            // Training". The earlier whitespace check rules out an empty result.
            await _api.SavePrefixRouteAsync(SelectedMailbox.Id, EditId,
                EditPrefixText.Trim(), EditFolder.Id);
            Editing = false;
            Status = "Saved.";
            // Reloads from the server instead of patching the list, so a new route appears with
            // its server-assigned id.
            await LoadAsync();
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            App.Current.SignOutToLogin();
        }
        catch (ApiException ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private async Task Delete(PrefixRouteDto? p)
    {
        if (SelectedMailbox is null || p is null)
        {
            return;
        }
        try
        {
            // The local row is removed only after the server call returns; on an error the list
            // stays as it was and Status shows the message.
            await _api.DeletePrefixRouteAsync(SelectedMailbox.Id, p.Id);
            Prefixes.Remove(p);
            IsEmpty = Prefixes.Count == 0;
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            App.Current.SignOutToLogin();
        }
        catch (ApiException ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// The toolkit calls this from the generated setter only when the new value differs from the
    /// old one, which the equality check in InitAsync relies on.
    /// </summary>
    async partial void OnSelectedMailboxChanged(CachedMailbox? value) => await LoadAsync();
}
