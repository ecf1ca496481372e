/*
 * Exercises ApiClient and UpdateService against a StubHost server started for each test. Two other
 * endpoints are used: a loopback port that refuses connections and a one-shot listener that
 * answers a single request with a fixed status. Each test configures a fresh ApiClient with a base
 * URL and an optional token. It then checks how transport failures and HTTP statuses come back.
 * Sign-in reports failure as an Error string on its result, while data calls throw ApiException
 * with IsOffline or IsAuthError set. Download progress goes to a synchronous Recorder, so the list
 * is complete when the call returns.
 */
using System.Text.Json;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task SignIn_RightPasswordGivesAToken_WrongOneAnError_AProxyPageAnError_AndAForcedChangeEndsWithAToken()
    {
        // Disposing the host at the end of the scope stops the in-process server, so each test
        // runs against its own server instance on a fresh port.
        await using var server = await StubHost.StartAsync();
        var api = new ApiClient();
        // No token is configured, since LoginAsync only needs the base URL.
        api.Configure(server.BaseUrl, null);

        var ok = await api.LoginAsync(StubHost.Email, StubHost.Password, "pc");
        Assert.False(string.IsNullOrEmpty(ok.Token));
        Assert.Equal(StubHost.Email, ok.User!.Email);

        // A wrong password does not throw: the result has no token and a non-empty error message.
        var wrong = await api.LoginAsync(StubHost.Email, "not-it", "pc");
        Assert.Null(wrong.Token);
        Assert.False(string.IsNullOrEmpty(wrong.Error));

        // This seeded account signs in with a temporary password. Sign-in reports
        // MustChangePassword and withholds the token until ChangePasswordAsync, given the old and
        // new passwords, returns one.
        var mustChange = await api.LoginAsync("sam@example.test", "sam-temp-1", "pc");
        Assert.True(mustChange.MustChangePassword);
        Assert.Null(mustChange.Token);
        var changed = await api.ChangePasswordAsync("sam@example.test", "sam-temp-1", "a-new-password", "pc");
        Assert.False(string.IsNullOrEmpty(changed.Token));

        // A proxy's error page in place of the server's answer.
        var proxied = new ApiClient();
        // The single 502 carries an HTML body. The expected error holds only the status code and
        // none of that HTML.
        proxied.Configure(StubHost.AnswersOnce(502, "<html><body>Bad gateway</body></html>"), null);
        Assert.Equal("Sign-in failed (502).", (await proxied.LoginAsync(StubHost.Email, StubHost.Password, "pc")).Error);
    }

    [Fact]
    public async Task NothingListening_SignInSaysSo_AndCallsThrowOffline()
    {
        var api = new ApiClient();
        // NothingListening binds a port and releases it, so connections are refused. A token is
        // set so the failure can only come from the transport, not from auth.
        api.Configure(StubHost.NothingListening(), "token");

        var auth = await api.LoginAsync(StubHost.Email, StubHost.Password, "pc");
        Assert.StartsWith("Couldn't reach the server", auth.Error);
        // Unlike LoginAsync, data calls throw: IsOffline is set and IsAuthError is not.
        var ex = await Assert.ThrowsAsync<ApiException>(api.GetMailboxesAsync);
        Assert.True(ex.IsOffline);
        Assert.False(ex.IsAuthError);
    }

    [Fact]
    public async Task Guard_Maps401ToSignIn_403ToPermission_AndOtherStatusesToServerError()
    {
        await using var server = await StubHost.StartAsync();
        var anonymous = new ApiClient();
        anonymous.Configure(server.BaseUrl, null);
        // Without a token the server answers 401, which the client flags as IsAuthError.
        var unauthorized = await Assert.ThrowsAsync<ApiException>(anonymous.GetMailboxesAsync);
        Assert.True(unauthorized.IsAuthError);

        // Mailbox 3 belongs to the seed's other user.
        var api = await server.SignInAsync();
        // A 403 is flagged neither auth nor offline, and its message mentions permission.
        var forbidden = await Assert.ThrowsAsync<ApiException>(() => api.GetMessagesAsync(3));
        Assert.False(forbidden.IsAuthError || forbidden.IsOffline);
        Assert.Contains("permission", forbidden.Message);

        // A server that fails outright.
        var broken = new ApiClient();
        // A 503 gives a generic message built only from the status code, as the exact string below
        // shows.
        broken.Configure(StubHost.AnswersOnce(503), "token");
        var serverError = await Assert.ThrowsAsync<ApiException>(broken.GetMailboxesAsync);
        Assert.Equal("Server error (503).", serverError.Message);
        Assert.False(serverError.IsAuthError || serverError.IsOffline);
    }

    [Fact]
    public async Task Send_WithAttachments_ArrivesInTheRecipientMailbox()
    {
        await using var server = await StubHost.StartAsync();
        var api = await server.SignInAsync();
        // The u8 literal yields UTF-8 bytes, so the downloaded attachment can be compared byte for
        // byte.
        byte[] notes = "meeting notes"u8.ToArray(), blob = [1, 2, 3, 4];

        // Sent from mailbox 1 to the address read back from mailbox 2. The second attachment has
        // an empty content type.
        await api.SendAsync(1, DraftType.New, null, "alex.work@example.test", null, null, "Files for you", "<p>See attached</p>", null,
            [("notes.txt", notes, "text/plain"), ("data.bin", blob, "")]);

        var arrived = (await api.GetMessagesAsync(2))!.Single(m => m.Subject == "Files for you");
        Assert.True(arrived.HasAttachments);
        var detail = await api.GetMessageAsync(arrived.Id);
        // Order() makes the check independent of the order in which the server lists attachments.
        Assert.Equal(["data.bin", "notes.txt"], detail!.Attachments.Select(a => a.FileName).Order());
        var notesPart = detail.Attachments.Single(a => a.FileName == "notes.txt");
        Assert.Equal(notes, await api.DownloadAttachmentAsync(notesPart.Id));
        // The sender's copy appears in mailbox 1's sent list, with its attachment flag set too.
        Assert.Contains((await api.GetSentAsync(1))!, s => s.Subject == "Files for you" && s.HasAttachments);
    }

    [Fact]
    public void TolerantEnumConverter_ReadsStringsAndNumbers_NullableOnesToo_AndFallsBackOnUnknownValues()
    {
        // Web defaults bind the camelCase entryType property to EntryType.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new TolerantEnumConverter() } };
        // Wraps the raw JSON token passed in, quoted string or bare number, as the entryType
        // value.
        EntryType Read(string value) => JsonSerializer.Deserialize<FilterEntryDto>($$"""{"entryType":{{value}}}""", options)!.EntryType;

        Assert.Equal(EntryType.Domain, Read("\"domain\""));
        Assert.Equal(EntryType.Domain, Read("1"));
        // An unknown name and an undefined number (7) both fall back to Email.
        Assert.Equal(EntryType.Email, Read("\"Wildcard\""));
        Assert.Equal(EntryType.Email, Read("7"));
        // The converter also handles EntryType? directly: a name maps to its value and JSON null
        // gives null.
        Assert.Equal(EntryType.Domain, JsonSerializer.Deserialize<EntryType?>("\"domain\"", options));
        Assert.Null(JsonSerializer.Deserialize<EntryType?>("null", options));
    }

    [Fact]
    public async Task UpdateCheck_FindsTheNewerVersion_AndFailsWithoutAServer()
    {
        await using var server = await StubHost.StartAsync();
        var api = new ApiClient();
        api.Configure(server.BaseUrl, null);

        // The stub's manifest reports version 99.0.0, and the check flags it as an available
        // update.
        var found = await new UpdateService(api).CheckAsync();
        Assert.True(found.UpdateAvailable);
        Assert.Equal("99.0.0", found.Manifest!.Version);

        // Pointing the same client at a dead port makes the check set CheckFailed and offer no
        // update.
        api.Configure(StubHost.NothingListening(), null);
        var failed = await new UpdateService(api).CheckAsync();
        Assert.True(failed.CheckFailed);
        Assert.False(failed.UpdateAvailable);
    }

    [Fact]
    public async Task UpdateDownload_ReportsProgressUpToTheWholeFile_AndTakesNoPlainHttpInstallerFromAnotherServer()
    {
        await using var server = await StubHost.StartAsync();
        var api = new ApiClient();
        api.Configure(server.BaseUrl, null);
        var updates = new UpdateService(api);
        var manifest = (await updates.CheckAsync()).Manifest!;
        var reports = new List<double>();

        // Recorder adds each report as it is made, so reports is complete once DownloadAsync
        // returns.
        var path = await updates.DownloadAsync(manifest, new Recorder(reports));
        try
        {
            Assert.True(File.Exists(path));
            Assert.True(new FileInfo(path!).Length > 0);
            // Progress ends at exactly 1.0 and never decreases; comparing the list with its sorted
            // copy proves the second.
            Assert.Equal(1.0, reports[^1]);
            Assert.Equal(reports.Order(), reports);
        }
        finally { File.Delete(path!); }

        // An installer on another server, over plain http, is not fetched.
        await using var other = await StubHost.StartAsync();
        // The URL points at a second stub host on another port, over http. DownloadAsync returns
        // null instead of a file path.
        Assert.Null(await updates.DownloadAsync(new UpdateManifest { Version = "99.0.0", Url = other.BaseUrl + "/api/v1/app/installer" }));
    }

    /// <summary>Records each report as it is made (Progress&lt;T&gt; would post them later).</summary>
    private sealed class Recorder(List<double> reports) : IProgress<double>
    {
        public void Report(double value) => reports.Add(value);
    }
}
