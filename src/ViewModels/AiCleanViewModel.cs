/*
 * Loads the cached mailboxes and the AI providers that have a saved key, then runs a two-step
 * flow. Find sends the plain-language request to the server and stores the returned filters,
 * count, explanation and samples, then switches to the preview. Confirm sends those stored filters
 * with the chosen action to the execute call. The private filter fields are the only link between
 * the two commands, so Confirm acts on whatever the last successful Find stored. Auth errors from
 * either call sign the user out; other API errors show in Status.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.ViewModels;

// AI Clean (desktop): type what to find in plain language → the server's AI turns it into a structured
// preview (count + sample rows + the plain-English explanation) — never auto-runs, always asks
// for explicit confirmation first → only then executes the ordinary action (spam/delete).
public partial class AiCleanViewModel : ObservableObject
{
    /// <summary>
    /// Services are pulled from the app-wide container when the object is built, not passed in.
    /// </summary>
    private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();
    private readonly CacheStore _cache = App.Services.GetRequiredService<CacheStore>();

    public ObservableCollection<CachedMailbox> Mailboxes { get; } = new();
    public ObservableCollection<AiCredentialDto> AiProviders { get; } = new();
    public ObservableCollection<AiCleanSampleDto> Samples { get; } = new();
    /// <summary>
    /// Computed from the collection, so it raises no change event when Mailboxes fills; InitAsync
    /// raises it by hand.
    /// </summary>
    public bool ShowMailboxPicker => Mailboxes.Count > 1;

    [ObservableProperty] private CachedMailbox? selectedMailbox;
    [ObservableProperty] private AiCredentialDto? selectedAiProvider;
    [ObservableProperty] private string whatToFind = "";
    [ObservableProperty] private bool actionIsSpam; // false = Delete, true = Report as spam
    [ObservableProperty] private bool busy;
    [ObservableProperty] private string? status;
    [ObservableProperty] private bool showingPreview;
    [ObservableProperty] private int matchCount;
    [ObservableProperty] private string? explanation;

    // The resolved filters + date range this preview was built from — confirm re-runs them against the exact same set.
    private string? _subjectContains, _fromContains, _bodyContains;
    private DateTime? _dateFromUtc, _dateToUtc;

    /// <summary>
    /// Loading is started but not awaited, so the constructor returns with empty lists that fill in
    /// later.
    /// </summary>
    public AiCleanViewModel(int? currentMailboxId) { _ = InitAsync(currentMailboxId); }

    private async Task InitAsync(int? currentMailboxId)
    {
        Mailboxes.Clear();
        foreach (var m in await _cache.GetMailboxesAsync()) Mailboxes.Add(m);
        // Prefers the caller's current mailbox; if that id is null or not cached, the first
        // mailbox is used, and null when none are cached.
        SelectedMailbox = Mailboxes.FirstOrDefault(m => m.Id == currentMailboxId) ?? Mailboxes.FirstOrDefault();
        OnPropertyChanged(nameof(ShowMailboxPicker));

        // Only providers with a key saved — nothing to offer otherwise. Best-effort: a failure just leaves the list empty.
        try
        {
            // A null response counts as an empty list.
            foreach (var p in (await _api.GetAiProvidersAsync() ?? new()).Where(p => p.HasKey)) AiProviders.Add(p);
            // A provider flagged default wins, else the first keyed one; null when no provider has
            // a key.
            SelectedAiProvider = AiProviders.FirstOrDefault(p => p.IsDefault) ?? AiProviders.FirstOrDefault();
        }
        catch (ApiException) { }
    }

    [RelayCommand]
    private async Task Find()
    {
        // Both guards return before Busy is set, so no request is made.
        if (SelectedMailbox == null) { Status = "Choose a mailbox."; return; }
        if (string.IsNullOrWhiteSpace(WhatToFind)) { Status = "Describe which emails to find first."; return; }
        Busy = true; Status = null;
        try
        {
            var preview = await _api.AiCleanPreviewAsync(SelectedMailbox.Id, WhatToFind, SelectedAiProvider?.Provider);
            // A null response and a server-side error field are reported separately; neither
            // touches the stored filters.
            if (preview == null) { Status = "Request failed — try again."; return; }
            if (!string.IsNullOrEmpty(preview.Error)) { Status = preview.Error; return; }
            // Filters are replaced only here, after a successful preview, so a failed Find leaves
            // the previous set in place.
            _subjectContains = preview.SubjectContains; _fromContains = preview.FromContains; _bodyContains = preview.BodyContains;
            _dateFromUtc = preview.DateFromUtc; _dateToUtc = preview.DateToUtc;
            MatchCount = preview.Count;
            Explanation = preview.Explanation;
            Samples.Clear();
            foreach (var s in preview.Samples) Samples.Add(s);
            ShowingPreview = true;
        }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); }
        catch (ApiException ex) { Status = ex.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void Back() { ShowingPreview = false; Status = null; }

    [RelayCommand]
    private async Task Confirm()
    {
        // Returns without a message.
        if (SelectedMailbox == null) return;
        Busy = true; Status = "Working…";
        try
        {
            var action = ActionIsSpam ? "spam" : "delete";
            var result = await _api.AiCleanExecuteAsync(SelectedMailbox.Id, action, _subjectContains, _fromContains, _bodyContains, _dateFromUtc, _dateToUtc);
            if (result == null) { Status = "Request failed — try again."; return; }
            if (!string.IsNullOrEmpty(result.Error)) { Status = result.Error; return; }
            // With Count 500, TotalMatched 1200 and Remaining 700, this reads "processed 500 of
            // 1200"; with Remaining 0 only Count is shown.
            Status = result.Remaining > 0 ? $"Done: processed {result.Count} of {result.TotalMatched} matching message(s). Run AI Clean again to continue with the rest." : $"Done: processed {result.Count} message(s).";
            // Reached only when the execute call returned no error.
            await _cache.SetCursorAsync(SelectedMailbox.Id, null); // reset the sync cursor so labels catch up quickly
        }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); }
        catch (ApiException ex) { Status = ex.Message; }
        finally { Busy = false; }
    }
}
