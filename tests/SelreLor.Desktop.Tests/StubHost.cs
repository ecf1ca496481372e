using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using SelreLor.Desktop.Services;
using SelreLorServer;

namespace SelreLor.Desktop.Tests;

/// <summary>The stand-in server from stubs/, started in-process on a free loopback port, with the
/// seed's first user signed in as the app signs in.</summary>
public sealed class StubHost : IAsyncDisposable
{
    public const string Email = "alex@example.test";
    public const string Password = "alex-pass-1";

    private readonly WebApplication _app;

    public string BaseUrl { get; }

    private StubHost(WebApplication app)
    {
        _app = app;
        BaseUrl = app.Urls.First();
    }

    public static async Task<StubHost> StartAsync()
    {
        var app = StubServer.Create(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new StubHost(app);
    }

    public async Task<ApiClient> SignInAsync(string email = Email, string password = Password)
    {
        var api = new ApiClient();
        api.Configure(BaseUrl, null);
        var auth = await api.LoginAsync(email, password, "test device");
        api.Configure(BaseUrl, auth.Token);
        return api;
    }

    /// <summary>A loopback address where nothing listens.</summary>
    public static string NothingListening()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>A loopback address that answers one request with this status and an HTML body.</summary>
    public static string AnswersOnce(int status, string html = "")
    {
        var url = NothingListening();
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/html";
            await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(html));
            context.Response.Close();
            listener.Stop();
        });
        return url;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
