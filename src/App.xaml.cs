using System.Text.Json;
using System.Net.Http.Json;
using System.Windows;
using SelreLor.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Views;

namespace SelreLor.Desktop;

public partial class App : Application
{
    private TrayService? _tray;
    private SplashWindow? _splash;
    public static IServiceProvider Services { get; private set; } = null!;
    public static new App Current => (App)Application.Current;

    /// <summary>
    /// async void, so the rethrown exception below goes to the dispatcher's context rather than to
    /// a caller. If startup got as far as subscribing DispatcherUnhandledException, it is logged a
    /// second time there and shown in a message box.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Resolve the per-profile data folder first, so its config, database, and
        // session are isolated from any other profile.
        AppPaths.Initialize(GetArgValue(e.Args, "--profile"));

        // Show a "Loading…" screen right away so there's no blank gap while the app starts up —
        // skipped when launched hidden in the tray, where no window should pop up at all.
        if (!e.Args.Contains("--tray"))
        {
            _splash = new SplashWindow();
            _splash.Show();
        }

        // Last-resort safety net: log anything unhandled so a failed start leaves a trace.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Log("AppDomain", args.ExceptionObject as Exception);

        try
        {
            await StartupCoreAsync(e);
        }
        catch (Exception ex)
        {
            Log("OnStartup", ex);
            throw;
        }
        finally
        {
            // Runs on success and failure alike. By this point the main or login window has
            // already been shown, so some window stays visible while the splash goes away.
            CloseSplash();
        }
    }

    private void CloseSplash()
    {
        if (_splash is null) return;
        // Closing is best effort; a failure here must not hide the startup exception being
        // rethrown.
        try { _splash.Close(); } catch { }
        _splash = null;
    }

    private static string? GetArgValue(string[] args, string name)
    {
        // Stops one short of the end because a flag needs a following value; a trailing
        // "--profile" with nothing after it yields null. Matching ignores case and the first match
        // wins, e.g. ["--PROFILE", "work"] gives "work".
        for (int i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }

    public static void LogError(string where, Exception ex) => Log(where, ex);

    private static void Log(string where, Exception? ex)
    {
        try
        {
            // Needs AppPaths.Initialize to have run. A failed write is swallowed so the crash
            // report below is still attempted.
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(AppPaths.DataDir, "crash.log"),
                $"{DateTime.Now:o} [{where}] {ex}\n\n");
        }
        catch { /* best effort */ }
        ReportCrash(where, ex);
    }

    // Opt-in crash telemetry: only sent when enabled in the settings. A failed send is
    // ignored, never retried or surfaced.
    private static void ReportCrash(string where, Exception? ex)
    {
        try
        {
            // Services is null until BuildServiceProvider runs, so failures before that point are
            // only written to the log file.
            if (Services is null || ex is null) return;
            if (Services.GetService(typeof(SettingsStore)) is not SettingsStore store
                || !store.Current.CrashTelemetryEnabled) return;
            if (Services.GetService(typeof(ApiClient)) is not ApiClient api) return;
            var baseUrl = api.BaseUrl?.TrimEnd('/');
            if (string.IsNullOrEmpty(baseUrl)) return;

            var payload = new
            {
                where,
                version = UpdateService.CurrentVersion.ToString(),
                os = Environment.OSVersion.VersionString,
                message = ex.Message,
                stackTrace = ex.ToString()
            };
            // Fire-and-forget so logging never blocks the caller. Thread-pool work is abandoned if
            // the process exits before the post finishes.
            _ = Task.Run(async () =>
            {
                try
                {
                    // A standalone client, so the report carries none of ApiClient's configured
                    // token.
                    using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    await http.PostAsJsonAsync(baseUrl + "/api/v1/app/crash", payload);
                }
                catch { }
            });
        }
        catch { }
    }

    private async Task StartupCoreAsync(StartupEventArgs e)
    {
        var services = new ServiceCollection();
        services.AddSingleton<TokenStore>();
        services.AddSingleton<SettingsStore>();
        services.AddSingleton<ApiClient>();
        services.AddSingleton<CacheStore>();
        services.AddSingleton<SyncService>();
        services.AddSingleton<TrayService>();
        services.AddSingleton<SoundService>();
        services.AddSingleton<RealtimeService>();
        services.AddSingleton<UpdateService>();
        Services = services.BuildServiceProvider();

        // Registered after Services exists so Log can resolve settings for telemetry. Handled =
        // true keeps the app running after a UI-thread exception.
        DispatcherUnhandledException += (_, args) =>
        {
            Log("Dispatcher", args.Exception);
            MessageBox.Show(args.Exception.Message, "SelreLor Mail", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        // Open the local SQLite cache before anything else touches it.
        await Services.GetRequiredService<CacheStore>().InitAsync();

        // SignedOut may be raised off the UI thread; Invoke marshals the window work onto it and
        // blocks the raiser until it finishes.
        Services.GetRequiredService<SyncService>().SignedOut += () =>
            Dispatcher.Invoke(SignOutToLogin);

        _tray = Services.GetRequiredService<TrayService>();

        // Only dark is applied here; otherwise the dictionaries declared in App.xaml stay as they
        // are.
        if (Services.GetRequiredService<SettingsStore>().Current.DarkMode)
            ApplyTheme(true);

        var hiddenStart = e.Args.Contains("--tray");
        var stored = Services.GetRequiredService<TokenStore>().Load();
        // The token is not validated here; a non-empty stored token alone skips the login screen.
        if (stored is not null && !string.IsNullOrEmpty(stored.Token))
        {
            Services.GetRequiredService<ApiClient>().Configure(stored.ServerUrl, stored.Token);
            AccountRegistry.Upsert(AppPaths.ProfileName, stored.ServerUrl, stored.Email);
            ShowMain(hiddenStart);
        }
        else
        {
            ShowLogin();
        }
    }

    public void ShowMain(bool startHidden = false)
    {
        _tray?.Show();
        var main = Windows.OfType<MainWindow>().FirstOrDefault();
        // Reuses an existing main window and returns early, so sync and realtime are never started
        // a second time.
        if (main is not null) { main.Show(); main.Activate(); return; }
        var window = new MainWindow();
        MainWindow = window;
        // Under --tray the window exists but stays hidden, while sync and realtime still start.
        if (!startHidden) window.Show();
        Services.GetRequiredService<SyncService>().Start();
        Services.GetRequiredService<RealtimeService>().StartAsync();
        // Silent update check at startup — only surfaces a dialog when one is actually found.
        if (Services.GetRequiredService<SettingsStore>().Current.AutoCheckUpdates)
            _ = CheckForUpdatesAsync(silent: true);
    }

    public async Task CheckForUpdatesAsync(bool silent)
    {
        var svc = Services.GetRequiredService<UpdateService>();
        var result = await svc.CheckAsync();

        if (!result.UpdateAvailable || result.Manifest is null)
        {
            if (!silent)
            {
                if (result.CheckFailed)
                    MessageBox.Show("Couldn't reach the server to check for updates. Check your connection and try again in a bit.",
                        "SelreLor Mail", MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                    MessageBox.Show($"You're up to date (version {result.Current}).", "SelreLor Mail",
                        MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }

        var m = result.Manifest;
        var notes = string.IsNullOrWhiteSpace(m.Notes) ? "" : "\n\nWhat's new:\n" + m.Notes;
        var answer = MessageBox.Show(
            $"A new version of SelreLor Mail is available.\n\nInstalled: {result.Current}\nAvailable: {m.Version}{notes}\n\nDownload and install now?",
            "Update available",
            m.Mandatory ? MessageBoxButton.OKCancel : MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        if (answer != MessageBoxResult.Yes && answer != MessageBoxResult.OK) return;

        var progressWindow = new UpdateProgressWindow();
        progressWindow.Show();
        // Progress<T> captures the UI context here, so SetDownloadProgress always runs on the UI
        // thread.
        var progress = new Progress<double>(f => progressWindow.SetDownloadProgress(f));

        var downloaded = await svc.DownloadAsync(m, progress);
        if (downloaded is null)
        {
            progressWindow.Close();
            MessageBox.Show("Couldn't download the update. Please try again later.",
                "SelreLor Mail", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        progressWindow.SetStatus("Download complete — installing now. The app will restart automatically.");
        // Exits on success so the installer can replace the running files.
        if (svc.LaunchInstaller(downloaded))
            ExitApp();
        else
        {
            progressWindow.Close();
            MessageBox.Show("Couldn't start the installer. Please try again later.",
                "SelreLor Mail", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Escape hatch for a stuck-looping update (or still looking out of date after one): force a
    // full, visible redownload-and-reinstall of whatever the server currently has.
    public async Task RepairInstallAsync()
    {
        var svc = Services.GetRequiredService<UpdateService>();
        var result = await svc.CheckAsync();
        var manifest = result.Manifest;
        // UpdateAvailable is deliberately ignored; repair reinstalls whatever the server lists,
        // even the same version.
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Url))
        {
            MessageBox.Show("Couldn't reach the server to fetch the installer. Check your connection and try again.",
                "SelreLor Mail", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirmed = MessageBox.Show(
            "This closes SelreLor Mail, redownloads the full installer, and reinstalls it from scratch — use this if updates keep looping, or the app still looks out of date after updating.\n\nContinue?",
            "Repair Installation", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirmed != MessageBoxResult.Yes) return;

        var progressWindow = new UpdateProgressWindow();
        progressWindow.SetStatus("Downloading the installer…");
        progressWindow.Show();
        var progress = new Progress<double>(f => progressWindow.SetDownloadProgress(f));

        var downloaded = await svc.DownloadAsync(manifest, progress);
        if (downloaded is null)
        {
            progressWindow.Close();
            MessageBox.Show("Couldn't download the installer. Please try again later.",
                "SelreLor Mail", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        progressWindow.SetStatus("Reinstalling — a small setup window will appear, then the app restarts.");
        if (svc.LaunchInstallerVisible(downloaded))
            ExitApp();
        else
        {
            progressWindow.Close();
            MessageBox.Show("Couldn't start the installer. Please try again later.",
                "SelreLor Mail", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public void ShowLogin() { new LoginWindow().Show(); }

    /// <summary>Sign out from anywhere in the app (Settings, etc.) — back to the login screen.</summary>
    public void SignOutToLogin()
    {
        // Sync and realtime stop before the token and client credentials are cleared, so nothing
        // keeps running on the old session.
        Services.GetRequiredService<SyncService>().Stop();
        Services.GetRequiredService<RealtimeService>().StopAsync();
        Services.GetRequiredService<TokenStore>().Clear();
        // This account should drop out of the account registry instead of lingering as a dead entry.
        AccountRegistry.Remove(AppPaths.ProfileName);
        Services.GetRequiredService<ApiClient>().Configure("", null);
        _tray?.Hide();
        // ToList copies first because closing a window changes Windows during the loop.
        foreach (var w in Windows.OfType<MainWindow>().ToList()) w.ForceClose();
        ShowLogin();
    }

    /// <summary>Sign out AND forget this device — logs out on the server and clears the local
    /// cache too.</summary>
    public async void SignOutAndForget()
    {
        // Realtime and sync stop first, and a sync pass already running is waited out, so nothing
        // writes the old account's mail back after the cache is cleared. Server logout failures
        // are ignored so the local sign-out always proceeds; the cache is cleared before the
        // windows close.
        await Services.GetRequiredService<RealtimeService>().StopAsync();
        await Services.GetRequiredService<SyncService>().Stop();
        try { await Services.GetRequiredService<ApiClient>().LogoutAsync(); } catch { }
        await Services.GetRequiredService<CacheStore>().ClearAllAsync();
        SignOutToLogin();
    }

    public void ApplyTheme(bool dark)
    {
        var dict = Resources.MergedDictionaries;
        // Clear removes every merged dictionary, so each theme file must supply all shared
        // resources itself.
        dict.Clear();
        dict.Add(new ResourceDictionary { Source = new Uri(dark ? "Themes/Theme.Dark.xaml" : "Themes/Theme.xaml", UriKind.Relative) });
        // Reapply the message pane's own colors now that DynamicResource lookups are re-reading.
        Windows.OfType<MainWindow>().FirstOrDefault()?.ApplyReaderTheme();
    }

    public void ExitApp()
    {
        _tray?.Dispose();
        Services.GetRequiredService<SyncService>().Stop();
        // Copied first for the same reason as in SignOutToLogin: closing windows changes Windows
        // during the loop.
        foreach (var w in Windows.OfType<MainWindow>().ToList()) w.ForceClose();
        Shutdown();
    }
}
