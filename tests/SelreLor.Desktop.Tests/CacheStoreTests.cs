/*
 * Tests CacheStore, the local SQLite cache, in a temp data folder that TestData sets up for each
 * test and deletes afterwards. InitAsync opens the cache and saves mailboxes, marking the last id
 * passed as the default. The tests then drive message reconciliation, the outbox queue, unread
 * counts and contact suggestions through CacheStore's own methods.
 */
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.Tests;

public class CacheStoreTests : IDisposable
{
    /// <summary>
    /// Declared before _cache, so AppPaths already points at the temp folder when the cache is
    /// built.
    /// </summary>
    private readonly TestData _data = new();
    private readonly CacheStore _cache = new();

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// Builds an unread, live message from one sender by default. Each case overrides only the
    /// flags it needs.
    /// </summary>
    private static MessageSummaryDto Msg(int id, string from = "ann@example.test", bool read = false, bool spam = false, bool deleted = false) =>
        new() { Id = id, FromAddress = from, FromName = "Ann", Subject = "Subject " + id, IsRead = read, IsSpam = spam, IsDeleted = deleted, DownloadedUtc = DateTime.UtcNow };

    private async Task InitAsync(params int[] mailboxIds)
    {
        await _cache.InitAsync();
        // Only the last id in the list gets IsDefault, which ServerDefaultMailboxId then reports.
        await _cache.SaveMailboxesAsync(mailboxIds.Select(id => new MailboxDto { Id = id, Address = $"box{id}@example.test", IsDefault = id == mailboxIds[^1] }).ToList());
    }

    [Fact]
    public async Task Reconcile_FirstSyncDropsUnlistedMail_LaterSyncOnlyMerges_AndKeepsFetchedBodies()
    {
        await InitAsync(1);
        Assert.Equal(1, _cache.ServerDefaultMailboxId);

        // With firstSync true, the list counts as complete: anything cached but not listed is
        // dropped.
        var first = await _cache.ReconcileMessagesAsync(1, [Msg(10), Msg(11)], firstSync: true);
        Assert.Equal([10, 11], first.Added.Select(m => m.Id).Order());
        // Gives message 10 a fetched body, so later merges can be checked for keeping it.
        await _cache.SaveMessageBodyAsync(10, "<p>body</p>", "body", null, null);

        // A later sync brings only changes: message 10 was read, 12 arrived; 11 is not listed but stays.
        var later = await _cache.ReconcileMessagesAsync(1, [Msg(10, read: true), Msg(12)], firstSync: false);
        Assert.Equal([12], later.Added.Select(m => m.Id));
        // Removed counts dropped rows; a merge with firstSync false drops none.
        Assert.Equal(0, later.Removed);
        var ten = await _cache.GetMessageAsync(10);
        Assert.True(ten!.IsRead);
        Assert.True(ten.BodyFetched);
        Assert.Equal("<p>body</p>", ten.HtmlBody);
        Assert.NotNull(await _cache.GetMessageAsync(11));

        // A full sync that no longer lists 11 drops it, and still keeps 10's body.
        var full = await _cache.ReconcileMessagesAsync(1, [Msg(10, read: true), Msg(12)], firstSync: true);
        Assert.Empty(full.Added);
        Assert.Equal(1, full.Removed);
        Assert.Null(await _cache.GetMessageAsync(11));
        Assert.Equal("<p>body</p>", (await _cache.GetMessageAsync(10))!.HtmlBody);
    }

    [Fact]
    public async Task Outbox_QueuesInOrder_RecordsRefusals_AndRemoves()
    {
        await InitAsync(1);
        // This item is dated a minute earlier than the second, and the queue comes back as first,
        // then second.
        await _cache.EnqueueAsync(new OutboxItem { MailboxId = 1, To = "a@example.test", Subject = "first", CreatedUtc = DateTime.UtcNow.AddMinutes(-1) });
        await _cache.EnqueueAsync(new OutboxItem { MailboxId = 1, To = "b@example.test", Subject = "second" });

        var queued = await _cache.GetOutboxAsync();
        Assert.Equal(["first", "second"], queued.Select(o => o.Subject));

        // Recording an error also counts one attempt, as the Attempts check below shows.
        await _cache.SetOutboxErrorAsync(queued[0].LocalId, "Rejected");
        await _cache.RemoveOutboxAsync(queued[1].LocalId);
        var left = Assert.Single(await _cache.GetOutboxAsync());
        Assert.Equal("Rejected", left.LastError);
        Assert.Equal(1, left.Attempts);
    }

    [Fact]
    public async Task UnreadByMailbox_CountsOnlyUnreadMailOutsideSpamAndTrash()
    {
        await InitAsync(1, 2);
        // Of the five messages in mailbox 1, only 1 and 2 are unread and neither spam nor deleted,
        // which gives a count of 2.
        await _cache.ReconcileMessagesAsync(1, [Msg(1), Msg(2), Msg(3, read: true), Msg(4, spam: true), Msg(5, deleted: true)], true);
        await _cache.ReconcileMessagesAsync(2, [Msg(6)], true);

        var unread = await _cache.GetUnreadByMailboxAsync();
        Assert.Equal(2, unread[1]);
        Assert.Equal(1, unread[2]);
    }

    [Fact]
    public async Task Contacts_ComeFromNewSenders_AndMatchAddressOrName_MostUsedFirst()
    {
        await InitAsync(1);
        // The first two senders differ only in case and become one lower-case contact used twice.
        await _cache.ReconcileMessagesAsync(1,
        [
            Msg(1, "Bob@Example.test"),
            Msg(2, "bob@example.test"),
            new() { Id = 3, FromAddress = "carol@other.test", FromName = "Carol Bobbins" },
            Msg(4, "dave@example.test"),
        ], true);

        var bob = await _cache.GetContactsAsync("bob", 10);
        // "bob" matches one address and the third sender's display name. The contact used twice
        // sorts first.
        Assert.Equal(["bob@example.test", "carol@other.test"], bob.Select(c => c.Address));
        Assert.Equal(2, bob[0].UseCount);
        // Two senders match "example", but the limit of 1 returns only one.
        Assert.Single(await _cache.GetContactsAsync("example", 1));
    }
}
