// Stand-in for the SelreLor mail server, for local runs and tests; not the real server.
// The in-memory state: entities, the seed loader, ownership checks, change stamps and delivery.
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SelreLorServer;

internal enum SpamAggressiveness { Off, Low, Medium, High }
internal enum FilterOutcome { None, Whitelisted, Blacklisted, Blackholed, Spam }
internal enum EntryType { Email, Domain }
internal enum AiProvider { OpenAI, Anthropic, Gemini, Custom }
internal enum DraftType { New, Reply, ReplyAll, Forward }

// Entities use public fields (read from the seed with IncludeFields); internal members are runtime-only.
internal abstract class Entity { public int Id; }
internal abstract class UserOwned : Entity { public int UserId; }
internal abstract class MailboxOwned : Entity { public int MailboxId; }

internal class User : Entity
{
    public string Email = "", Password = "", DisplayName = "";
    public bool IsAdmin, StartOnDashboard, MustChangePassword;
}

internal class Device : UserOwned
{
    public string DeviceName = "", Token = "";
    public DateTime CreatedUtc, LastSeenUtc;
    public bool Revoked;
}

internal class Mailbox : UserOwned
{
    public string Address = "";
    public string? DisplayName;
    public bool IsDefault;
    public SpamAggressiveness SpamAggressiveness;
}

internal class Folder : MailboxOwned
{
    public string Name = "";
    public int SortOrder;
    public int? ParentFolderId;
}

internal class Attachment : Entity
{
    public string FileName = "", ContentType = "application/octet-stream";
    public byte[] Data = [];
    public bool IsInline;
    public string? ContentId;
    public Attachment Clone(int id) => new() { Id = id, FileName = FileName, ContentType = ContentType, Data = Data, IsInline = IsInline, ContentId = ContentId };
}

internal class Message : MailboxOwned
{
    /// <summary>Set when the message came in through a temporary address; MailboxId is then the mailbox it was created under.</summary>
    public int? TempAddressId;
    public int? FolderId;
    public string? FromName, FromAddress, ToAddresses, CcAddresses, Subject, TextBody, HtmlBody, SpoofReasons, DueNote, ConversationId;
    public DateTime DateSent, DownloadedUtc;
    public bool IsRead, IsSpam, IsDeleted, IsWhitelisted, IsHighPriority, IsFlagged, IsStarredSender, IsSpoofSuspected;
    public DateOnly? DueDate;
    public DateTime? DueCompletedUtc, UnsubscribedUtc;
    public FilterOutcome FilterOutcome;
    /// <summary>Headers beyond the ones generated from the fields (e.g. List-Unsubscribe).</summary>
    public Dictionary<string, string> Headers = [];
    public List<Attachment> Attachments = [];
    /// <summary>Value of the global change counter when this message last changed.</summary>
    internal long Stamp;
    public bool IsFollowUpOpen => DueDate.HasValue && DueCompletedUtc == null;
}

internal class SentMessage : MailboxOwned
{
    public string? FromAddress, FromName, ToAddresses, CcAddresses, BccAddresses, Subject, HtmlBody, TextBody;
    public DateTime SentUtc;
    public List<Attachment> Attachments = [];
}

internal class Signature : MailboxOwned
{
    public string Name = "";
    public string? HtmlBody;
    public bool IsDefault;
    public int SortOrder;
}

internal class Draft : MailboxOwned
{
    public string? ToAddresses, CcAddresses, BccAddresses, Subject, HtmlBody;
    public int? SignatureId;
    public DateTime LastSavedUtc;
}

internal class FilterEntry : MailboxOwned
{
    public string List = ""; // whitelist, blacklist or blackhole
    public EntryType EntryType;
    public string EntryValue = "";
    public int Tally;
    public bool IsStarred;
}

internal class PrefixRoute : MailboxOwned
{
    public string PrefixText = "";
    public int FolderId;
}

internal class Contact : UserOwned
{
    public string Email = "";
    public string? DisplayName, Company, Notes;
}

internal class TempAddress : UserOwned
{
    public int MailboxId, DurationMinutes;
    public string Address = "";
    public DateTime ExpiresUtc;
    public bool IsLive => ExpiresUtc > DateTime.UtcNow;
}

internal class AiCredential : UserOwned
{
    public AiProvider Provider;
    public string? ApiKey, Model, CustomBaseUrl;
    public bool IsDefault;
}

internal record RetentionPolicy(bool Enabled, int RetentionDays, int WarningDays);
internal record VersionManifest(string Version, string? Notes, bool Mandatory);
internal record UnsubscribeRequest(int MessageId, int UserId, string? Target, DateTime RequestedUtc);

