// Stand-in for the SelreLor mail server, for local runs and tests; not the real server.
// Wire shapes: what the desktop client sends (…Req) and reads (…Dto), serialized camelCase.
namespace SelreLorServer;

// ---------- requests ----------
internal record LoginReq(string? Email, string? Password, string? DeviceName);
internal record ChangePasswordReq(string? Email, string? CurrentPassword, string? NewPassword, string? DeviceName);
internal record DueReq(DateOnly? DueDate);
internal record NoteReq(string? Note);
internal record MoveReq(int? FolderId);
internal record ScopeReq(string? Scope, bool Star);
internal record FolderReq(string? Name, int? ParentFolderId);
internal record PrefixRouteReq(int? Id, string? PrefixText, int FolderId);
internal record SignatureReq(int? Id, string? Name, string? HtmlBody, bool IsDefault);
internal record DraftReq(int? Id, string? To, string? Cc, string? Bcc, string? Subject, string? HtmlBody, int? SignatureId);
internal record LevelReq(SpamAggressiveness Level);
internal record FilterReq(string? List, EntryType Type, string? Value);
internal record ContactReq(int? Id, string? Email, string? DisplayName, string? Company, string? Notes);
internal record TempAddressReq(int DurationMinutes, string? CandidateAddress);
internal record AiProviderReq(AiProvider Provider, string? ApiKey, string? Model, string? CustomBaseUrl, bool MakeDefault);
internal record ComposeReq(string? Prompt, AiProvider? Provider);
internal record ReplyReq(int MessageId, string? Guidance, AiProvider? Provider);
internal record CleanPreviewReq(string? WhatToFind, AiProvider? Provider);
internal record CleanExecuteReq(string? Action, string? SubjectContains, string? FromContains, string? BodyContains,
    DateTime? DateFromUtc, DateTime? DateToUtc);

// ---------- responses ----------
internal record UserDto(string Id, string Email, string DisplayName, bool IsAdmin, bool StartOnDashboard)
{
    public static UserDto Of(User u) => new(u.Id.ToString(), u.Email, u.DisplayName, u.IsAdmin, u.StartOnDashboard);
}

internal record AuthResponse(string? Token, bool MustChangePassword, UserDto? User, string? Error);

internal record MailboxDto(int Id, string Address, string? DisplayName, SpamAggressiveness SpamAggressiveness, int? DefaultSignatureId, bool IsDefault);

internal record MailboxCardDto(int EmailAddressId, string Address, string? DisplayName, int TotalCount, int UnreadCount,
    int TasksOpen, int TasksDueToday, int TasksOverdue);

internal record FollowUpDto(int Id, int? EmailAddressId, string? MailboxName, string? FromName, string? FromAddress, string? Subject,
    DateTime DateSent, DateOnly DueDate, bool IsRead, bool IsDone, string? Note);

internal record AttachmentDto(int Id, string FileName, string ContentType, long FileSize, bool IsInline, string? ContentId)
{
    public static List<AttachmentDto> Of(IEnumerable<Attachment> list) =>
        list.Select(a => new AttachmentDto(a.Id, a.FileName, a.ContentType, a.Data.LongLength, a.IsInline, a.ContentId)).ToList();
}

// The message, sent-mail and draft shapes come as a summary plus a detail that adds fields;
// Fill<T> copies the summary part into either.
internal record MessageDto
{
    public int Id;
    public int? FolderId, EmailAddressId;
    public string? FromName, FromAddress, ToAddresses, Subject, Preview, ConversationId, DueNote;
    public DateTime DateSent, DownloadedUtc;
    public bool IsRead, IsSpam, IsDeleted, IsWhitelisted, IsHighPriority, IsFlagged, IsStarredSender, IsSpoofSuspected;
    public bool HasAttachments, IsTempAddress, CanReply;
    public DateOnly? DueDate;
    public DateTime? DueCompletedUtc;
    public FilterOutcome FilterOutcome;

    public static T Fill<T>(Store s, Message m) where T : MessageDto, new() => new()
    {
        Id = m.Id, FolderId = m.FolderId, EmailAddressId = m.MailboxId, FromName = m.FromName, FromAddress = m.FromAddress,
        ToAddresses = m.ToAddresses, Subject = m.Subject, Preview = PreviewOf(m.TextBody), ConversationId = m.ConversationId,
        DueNote = m.DueNote, DateSent = m.DateSent, DownloadedUtc = m.DownloadedUtc, IsRead = m.IsRead, IsSpam = m.IsSpam,
        IsDeleted = m.IsDeleted, IsWhitelisted = m.IsWhitelisted, IsHighPriority = m.IsHighPriority, IsFlagged = m.IsFlagged,
        IsStarredSender = m.IsStarredSender, IsSpoofSuspected = m.IsSpoofSuspected, HasAttachments = m.Attachments.Any(a => !a.IsInline),
        IsTempAddress = m.TempAddressId != null, CanReply = m.TempAddressId is not int t || s.TempAddresses.Any(a => a.Id == t && a.IsLive),
        DueDate = m.DueDate, DueCompletedUtc = m.DueCompletedUtc, FilterOutcome = m.FilterOutcome,
    };

