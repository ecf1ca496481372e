/*
 * Backs the sign-in screen by prefilling the server and email from the token store, validating and
 * normalizing input, and calling the API client to log in or change the password. A login response
 * that demands a password change sets NeedsPasswordChange and returns false, leaving
 * ChangePasswordAsync to finish with the same server and email. Both successful paths end in
 * Persist, which saves the credentials and reconfigures the client with the new token.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();
    private readonly TokenStore _tokens = App.Services.GetRequiredService<TokenStore>();

    [ObservableProperty] private string serverUrl = "";
    [ObservableProperty] private string email = "";
    [ObservableProperty] private bool busy;
    [ObservableProperty] private string? error;
    [ObservableProperty] private bool needsPasswordChange;

    public LoginViewModel()
    {
        var saved = _tokens.Load();
        if (saved != null) { ServerUrl = saved.ServerUrl; Email = saved.Email; }
    }

    /// <summary>"mail.example.com" -> "https://mail.example.com". Leaves a real URL (http:// etc.) untouched.</summary>
    public static string NormalizeUrl(string url)
    {
        // Whitespace and trailing slashes go first, so " mail.example.com/ " becomes
        // "mail.example.com" before the scheme check.
        url = (url ?? "").Trim().TrimEnd('/');
        if (url.Length == 0) return url;
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;
        return url;
    }

    /// <returns>true when signed in and ready; false when the user must change their password first.</returns>
    public async Task<bool> SignInAsync(string password)
    {
        if (string.IsNullOrWhiteSpace(ServerUrl)) { Error = "Enter the server address."; return false; }
        if (string.IsNullOrWhiteSpace(Email)) { Error = "Enter your email."; return false; }

        // The normalized value is written back to the bound property, so the field shows the https
        // form that was actually tried.
        ServerUrl = NormalizeUrl(ServerUrl);
        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out _))
        {
            Error = "That server address doesn't look valid. Example: https://selrelor.yourdomain.com";
            return false;
        }

        Busy = true;
        Error = null;
        // Exceptions from the API client are not caught here and reach the caller, while finally
        // still clears Busy.
        try
        {
            // The login request is sent without a token, which is applied only in Persist.
            _api.Configure(ServerUrl.Trim(), null);
            var resp = await _api.LoginAsync(Email.Trim(), password, Environment.MachineName);
            // This check runs before the token check, so a password-change demand wins even when a
            // token also came back.
            if (resp.MustChangePassword)
            {
                NeedsPasswordChange = true;
                return false;
            }
            if (string.IsNullOrEmpty(resp.Token))
            {
                Error = resp.Error ?? "Sign-in failed.";
                return false;
            }
            Persist(resp.Token);
            return true;
        }
        finally { Busy = false; }
    }

    public async Task<bool> ChangePasswordAsync(string current, string newPassword, string confirm)
    {
        // An empty or seven-character password is rejected before any request is made.
        if (newPassword.Length < 8) { Error = "New password must be at least 8 characters."; return false; }
        if (newPassword != confirm) { Error = "The new passwords don't match."; return false; }

        Busy = true;
        Error = null;
        try
        {
            // Normalizing again leaves an already normalized address unchanged, since a value with
            // a scheme and no trailing slash passes through as is.
            ServerUrl = NormalizeUrl(ServerUrl);
            _api.Configure(ServerUrl, null);
            var resp = await _api.ChangePasswordAsync(Email.Trim(), current, newPassword, Environment.MachineName);
            if (string.IsNullOrEmpty(resp.Token))
            {
                Error = resp.Error ?? "Couldn't change the password.";
                return false;
            }
            Persist(resp.Token);
            return true;
        }
        finally { Busy = false; }
    }

    private void Persist(string token)
    {
        // Values are trimmed so the saved credentials match what the constructor loads back into
        // the fields on the next start.
        _tokens.Save(new StoredCredentials { ServerUrl = ServerUrl.Trim(), Email = Email.Trim(), Token = token });
        _api.Configure(ServerUrl.Trim(), token);
    }
}
