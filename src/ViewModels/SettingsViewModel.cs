/*
 * Loads saved preferences, the real startup registration and the stored account email and server
 * into observable properties when the view model is built. It then starts an unawaited load of
 * cached mailboxes to choose the default mailbox. Edits stay in memory until Save writes a new
 * settings object, carrying over fields this screen doesn't edit, then applies startup
 * registration and theme and raises Closed. CheckUpdates and RefreshLicense work independently of
 * Save: the first persists two preferences before checking, and the second reports subscription
 * status through LicenseNote.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.ViewModels;

/// <summary>
/// Settings screen: notifications, startup, and account facts. Everything is
/// applied by tapping Save — no surprise behaviour changes while typing.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Services are resolved from the static App.Services container during field initialization, so
    /// the container must be built before any instance is created, and GetRequiredService throws if
    /// a service isn't registered.
    /// </summary>
    private readonly SettingsStore _store = App.Services.GetRequiredService<SettingsStore>();
    private readonly TokenStore _tokens = App.Services.GetRequiredService<TokenStore>();
    private readonly CacheStore _cache = App.Services.GetRequiredService<CacheStore>();
    private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();


    // Raised after a successful save so the settings window can close.
    public event System.Action? Closed;

    /// <summary>
    /// Filled by LoadMailboxesAsync after the constructor returns, so it can still be empty when
    /// the view first binds.
    /// </summary>
    public ObservableCollection<CachedMailbox> Mailboxes { get; } = new();

    /// <summary>
    /// Saved as DefaultMailboxId; stays null when no mailboxes are cached, and Save then stores a
    /// null default.
    /// </summary>
    [ObservableProperty] private CachedMailbox? selectedDefaultMailbox;
    [ObservableProperty] private int syncIntervalMinutes;
    [ObservableProperty] private bool notificationsEnabled;
    [ObservableProperty] private bool notifyForSpam;
    [ObservableProperty] private bool runAtStartup;
    [ObservableProperty] private bool minimizeToTray;
    [ObservableProperty] private bool soundsEnabled;
    [ObservableProperty] private int soundVolume;
    [ObservableProperty] private bool soundNewMail;
    [ObservableProperty] private bool soundSent;
    [ObservableProperty] private bool soundDeleted;
    [ObservableProperty] private bool soundError;
    [ObservableProperty] private bool quietHoursEnabled;
    [ObservableProperty] private int quietFromHour;
    [ObservableProperty] private int quietToHour;
    [ObservableProperty] private bool darkMode;
    [ObservableProperty] private bool autoCheckUpdates;
    [ObservableProperty] private string accountEmail = "";
    [ObservableProperty] private string serverUrl = "";
    [ObservableProperty] private string savedNote = "";
    [ObservableProperty] private bool crashTelemetryEnabled;
    [ObservableProperty] private string licenseNote = "";
    [ObservableProperty] private bool refreshingLicense;
    /// <summary>
    /// Choices exposed for the sync interval; Save only enforces a minimum of 1, not membership in
    /// this list.
    /// </summary>
    public int[] IntervalOptions { get; } = new[] { 1, 2, 3, 5, 10, 15, 30, 60 };
    /// <summary>
    /// The hours 0 through 23 for the quiet-hours pickers.
    /// </summary>
    public int[] HourOptions { get; } = Enumerable.Range(0, 24).ToArray();

    // e.g. "Version 1.3"
    public string VersionLabel => "Version " + UpdateService.CurrentVersion;

    public SettingsViewModel()
    {
        var s = _store.Current;
        SyncIntervalMinutes = s.SyncIntervalMinutes;
        NotificationsEnabled = s.NotificationsEnabled;
        NotifyForSpam = s.NotifyForSpam;
        MinimizeToTray = s.MinimizeToTray;
        // Read from StartupManager rather than the stored setting, so the toggle reflects the
        // actual registration.
        RunAtStartup = StartupManager.IsEnabled();
        SoundsEnabled = s.SoundsEnabled;
        SoundVolume = s.SoundVolume;
        SoundNewMail = s.SoundNewMail;
        SoundSent = s.SoundSent;
        SoundDeleted = s.SoundDeleted;
        SoundError = s.SoundError;
        QuietHoursEnabled = s.QuietHoursEnabled;
        QuietFromHour = s.QuietFromHour;
        QuietToHour = s.QuietToHour;
        DarkMode = s.DarkMode;
        AutoCheckUpdates = s.AutoCheckUpdates;
        CrashTelemetryEnabled = s.CrashTelemetryEnabled;

        var creds = _tokens.Load();
        AccountEmail = creds?.Email ?? "";
        ServerUrl = creds?.ServerUrl ?? "";

        // Not awaited: the constructor returns before the list is filled, and any exception from
        // the load is not observed here.
        _ = LoadMailboxesAsync(s.DefaultMailboxId);
    }

    private async Task LoadMailboxesAsync(int? defaultMailboxId)
    {
        foreach (var m in await _cache.GetMailboxesAsync()) Mailboxes.Add(m);
        // Falls back to the first cached mailbox when the saved id is null or no longer cached;
        // e.g. saved id 7 with cached ids 3 and 5 selects 3. Stays null if nothing is cached.
        SelectedDefaultMailbox = Mailboxes.FirstOrDefault(m => m.Id == defaultMailboxId)
                                 ?? Mailboxes.FirstOrDefault();
    }

    [RelayCommand]
    private void Save()
    {
        var current = _store.Current; // keep fields this page doesn't edit
        _store.Save(new AppSettings
        {
            SyncIntervalMinutes = SyncIntervalMinutes < 1 ? 1 : SyncIntervalMinutes,
            NotificationsEnabled = NotificationsEnabled,
            NotifyForSpam = NotifyForSpam,
            MinimizeToTray = MinimizeToTray,
            RunAtStartup = RunAtStartup,
            SoundsEnabled = SoundsEnabled,
            SoundVolume = SoundVolume,
            SoundNewMail = SoundNewMail,
            SoundSent = SoundSent,
            SoundDeleted = SoundDeleted,
            SoundError = SoundError,
            SoundNewMailFile = current.SoundNewMailFile,
            SoundSentFile = current.SoundSentFile,
            SoundDeletedFile = current.SoundDeletedFile,
            SoundErrorFile = current.SoundErrorFile,
            QuietHoursEnabled = QuietHoursEnabled,
            QuietFromHour = QuietFromHour,
            QuietToHour = QuietToHour,
            DarkMode = DarkMode,
            OnboardingSeen = current.OnboardingSeen,
            DefaultMailboxId = SelectedDefaultMailbox?.Id,
            AutoCheckUpdates = AutoCheckUpdates,
            CrashTelemetryEnabled = CrashTelemetryEnabled,
            UndoSendEnabled = current.UndoSendEnabled,
            UndoSendSeconds = current.UndoSendSeconds
        });

        // Runs after the store has saved, so the persisted value and the registration agree unless
        // this call fails.
        StartupManager.Set(RunAtStartup); // the real side effect behind the toggle
        App.Current.ApplyTheme(DarkMode); // apply instantly, not on next launch
        SavedNote = "Saved.";
        Closed?.Invoke();
    }

    [RelayCommand]
    private async Task CheckUpdates()
    {
        // Persist the update/telemetry prefs first so the check uses them.
        var s = _store.Current;
        // Mutates the current settings object in place and saves only these two fields; other
        // unsaved edits on the page are not written here.
        s.AutoCheckUpdates = AutoCheckUpdates;
        s.CrashTelemetryEnabled = CrashTelemetryEnabled;
        _store.Save(s);
        await App.Current.CheckForUpdatesAsync(silent: false);
    }

    // Self-service repair when something about the install is missing or wrong.
    [RelayCommand]
    private async Task RepairInstall() => await App.Current.RepairInstallAsync();

    // Signs out and forgets the stored login.
    [RelayCommand]
    private void SignOut() => App.Current.SignOutAndForget();

    // Subscription status can change without the user re-signing in (paid via
    // Square after the trial, or a plan switch) — the encrypted token is still
    // valid, so the app can fetch fresh status on demand instead of waiting for
    // a sign-out + sign-in.
    [RelayCommand]
    private async Task RefreshLicense()
    {
        // Set before the await so the view can show a busy state; the finally block clears it on
        // every path, including exceptions.
        RefreshingLicense = true;
        LicenseNote = "Checking…";
        try
        {
            var r = await _api.RefreshLicenseAsync();
            // A null result is reported as a failed request rather than an error.
            if (r == null)
                LicenseNote = "Request failed — try again.";
            else if (!r.Success)
                LicenseNote = r.Message ?? "Couldn't refresh the license.";
            else
                LicenseNote = $"{r.PlanTier} — {r.Status}. Mailboxes: up to {r.MaxMailboxes}, Users: up to {r.MaxUsers}.";
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            // Auth failures send the user back to login instead of showing a note; this filtered
            // clause must precede the general ApiException clause to be reached.
            App.Current.SignOutToLogin();
        }
        catch (ApiException ex)
        {
            // Any other ApiException is shown as is; exceptions of other types propagate out of
            // the command.
            LicenseNote = ex.Message;
        }
        finally
        {
            RefreshingLicense = false;
        }
    }
}