/// <summary>Thrown inside a request to answer with this status and {"error": message}.</summary>
internal sealed class HttpError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>All server state. Public fields come from seed.json; guard every use with <see cref="Gate"/>.</summary>
internal sealed class Store
{
    public static readonly string[] FilterLists = ["whitelist", "blacklist", "blackhole"];
    private static readonly string[] FilterPriority = ["blackhole", "whitelist", "blacklist"];

    public List<User> Users = [];
    public List<Device> Devices = [];
    public List<Mailbox> Mailboxes = [];
    public List<Folder> Folders = [];
    public List<Message> Messages = [];
    public List<SentMessage> Sent = [];
    public List<Signature> Signatures = [];
    public List<Draft> Drafts = [];
    public List<FilterEntry> Filters = [];
    public List<PrefixRoute> PrefixRoutes = [];
    public List<Contact> Contacts = [];
    public List<TempAddress> TempAddresses = [];
    public List<AiCredential> AiCredentials = [];
    public RetentionPolicy Retention = new(false, 0, 0);
    public VersionManifest Version = new("0.0.0", null, false);

    // Runtime-only state (internal, so not read from the seed).
    internal readonly Lock Gate = new();
    internal readonly List<JsonElement> CrashReports = [];
    internal readonly List<UnsubscribeRequest> Unsubscribes = [];
    private readonly HashSet<(int UserId, int MailboxId)> _changed = [];
    private long _changeCounter;
    private int _nextId = 1000; // seed ids stay below 1000

    /// <summary>A fresh copy of the embedded seed, so every server instance has its own state.</summary>
    public static Store FromSeed(JsonSerializerOptions options)
    {
        using var stream = typeof(Store).Assembly.GetManifestResourceStream("SelreLorServer.seed.json")
            ?? throw new InvalidOperationException("seed.json is not embedded.");
        var store = JsonSerializer.Deserialize<Store>(stream, options)!;
        foreach (var m in store.Messages)
        {
            m.Headers = new(m.Headers, StringComparer.OrdinalIgnoreCase);
            m.TextBody ??= Html.ToText(m.HtmlBody);
            if (m.DownloadedUtc == default) m.DownloadedUtc = m.DateSent;
            m.Stamp = ++store._changeCounter;
        }
        return store;
    }

    public int NextId() => ++_nextId;
    public string Cursor => _changeCounter.ToString();

    /// <summary>Stamps a message as changed and queues a MailChanged for its owner.</summary>
    public void Touch(Message m)
    {
        m.Stamp = ++_changeCounter;
        MarkChanged(OwnerOf(m), m.MailboxId);
    }

    /// <summary>Queues a MailChanged for a mailbox whose contents changed without a message stamp (e.g. sent mail).</summary>
    public void MarkChanged(int userId, int mailboxId) => _changed.Add((userId, mailboxId));

    public List<(int UserId, int MailboxId)> TakeChanges()
    {
        var list = _changed.ToList();
        _changed.Clear();
        return list;
    }

    /// <summary>The entity with this id if it belongs to the user: unknown id → 404, someone else's → 403.</summary>
    public T Owned<T>(IEnumerable<T> items, int id, int userId) where T : Entity
    {
        var item = items.FirstOrDefault(x => x.Id == id) ?? throw new HttpError(404, "Not found.");
        return OwnerOf(item) == userId ? item : throw new HttpError(403, "That belongs to another user.");
    }

    public int OwnerOf(Entity e) => e switch
    {
        UserOwned u => u.UserId,
        MailboxOwned m => Mailboxes.First(b => b.Id == m.MailboxId).UserId,
        _ => throw new ArgumentException("Entity has no owner.", nameof(e)),
    };

    /// <summary>Messages of a mailbox itself, without mail that came in through temporary addresses.</summary>
    public IEnumerable<Message> MailboxMessages(int mailboxId) =>
        Messages.Where(m => m.MailboxId == mailboxId && m.TempAddressId == null);

    public Mailbox DefaultMailbox(int userId) =>
        Mailboxes.Where(b => b.UserId == userId).OrderByDescending(b => b.IsDefault).First();

    public int? DefaultSignatureId(int mailboxId) =>
        Signatures.FirstOrDefault(s => s.MailboxId == mailboxId && s.IsDefault)?.Id;

    public TempAddress? LiveTemp(string address) =>
        TempAddresses.FirstOrDefault(t => t.IsLive && Same(t.Address, address));

    public bool IsAddressInUse(string address) =>
        LiveTemp(address) != null || Mailboxes.Any(b => Same(b.Address, address));

