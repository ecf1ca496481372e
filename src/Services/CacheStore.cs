using Microsoft.EntityFrameworkCore;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;

namespace SelreLor.Desktop.Services;

/// <summary>An outbox attachment copied out of its source path, so a queued send still has it later.</summary>
public record StagedAttachment(string FileName, string ContentType, string Path);

/// <summary>
/// The profile's local cache (<see cref="CacheDb"/>): what the app shows at once and offline, and
/// what sync writes. Each call opens its own short-lived context, so the UI and the background
/// sync never share one.
/// </summary>
public class CacheStore
{
    /// <summary>The mailbox the server marks as default, as of the last sync.</summary>
    public int? ServerDefaultMailboxId { get; set; }

    public async Task InitAsync()
    {
        await using var db = new CacheDb();
        await db.Database.EnsureCreatedAsync();
    }

    public async Task ClearAllAsync()
    {
        await using var db = new CacheDb();
        await db.Database.EnsureDeletedAsync();
        await db.Database.EnsureCreatedAsync();
        ServerDefaultMailboxId = null;
    }

    // ---------- mailboxes, folders, signatures ----------
    public async Task<List<CachedMailbox>> GetMailboxesAsync()
    {
        await using var db = new CacheDb();
        return await db.Mailboxes.OrderBy(m => m.Address).ToListAsync();
    }

    /// <summary>Replaces the mailbox list; a mailbox keeps its sync cursor, and one the server no
    /// longer lists goes with its cached mail.</summary>
    public async Task SaveMailboxesAsync(List<MailboxDto> mailboxes)
    {
        await using var db = new CacheDb();
        var cached = await db.Mailboxes.ToDictionaryAsync(m => m.Id);
        foreach (var dto in mailboxes)
        {
            if (!cached.Remove(dto.Id, out var row)) db.Mailboxes.Add(row = new CachedMailbox { Id = dto.Id });
            row.Address = dto.Address;
            row.DisplayName = dto.DisplayName;
            row.Aggressiveness = (int)dto.SpamAggressiveness;
            row.DefaultSignatureId = dto.DefaultSignatureId;
        }
        foreach (var gone in cached.Values)
        {
            db.Mailboxes.Remove(gone);
            db.Messages.RemoveRange(db.Messages.Where(m => m.MailboxId == gone.Id));
            db.Sent.RemoveRange(db.Sent.Where(m => m.MailboxId == gone.Id));
        }
        await db.SaveChangesAsync();
        ServerDefaultMailboxId = mailboxes.FirstOrDefault(m => m.IsDefault)?.Id;
    }

    public async Task<List<CachedFolder>> GetFoldersAsync(int mailboxId)
    {
        await using var db = new CacheDb();
        return await db.Folders.Where(f => f.MailboxId == mailboxId).OrderBy(f => f.SortOrder).ThenBy(f => f.Name).ToListAsync();
    }

    public async Task SaveFoldersAsync(int mailboxId, List<FolderDto> folders)
    {
        await using var db = new CacheDb();
        db.Folders.RemoveRange(db.Folders.Where(f => f.MailboxId == mailboxId));
        db.Folders.AddRange(folders.Select(f => new CachedFolder
        {
            Id = f.Id, MailboxId = mailboxId, Name = f.Name, SortOrder = f.SortOrder, ParentFolderId = f.ParentFolderId,
        }));
        await db.SaveChangesAsync();
    }

    public async Task<List<CachedSignature>> GetSignaturesAsync(int mailboxId)
    {
        await using var db = new CacheDb();
        return await db.Signatures.Where(s => s.MailboxId == mailboxId).OrderBy(s => s.SortOrder).ThenBy(s => s.Name).ToListAsync();
    }

    public async Task SaveSignaturesAsync(int mailboxId, List<SignatureDto> signatures)
    {
        await using var db = new CacheDb();
        db.Signatures.RemoveRange(db.Signatures.Where(s => s.MailboxId == mailboxId));
        db.Signatures.AddRange(signatures.Select(s => new CachedSignature
        {
            Id = s.Id, MailboxId = mailboxId, Name = s.Name, HtmlBody = s.HtmlBody, IsDefault = s.IsDefault, SortOrder = s.SortOrder,
        }));
        await db.SaveChangesAsync();
    }

    public async Task<string?> GetCursorAsync(int mailboxId)
    {
        await using var db = new CacheDb();
        return (await db.Mailboxes.FindAsync(mailboxId))?.SyncCursor;
    }

