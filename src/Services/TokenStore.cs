using System.Text.Json;

namespace SelreLor.Desktop.Services;

/// <summary>The signed-in session of this profile: which server, which account, and its token.</summary>
public class StoredCredentials
{
    public string ServerUrl { get; set; } = "";
    public string Email { get; set; } = "";
    public string Token { get; set; } = "";
}

/// <summary>Keeps the session in the profile's data folder so the next start skips the login.</summary>
public class TokenStore
{
    /// <summary>Null when nothing is stored or the file can't be read.</summary>
    public StoredCredentials? Load()
    {
        try
        {
            return File.Exists(AppPaths.SessionFile)
                ? JsonSerializer.Deserialize<StoredCredentials>(File.ReadAllText(AppPaths.SessionFile))
                : null;
        }
        catch { return null; }
    }

    public void Save(StoredCredentials credentials) =>
        File.WriteAllText(AppPaths.SessionFile, JsonSerializer.Serialize(credentials));

    /// <summary>Drops the token; the server and email stay for the next login.</summary>
    public void Clear()
    {
        var stored = Load();
        if (stored is null) return;
        stored.Token = "";
        try { Save(stored); } catch { /* the session stays as it was */ }
    }
}
