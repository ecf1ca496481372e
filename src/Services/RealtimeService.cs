using Microsoft.AspNetCore.SignalR.Client;

namespace SelreLor.Desktop.Services;

/// <summary>
/// Keeps a SignalR connection to the server's mail hub while signed in; each "mail changed"
/// message starts a sync, so new mail shows without waiting for the next timed sync.
/// </summary>
public class RealtimeService
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly ApiClient _api;
    private readonly TokenStore _tokens;
    private readonly SyncService _sync;
    private HubConnection? _hub;
    private CancellationTokenSource? _cts;

    public RealtimeService(ApiClient api, TokenStore tokens, SyncService sync)
    {
        _api = api;
        _tokens = tokens;
        _sync = sync;
    }

    /// <summary>Connects with the stored token, trying until it succeeds or StopAsync is called;
    /// a dropped connection is made again.</summary>
    public async Task StartAsync()
    {
        await StopAsync();
        var cts = _cts = new CancellationTokenSource();
        var hub = _hub = new HubConnectionBuilder()
            .WithUrl(_api.BaseUrl + "/hubs/mail", o => o.AccessTokenProvider = () => Task.FromResult(_tokens.Load()?.Token))
            .Build();
        hub.On<int>("MailChanged", mailboxId => { _ = _sync.SyncAsync(); });
        hub.Closed += _ => cts.IsCancellationRequested ? Task.CompletedTask : ConnectAsync(hub, cts.Token);
        await ConnectAsync(hub, cts.Token);
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        _cts = null;
        if (_hub is { } hub)
        {
            _hub = null;
            try { await hub.DisposeAsync(); } catch { /* already gone */ }
        }
    }

    private static async Task ConnectAsync(HubConnection hub, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await hub.StartAsync(ct);
                return;
            }
            catch
            {
                try { await Task.Delay(RetryDelay, ct); } catch (OperationCanceledException) { }
            }
        }
    }
}