    /// <summary>A null cursor makes the next sync of that mailbox a full one.</summary>
    public async Task SetCursorAsync(int mailboxId, string? cursor)
    {
        await using var db = new CacheDb();
        var box = await db.Mailboxes.FindAsync(mailboxId);
        if (box is null) return;
        box.SyncCursor = cursor;
        await db.SaveChangesAsync();
    }

    // ---------- messages ----------
    public async Task<List<CachedMessage>> GetMessagesAsync(int mailboxId)
    {
        await using var db = new CacheDb();
        return await db.Messages.Where(m => m.MailboxId == mailboxId).ToListAsync();
    }

    public async Task<List<CachedMessage>> GetAllAsync()
    {
        await using var db = new CacheDb();
        return await db.Messages.ToListAsync();
    }

    public async Task<CachedMessage?> GetMessageAsync(int id)
    {
        await using var db = new CacheDb();
        return await db.Messages.FindAsync(id);
    }

    /// <summary>Applies a local change to one cached message; an id not in the cache is skipped.</summary>
    public async Task UpdateMessageAsync(int id, Action<CachedMessage> change)
    {
        await using var db = new CacheDb();
        var m = await db.Messages.FindAsync(id);
        if (m is null) return;
        change(m);
        await db.SaveChangesAsync();
    }

    public async Task RemoveMessageAsync(int id)
    {
        await using var db = new CacheDb();
        await db.Messages.Where(m => m.Id == id).ExecuteDeleteAsync();
    }

    public async Task SaveMessageBodyAsync(int id, string? html, string? text, string? cc, string? spoofReasons)
    {
        await UpdateMessageAsync(id, m =>
        {
            m.HtmlBody = html;
            m.TextBody = text;
            m.CcAddresses = cc;
            m.SpoofReasons = spoofReasons;
            m.BodyFetched = true;
        });
    }

    /// <summary>
    /// Merges a mailbox's changed messages into the cache. Cached bodies are kept, since a summary
    /// carries none. On a first (full) sync, cached messages the server no longer lists are dropped.
    /// Each message new to the cache adds its sender to the autocomplete contacts. A reconcile runs
    /// as one write transaction, so one running beside it waits and then finds the rows it added.
    /// </summary>
    /// <returns>The messages new to the cache, and how many were dropped.</returns>
    public async Task<(List<CachedMessage> Added, int Removed)> ReconcileMessagesAsync(int mailboxId, List<MessageSummaryDto> messages, bool firstSync)
    {
        await using var db = new CacheDb();
        await using var tx = await db.Database.BeginTransactionAsync();
        var cached = await db.Messages.Where(m => m.MailboxId == mailboxId).ToDictionaryAsync(m => m.Id);
        var added = new List<CachedMessage>();
        foreach (var dto in messages)
        {
            if (!cached.TryGetValue(dto.Id, out var row))
            {
                row = new CachedMessage { Id = dto.Id, MailboxId = mailboxId };
                db.Messages.Add(row);
                cached[dto.Id] = row;
                added.Add(row);
            }
            row.FromName = dto.FromName;
            row.FromAddress = dto.FromAddress;
            row.ToAddresses = dto.ToAddresses;
            row.Subject = dto.Subject;
            row.DateSent = dto.DateSent;
            row.DownloadedUtc = dto.DownloadedUtc;
            row.IsRead = dto.IsRead;
            row.IsSpam = dto.IsSpam;
            row.IsDeleted = dto.IsDeleted;
            row.IsWhitelisted = dto.IsWhitelisted;
            row.IsHighPriority = dto.IsHighPriority;
            row.IsFlagged = dto.IsFlagged;
            row.IsStarredSender = dto.IsStarredSender;
            row.IsSpoofSuspected = dto.IsSpoofSuspected;
            row.FolderId = dto.FolderId;
            row.HasAttachments = dto.HasAttachments;
            row.Preview = dto.Preview;
            row.FilterOutcome = (int)dto.FilterOutcome;
            row.ConversationId = dto.ConversationId;
        }

        var removed = 0;
        if (firstSync)
        {
            var listed = messages.Select(m => m.Id).ToHashSet();
            foreach (var gone in cached.Values.Where(m => !listed.Contains(m.Id)).ToList())
            {
                db.Messages.Remove(gone);
                removed++;
            }
        }

        foreach (var m in added.Where(m => !string.IsNullOrWhiteSpace(m.FromAddress)))
        {
            var address = m.FromAddress!.Trim().ToLowerInvariant();
            var contact = await db.Contacts.FindAsync(address);
            if (contact is null) db.Contacts.Add(contact = new CachedContact { Address = address });
            contact.Name = string.IsNullOrWhiteSpace(m.FromName) ? contact.Name : m.FromName;
            contact.UseCount++;
            contact.LastSeenUtc = DateTime.UtcNow;
        }

        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return (added, removed);
    }

