using System.Windows.Media;

namespace SelreLor.Desktop.Services;

public enum SoundEvent { NewMail, Sent, Deleted, Error }

/// <summary>Plays the app's sounds as the settings allow: the master switch, each event's own
/// switch, the volume, a custom file in place of the system's sound, and quiet hours.</summary>
public class SoundService
{
    private readonly SettingsStore _settings;
    private readonly MediaPlayer _player = new();

    public SoundService(SettingsStore settings) => _settings = settings;

    public void Play(SoundEvent sound)
    {
        var s = _settings.Current;
        if (!s.SoundsEnabled || IsQuiet(s)) return;
        var (enabled, file, systemFile) = sound switch
        {
            SoundEvent.NewMail => (s.SoundNewMail, s.SoundNewMailFile, "Windows Notify Email.wav"),
            SoundEvent.Sent => (s.SoundSent, s.SoundSentFile, "Windows Notify Messaging.wav"),
            SoundEvent.Deleted => (s.SoundDeleted, s.SoundDeletedFile, "Windows Recycle.wav"),
            _ => (s.SoundError, s.SoundErrorFile, "Windows Critical Stop.wav"),
        };
        if (!enabled) return;
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", systemFile);
        try
        {
            _player.Open(new Uri(file));
            _player.Volume = Math.Clamp(s.SoundVolume, 0, 100) / 100.0;
            _player.Play();
        }
        catch { /* a missing sound is no reason to fail the action */ }
    }

    /// <summary>Within quiet hours now? A range such as 22 to 7 wraps past midnight.</summary>
    public static bool IsQuiet(AppSettings s)
    {
        if (!s.QuietHoursEnabled) return false;
        var hour = DateTime.Now.Hour;
        return s.QuietFromHour <= s.QuietToHour
            ? hour >= s.QuietFromHour && hour < s.QuietToHour
            : hour >= s.QuietFromHour || hour < s.QuietToHour;
    }
}
