/*
 * Checks that SettingsStore, TokenStore and AccountRegistry write files under AppPaths and that
 * fresh instances read them back, as a restart would. Each test gets its own data folder from
 * TestData. Corrupt files are written straight to the paths AppPaths exposes, to check the
 * fallback to defaults or to no session. The registry test re-initialises AppPaths for another
 * profile to show that the account list is shared.
 */
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.Tests;

public class StoresTests : IDisposable
{
    private readonly TestData _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void Settings_SurviveARestart_AndAMissingOrCorruptFileGivesTheDefaults()
    {
        // With no settings file yet, Current holds the defaults: telemetry off and a five-second
        // undo window.
        var fresh = new SettingsStore(new ApiClient()).Current;
        Assert.False(fresh.CrashTelemetryEnabled);
        Assert.Equal(5, fresh.UndoSendSeconds);

        var store = new SettingsStore(new ApiClient());
        store.Save(new AppSettings { SyncIntervalMinutes = 15, DarkMode = true, DefaultMailboxId = 7 });
        var reloaded = new SettingsStore(new ApiClient()).Current;
        Assert.Equal(15, reloaded.SyncIntervalMinutes);
        Assert.True(reloaded.DarkMode);
        Assert.Equal(7, reloaded.DefaultMailboxId);

        // Unparseable JSON falls back to the defaults instead of throwing.
        File.WriteAllText(AppPaths.SettingsFile, "{ not json");
        Assert.Equal(5, new SettingsStore(new ApiClient()).Current.SyncIntervalMinutes);
    }

    [Fact]
    public void Session_SurvivesARestart_SignOutKeepsServerAndEmail_AndACorruptFileIsNoSession()
    {
        Assert.Null(new TokenStore().Load());
        new TokenStore().Save(new StoredCredentials { ServerUrl = "https://mail.example.test", Email = "a@example.test", Token = "t1" });

        var loaded = new TokenStore().Load();
        Assert.Equal(("https://mail.example.test", "a@example.test", "t1"), (loaded!.ServerUrl, loaded.Email, loaded.Token));

        // Clear blanks only the token; the server URL and email are still loaded afterwards.
        new TokenStore().Clear();
        var cleared = new TokenStore().Load();
        Assert.Equal(("https://mail.example.test", "a@example.test", ""), (cleared!.ServerUrl, cleared.Email, cleared.Token));

        File.WriteAllText(AppPaths.SessionFile, "garbage");
        Assert.Null(new TokenStore().Load());
    }

    [Fact]
    public void AccountRegistry_KeepsOneEntryPerProfile_SharedByAllProfiles()
    {
        AccountRegistry.Upsert(null, "https://a.example.test", "a@example.test");
        AccountRegistry.Upsert("Work", "https://w.example.test", "old@example.test");
        // Keys compare case-insensitively, so this replaces the "Work" entry rather than adding a
        // third.
        AccountRegistry.Upsert("work", "https://w.example.test", "new@example.test");

        // Another profile's data folder sees the same list.
        AppPaths.Initialize("Other");
        var accounts = AccountRegistry.Load();
        Assert.Equal(2, accounts.Count);
        Assert.Equal("new@example.test", accounts.Single(a => a.Key == "work").Email);

        // Removal also ignores case, leaving only the entry added with a null profile.
        AccountRegistry.Remove("WORK");
        Assert.Equal("a@example.test", Assert.Single(AccountRegistry.Load()).Email);
    }
}