    // ---------- sent ----------
    public async Task<List<CachedSent>> GetSentAsync(int mailboxId)
    {
        await using var db = new CacheDb();
        return await db.Sent.Where(s => s.MailboxId == mailboxId).OrderByDescending(s => s.SentUtc).ToListAsync();
    }

    public async Task<CachedSent?> GetSentMessageAsync(int id)
    {
        await using var db = new CacheDb();
        return await db.Sent.FindAsync(id);
    }

    /// <summary>Mirrors the server's full sent list for a mailbox, keeping fetched bodies; one write
    /// transaction, as ReconcileMessagesAsync.</summary>
    public async Task ReconcileSentAsync(int mailboxId, List<SentSummaryDto> sent)
    {
        await using var db = new CacheDb();
        await using var tx = await db.Database.BeginTransactionAsync();
        var cached = await db.Sent.Where(s => s.MailboxId == mailboxId).ToDictionaryAsync(s => s.Id);
        foreach (var dto in sent)
        {
            if (!cached.Remove(dto.Id, out var row)) db.Sent.Add(row = new CachedSent { Id = dto.Id, MailboxId = mailboxId });
            row.ToAddresses = dto.ToAddresses;
            row.CcAddresses = dto.CcAddresses;
            row.Subject = dto.Subject;
            row.SentUtc = dto.SentUtc;
            row.HasAttachments = dto.HasAttachments;
        }
        db.Sent.RemoveRange(cached.Values);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    public async Task SaveSentBodyAsync(SentDetailDto full)
    {
        await using var db = new CacheDb();
        var row = await db.Sent.FindAsync(full.Id);
        if (row is null) return;
        row.FromAddress = full.FromAddress;
        row.FromName = full.FromName;
        row.BccAddresses = full.BccAddresses;
        row.HtmlBody = full.HtmlBody;
        row.TextBody = full.TextBody;
        row.BodyFetched = true;
        await db.SaveChangesAsync();
    }

    // ---------- outbox ----------
    public async Task EnqueueAsync(OutboxItem item)
    {
        await using var db = new CacheDb();
        db.Outbox.Add(item);
        await db.SaveChangesAsync();
    }

    public async Task<List<OutboxItem>> GetOutboxAsync()
    {
        await using var db = new CacheDb();
        return await db.Outbox.OrderBy(o => o.CreatedUtc).ToListAsync();
    }

    public async Task RemoveOutboxAsync(int localId)
    {
        await using var db = new CacheDb();
        await db.Outbox.Where(o => o.LocalId == localId).ExecuteDeleteAsync();
    }

    /// <summary>Records why the server refused a queued send; the item stays queued.</summary>
    public async Task SetOutboxErrorAsync(int localId, string error)
    {
        await using var db = new CacheDb();
        var item = await db.Outbox.FindAsync(localId);
        if (item is null) return;
        item.LastError = error;
        item.Attempts++;
        await db.SaveChangesAsync();
    }

    // ---------- counts and contacts ----------
    /// <summary>Unread mail per mailbox, counting what the inbox views count: not deleted, not spam.</summary>
    public async Task<Dictionary<int, int>> GetUnreadByMailboxAsync()
    {
        await using var db = new CacheDb();
        return await db.Messages.Where(m => !m.IsRead && !m.IsDeleted && !m.IsSpam)
            .GroupBy(m => m.MailboxId)
            .ToDictionaryAsync(g => g.Key, g => g.Count());
    }

    /// <summary>Autocomplete: contacts whose address or name holds the term, most used first.</summary>
    public async Task<List<CachedContact>> GetContactsAsync(string term, int max)
    {
        await using var db = new CacheDb();
        var t = term.Trim().ToLower();
        return await db.Contacts
            .Where(c => c.Address.Contains(t) || (c.Name != null && c.Name.ToLower().Contains(t)))
            .OrderByDescending(c => c.UseCount).ThenByDescending(c => c.LastSeenUtc)
            .Take(max)
            .ToListAsync();
    }
}