    public static MessageDto Of(Store s, Message m) => Fill<MessageDto>(s, m);

    private static string PreviewOf(string? text)
    {
        var flat = string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return flat.Length > 120 ? flat[..120] : flat;
    }
}

internal record MessageDetailDto : MessageDto
{
    public string? CcAddresses, TextBody, HtmlBody, SpoofReasons;
    public List<AttachmentDto> Attachments = [];

    public static new MessageDetailDto Of(Store s, Message m) => Fill<MessageDetailDto>(s, m) with
    {
        CcAddresses = m.CcAddresses, TextBody = m.TextBody, HtmlBody = m.HtmlBody, SpoofReasons = m.SpoofReasons,
        Attachments = AttachmentDto.Of(m.Attachments),
    };
}

internal record MessageHeadersDto(int Id, string RawHeaders);

internal record MessageChangesResponse(string Cursor, List<MessageDto> Messages);

internal record SentDto
{
    public int Id;
    public string? ToAddresses, CcAddresses, Subject;
    public DateTime SentUtc;
    public bool HasAttachments;

    public static T Fill<T>(SentMessage m) where T : SentDto, new() => new()
    {
        Id = m.Id, ToAddresses = m.ToAddresses, CcAddresses = m.CcAddresses, Subject = m.Subject, SentUtc = m.SentUtc,
        HasAttachments = m.Attachments.Count > 0,
    };

    public static SentDto Of(SentMessage m) => Fill<SentDto>(m);
}

internal record SentDetailDto : SentDto
{
    public string? FromAddress, FromName, BccAddresses, HtmlBody, TextBody;
    public List<AttachmentDto> Attachments = [];

    public static new SentDetailDto Of(SentMessage m) => Fill<SentDetailDto>(m) with
    {
        FromAddress = m.FromAddress, FromName = m.FromName, BccAddresses = m.BccAddresses, HtmlBody = m.HtmlBody,
        TextBody = m.TextBody, Attachments = AttachmentDto.Of(m.Attachments),
    };
}

internal record DraftDto
{
    public int Id;
    public string? ToAddresses, Subject;
    public DateTime LastSavedUtc;

    public static T Fill<T>(Draft d) where T : DraftDto, new() =>
        new() { Id = d.Id, ToAddresses = d.ToAddresses, Subject = d.Subject, LastSavedUtc = d.LastSavedUtc };

    public static DraftDto Of(Draft d) => Fill<DraftDto>(d);
}

internal record DraftDetailDto : DraftDto
{
    public string? CcAddresses, BccAddresses, HtmlBody;
    public int? SignatureId;

    public static new DraftDetailDto Of(Draft d) => Fill<DraftDetailDto>(d) with
    {
        CcAddresses = d.CcAddresses, BccAddresses = d.BccAddresses, HtmlBody = d.HtmlBody, SignatureId = d.SignatureId,
    };
}

internal record FolderDto(int Id, string Name, int SortOrder, int? ParentFolderId)
{
    public static FolderDto Of(Folder f) => new(f.Id, f.Name, f.SortOrder, f.ParentFolderId);
}

internal record PrefixRouteDto(int Id, string PrefixText, int FolderId, string? FolderName, string? AliasAddress);

internal record SignatureDto(int Id, string Name, string? HtmlBody, bool IsDefault, int SortOrder)
{
    public static SignatureDto Of(Signature s) => new(s.Id, s.Name, s.HtmlBody, s.IsDefault, s.SortOrder);
}

internal record TempAddressDto(int Id, string Address, DateTime ExpiresUtc)
{
    public static TempAddressDto Of(TempAddress t) => new(t.Id, t.Address, t.ExpiresUtc);
}

internal record DeviceDto(int Id, string DeviceName, DateTime CreatedUtc, DateTime LastSeenUtc, bool IsCurrent);

internal record FilterEntryDto(int Id, EntryType EntryType, string EntryValue, int Tally, bool IsStarred)
{
    public static FilterEntryDto Of(FilterEntry f) => new(f.Id, f.EntryType, f.EntryValue, f.Tally, f.IsStarred);
}

internal record PreferencesDto(SpamAggressiveness Aggressiveness, int? DefaultSignatureId,
    List<FilterEntryDto> Whitelist, List<FilterEntryDto> Blacklist, List<FilterEntryDto> Blackhole);

internal record ContactDto(int Id, string Email, string? DisplayName, string? Company, string? Notes)
{
    public static ContactDto Of(Contact c) => new(c.Id, c.Email, c.DisplayName, c.Company, c.Notes);
}

internal record AiCredentialDto(AiProvider Provider, bool HasKey, string? Model, string? CustomBaseUrl, bool IsDefault);

internal record AiCleanSampleDto(int Id, string? From, string? Subject, DateTime DateSent);

internal record AiCleanPreviewResponse(int Count, string Explanation, string? SubjectContains, string? FromContains,
    List<AiCleanSampleDto> Samples);

internal record AiCleanExecuteResponse(int Count, int TotalMatched, int Remaining);

internal record UnsubscribeInfoDto(bool Available, bool OneClick, string? HttpUrl, string? MailtoUrl);

internal record UpdateManifestDto(string Version, string Url, string? Notes, bool Mandatory);
