/*
 * Describes the JSON payloads exchanged with the server as plain classes, several with get-only
 * computed properties that derive display text or flags from the stored fields. System.Text.Json
 * writes these computed properties out but skips them when reading, because they have no setter.
 * Property initializers supply the value whenever a field is absent from the JSON.
 * TolerantEnumConverter lets enum fields arrive as names or numbers, and turns anything
 * unrecognized into the enum's default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreLor.Desktop.Models;

// ---- DTO mirrors (from server) ----
public class AuthResponse
{
    public string? Token { get; set; }
    public bool MustChangePassword { get; set; }
    public UserDto? User { get; set; }
    public string? Error { get; set; }
}

public class UserDto
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsAdmin { get; set; }
    /// <summary>Default "start on Dashboard" preference.</summary>
    public bool StartOnDashboard { get; set; } = true;
}

public class MailboxDto
{
    public int Id { get; set; }
    public string Address { get; set; } = "";
    public string? DisplayName { get; set; }
    public SpamAggressiveness SpamAggressiveness { get; set; }
    public int? DefaultSignatureId { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>
    /// A display name of "Sales" with address "s@x" gives "Sales &lt;s@x&gt;"; a blank or
    /// whitespace name gives just the address.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(DisplayName) ? Address : $"{DisplayName} <{Address}>";
}

/// <summary>Per-mailbox retention policy: RetentionDays and a WarningDays heads-up window.</summary>
public class RetentionPolicyDto
{
    public int RetentionDays { get; set; }
    public int WarningDays { get; set; }
    public bool Enabled { get; set; }
    /// <summary>
    /// Recomputed on every read from the current UTC time; for example, WarningDays 7 yields the
    /// instant seven days before now, and WarningDays 0 yields now.
    /// </summary>
    public DateTime WarningCutoffUtc => DateTime.UtcNow.AddDays(-WarningDays);
}

/// <summary>A mailbox card for the home screen: display name + unread and task counts.</summary>
public class MailboxCardDto
{
    public int EmailAddressId { get; set; }
    public string Address { get; set; } = "";
    public string? DisplayName { get; set; }
    public int TotalCount { get; set; }
    public int UnreadCount { get; set; }
    public int TasksOpen { get; set; }
    public int TasksDueToday { get; set; }
    public int TasksOverdue { get; set; }
    public string Name => string.IsNullOrWhiteSpace(DisplayName) ? Address : DisplayName!;
    /// <summary>
    /// Counts only tasks due today or overdue; open tasks due later do not raise attention.
    /// </summary>
    public bool NeedsAttention => TasksDueToday > 0 || TasksOverdue > 0;
}

public class FollowUpDto
{
    public int Id { get; set; }
    public int? EmailAddressId { get; set; }
    public string? MailboxName { get; set; }
    public string? FromName { get; set; }
    public string? FromAddress { get; set; }
    public string? Subject { get; set; }
    public DateTime DateSent { get; set; }
    public DateOnly DueDate { get; set; }
    public bool IsRead { get; set; }
    public bool IsDone { get; set; }
    public string? Note { get; set; }
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    /// <summary>
    /// Uses the local calendar date, not UTC. Subtracting day numbers gives whole days, so a due
    /// date three days ago yields -3.
    /// </summary>
    public int DaysUntilDue => DueDate.DayNumber - DateOnly.FromDateTime(DateTime.Now).DayNumber;
    public bool IsOverdue => DaysUntilDue < 0;
    public bool IsDueToday => DaysUntilDue == 0;
    /// <summary>
    /// The arms are tried in order, so -1 must be matched before the general negative arm to get
    /// the singular. For example, -3 gives "3 days overdue", 1 gives "Due tomorrow" and 5 gives
    /// "Due in 5 days".
    /// </summary>
    public string DueLabel => DaysUntilDue switch
    {
        < 0 when DaysUntilDue == -1 => "1 day overdue",
        < 0 => $"{-DaysUntilDue} days overdue",
        0 => "Due today",
        1 => "Due tomorrow",
        _ => $"Due in {DaysUntilDue} days",
    };
}

public class MessageSummaryDto
{
    public int Id { get; set; }
    public string? FromName { get; set; }
    public string? FromAddress { get; set; }
    public string? ToAddresses { get; set; }
    public string? Subject { get; set; }
    public DateTime DateSent { get; set; }
    public DateTime DownloadedUtc { get; set; }
    public bool IsRead { get; set; }
    public bool IsSpam { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsWhitelisted { get; set; }
    public bool IsHighPriority { get; set; }
    public bool IsFlagged { get; set; }
    public bool IsStarredSender { get; set; }
    public bool IsSpoofSuspected { get; set; }
    /// <summary>Follow-up/to-do due date; the follow-up is open while this is set and not yet
    /// completed (see <see cref="IsFollowUpOpen"/>).</summary>
    public DateOnly? DueDate { get; set; }
    public DateTime? DueCompletedUtc { get; set; }
    public string? DueNote { get; set; }
    public bool IsFollowUpOpen => DueDate.HasValue && DueCompletedUtc == null;
    public int? FolderId { get; set; }
    public bool HasAttachments { get; set; }
    public string? Preview { get; set; }
    public FilterOutcome FilterOutcome { get; set; }
    public string? ConversationId { get; set; }
    public bool IsTempAddress { get; set; }
    public int? EmailAddressId { get; set; }
    /// <summary>
    /// Defaults to true, so replying stays allowed unless the server explicitly sends false.
    /// </summary>
    public bool CanReply { get; set; } = true;
}

/// <summary>
/// Inherits every summary field, so one detail response fills both the list fields and the body,
/// sender-check and attachment data.
/// </summary>
public class MessageDetailDto : MessageSummaryDto
{
    public string? CcAddresses { get; set; }
    public string? TextBody { get; set; }
    public string? HtmlBody { get; set; }
    public string? SpoofReasons { get; set; }
    /// <summary>
    /// Starts empty when the field is absent, but an explicit JSON null replaces it with null.
    /// </summary>
    public List<AttachmentDto> Attachments { get; set; } = new();
}

/// <summary>Full RFC 822 header block for a message — the source behind the header-details
/// popup.</summary>
public class MessageHeadersDto
{
    public int Id { get; set; }
    public string? RawHeaders { get; set; }
}

public class AttachmentDto
{
    public int Id { get; set; }
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = null!;
    public long FileSize { get; set; }
    public bool IsInline { get; set; }
    public string? ContentId { get; set; }
}

public class SentSummaryDto
{
    public int Id { get; set; }
    public string? ToAddresses { get; set; }
    public string? CcAddresses { get; set; }
    public string? Subject { get; set; }
    public DateTime SentUtc { get; set; }
    public bool HasAttachments { get; set; }
}

public class SentDetailDto : SentSummaryDto
{
    public string? FromAddress { get; set; }
    public string? FromName { get; set; }
    public string? BccAddresses { get; set; }
    public string? HtmlBody { get; set; }
    public string? TextBody { get; set; }
    public List<AttachmentDto> Attachments { get; set; } = new();
}

public class FolderDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public int? ParentFolderId { get; set; }
}

public class PrefixRouteDto
{
    public int Id { get; set; }
    public string PrefixText { get; set; } = "";
    public int FolderId { get; set; }
    public string? FolderName { get; set; }
    public string? AliasAddress { get; set; }
}

public class SignatureDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? HtmlBody { get; set; }
    public bool IsDefault { get; set; }
    public int SortOrder { get; set; }
}

public class TempAddressDto
{
    public int Id { get; set; }
    public string Address { get; set; } = "";
    public DateTime ExpiresUtc { get; set; }
    /// <summary>
    /// Converted to local time and formatted with the culture's short-time pattern, so the date is
    /// dropped and an expiry tomorrow shows only its clock time.
    /// </summary>
    public string ExpiresDisplay => ExpiresUtc.ToLocalTime().ToString("t");
}

public class TempAddressCandidateDto
{
    public string Address { get; set; } = "";
}

/// <summary>Messages changed since a sync cursor, plus the cursor to use for the next call.</summary>
public class MessageChangesResponse
{
    public string? Cursor { get; set; }
    public List<MessageSummaryDto> Messages { get; set; } = new();
}

public class DeviceDto
{
    public int Id { get; set; }
    public string? DeviceName { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public bool IsCurrent { get; set; }
    /// <summary>
    /// "g" is the culture's short date plus short time pattern, applied after conversion to local
    /// time.
    /// </summary>
    public string LastSeenDisplay => LastSeenUtc.ToLocalTime().ToString("g");
}

public class DraftSummaryDto
{
    public int Id { get; set; }
    public string? ToAddresses { get; set; }
    public string? Subject { get; set; }
    public DateTime LastSavedUtc { get; set; }
}

public class DraftDto : DraftSummaryDto
{
    public string? CcAddresses { get; set; }
    public string? BccAddresses { get; set; }
    public string? HtmlBody { get; set; }
    public int? SignatureId { get; set; }
}

public class FilterEntryDto
{
    public int Id { get; set; }
    public EntryType EntryType { get; set; }
    public string EntryValue { get; set; } = "";
    public int Tally { get; set; }
    public bool IsStarred { get; set; }
}

public class PreferencesDto
{
    public SpamAggressiveness Aggressiveness { get; set; }
    public int? DefaultSignatureId { get; set; }
    public List<FilterEntryDto> Whitelist { get; set; } = new();
    public List<FilterEntryDto> Blacklist { get; set; } = new();
    public List<FilterEntryDto> Blackhole { get; set; } = new();
}

public class ContactDto
{
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Company { get; set; }
    public string? Notes { get; set; }
}

// ---- AI Assistant ----
public class AiCredentialDto
{
    public AiProvider Provider { get; set; }
    /// <summary>
    /// Only whether a key is stored is reported; the key itself is not part of this type.
    /// </summary>
    public bool HasKey { get; set; }
    public string? Model { get; set; }
    public string? CustomBaseUrl { get; set; }
    public bool IsDefault { get; set; }
}

public class AiGenerateResponse
{
    public string? Text { get; set; }
    public string? Error { get; set; }
}

public class AiCleanSampleDto
{
    public int Id { get; set; }
    public string? From { get; set; }
    public string? Subject { get; set; }
    public DateTime DateSent { get; set; }
}

public class AiCleanPreviewResponse
{
    public string? Error { get; set; }
    public int Count { get; set; }
    public string? Explanation { get; set; }
    public string? SubjectContains { get; set; }
    public string? FromContains { get; set; }
    public string? BodyContains { get; set; }
    public DateTime? DateFromUtc { get; set; }
    public DateTime? DateToUtc { get; set; }
    public List<AiCleanSampleDto> Samples { get; set; } = new();
}

public class AiCleanExecuteResponse
{
    public string? Error { get; set; }
    public int Count { get; set; }
    public int TotalMatched { get; set; }
    public int Remaining { get; set; }
}

public class RefreshLicenseResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? Status { get; set; }
    public string? PlanTier { get; set; }
    public int? MaxMailboxes { get; set; }
    public int? MaxUsers { get; set; }
}

public class UnsubscribeInfoDto
{
    public bool Available { get; set; }
    public bool OneClick { get; set; }
    public string? HttpUrl { get; set; }
    public string? MailtoUrl { get; set; }
}

public class UnsubscribeExecuteResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Enums may arrive either as strings ("Blackhole") or as numbers. Deserializing strictly
/// fails on one or the other. This converter reads either form, and falls back to the default
/// value for unknown values instead of throwing.
/// </summary>
public class TolerantEnumConverter : JsonConverterFactory
{
    /// <summary>
    /// Unwraps Nullable&lt;T&gt; first, so both an enum type and its nullable form are claimed by
    /// this factory.
    /// </summary>
    public override bool CanConvert(Type t)
    {
        var target = Nullable.GetUnderlyingType(t) ?? t;
        return target.IsEnum;
    }

    /// <summary>
    /// The enum type is only known at runtime, so the generic converter is built by reflection. A
    /// nullable target gets Inner wrapped in NullableInner, and a plain enum gets Inner directly.
    /// </summary>
    public override JsonConverter CreateConverter(Type t, JsonSerializerOptions options)
    {
        var nullable = Nullable.GetUnderlyingType(t);
        var enumType = nullable ?? t;
        var inner = (JsonConverter)Activator.CreateInstance(
            typeof(Inner<>).MakeGenericType(enumType))!;
        return nullable != null
            ? (JsonConverter)Activator.CreateInstance(typeof(NullableInner<>).MakeGenericType(enumType), inner)!
            : inner;
    }

    /// <summary>A nullable enum: JSON null stays null, any other value is read as Inner reads it.</summary>
    private sealed class NullableInner<T>(Inner<T> inner) : JsonConverter<T?> where T : struct, Enum
    {
        public override T? Read(ref Utf8JsonReader reader, Type _, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.Null ? null : inner.Read(ref reader, typeof(T), options);
        /// <summary>
        /// Writes JSON null for null; otherwise Inner writes it, so nullable and plain enums
        /// serialize the same way.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, T? value, JsonSerializerOptions options)
        {
            if (value is null) writer.WriteNullValue();
            else inner.Write(writer, value.Value, options);
        }
    }

    private sealed class Inner<T> : JsonConverter<T> where T : struct, Enum
    {
        public override T Read(ref Utf8JsonReader reader, Type _, JsonSerializerOptions options)
        {
            // A null token for a non-nullable enum yields the default (the zero value) instead of
            // throwing.
            if (reader.TokenType == JsonTokenType.Null) return default;
            if (reader.TokenType == JsonTokenType.Number)
            {
                // Enum.IsDefined needs a value of the enum's own underlying type, which is why the
                // long is converted first. With members 0 to 2, the number 2 maps to its member,
                // while 7 or a fractional number falls through to default.
                if (reader.TryGetInt64(out var num) &&
                    Enum.IsDefined(typeof(T), Convert.ChangeType(num, Enum.GetUnderlyingType(typeof(T)))))
                    return (T)Enum.ToObject(typeof(T), num);
                return default;
            }
            var s = reader.GetString();
            // Matches member names without regard to case, so "blackhole" reads as Blackhole;
            // unparseable text gives default.
            return Enum.TryParse<T>(s, ignoreCase: true, out var parsed) ? parsed : default;
        }
        /// <summary>
        /// Always writes the member name as a string, whichever form was read.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}
