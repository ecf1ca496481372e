namespace SelreLor.Desktop.Services;

/// <summary>
/// Where this app keeps its files. Each profile (--profile NAME) gets its own data folder, so its
/// settings, session and cache never meet another profile's; the list of known accounts is shared
/// by all profiles so the account switcher can show them all.
/// </summary>
public static class AppPaths
{
    /// <summary>Null for the default profile.</summary>
    public static string? ProfileName { get; private set; }
    private static string RootDir { get; set; } = "";
    public static string DataDir { get; private set; } = "";

    public static string CacheDb => Path.Combine(DataDir, "cache.db");
    public static string AttachmentsDir => Path.Combine(DataDir, "attachments");
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string SessionFile => Path.Combine(DataDir, "session.json");
    public static string AccountsFile => Path.Combine(RootDir, "accounts.json");

    public static void Initialize(string? profile)
    {
        ProfileName = string.IsNullOrWhiteSpace(profile) ? null : profile.Trim();
        RootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelreLorMail");
        DataDir = ProfileName is null ? RootDir : Path.Combine(RootDir, "profiles", ProfileName);
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(AttachmentsDir);
    }
}