    /// <summary>Adds (or returns) a filter entry, taking the same sender off the other two lists.</summary>
    public FilterEntry AddFilter(int mailboxId, string list, EntryType type, string value, bool star = false)
    {
        list = list.ToLowerInvariant();
        if (!FilterLists.Contains(list)) throw new HttpError(400, "List must be whitelist, blacklist or blackhole.");
        value = value.Trim().ToLowerInvariant();
        if (value.Length == 0) throw new HttpError(400, "A value is required.");
        Filters.RemoveAll(f => f.MailboxId == mailboxId && f.List != list && f.EntryType == type && f.EntryValue == value);
        var entry = Filters.FirstOrDefault(f => f.MailboxId == mailboxId && f.List == list && f.EntryType == type && f.EntryValue == value);
        if (entry == null)
        {
            entry = new FilterEntry { Id = NextId(), MailboxId = mailboxId, List = list, EntryType = type, EntryValue = value };
            Filters.Add(entry);
        }
        entry.IsStarred |= star;
        return entry;
    }

    /// <summary>Adds the message's sender (address or, with scope "domain", its domain) to a list.</summary>
    public FilterEntry AddSenderFilter(Message m, string list, string? scope, bool star = false) =>
        string.Equals(scope, "domain", StringComparison.OrdinalIgnoreCase)
            ? AddFilter(m.MailboxId, list, EntryType.Domain, DomainOf(m.FromAddress), star)
            : AddFilter(m.MailboxId, list, EntryType.Email, m.FromAddress ?? "", star);

    /// <summary>Files a copy of an outgoing message for a local mailbox or live temporary address,
    /// honouring that mailbox's filters and prefix routes. False when the address is not hosted here.</summary>
    public bool Deliver(string address, Message m)
    {
        var temp = LiveTemp(address);
        var box = temp != null ? Mailboxes.First(b => b.Id == temp.MailboxId) : Mailboxes.FirstOrDefault(b => Same(b.Address, address));
        if (box == null) return false;
        m.Id = NextId();
        m.MailboxId = box.Id;
        m.TempAddressId = temp?.Id;

        var from = (m.FromAddress ?? "").ToLowerInvariant();
        var entry = Filters
            .Where(f => f.MailboxId == box.Id && f.EntryValue == (f.EntryType == EntryType.Email ? from : DomainOf(from)))
            .OrderBy(f => f.EntryType) // an address entry beats a domain entry, then blackhole > whitelist > blacklist
            .ThenBy(f => Array.IndexOf(FilterPriority, f.List))
            .FirstOrDefault();
        if (entry != null) entry.Tally++;
        switch (entry?.List)
        {
            case "blackhole": m.IsDeleted = true; m.FilterOutcome = FilterOutcome.Blackholed; break;
            case "blacklist": m.IsSpam = true; m.FilterOutcome = FilterOutcome.Blacklisted; break;
            case "whitelist":
                m.IsWhitelisted = true; m.IsStarredSender = entry.IsStarred; m.FilterOutcome = FilterOutcome.Whitelisted; break;
        }

        if (temp == null && !m.IsSpam && !m.IsDeleted)
            m.FolderId = PrefixRoutes.FirstOrDefault(r => r.MailboxId == box.Id
                && (m.Subject ?? "").StartsWith(r.PrefixText, StringComparison.OrdinalIgnoreCase))?.FolderId;

        Messages.Add(m);
        Touch(m);
        return true;
    }

    public static bool Has(string? text, string? part) =>
        text != null && part != null && text.Contains(part, StringComparison.OrdinalIgnoreCase);

    /// <summary>"Name &lt;address&gt;", or just the address when there is no name.</summary>
    public static string Named(string? name, string? address) =>
        string.IsNullOrWhiteSpace(name) ? address ?? "" : $"{name} <{address}>";

    public static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    public static string DomainOf(string? address)
    {
        var a = address ?? "";
        return a[(a.LastIndexOf('@') + 1)..].ToLowerInvariant();
    }

    /// <summary>"A <a@x>; b@y, c@z" → [a@x, b@y, c@z].</summary>
    public static List<string> SplitAddresses(string? list) =>
        (list ?? "").Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(a => Regex.Match(a, "<([^>]+)>") is { Success: true } g ? g.Groups[1].Value.Trim() : a)
            .Where(a => a.Length > 0)
            .ToList();
}

internal static class Html
{
    public static string ToText(string? html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        var text = Regex.Replace(html, @"<br\s*/?>|</p>|</div>|</blockquote>", "\n", RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", ""));
        return Regex.Replace(text, @"[ \t]+", " ").Trim();
    }

    public static string Encode(string? text) => WebUtility.HtmlEncode(text ?? "");
}
