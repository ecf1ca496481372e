using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;

namespace SelreLor.Desktop.ViewModels;

/// <summary>
/// One row in the message list, built from a cached message, a server summary
/// or a sent message.
/// </summary>
public class MessageRow
{
    public int Id { get; init; }

    public bool IsOutgoing { get; init; }
    public bool IsDraft { get; init; }

    public string Title { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Preview { get; init; } = "";
    public DateTime Date { get; init; }
    public bool IsRead { get; init; }

    /// <summary>True when the message is marked as spam.</summary>
    public bool IsSpam { get; init; }
    public bool IsFlagged { get; init; }
    public bool IsStarredSender { get; init; }
    /// <summary>True when the message has attachments.</summary>
    public bool HasAttachments { get; init; }

    public string? ConversationId { get; init; }
    public int MailboxId { get; init; }

    /// <summary>True for rows received on a temporary address.</summary>
    public bool IsTemp { get; init; }

    /// <summary>Stable key for thread grouping — conversation_id when present, else normalised subject.</summary>
    public string? ThreadKey => string.IsNullOrEmpty(ConversationId)
        ? System.Text.RegularExpressions.Regex.Replace(Subject, @"^(re|fwd|fw):\s*", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim()
        : ConversationId;

    /// <summary>Two-letter avatar initials from Title (a leading "To:" is skipped).</summary>
    public string Initials
    {
        get
        {
            var cleaned = Title.StartsWith("To:") ? Title[3..].Trim() : Title;
            var parts = cleaned.Split(new[] { ' ', '<', '@', '.', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "?";
            // A single word yields one letter, not two.
            if (parts.Length == 1) return parts[0][..1].ToUpperInvariant();
            return (parts[0][..1] + parts[1][..1]).ToUpperInvariant();
        }
    }

    /// <summary>"9:41 AM" for today, "Apr 12" for older rows.</summary>
    public string DateDisplay
    {
        get
        {
            // ToLocalTime treats an Unspecified Date as UTC, so both sides compare in local time.
            var d = Date.ToLocalTime().Date;
            return d == DateTime.Now.Date
                ? Date.ToLocalTime().ToString("h:mm tt")
                : Date.ToLocalTime().ToString("MMM d");
        }
    }

    public static MessageRow From(CachedMessage m) => new()
    {
        Id = m.Id,
        IsOutgoing = false,
        Title = !string.IsNullOrWhiteSpace(m.FromName) ? m.FromName : m.FromAddress ?? "(unknown)",
        Subject = string.IsNullOrWhiteSpace(m.Subject) ? "(no subject)" : m.Subject,
        Preview = Clean(m.Preview),
        Date = m.DateSent,
        IsRead = m.IsRead,
        IsSpam = m.IsSpam,
        IsFlagged = m.IsFlagged,
        IsStarredSender = m.IsStarredSender,
        HasAttachments = m.HasAttachments,
        ConversationId = m.ConversationId,
        MailboxId = m.MailboxId,
    };

    public static MessageRow From(MessageSummaryDto m) => new()
    {
        Id = m.Id,
        IsOutgoing = false,
        Title = !string.IsNullOrWhiteSpace(m.FromName) ? m.FromName : m.FromAddress ?? "(unknown)",
        Subject = string.IsNullOrWhiteSpace(m.Subject) ? "(no subject)" : m.Subject,
        Preview = Clean(m.Preview),
        Date = m.DateSent,
        IsRead = m.IsRead,
        IsTemp = m.IsTempAddress,
        IsSpam = m.IsSpam,
        IsFlagged = m.IsFlagged,
        IsStarredSender = m.IsStarredSender,
        HasAttachments = m.HasAttachments,
        ConversationId = m.ConversationId,
        CanReply = m.CanReply,
        MailboxId = m.EmailAddressId ?? 0,
    };

    /// <summary>
    /// Sent rows have no preview and always count as read.
    /// </summary>
    public static MessageRow From(CachedSent s) => new()
    {
        Id = s.Id,
        IsOutgoing = true,
        Title = "To: " + s.ToAddresses,
        Subject = string.IsNullOrWhiteSpace(s.Subject) ? "(no subject)" : s.Subject,
        Preview = "",
        Date = s.SentUtc,
        IsRead = true,
        HasAttachments = s.HasAttachments,
    };

    // Strip CR/LF (rows are single-line) and cap at 140 chars.
    private static string Clean(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var t = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // A 200-character preview becomes its first 140 characters plus "…", 141 in all.
        return t.Length <= 140 ? t : t[..140] + "…";
    }

    /// <summary>
    /// Defaults to true, so cached and sent rows always allow replying.
    /// </summary>
    public bool CanReply { get; init; } = true;
}
