using System.Text.Json;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;

namespace SelreLor.Desktop.Services;

/// <summary>What one sync did.</summary>
public class SyncResult
{
    public bool Online { get; set; }
    /// <summary>Mail that arrived since its mailbox's last sync (none on a mailbox's first sync).</summary>
    public List<(int MailboxId, CachedMessage Message)> NewMessages { get; } = new();
    /// <summary>How many cached messages the server no longer lists.</summary>
    public int Deleted { get; set; }
}

/// <summary>
/// Brings the local cache up to date with the server: sends the outbox first, then refreshes
/// mailboxes, folders, signatures, each mailbox's changed messages and its sent mail.
/// </summary>
public class SyncService
{
    private readonly ApiClient _api;
    private readonly CacheStore _cache;
    private readonly SettingsStore _settings;
    private readonly object _gate = new();
    private Task<SyncResult>? _running;
    private CancellationTokenSource? _timer;

    public event Action? SyncStarted;
    public event Action<SyncResult>? SyncCompleted;
    /// <summary>The server refused the session: the user must sign in again.</summary>
    public event Action? SignedOut;

    public SyncService(ApiClient api, CacheStore cache, SettingsStore settings)
    {
        _api = api;
        _cache = cache;
        _settings = settings;
    }

    /// <summary>Syncs now, then every SyncIntervalMinutes (read each round) until Stop.</summary>
    public void Start()
    {
        Stop();
        var cts = _timer = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                await SyncAsync();
                try { await Task.Delay(TimeSpan.FromMinutes(Math.Max(1, _settings.Current.SyncIntervalMinutes)), cts.Token); }
                catch (OperationCanceledException) { }
            }
        });
    }

    /// <summary>Ends the timed syncs; the task returned ends once a pass already running has.</summary>
    public Task Stop()
    {
        _timer?.Cancel();
        _timer = null;
        lock (_gate) return _running ?? Task.CompletedTask;
    }

    /// <summary>One sync at a time: a call while one runs gets that run's result.</summary>
    public Task<SyncResult> SyncAsync()
    {
        lock (_gate)
        {
            if (_running is { IsCompleted: false }) return _running;
            return _running = Task.Run(RunAsync);
        }
    }

    private async Task<SyncResult> RunAsync()
    {
        if (!_api.HasToken) return new SyncResult();
        SyncStarted?.Invoke();
        var result = new SyncResult { Online = true };
        try
        {
            await SendOutboxAsync();
            var mailboxes = await _api.GetMailboxesAsync() ?? new List<MailboxDto>();
            await _cache.SaveMailboxesAsync(mailboxes);
            foreach (var box in mailboxes)
            {
                await _cache.SaveFoldersAsync(box.Id, await _api.GetFoldersAsync(box.Id) ?? new List<FolderDto>());
                await _cache.SaveSignaturesAsync(box.Id, await _api.GetSignaturesAsync(box.Id) ?? new List<SignatureDto>());

                var cursor = await _cache.GetCursorAsync(box.Id);
                var changes = await _api.GetChangesAsync(box.Id, cursor ?? "");
                if (changes is not null)
                {
                    var firstSync = string.IsNullOrEmpty(cursor);
                    var (added, removed) = await _cache.ReconcileMessagesAsync(box.Id, changes.Messages, firstSync);
                    if (!firstSync) result.NewMessages.AddRange(added.Select(m => (box.Id, m)));
                    result.Deleted += removed;
                    await _cache.SetCursorAsync(box.Id, changes.Cursor);
                }

                await _cache.ReconcileSentAsync(box.Id, await _api.GetSentAsync(box.Id) ?? new List<SentSummaryDto>());
            }
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            SignedOut?.Invoke();
            return new SyncResult();
        }
        catch (ApiException ex) when (ex.IsOffline)
        {
            // Offline: the cache keeps what it had.
            result = new SyncResult();
        }
        catch
        {
            // The server answered but a step failed: what synced so far stays, the next sync retries.
        }
        SyncCompleted?.Invoke(result);
        return result;
    }

    /// <summary>
    /// Sends each queued message as the kind it was composed as. A sent item leaves the queue with
    /// its staged files; one the server refuses stays with the reason. Offline, everything stays
    /// queued (the exception ends the sync).
    /// </summary>
    private async Task SendOutboxAsync()
    {
        foreach (var item in await _cache.GetOutboxAsync())
        {
            var staged = item.AttachmentsJson is null
                ? new List<StagedAttachment>()
                : JsonSerializer.Deserialize<List<StagedAttachment>>(item.AttachmentsJson) ?? new List<StagedAttachment>();
            try
            {
                var files = staged.Where(a => File.Exists(a.Path))
                    .Select(a => (a.FileName, File.ReadAllBytes(a.Path), a.ContentType))
                    .ToList();
                await _api.SendAsync(item.MailboxId, (DraftType)item.Mode, item.OriginalMessageId,
                    item.To, item.Cc, item.Bcc, item.Subject, item.Body, item.SignatureId, files);
            }
            catch (ApiException ex) when (!ex.IsOffline && !ex.IsAuthError)
            {
                await _cache.SetOutboxErrorAsync(item.LocalId, ex.Message);
                continue;
            }
            await _cache.RemoveOutboxAsync(item.LocalId);
            foreach (var file in staged)
            {
                try
                {
                    File.Delete(file.Path);
                    Directory.Delete(Path.GetDirectoryName(file.Path)!);   // only once empty
                }
                catch { /* left for the next clean-up */ }
            }
        }
    }
}
