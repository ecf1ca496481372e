/*
 * Holds the entity classes for a per-user SQLite cache and the EF Core context that maps them to
 * tables. The database file is the path AppPaths.CacheDb gives. No entity has navigation
 * properties, so mailbox-owned rows link to their mailbox only through a matching MailboxId value.
 * The model setup names the keys that EF Core would not find by convention and indexes MailboxId
 * on the four per-mailbox tables.
 */
using Microsoft.EntityFrameworkCore;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.Data;

/// <summary>Local, per-user cache of mailboxes/messages so the app opens instantly.</summary>
public class CachedMailbox
{
    /// <summary>
    /// EF Core takes an int property named Id as the key by convention and, when it is left at 0,
    /// generates a value on insert.
    /// </summary>
    public int Id { get; set; }
    public string Address { get; set; } = "";
    public string? DisplayName { get; set; }
    /// <summary>
    /// Stored as a plain int rather than the SpamAggressiveness enum that MailboxDto uses, so
    /// copying between the two needs an explicit cast.
    /// </summary>
    public int Aggressiveness { get; set; }
    public int? DefaultSignatureId { get; set; }
    /// <summary>
    /// Kept as opaque text; null means no cursor is stored for this mailbox.
    /// </summary>
    public string? SyncCursor { get; set; }
}

public class CachedMessage
{
    public int Id { get; set; }
    public int MailboxId { get; set; }
    public string? FromName { get; set; }
    public string? FromAddress { get; set; }
    public string? ToAddresses { get; set; }
    public string? CcAddresses { get; set; }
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
    public string? SpoofReasons { get; set; }
    public int? FolderId { get; set; }
    public bool HasAttachments { get; set; }
    public string? Preview { get; set; }
    /// <summary>
    /// Also a plain int, unlike the FilterOutcome enum on MessageSummaryDto, which keeps the column
    /// a simple integer.
    /// </summary>
    public int FilterOutcome { get; set; }
    public string? ConversationId { get; set; }
    /// <summary>Last body the server returned for this message.</summary>
    public string? HtmlBody { get; set; }
    public string? TextBody { get; set; }
    /// <summary>True once a message detail fetch has completed — distinguishes "fetched, body genuinely
    /// empty" from "never fetched yet".</summary>
    public bool BodyFetched { get; set; }
}

public class CachedSent
{
    public int Id { get; set; }
    public int MailboxId { get; set; }
    public string? ToAddresses { get; set; }
    public string? CcAddresses { get; set; }
    public string? Subject { get; set; }
    public DateTime SentUtc { get; set; }
    public bool HasAttachments { get; set; }
    public string? FromAddress { get; set; }
    public string? FromName { get; set; }
    public string? BccAddresses { get; set; }
    public string? HtmlBody { get; set; }
    public string? TextBody { get; set; }
    public bool BodyFetched { get; set; }
}

/// <summary>Mailbox folder, cached offline — one row per folder, keyed by mailbox.</summary>
public class CachedFolder
{
    public int Id { get; set; }
    public int MailboxId { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public int? ParentFolderId { get; set; }
}

/// <summary>Mailbox signature, cached offline — one row per signature, keyed by mailbox.</summary>
public class CachedSignature
{
    public int Id { get; set; }
    public int MailboxId { get; set; }
    public string Name { get; set; } = "";
    public string? HtmlBody { get; set; }
    public bool IsDefault { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>Outbound message queued locally so it can be sent later.</summary>
public class OutboxItem
{
    /// <summary>
    /// Because this key is not named Id, OnModelCreating declares it explicitly.
    /// </summary>
    public int LocalId { get; set; }
    public int MailboxId { get; set; }
    public int Mode { get; set; }
    public int? OriginalMessageId { get; set; }
    /// <summary>
    /// Non-nullable with no real default, so EF treats the column as required and a save with To
    /// left null fails.
    /// </summary>
    public string To { get; set; } = null!;
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public string? Subject { get; set; }
    public string? Body { get; set; }
    public int? SignatureId { get; set; }
    /// <summary>
    /// Attachments are held as one JSON text column, so a queued item stays a single row.
    /// </summary>
    public string? AttachmentsJson { get; set; }
    public string? LastError { get; set; }
    public int Attempts { get; set; }
    /// <summary>
    /// Set when the object is constructed, not when the row is saved.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>Recipient-autocomplete candidate — one row per unique address, keyed by address.</summary>
public class CachedContact
{
    /// <summary>
    /// This string is the primary key, and SQLite compares it case-sensitively by default, so "A@x"
    /// and "a@x" would be two rows.
    /// </summary>
    public string Address { get; set; } = "";
    public string? Name { get; set; }
    public int UseCount { get; set; }
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Has no options constructor, so every instance configures itself in OnConfiguring.
/// </summary>
public class CacheDb : DbContext
{
    public DbSet<CachedMailbox> Mailboxes => Set<CachedMailbox>();
    public DbSet<CachedMessage> Messages => Set<CachedMessage>();
    public DbSet<CachedSent> Sent => Set<CachedSent>();
    public DbSet<CachedSignature> Signatures => Set<CachedSignature>();
    public DbSet<CachedFolder> Folders => Set<CachedFolder>();
    public DbSet<OutboxItem> Outbox => Set<OutboxItem>();
    public DbSet<CachedContact> Contacts => Set<CachedContact>();

    protected override void OnConfiguring(DbContextOptionsBuilder options)
        => options.UseSqlite($"Data Source={AppPaths.CacheDb}");

    protected override void OnModelCreating(ModelBuilder b)
    {
        // The convention looks for Id or OutboxItemId, and neither exists here, so the key must be
        // named.
        b.Entity<OutboxItem>().HasKey(x => x.LocalId);
        // Keying on Address makes a second insert of the same address a key conflict rather than a
        // duplicate row.
        b.Entity<CachedContact>().HasKey(x => x.Address);
        // These indexes serve per-mailbox filtering; they are not unique, so many rows may share a
        // MailboxId.
        b.Entity<CachedMessage>().HasIndex(x => x.MailboxId);
        b.Entity<CachedSent>().HasIndex(x => x.MailboxId);
        b.Entity<CachedFolder>().HasIndex(x => x.MailboxId);
        b.Entity<CachedSignature>().HasIndex(x => x.MailboxId);
    }
}
