using System.Text.Json;
using SelreLor.Desktop.Models;

namespace SelreLor.Desktop.Services;

/// <summary>This profile's preferences, as the Settings window edits them.</summary>
public class AppSettings
{
    public int SyncIntervalMinutes { get; set; } = 5;
    public bool NotificationsEnabled { get; set; } = true;
    public bool NotifyForSpam { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool RunAtStartup { get; set; }
    public bool SoundsEnabled { get; set; } = true;
    /// <summary>0 to 100.</summary>
    public int SoundVolume { get; set; } = 70;
    public bool SoundNewMail { get; set; } = true;
    public bool SoundSent { get; set; } = true;
    public bool SoundDeleted { get; set; } = true;
    public bool SoundError { get; set; } = true;
    /// <summary>A custom sound file per event; null plays the system sound.</summary>
    public string? SoundNewMailFile { get; set; }
    public string? SoundSentFile { get; set; }
    public string? SoundDeletedFile { get; set; }
    public string? SoundErrorFile { get; set; }
    public bool QuietHoursEnabled { get; set; }
    public int QuietFromHour { get; set; } = 22;
    public int QuietToHour { get; set; } = 7;
    public bool DarkMode { get; set; }
    public bool OnboardingSeen { get; set; }
    public int? DefaultMailboxId { get; set; }
    public bool AutoCheckUpdates { get; set; } = true;
    /// <summary>Opt-in: crash reports go to the server only when the user turns this on.</summary>
    public bool CrashTelemetryEnabled { get; set; }
    public bool UndoSendEnabled { get; set; } = true;
    public int UndoSendSeconds { get; set; } = 5;
}

/// <summary>Loads and saves <see cref="AppSettings"/> in the profile's data folder.</summary>
public class SettingsStore
{
    private readonly ApiClient _api;

    public AppSettings Current { get; private set; }

    public SettingsStore(ApiClient api)
    {
        _api = api;
        // A missing or unreadable file starts from the defaults.
        try
        {
            Current = File.Exists(AppPaths.SettingsFile)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile)) ?? new AppSettings()
                : new AppSettings();
        }
        catch { Current = new AppSettings(); }
    }

    public void Save(AppSettings settings)
    {
        Current = settings;
        File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The server's retention policy; throws ApiException when the server can't be asked.</summary>
    public async Task<RetentionPolicyDto> GetRetentionAsync() =>
        await _api.GetRetentionAsync() ?? new RetentionPolicyDto();
}
