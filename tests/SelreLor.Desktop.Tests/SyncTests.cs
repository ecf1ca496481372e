/*
 * Runs SyncService over a signed-in ApiClient, a real cache in a temp data folder and a
 * SettingsStore, against a StubHost server. Before each test, IAsyncLifetime starts the server,
 * signs in and opens the cache; afterwards it stops the server and deletes the folder. The tests
 * cover first and later syncs, a reconcile racing the sync, the outbox, offline and revoked
 * sessions, and a RealtimeService push that fills the cache without a SyncAsync call.
 */
using System.Text.Json;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.Tests;

/// <summary>SyncService and RealtimeService as App joins them: over ApiClient, a real cache file and
/// the settings store, against the server stand-in.</summary>
public class SyncTests : IAsyncLifetime
{
    /// <summary>
    /// Initialised before _cache, so the cache and settings store use the temp folder.
    /// </summary>
    private readonly TestData _data = new();
    private readonly CacheStore _cache = new();
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit awaits before every test.
    /// </summary>
    private StubHost _server = null!;
    private ApiClient _api = null!;
    private SyncService _sync = null!;

    public async Task InitializeAsync()
    {
        _server = await StubHost.StartAsync();
        _api = await _server.SignInAsync();
        await _cache.InitAsync();
        _sync = new SyncService(_api, _cache, new SettingsStore(_api));
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _data.Dispose();
    }

    [Fact]
    public async Task FirstSync_FillsMailboxesFoldersMessagesAndSentMail_WithoutReportingNewMail()
    {
        var running = _sync.SyncAsync();
        // A second call made while a sync is running hands back the same task instead of starting
        // another.
        Assert.Same(running, _sync.SyncAsync());
        var result = await running;

        Assert.True(result.Online);
        // A first sync fills the cache but reports none of it as new mail.
        Assert.Empty(result.NewMessages);
        Assert.Equal([1, 2], (await _cache.GetMailboxesAsync()).Select(m => m.Id).Order());
        Assert.Equal(1, _cache.ServerDefaultMailboxId);
        var folders = await _cache.GetFoldersAsync(1);
        // The folder hierarchy is kept: Clients sits under folder 10.
        Assert.Equal(10, folders.Single(f => f.Name == "Clients").ParentFolderId);
        Assert.Equal([100, 101, 102, 103, 104], (await _cache.GetMessagesAsync(1)).Select(m => m.Id).Order());
        Assert.Contains(await _cache.GetSentAsync(1), s => s.Id == 200);
        Assert.Contains(await _cache.GetSignaturesAsync(1), s => s.Id == 300);
    }

    [Fact]
    public async Task LaterSync_PicksUpOnlyWhatChangedOnTheServer_AndReportsNewMail()
    {
        await _sync.SyncAsync();
        // This is a local-only edit. The later sync keeps it, because the server did not change
        // message 102.
        await _cache.UpdateMessageAsync(102, m => m.Subject = "changed here only");
        await _api.FlagAsync(101, true);
        // Sent from mailbox 2 to the signed-in user's own address, so it arrives in mailbox 1.
        await _api.SendAsync(2, DraftType.New, null, StubHost.Email, null, null, "Fresh mail", "<p>hi</p>", null, []);

        var result = await _sync.SyncAsync();

        // Exactly one new message, paired with the id of the mailbox it arrived in.
        var (mailboxId, message) = Assert.Single(result.NewMessages);
        Assert.Equal((1, "Fresh mail"), (mailboxId, message.Subject));
        Assert.True((await _cache.GetMessageAsync(101))!.IsFlagged);
        Assert.Equal("changed here only", (await _cache.GetMessageAsync(102))!.Subject);
    }

    [Fact]
    public async Task SyncBesideTheMailboxRefresh_StaysOnline_AndCachesEachMessageOnce()
    {
        // The main window reconciles mailbox 1 as the sync gets to it (saving its signatures comes just before).
        for (var round = 0; round < 3; round++)
        {
            // Each round empties the cache, so every message has to be stored again.
            await _cache.ClearAllAsync();
            // Mailbox 1's full change set is fetched before the sync starts, so it can be
            // reconciled alongside it.
            var changes = await _api.GetChangesAsync(1, "");
            var sync = _sync.SyncAsync();
            // Spins until the sync has saved mailbox 1's signatures, or has finished, so the
            // reconcile below overlaps the sync's own work on that mailbox.
            while ((await _cache.GetSignaturesAsync(1)).Count == 0 && !sync.IsCompleted) { }
            // Both this reconcile and the sync store the same messages; the assert below checks
            // that no duplicate rows result.
            await _cache.ReconcileMessagesAsync(1, changes!.Messages, true);

            Assert.True((await sync).Online);
            // The sync went on to mailbox 2 (105), and each message is cached once.
            Assert.Equal([100, 101, 102, 103, 104, 105], (await _cache.GetAllAsync()).Select(m => m.Id).Order());
        }
    }

