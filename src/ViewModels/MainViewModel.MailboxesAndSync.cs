using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Refreshes the per-address mailbox list and the retention policy, then
    /// re-selects the previously selected mailbox (or the server default on
    /// first load).
    /// </summary>
    private async Task ReloadMailboxesAsync()
    {
        // Reads the cached list before the policy fetch, so a failed fetch never costs the
        // mailboxes.
        var mailboxes = await _cache.GetMailboxesAsync();
        // A failed fetch leaves no policy rather than keeping the previous one.
        try { _retention = await _api.GetRetentionAsync(); } catch { _retention = null; }
        // Read before the list is cleared so the selection can be restored afterwards.
        var previousId = CurrentMailbox?.Id ?? _settings.Current.DefaultMailboxId;
        Mailboxes.Clear();
        foreach (var mb in mailboxes) Mailboxes.Add(mb);
        // Falls back from the previous mailbox to the server default, then to the first one; null
        // only when the list is empty.
        CurrentMailbox = mailboxes.FirstOrDefault(b => b.Id == previousId)
            ?? mailboxes.FirstOrDefault(b => b.Id == _cache.ServerDefaultMailboxId)
            ?? mailboxes.FirstOrDefault();
        await UpdateRetentionBannerAsync(_retention);
    }

    [ObservableProperty] private bool isRetentionBannerVisible;

    partial void OnCurrentFolderIdChanged(int? value) => _ = UpdateRetentionBannerAsync(_retention);

    partial void OnSearchTextChanged(string value) => GoSearch();

    /// <summary>Runs UI work on the UI thread, for callers coming back from a background task.</summary>
    private static Task InvokeAsync(Func<Task> work) =>
        System.Windows.Application.Current.Dispatcher.InvokeAsync(work).Task.Unwrap();

    /// <summary>
    /// Shows the "messages will be permanently deleted" banner when a cached
    /// message falls before the retention policy's warning cutoff.
    /// </summary>
    private async Task UpdateRetentionBannerAsync(RetentionPolicyDto? policy)
    {
        try
        {
            var all = await _cache.GetAllAsync();
            var current = CurrentFolderId == null ? null : all.Find(m => m.FolderId == CurrentFolderId);
            var retDays = (await _settings.GetRetentionAsync()).RetentionDays;
            // A retention setting of zero days always hides the banner.
            if (current == null || policy == null || retDays == 0) { IsRetentionBannerVisible = false; return; }
            IsRetentionBannerVisible = all.Any(m =>
                !m.IsDeleted && !m.IsSpam && m.DownloadedUtc < policy.WarningCutoffUtc);
        }
        catch { IsRetentionBannerVisible = false; }
    }

    /// <summary>Debounced search: when the timer fires, short terms restore the folder list and longer ones run the search.</summary>
    [RelayCommand]
    private void GoSearch()
    {
        void OnSearchDebounceTick(object? sender, EventArgs e)
        {
            _searchDebounce.Stop();
            // The handler removes itself so one tick runs it once.
            _searchDebounce.Tick -= OnSearchDebounceTick;
            // The term is read when the timer fires; under three characters after trimming,
            // such as "ab", restores the folder list.
            var term = (SearchText ?? "").Trim();
            if (term.Length < SearchMinimumLength) { _searchShown = false; _ = ReloadCurrentAsync(); return; }
            Search();
        }

        // The handler captures nothing but this view model, so each keystroke's handler equals the
        // last one's and replaces it instead of adding another.
        _searchDebounce.Stop();
        _searchDebounce.Tick -= OnSearchDebounceTick;
        _searchDebounce.Tick += OnSearchDebounceTick;
        _searchDebounce.Start();
    }

    private async Task RunSyncAsync()
    {
        IsSyncing = true;
        var result = await _sync.SyncAsync();
        await InvokeAsync(async () =>
        {
            IsSyncing = false;
            IsOnline = result.Online;
            await ReloadMailboxesAsync();
            await ReloadCurrentAsync();
            UpdateBadge();
            StatusText = result.Online ? $"Synced {DateTime.Now:h:mm tt}" : "Offline — showing cached mail";
        });
    }
}
