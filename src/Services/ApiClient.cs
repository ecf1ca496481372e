/*
 * Wraps one shared HttpClient for the server's REST API; Configure sets the base URL and the
 * Bearer header, and every later call reads both, so Configure must run before any request. Each
 * public method builds a route and an optional body and hands off to a small set of private
 * helpers. GetAsync and PostJsonAsync deserialize a JSON reply, SendJsonAsync and SendVoidAsync go
 * through SendRawAsync without reading the body, and DownloadAsync returns raw bytes. Each helper
 * passes the response to Guard, which turns a failed status into an ApiException, while transport
 * failures recognised by IsNetwork become an ApiException with isNetwork set. Sign-in and password
 * change report errors inside the returned AuthResponse instead, and SendAsync posts multipart
 * form data with its own error handling.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SelreLor.Desktop.Models;

namespace SelreLor.Desktop.Services;

/// <summary>Thin HTTP client for the SelreLor server API. Sends the Bearer token on authenticated
/// calls; the server URL and token are set through Configure. Throws ApiException for anything the UI should surface.</summary>
public class ApiClient
{
    /// <summary>
    /// One client is reused for every call, so the five-minute timeout also covers attachment
    /// downloads and multipart sends; when it expires HttpClient throws TaskCanceledException,
    /// which IsNetwork treats as offline.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Empty until Configure runs; Url puts it in front of every route.
    /// </summary>
    private string _baseUrl = "";

    public string BaseUrl => _baseUrl;
    /// <summary>
    /// Only tells whether Configure was given a non-empty token; the token's validity is learnt
    /// only when a call comes back 401.
    /// </summary>
    public bool HasToken => _http.DefaultRequestHeaders.Authorization != null;

    /// <summary>
    /// Shared by every request body and every response read, so property naming and case handling
    /// stay consistent; the Web defaults write camelCase names and match names case-insensitively
    /// when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { Converters = { new TolerantEnumConverter() } };

    /// <summary>
    /// May be called again at any time; the new URL and token apply to every request sent after it.
    /// </summary>
    public void Configure(string serverUrl, string? token)
    {
        _baseUrl = (serverUrl ?? "").Trim().TrimEnd('/');
        if (_baseUrl.Length > 0 &&
            !_baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !_baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            _baseUrl = "https://" + _baseUrl;
        // A null or empty token removes the header, so HasToken turns false and later calls go out
        // unauthenticated.
        _http.DefaultRequestHeaders.Authorization =
            string.IsNullOrEmpty(token) ? null : new AuthenticationHeaderValue("Bearer", token);
    }

    private string Url(string path) => _baseUrl + "/" + path.TrimStart('/');

    // ---------- auth ----------
    public async Task<AuthResponse> LoginAsync(string email, string password, string deviceName) =>
        await PostForAuthAsync("api/v1/auth/login", new { email, password, deviceName });

    /// <summary>
    /// Shares PostForAuthAsync with login, so a failure comes back in AuthResponse.Error rather
    /// than as an exception.
    /// </summary>
    public async Task<AuthResponse> ChangePasswordAsync(string email, string currentPassword, string newPassword, string deviceName) =>
        await PostForAuthAsync("api/v1/auth/change-password",
            new { email, currentPassword, newPassword, deviceName });

    /// <summary>
    /// Unlike the other helpers this never throws ApiException and never calls Guard: network
    /// failures and bad statuses both end up as an AuthResponse with Error set.
    /// </summary>
    private async Task<AuthResponse> PostForAuthAsync(string path, object body)
    {
        try
        {
            // Sent with whatever Authorization header is current, so a login after an earlier
            // session still carries the old token.
            using var resp = await _http.PostAsJsonAsync(Url(path), body, Json);
            // The body is read even on failure, so an error message sent by the server wins. A
            // JSON null body, or a failed status's body that isn't JSON (a proxy's error page),
            // becomes an empty response.
            AuthResponse? auth = null;
            // Only a failed status swallows a JsonException; a success response whose body isn't
            // JSON lets the exception reach the caller, because IsNetwork does not match it.
            try { auth = await resp.Content.ReadFromJsonAsync<AuthResponse>(Json); }
            catch (JsonException) when (!resp.IsSuccessStatusCode) { }
            auth ??= new AuthResponse();
            // The status fallback is used only when the server gave no message, e.g. a 502 HTML
            // page gives "Sign-in failed (502)."; the wording is the same for password changes.
            if (!resp.IsSuccessStatusCode && string.IsNullOrEmpty(auth.Error))
                auth.Error = $"Sign-in failed ({(int)resp.StatusCode}).";
            return auth;
        }
        catch (Exception ex) when (IsNetwork(ex)) { return new AuthResponse { Error = "Couldn't reach the server. Check the server address and your connection." }; }
    }

    /// <summary>
    /// Leaves the Authorization header in place; dropping the local token needs another call to
    /// Configure.
    /// </summary>
    public Task LogoutAsync() => SendVoidAsync(HttpMethod.Post, "api/v1/auth/logout");

    public Task<UserDto?> GetMeAsync() => GetAsync<UserDto>("api/v1/auth/me");

    // ---------- mailboxes ----------
    public Task<List<MailboxDto>?> GetMailboxesAsync() => GetAsync<List<MailboxDto>>("api/v1/mailboxes");

    public Task<RetentionPolicyDto?> GetRetentionAsync() => GetAsync<RetentionPolicyDto>("api/v1/retention");

    public Task<List<MailboxCardDto>?> GetDashboardAsync() => GetAsync<List<MailboxCardDto>>("api/v1/dashboard");

    /// <summary>
    /// The bool is interpolated with its .NET text, so the query reads "done=False" or "done=True".
    /// </summary>
    public Task<List<FollowUpDto>?> GetFollowUpsAsync(bool done = false) => GetAsync<List<FollowUpDto>>($"api/v1/followups?done={done}");

    /// <summary>
    /// A null dueDate is still written as a null property, because the Web defaults do not skip
    /// nulls.
    /// </summary>
    public Task SetDueAsync(int id, DateOnly? dueDate) => SendJsonAsync($"api/v1/messages/{id}/due", new { dueDate });
    public Task SetDueNoteAsync(int id, string? note) => SendJsonAsync($"api/v1/messages/{id}/due/note", new { note });
    public Task CompleteDueAsync(int id) => SendVoidAsync(HttpMethod.Post, $"api/v1/messages/{id}/due/complete");
    public Task ReopenDueAsync(int id) => SendVoidAsync(HttpMethod.Post, $"api/v1/messages/{id}/due/reopen");

    public Task<List<MessageSummaryDto>?> GetMessagesAsync(int mailboxId) =>
        GetAsync<List<MessageSummaryDto>>($"api/v1/mailboxes/{mailboxId}/messages");

    /// <summary>
    /// The cursor is escaped so characters such as '+' or ':' survive the query string, and a null
    /// cursor is sent as "since=".
    /// </summary>
    public Task<MessageChangesResponse?> GetChangesAsync(int mailboxId, string since) =>
        GetAsync<MessageChangesResponse>($"api/v1/mailboxes/{mailboxId}/messages/changes?since={Uri.EscapeDataString(since ?? "")}");

    public Task<List<DeviceDto>?> GetDevicesAsync() => GetAsync<List<DeviceDto>>("api/v1/devices");
    public Task RevokeDeviceAsync(int id) => SendVoidAsync(HttpMethod.Post, $"api/v1/devices/{id}/revoke");

    public Task<MessageDetailDto?> GetMessageAsync(int id) => GetAsync<MessageDetailDto>($"api/v1/messages/{id}");

    public Task<MessageHeadersDto?> GetMessageHeadersAsync(int id) => GetAsync<MessageHeadersDto>($"api/v1/messages/{id}/headers");

    public Task<List<SentSummaryDto>?> GetSentAsync(int mailboxId) => GetAsync<List<SentSummaryDto>>($"api/v1/mailboxes/{mailboxId}/sent");

    public Task<SentDetailDto?> GetSentMessageAsync(int id) => GetAsync<SentDetailDto>($"api/v1/sent/{id}");

    public Task<List<FolderDto>?> GetFoldersAsync(int mailboxId) =>
        GetAsync<List<FolderDto>>($"api/v1/mailboxes/{mailboxId}/folders");

    public Task<List<SignatureDto>?> GetSignaturesAsync(int mailboxId) =>
        GetAsync<List<SignatureDto>>($"api/v1/mailboxes/{mailboxId}/signatures");

    // ---------- preferences ----------
    public Task<PreferencesDto?> GetPreferencesAsync(int mailboxId) => GetAsync<PreferencesDto>($"api/v1/mailboxes/{mailboxId}/preferences");

    // ---------- search ----------
    public Task<List<MessageSummaryDto>?> SearchAsync(int mailboxId, string q) =>
        GetAsync<List<MessageSummaryDto>>($"api/v1/mailboxes/{mailboxId}/search?q={Uri.EscapeDataString(q)}");

    // ---------- temporary addresses ----------
    public Task<List<MessageSummaryDto>?> GetTempMessagesAsync() => GetAsync<List<MessageSummaryDto>>("api/v1/temp-messages");

    // ---------- temp-address suggestion ----------
    public Task<TempAddressCandidateDto?> GetTempAddressCandidateAsync() => GetAsync<TempAddressCandidateDto>("api/v1/temp-addresses/candidate");

    /// <summary>
    /// Returns the list of temp addresses, deserialized from JSON like every other GetAsync call.
    /// </summary>
    public Task<List<TempAddressDto>?> GetTempAddressesAsync() => GetAsync<List<TempAddressDto>>("api/v1/temp-addresses");

    /// <summary>Creates a temp address; <paramref name="candidateAddress"/> is sent along when supplied.</summary>
    public Task<TempAddressDto?> CreateTempAddressAsync(int durationMinutes, string? candidateAddress = null)
        => PostJsonAsync<TempAddressDto>("api/v1/temp-addresses", new { durationMinutes, candidateAddress });

    public Task ExtendTempAddressAsync(int id) => SendVoidAsync(HttpMethod.Post, $"api/v1/temp-addresses/{id}/extend");

    // ---------- drafts ----------
    public Task<List<DraftSummaryDto>?> GetDraftsAsync(int mailboxId) => GetAsync<List<DraftSummaryDto>>($"api/v1/mailboxes/{mailboxId}/drafts");

    public Task<DraftDto?> GetDraftAsync(int id) => GetAsync<DraftDto>($"api/v1/drafts/{id}");

    /// <summary>
    /// The reply is read as a map of string keys to ints; null id and signatureId go out as JSON
    /// nulls.
    /// </summary>
    public Task<Dictionary<string, int>?> SaveDraftAsync(int mailboxId, int? id, string? to, string? cc, string? bcc, string? subject, string? htmlBody, int? signatureId) =>
        PostJsonAsync<Dictionary<string, int>>($"api/v1/mailboxes/{mailboxId}/drafts", new { id, to, cc, bcc, subject, htmlBody, signatureId });

    public Task DeleteDraftAsync(int id) => SendVoidAsync(HttpMethod.Delete, $"api/v1/drafts/{id}");

    // ---------- message actions ----------
    public Task MarkReadAsync(int id, bool read) => SendVoidAsync(HttpMethod.Post, $"api/v1/messages/{id}/{(read ? "read" : "unread")}");
    /// <summary>
    /// The flag value only picks the route segment, so false posts to ".../unflag" and no body is
    /// sent.
    /// </summary>
    public Task FlagAsync(int id, bool flag) => SendVoidAsync(HttpMethod.Post, $"api/v1/messages/{id}/{(flag ? "flag" : "unflag")}");
    /// <summary>
    /// A null folderId is sent explicitly as a null property in the JSON body.
    /// </summary>
    public Task MoveAsync(int id, int? folderId) => SendJsonAsync($"api/v1/messages/{id}/move", new { folderId });
    public Task DeleteAsync(int id) => SendVoidAsync(HttpMethod.Post, $"api/v1/messages/{id}/delete");
    public Task RestoreAsync(int id) => SendVoidAsync(HttpMethod.Post, $"api/v1/messages/{id}/restore");
    public Task PermanentDeleteAsync(int id) => SendVoidAsync(HttpMethod.Post, $"api/v1/messages/{id}/permanent-delete");
    public Task MarkSpamAsync(int id, string scope) => SendJsonAsync($"api/v1/messages/{id}/spam", new { scope });
    public Task NotSpamAsync(int id) => SendVoidAsync(HttpMethod.Post, $"api/v1/messages/{id}/notspam");
    public Task RegisterSpamAndDeleteAsync(int id) => SendVoidAsync(HttpMethod.Post, $"api/v1/messages/{id}/register-spam-delete");
    public Task WhitelistAsync(int id, string scope, bool star = false) => SendJsonAsync($"api/v1/messages/{id}/whitelist", new { scope, star });
    public Task BlockAsync(int id, string scope) => SendJsonAsync($"api/v1/messages/{id}/block", new { scope });

    // ---------- folders ----------
    public Task<FolderDto?> CreateFolderAsync(int mailboxId, string name, int? parentFolderId = null) =>
        PostJsonAsync<FolderDto>($"api/v1/mailboxes/{mailboxId}/folders", new { name, parentFolderId });

    /// <summary>
    /// Passes PUT through SendJsonAsync's optional method; every other JSON send there defaults to
    /// POST.
    /// </summary>
    public Task RenameFolderAsync(int folderId, string name, int? parentFolderId = null) =>
        SendJsonAsync($"api/v1/folders/{folderId}", new { name, parentFolderId }, HttpMethod.Put);

    /// <summary>
    /// The action rides in the query string, escaped, and defaults to "inbox" when the caller gives
    /// none.
    /// </summary>
    public Task DeleteFolderAsync(int folderId, string messageAction = "inbox") =>
        SendVoidAsync(HttpMethod.Delete, $"api/v1/folders/{folderId}?messageAction={Uri.EscapeDataString(messageAction)}");

    // ---------- prefix routes ----------
    public Task<List<PrefixRouteDto>?> GetPrefixRoutesAsync(int mailboxId) =>
        GetAsync<List<PrefixRouteDto>>($"api/v1/mailboxes/{mailboxId}/prefix-routes");

    /// <summary>
    /// Returns the route the server sends back; a null id goes out as a JSON null.
    /// </summary>
    public Task<PrefixRouteDto?> SavePrefixRouteAsync(int mailboxId, int? id, string prefixText, int folderId) =>
        PostJsonAsync<PrefixRouteDto>($"api/v1/mailboxes/{mailboxId}/prefix-routes", new { id, prefixText, folderId });

    public Task DeletePrefixRouteAsync(int mailboxId, int id) =>
        SendVoidAsync(HttpMethod.Delete, $"api/v1/mailboxes/{mailboxId}/prefix-routes/{id}");

    // ---------- signatures ----------
    public Task SaveSignatureAsync(int mailboxId, int? id, string name, string htmlBody, bool isDefault) =>
        SendJsonAsync($"api/v1/mailboxes/{mailboxId}/signatures", new { id, name, htmlBody, isDefault });

    public Task DeleteSignatureAsync(int id) => SendVoidAsync(HttpMethod.Delete, $"api/v1/signatures/{id}");

    // ---------- settings (aggressiveness + whitelist/blacklist) ----------
    public Task SetAggressivenessAsync(int mailboxId, SpamAggressiveness level) =>
        SendJsonAsync($"api/v1/mailboxes/{mailboxId}/preferences/aggressiveness", new { level = level.ToString() });

    /// <summary>
    /// The list name is sent as given and the entry type by its enum name.
    /// </summary>
    public Task AddFilterAsync(int mailboxId, string list, EntryType type, string value) =>
        SendJsonAsync($"api/v1/mailboxes/{mailboxId}/preferences/filters", new { list, type = type.ToString(), value });

    public Task RemoveFilterAsync(int mailboxId, string list, int id) =>
        SendVoidAsync(HttpMethod.Delete, $"api/v1/mailboxes/{mailboxId}/preferences/filters/{list}/{id}");

    /// <summary>
    /// An empty anonymous object is posted so the request carries a "{}" JSON body; the reply is
    /// read as a string-to-bool map.
    /// </summary>
    public Task<Dictionary<string, bool>?> ToggleWhitelistStarAsync(int mailboxId, int id) =>
        PostJsonAsync<Dictionary<string, bool>>($"api/v1/mailboxes/{mailboxId}/preferences/whitelist/{id}/star", new { });

    // ---------- contacts (address book) ----------
    public Task<List<ContactDto>?> GetContactsAsync() => GetAsync<List<ContactDto>>("api/v1/contacts");
    /// <summary>
    /// The query is escaped, so "a&amp;b" travels as "a%26b" inside a single q parameter.
    /// </summary>
    public Task<List<ContactDto>?> SearchContactsAsync(string q) => GetAsync<List<ContactDto>>("api/v1/contacts/search?q=" + Uri.EscapeDataString(q));
    public Task<ContactDto?> SaveContactAsync(int? id, string email, string? displayName, string? company, string? notes) =>
        PostJsonAsync<ContactDto>("api/v1/contacts", new { id, email, displayName, company, notes });
    public Task DeleteContactAsync(int id) => SendVoidAsync(HttpMethod.Delete, $"api/v1/contacts/{id}");

    // ---------- AI assistant ----------
    public Task<List<AiCredentialDto>?> GetAiProvidersAsync() => GetAsync<List<AiCredentialDto>>("api/v1/ai/providers");

    /// <summary>
    /// The provider goes by enum name; null key, model or base URL are sent as JSON nulls.
    /// </summary>
    public Task SaveAiProviderAsync(AiProvider provider, string? apiKey, string? model, string? customBaseUrl, bool makeDefault) =>
        SendJsonAsync("api/v1/ai/providers", new { provider = provider.ToString(), apiKey, model, customBaseUrl, makeDefault });

    /// <summary>
    /// The enum is interpolated into the path as its name.
    /// </summary>
    public Task DeleteAiProviderAsync(AiProvider provider) => SendVoidAsync(HttpMethod.Delete, $"api/v1/ai/providers/{provider}");

    /// <summary>
    /// A null provider becomes a null property, since provider?.ToString() yields null.
    /// </summary>
    public Task<AiGenerateResponse?> GenerateComposeAsync(string prompt, AiProvider? provider) =>
        PostJsonAsync<AiGenerateResponse>("api/v1/ai/generate-compose", new { prompt, provider = provider?.ToString() });

    public Task<AiGenerateResponse?> GenerateReplyAsync(int messageId, string? guidance, AiProvider? provider) =>
        PostJsonAsync<AiGenerateResponse>("api/v1/ai/generate-reply", new { messageId, guidance, provider = provider?.ToString() });

    public Task<AiCleanPreviewResponse?> AiCleanPreviewAsync(int mailboxId, string whatToFind, AiProvider? provider) =>
        PostJsonAsync<AiCleanPreviewResponse>($"api/v1/mailboxes/{mailboxId}/ai-clean/preview", new { whatToFind, provider = provider?.ToString() });

    /// <summary>
    /// The optional filters and date bounds are all sent, null or not, as properties of one JSON
    /// body.
    /// </summary>
    public Task<AiCleanExecuteResponse?> AiCleanExecuteAsync(int mailboxId, string action,
        string? subjectContains, string? fromContains, string? bodyContains, DateTime? dateFromUtc, DateTime? dateToUtc) =>
        PostJsonAsync<AiCleanExecuteResponse>($"api/v1/mailboxes/{mailboxId}/ai-clean/execute",
            new { action, subjectContains, fromContains, bodyContains, dateFromUtc, dateToUtc });

    // ---------- admin ----------
    public Task<RefreshLicenseResponse?> RefreshLicenseAsync() =>
        PostJsonAsync<RefreshLicenseResponse>("api/v1/admin/refresh-license", new { });

    // ---------- unsubscribe ----------
    public Task<UnsubscribeInfoDto?> GetUnsubscribeInfoAsync(int messageId) => GetAsync<UnsubscribeInfoDto>($"api/v1/messages/{messageId}/unsubscribe");
    /// <summary>
    /// Posts an empty JSON object and deserializes the result.
    /// </summary>
    public Task<UnsubscribeExecuteResponse?> ExecuteUnsubscribeAsync(int messageId) =>
        PostJsonAsync<UnsubscribeExecuteResponse>($"api/v1/messages/{messageId}/unsubscribe", new { });

    // ---------- attachments ----------
    public Task<byte[]> DownloadAttachmentAsync(int id) => DownloadAsync($"api/v1/attachments/{id}");
    /// <summary>
    /// The whole attachment is buffered into memory as one byte array before returning.
    /// </summary>
    public Task<byte[]> DownloadSentAttachmentAsync(int id) => DownloadAsync($"api/v1/sent-attachments/{id}");

    // ---------- send ----------
    public async Task SendAsync(int mailboxId, DraftType mode, int? originalMessageId,
        string? to, string? cc, string? bcc, string? subject, string? body, int? signatureId,
        IEnumerable<(string FileName, byte[] Data, string MimeType)> attachments)
    {
        // All nine fields are always present; nulls become empty strings, so a missing
        // originalMessageId arrives as "". Disposing the form also disposes every part added to
        // it.
        using var content = new MultipartFormDataContent
        {
            { new StringContent(mailboxId.ToString()), "mailboxId" },
            { new StringContent(mode.ToString()), "mode" },
            { new StringContent(originalMessageId?.ToString() ?? ""), "originalMessageId" },
            { new StringContent(to ?? ""), "to" },
            { new StringContent(cc ?? ""), "cc" },
            { new StringContent(bcc ?? ""), "bcc" },
            { new StringContent(subject ?? ""), "subject" },
            { new StringContent(body ?? ""), "body" },
            { new StringContent(signatureId?.ToString() ?? ""), "signatureId" },
        };
        // Every file is added under the same form name, "attachments", with its own file name, so
        // the server receives them as one repeated field.
        foreach (var (fileName, data, mimeType) in attachments)
        {
            var part = new ByteArrayContent(data);
            // A null or empty MIME type falls back to application/octet-stream.
            part.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(mimeType) ? "application/octet-stream" : mimeType);
            content.Add(part, "attachments", fileName);
        }

        try
        {
            // Does not call Guard, so a 403 here yields the server's message or "Send failed
            // (403)." rather than Guard's permission text.
            using var resp = await _http.PostAsync(Url("api/v1/send"), content);
            if (!resp.IsSuccessStatusCode)
            {
                string? err = null;
                // Expects a body such as {"error": "..."}; any read or parse failure is swallowed
                // so the status-code message is used instead.
                try { var e = await resp.Content.ReadFromJsonAsync<Dictionary<string, string>>(Json); err = e?.GetValueOrDefault("error"); }
                catch { }
                // isAuth is set only for 401; every other failed status is a plain ApiException.
                throw new ApiException(err ?? $"Send failed ({(int)resp.StatusCode}).", resp.StatusCode == System.Net.HttpStatusCode.Unauthorized, false);
            }
        }
        catch (Exception ex) when (IsNetwork(ex))
        {
            // Nothing is stored by this method; the caller sees isNetwork set and decides what to
            // do with the unsent message, including when a slow upload hits the timeout.
            throw new ApiException("Offline — message queued.", isAuth: false, isNetwork: true);
        }
    }

    // ---------- plumbing ----------
    private async Task<T?> GetAsync<T>(string path)
    {
        // An ApiException raised by Guard is rethrown unchanged so its isAuth flag reaches the
        // caller.
        try
        {
            using var resp = await _http.GetAsync(Url(path));
            Guard(resp);
            // A JSON null body gives null, hence T?; a malformed body raises JsonException, which
            // neither catch clause handles.
            return await resp.Content.ReadFromJsonAsync<T>(Json);
        }
        catch (ApiException) { throw; }
        catch (Exception ex) when (IsNetwork(ex)) { throw new ApiException("Offline.", isAuth: false, isNetwork: true); }
    }

    /// <summary>
    /// Same flow as GetAsync but posts the body with the shared options first.
    /// </summary>
    private async Task<T?> PostJsonAsync<T>(string path, object body)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(Url(path), body, Json);
            Guard(resp);
            return await resp.Content.ReadFromJsonAsync<T>(Json);
        }
        catch (ApiException) { throw; }
        catch (Exception ex) when (IsNetwork(ex)) { throw new ApiException("Offline.", isAuth: false, isNetwork: true); }
    }

    /// <summary>
    /// The body is serialized with the same options as everything else; the method defaults to
    /// POST.
    /// </summary>
    private Task SendJsonAsync(string path, object body, HttpMethod? method = null)
        => SendRawAsync(new HttpRequestMessage(method ?? HttpMethod.Post, Url(path)) { Content = JsonContent.Create(body, options: Json) });

    /// <summary>
    /// Builds a request with no content, for routes whose action lies entirely in the URL.
    /// </summary>
    private Task SendVoidAsync(HttpMethod method, string path) => SendRawAsync(new HttpRequestMessage(method, Url(path)));

    /// <summary>
    /// Shared end point for requests that expect no data back.
    /// </summary>
    private async Task SendRawAsync(HttpRequestMessage req)
    {
        try
        {
            // Both the request and the response are disposed and the response body is never read;
            // only the status matters.
            using (req)
            using (var resp = await _http.SendAsync(req))
                Guard(resp);
        }
        catch (ApiException) { throw; }
        catch (Exception ex) when (IsNetwork(ex)) { throw new ApiException("Offline.", isAuth: false, isNetwork: true); }
    }

    /// <summary>
    /// Returns the body as bytes with no JSON handling; failures follow the same Guard and
    /// IsNetwork rules as the other helpers.
    /// </summary>
    private async Task<byte[]> DownloadAsync(string path)
    {
        try
        {
            using var resp = await _http.GetAsync(Url(path));
            Guard(resp);
            return await resp.Content.ReadAsByteArrayAsync();
        }
        catch (ApiException) { throw; }
        catch (Exception ex) when (IsNetwork(ex)) { throw new ApiException("Offline.", isAuth: false, isNetwork: true); }
    }

    /// <summary>
    /// Checks run in order: success returns, 401 raises an auth error, 403 a permission error, and
    /// anything else a generic one, e.g. 500 gives "Server error (500)." The response body is never
    /// read here, so server messages are lost on these paths.
    /// </summary>
    private static void Guard(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode) return;
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new ApiException("Your session has expired. Please sign in again.", isAuth: true, isNetwork: false);
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new ApiException("You don't have permission to do this — ask an administrator.", isAuth: false, isNetwork: false);
        throw new ApiException($"Server error ({(int)resp.StatusCode}).", isAuth: false, isNetwork: false);
    }

    /// <summary>
    /// TaskCanceledException covers HttpClient's own timeout as well as cancellation, so both are
    /// reported as offline; any other exception type passes through to the caller unchanged.
    /// </summary>
    private static bool IsNetwork(Exception ex) =>
        ex is HttpRequestException || ex is TaskCanceledException || ex is TimeoutException || ex is System.Net.Sockets.SocketException;
}