    [Fact]
    public async Task Outbox_NextSyncSendsAndDeliversTheQueue_KeepsWhatTheServerRefuses()
    {
        // The staged file sits under the outbox attachments folder; a successful send deletes it.
        var staged = Path.Combine(AppPaths.AttachmentsDir, "outbox", "1", "agenda.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        await File.WriteAllTextAsync(staged, "agenda");
        await _cache.EnqueueAsync(new OutboxItem
        {
            MailboxId = 1, Mode = (int)DraftType.New, To = "alex.work@example.test", Subject = "Queued offline", Body = "<p>later</p>",
            AttachmentsJson = JsonSerializer.Serialize(new List<StagedAttachment> { new("agenda.txt", "text/plain", staged) }),
        });
        // The empty To makes the server refuse this item, so it stays queued with its error.
        await _cache.EnqueueAsync(new OutboxItem { MailboxId = 1, To = "", Subject = "Nobody to send to" });

        await _sync.SyncAsync();

        var refused = Assert.Single(await _cache.GetOutboxAsync());
        Assert.Equal("Nobody to send to", refused.Subject);
        Assert.Equal(1, refused.Attempts);
        Assert.False(string.IsNullOrEmpty(refused.LastError));
        Assert.False(File.Exists(staged));
        // The queued mail reaches mailbox 2 with its attachment during the same sync.
        Assert.Contains(await _cache.GetMessagesAsync(2), m => m.Subject == "Queued offline" && m.HasAttachments);
    }

    [Fact]
    public async Task Offline_GivesAnOfflineResult_AndLeavesCacheAndOutboxAsTheyWere()
    {
        await _sync.SyncAsync();
        await _cache.EnqueueAsync(new OutboxItem { MailboxId = 1, To = "alex.work@example.test", Subject = "Waiting" });
        // Stopping the server makes the next sync run offline.
        await _server.DisposeAsync();

        var result = await _sync.SyncAsync();

        Assert.False(result.Online);
        // The five cached messages and the queued item are left as they were.
        Assert.Equal(5, (await _cache.GetMessagesAsync(1)).Count);
        Assert.Single(await _cache.GetOutboxAsync());
    }

    [Fact]
    public async Task RevokedSession_RaisesSignedOut()
    {
        var otherDevice = await _server.SignInAsync();
        // From the second session's device list, this picks the entry that isn't current, which is
        // the session _api uses.
        var mine = (await otherDevice.GetDevicesAsync())!.Single(d => !d.IsCurrent);
        await otherDevice.RevokeDeviceAsync(mine.Id);
        var signedOut = false;
        // Subscribed before the sync, which raises SignedOut once the server rejects the revoked
        // session.
        _sync.SignedOut += () => signedOut = true;

        var result = await _sync.SyncAsync();

        Assert.True(signedOut);
        Assert.False(result.Online);
    }

    [Fact]
    public async Task RealtimePush_BringsNewMailIntoTheCache_WithoutASyncCall()
    {
        // The hub takes the session the app stored at sign-in.
        var login = new ApiClient();
        login.Configure(_server.BaseUrl, null);
        var auth = await login.LoginAsync(StubHost.Email, StubHost.Password, "pc");
        var tokens = new TokenStore();
        tokens.Save(new StoredCredentials { ServerUrl = _server.BaseUrl, Email = StubHost.Email, Token = auth.Token! });
        // Built over the same ApiClient and SyncService, so pushed mail lands in the cache the
        // test reads.
        var realtime = new RealtimeService(_api, tokens, _sync);
        await realtime.StartAsync();
        try
        {
            var sender = await _server.SignInAsync();
            await sender.SendAsync(1, DraftType.New, null, "alex.work@example.test", null, null, "Pushed", "<p>now</p>", null, []);

            // Polls every 100 ms for up to 15 seconds, because pushed mail arrives asynchronously.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!(await _cache.GetMessagesAsync(2)).Any(m => m.Subject == "Pushed") && DateTime.UtcNow < deadline)
                await Task.Delay(100);
            Assert.Contains(await _cache.GetMessagesAsync(2), m => m.Subject == "Pushed");
        }
        finally { await realtime.StopAsync(); }
    }
}
