using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreLor.Desktop.Services;

/// <summary>
/// A signed-in SelreLor account the app can remember. Display-only record — no
/// token is kept here.
/// </summary>
public class KnownAccount
{
    public string? Profile { get; set; }          // null/"" = the default profile
    public string ServerUrl { get; set; } = "";
    public string Email { get; set; } = "";
    public DateTime LastSignedInUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Profiles match case-insensitively, and null and "" share the same default key.
    /// </summary>
    public string Key => (Profile ?? "").ToLowerInvariant();
    public string ProfileLabel => string.IsNullOrEmpty(Profile) ? "Default" : Profile!;
    /// <summary>Host portion of the server URL, for compact display.</summary>
    public string ServerLabel
    {
        get
        {
            var host = (ServerUrl ?? "").Trim().TrimEnd('/');
            var i = host.IndexOf("://", StringComparison.Ordinal);
            return i >= 0 ? host[(i + 3)..] : host;
        }
    }
}

/// <summary>
/// Small read/write list of the accounts this app has signed into, kept in a plaintext
/// JSON file. Best-effort: a corrupt file simply yields an empty list and is rewritten
/// on the next successful sign-in. The access token is never stored here.
/// </summary>
public static class AccountRegistry
{
    private static readonly object Gate = new();

    /// <summary>With forSave, a file that exists but can't be read throws instead, so nothing is saved over it.</summary>
    public static List<KnownAccount> Load(bool forSave = false)
    {
        try
        {
            if (!File.Exists(AppPaths.AccountsFile)) return new List<KnownAccount>();
            var raw = File.ReadAllText(AppPaths.AccountsFile);
            // JSON null gives an empty list, and entries without an email are dropped.
            return (JsonSerializer.Deserialize<List<KnownAccount>>(raw) ?? new List<KnownAccount>())
                .Where(a => !string.IsNullOrWhiteSpace(a.Email))
                .ToList();
        }
        catch (Exception ex) when (!forSave || ex is not IOException and not UnauthorizedAccessException)
        {
            // A parse error, or any read error outside a save, is treated as no saved accounts.
            return new List<KnownAccount>();
        }
    }

    /// <summary>Record (or refresh) an account after a successful sign-in.</summary>
    public static void Upsert(string? profile, string serverUrl, string email)
    {
        // A blank email is skipped, since Load would drop it anyway.
        if (string.IsNullOrWhiteSpace(email)) return;
        try
        {
            // Serializes the load-modify-save sequence within this process.
            lock (Gate)
            {
                var list = Load(forSave: true);
                var key = (profile ?? "").ToLowerInvariant();
                // Keeps at most one entry per profile key, so a repeat sign-in replaces it.
                list.RemoveAll(a => a.Key == key);
                list.Add(new KnownAccount
                {
                    Profile = profile,
                    ServerUrl = serverUrl ?? "",
                    Email = email,
                    LastSignedInUtc = DateTime.UtcNow,
                });
                Save(list);
            }
        }
        catch { /* best-effort */ }
    }

    public static void Remove(string? profile)
    {
        try
        {
            lock (Gate)
            {
                var list = Load(forSave: true);
                var key = (profile ?? "").ToLowerInvariant();
                list.RemoveAll(a => a.Key == key);
                Save(list);
            }
        }
        catch { /* best-effort */ }
    }

    private static void Save(List<KnownAccount> list)
    {
        // Sorted by label, so the default profile sorts as "Default".
        var json = JsonSerializer.Serialize(list.OrderBy(a => a.ProfileLabel, StringComparer.OrdinalIgnoreCase).ToList(),
            new JsonSerializerOptions { WriteIndented = true });
        var tmp = AppPaths.AccountsFile + ".tmp";
        // Writes to a temp file first, so a failed write leaves the existing file as it was.
        File.WriteAllText(tmp, json);
        File.Copy(tmp, AppPaths.AccountsFile, overwrite: true);
        // A leftover temp file is overwritten on the next save.
        try { File.Delete(tmp); } catch { /* best-effort */ }
    }
}
