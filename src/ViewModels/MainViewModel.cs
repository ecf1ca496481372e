/*
 * Drives the main mail window: services are pulled from the app's container into fields, and the
 * window binds to the observable collections and generated properties here. Startup fills the
 * account menu, hooks the sync service's start and finish events, then loads the mailboxes,
 * reloads the current mailbox from the local cache and may switch to the dashboard. A reload reads
 * one mailbox's messages, sent items and folders from the cache and keeps them in lists. Refresh
 * then builds the visible list for whichever view or search is showing. Follow-up changes go to
 * the API first, and only a successful call updates the due label and state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;
using SelreLor.Desktop.Views;

namespace SelreLor.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Each service is resolved from the app-wide provider while the view model is being built, so
    /// App.Services must be ready before this window's view model exists. A missing registration
    /// throws here.
    /// </summary>
    private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();
    private readonly CacheStore _cache = App.Services.GetRequiredService<CacheStore>();
    private readonly SyncService _sync = App.Services.GetRequiredService<SyncService>();
    private readonly SettingsStore _settings = App.Services.GetRequiredService<SettingsStore>();
    private readonly TrayService _tray = App.Services.GetRequiredService<TrayService>();
    private readonly SoundService _sound = App.Services.GetRequiredService<SoundService>();

    public ObservableCollection<CachedMailbox> Mailboxes { get; } = new();
    public ObservableCollection<FolderRow> Folders { get; } = new();
    public ObservableCollection<MessageRow> Messages { get; } = new();

    [ObservableProperty] private CachedMailbox? currentMailbox;
    [ObservableProperty] private int? currentFolderId;
    [ObservableProperty] private MessageRow? selectedRow;
    [ObservableProperty] private string currentView = "inbox";
    [ObservableProperty] private string title = "Inbox";
    [ObservableProperty] private bool isOnline = true;
    [ObservableProperty] private bool isSyncing;
    [ObservableProperty] private string statusText = "Starting…";

    // Search / accounts / filters / grouping / selection.
    [ObservableProperty] private string searchText = "";
    public ObservableCollection<AccountMenuRow> Accounts { get; } = new();

    private void LoadAccounts()
    {
        Accounts.Clear();
        // The profile name is lower-cased before it is compared with each known key, and a null
        // profile compares as empty. The matching row gets the ● prefix and is built as not
        // openable, since that is the account already running here.
        string current = (AppPaths.ProfileName ?? "").ToLowerInvariant();
        foreach (KnownAccount known in AccountRegistry.Load())
        {
            bool isCurrent = known.Key == current;
            Accounts.Add(new AccountMenuRow(known.Profile,
                isCurrent ? "● " + known.Email + " — " + known.ServerLabel : known.Email + " — " + known.ServerLabel,
                !isCurrent, false));
        }
        // With no registered accounts, a placeholder row that cannot be opened is added. The Add
        // row is appended in every case, so the menu is never empty.
        if (Accounts.Count == 0)
            Accounts.Add(new AccountMenuRow(null, "(no other accounts signed in)", false, false));
        Accounts.Add(new AccountMenuRow(null, "Add another account…", true, true));
    }

    [RelayCommand]
    private void OpenAccount(AccountMenuRow? row)
    {
        // Placeholder rows and the current account's row are built with CanOpen false, so they
        // stop here.
        if (row == null || !row.CanOpen) return;
        try
        {
            // Another account opens as a new process of the same executable, started with a
            // --profile argument. If the executable path cannot be read, nothing starts, and an
            // empty name passes no arguments. A failure while starting is logged, not shown.
            string? exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exe)) return;
            string name = row.IsAdd ? NextFreeProfileName() : row.Profile!;
            string args = string.IsNullOrEmpty(name) ? "" : $"--profile \"{name}\"";
            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
        }
        catch (Exception ex) { App.LogError("OpenAccount", ex); }
    }

    private static string NextFreeProfileName()
    {
        var used = new HashSet<string>(AccountRegistry.Load().Select(a => a.ProfileLabel),
            StringComparer.OrdinalIgnoreCase);
        // Returns the first label from Account2 to Account49 that no registered account uses,
        // compared without case. With Account2 and Account3 taken, it returns Account4. When all
        // 48 are used, it falls back to Account plus the first five hex characters of a new GUID,
        // twelve characters in all.
        for (int n = 2; n < 50; n++) { string c = "Account" + n; if (!used.Contains(c)) return c; }
        return ("Account" + Guid.NewGuid().ToString("N")).Substring(0, 12);
    }

    [ObservableProperty] private bool filterUnreadOnly;
    [ObservableProperty] private bool filterAttachmentsOnly;
    [ObservableProperty] private bool groupByConversation;
    [ObservableProperty] private int selectedCount;

    /// <summary>The received message being read, which stays listed after opening marks it read.</summary>
    private int? ReadingId => SelectedRow is { IsOutgoing: false } row ? row.Id : null;

    private IEnumerable<MessageRow> ApplyFilters(IEnumerable<MessageRow> rows)
    {
        var readingId = ReadingId;
        // readingId is read once, before the lazy Where clauses run, so every row is tested
        // against the same id.
        if (FilterUnreadOnly) rows = rows.Where(r => !r.IsRead || r.Id == readingId);
        if (FilterAttachmentsOnly) rows = rows.Where(r => r.HasAttachments);
        return rows;
    }

    [ObservableProperty] private bool isTrashView;
    [ObservableProperty] private bool isSpamView;
    [ObservableProperty] private bool isPendingView;
    [ObservableProperty] private bool isSwitchingMailbox;

    public const int SearchMinimumLength = 3;

    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so its handler can touch the bound collections
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(400) };

    [ObservableProperty] private bool hasSelection;
    [ObservableProperty] private bool selectionIsSpam;
    [ObservableProperty] private bool selectionIsDeleted;
    [ObservableProperty] private bool selectionIsOutgoing;
    [ObservableProperty] private bool selectionCanReply = true;

    [ObservableProperty] private bool selectionIsSpoofSuspected;
    [ObservableProperty] private bool hasBlockedImages;
    private int _currentDetailId;   // Id of the message whose detail is showing
    private int _detailLoad;        // Number of the newest LoadDetailAsync call

    [ObservableProperty] private bool selectionSenderIsContact;
    [ObservableProperty] private string? selectionSenderAddress;
    [ObservableProperty] private string? selectionSenderName;

    [ObservableProperty] private bool selectionUnsubscribeAvailable;
    [ObservableProperty] private bool selectionUnsubscribeOneClick;
    [ObservableProperty] private string? selectionUnsubscribeHttpUrl;
    [ObservableProperty] private string? selectionUnsubscribeMailtoUrl;

    // Follow-up reminder for the selected message.
    [ObservableProperty] private DateTime? selectionDueDate;
    [ObservableProperty] private bool selectionDueIsOpen;

    /// <summary>
    /// True only while ApplyDue assigns SelectionDueDate, which is when that property's generated
    /// change hooks run, so code reacting to the change can tell that ApplyDue made it.
    /// </summary>
    private bool _loadingDue;

    [ObservableProperty] private string detailSubject = "";

    [ObservableProperty] private string detailFrom = "";

    [ObservableProperty] private string detailTo = "";

    [ObservableProperty] private string detailDate = "";

    [ObservableProperty] private string selectionDueLabel = "";

    [ObservableProperty] private string selectionDueNote = "";

    /// <summary>
    /// Computed from SelectionDueDate, so it raises no notification of its own. ApplyDue raises it
    /// by hand after setting the date.
    /// </summary>
    public bool SelectionHasDue => SelectionDueDate.HasValue;

    private async Task SetDueAsync(int id, DateOnly? due)
    {
        // Auth failures send the user back to login. Any other failure returns before the label
        // and open state change, and the status line says the date wasn't saved.
        try { await _api.SetDueAsync(id, due); }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); return; }
        catch { StatusText = "Couldn't save the follow-up date."; return; }
        ApplyDue(due, false);
    }

    [RelayCommand]
    private async Task EditDueNote()
    {
        if (_currentDetailId <= 0) return;
        // The id is taken before the dialog and the await, so the note is saved for the message
        // that was showing when the command started. A failure other than an auth error returns
        // quietly and the shown note stays as it was.
        int id = _currentDetailId;
        var dlg = new NoteWindow(DetailSubject ?? "", SelectionDueNote ?? "");
        if (dlg.ShowDialog() != true) return;
        try { await _api.SetDueNoteAsync(id, dlg.Note); }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); return; }
        catch { return; }
        SelectionDueNote = dlg.Note;
    }

    [RelayCommand]
    private async Task CompleteDue()
    {
        if (_currentDetailId <= 0) return;
        int id = _currentDetailId;
        try { await _api.CompleteDueAsync(id); }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); return; }
        catch { return; }
        // Completing keeps the existing date and passes completed, so the label becomes Done and
        // SelectionDueIsOpen turns false. With no date set, the label is cleared instead.
        ApplyDue(SelectionDueDate.HasValue ? DateOnly.FromDateTime(SelectionDueDate.Value) : null, true);
    }

    private void ApplyDue(DateOnly? due, bool completed)
    {
        _loadingDue = true;
        SelectionDueDate = due.HasValue ? due.Value.ToDateTime(TimeOnly.MinValue) : null;
        _loadingDue = false;
        SelectionDueIsOpen = due.HasValue && !completed;
        OnPropertyChanged(nameof(SelectionHasDue));
        if (!due.HasValue) { SelectionDueLabel = ""; return; }
        // diff counts whole calendar days from local today to the due date. A date due two days
        // ago gives -2 and the label 2 days overdue. Today gives 0 and Due today, and five days
        // ahead gives Due in 5 days.
        int diff = due.Value.DayNumber - DateOnly.FromDateTime(DateTime.Now).DayNumber;
        SelectionDueLabel = completed ? "Done"
            : diff < 0 ? (diff == -1 ? "1 day overdue" : (-diff) + " days overdue")
            : diff == 0 ? "Due today"
            : diff == 1 ? "Due tomorrow"
            : "Due in " + diff + " days";
    }

    public ObservableCollection<AttachmentDto> DetailAttachments { get; } = new();

    private readonly Dictionary<string, string> _inlineImages = new();
    private readonly HashSet<int> _showImagesFor = new();
    private string? _lastHtml;
    private string? _lastText;
    public event Action<string>? RenderHtml;

    [ObservableProperty] private string pendingDeletionWarning = "";

    [ObservableProperty] private string spoofBannerText = "";

    private List<CachedMessage> _mailboxMessages = new();
    private List<CachedSent> _mailboxSent = new();

    [ObservableProperty] private int inboxCount;
    [ObservableProperty] private int unreadCount;
    [ObservableProperty] private int spamCount;
    [ObservableProperty] private int trashCount;
    [ObservableProperty] private int pendingDeletionCount;
    [ObservableProperty] private bool hasPendingDeletion;

    private RetentionPolicyDto? _retention;

    [ObservableProperty] private int flaggedCount;
    [ObservableProperty] private int outboxCount;
    [ObservableProperty] private int tempCount;

    public MainViewModel()
    {
        LoadAccounts();
        // Sync-start events are sent through RunOnUiThread before IsSyncing is set, because bound
        // properties must change on the UI thread.
        _sync.SyncStarted += () => RunOnUiThread(() => IsSyncing = true);
        // Subscribed through a named method so Detach can remove the same delegate.
        _sync.SyncCompleted += OnSyncCompleted;
        InitAsync();
    }

    /// <summary>The sync service outlives this window: once it is closed for good, its results
    /// stop coming here, so a later window's sync isn't announced twice.</summary>
    public void Detach() => _sync.SyncCompleted -= OnSyncCompleted;

    /// <summary>async void, as the constructor can't await it: a failure goes to the app's
    /// dispatcher handler, which logs and shows it.</summary>
    private async void InitAsync()
    {
        // Mailboxes load first because ReloadCurrentAsync reads CurrentMailbox and only clears the
        // list while it is null. The dashboard check waits until the current view is filled.
        await ReloadMailboxesAsync();
        await ReloadCurrentAsync();
        // Then the dashboard, if the user prefers to start there.
        await ShowDashboardOnStartIfPreferredAsync();
    }

    // The dashboard only when that preference is on.
    private async Task ShowDashboardOnStartIfPreferredAsync()
    {
        bool wanted;
        // A null response or a false flag both leave wanted false, so the current view stays.
        try { var me = await _api.GetMeAsync(); wanted = me?.StartOnDashboard == true; }
        catch { return; }   // server unreachable — stay on the inbox
        if (!wanted) return;
        await Dashboard();
    }

    private int? _lastSwitchedMailboxId;

    /// <summary>
    /// This style sheet overrides a message's own colours. Every element's background is made
    /// transparent with !important, then html and body get a fixed light background and text
    /// colour, and images are capped at the view width.
    /// </summary>
    private const string ForceWhiteStyleBlock =
        "<style>*{background-color:transparent !important;background-image:none !important;}\r\n"
        + "html,body{background:#fff !important;color:#1c2740 !important;color-scheme:light !important;}\r\n"
        + "body{font-family:Segoe UI,Arial,sans-serif;font-size:14px;margin:14px;word-wrap:break-word;}\r\n"
        + "img{max-width:100%;height:auto;} a{color:#1f6feb;} blockquote{border-left:3px solid #ccc;margin:0 0 0 8px;padding-left:10px;color:#555;}</style>";

    /// <summary>
    /// The same rules as the light block, with dark colours and color-scheme set to dark.
    /// </summary>
    private const string ForceDarkStyleBlock =
        "<style>*{background-color:transparent !important;background-image:none !important;}\r\n"
        + "html,body{background:#12151C !important;color:#E6EAF2 !important;color-scheme:dark !important;}\r\n"
        + "body{font-family:Segoe UI,Arial,sans-serif;font-size:14px;margin:14px;word-wrap:break-word;}\r\n"
        + "img{max-width:100%;height:auto;} a{color:#5B9BFF;} blockquote{border-left:3px solid #3A4456;margin:0 0 0 8px;padding-left:10px;color:#94A2B8;}</style>";

    private async Task ReloadCurrentAsync()
    {
        if (CurrentMailbox == null) { Messages.Clear(); return; }
        // All three reads use one mailbox; if the mailbox changes meanwhile, its own reload shows it.
        var box = CurrentMailbox;
        var messages = await _cache.GetMessagesAsync(box.Id);
        var sent = await _cache.GetSentAsync(box.Id);
        var folders = await _cache.GetFoldersAsync(box.Id);
        if (box.Id != CurrentMailbox?.Id) return;
        _mailboxMessages = messages;
        _mailboxSent = sent;
        // Folders are replaced with the flattened tree before Refresh, so the folder pane and the
        // list come from the same read.
        Folders.Clear();
        foreach (var f in FlattenFolderTree(folders)) Folders.Add(f);
        Refresh();
        RecomputeCounts();
    }

    private void Refresh()
    {
        // While search results are showing, a refresh runs the search again, so the results stay
        // on screen and the folder view does not replace them.
        if (_searchShown) { _ = Search(); return; }
        switch (CurrentView)
        {
            // These views load asynchronously and their tasks are discarded, so Refresh returns
            // before they finish. Any other view name, inbox included, is rebuilt at once by
            // RebuildList.
            case "outbox": _ = LoadOutboxAsync(); break;
            case "temp": _ = LoadTempAsync(); break;
            case "drafts": _ = LoadDraftsAsync(); break;
            case "unified": _ = LoadUnifiedAsync(); break;
            default: RebuildList(); break;
        }
    }
}
