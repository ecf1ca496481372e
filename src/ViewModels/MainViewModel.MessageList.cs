/*
 * Builds the message list for the main window and keeps its badges current. Mailbox views take
 * their title and rows from the cached messages of the current mailbox, while drafts, outbox, temp
 * and the unified inbox load from the API or cache. Actions on several messages update the cache
 * and then call the API for each message, then re-read the mailbox, rebuild the list and recompute
 * the counts once. ReplaceRows and the temp loader restore the selected row under _reselecting. An
 * auth error from the API signs the user out, and other failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;
using SelreLor.Desktop.Views;

namespace SelreLor.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Walk the mailbox's folder tree depth-first into a flat, depth-tagged list.
    /// Each level is sorted by SortOrder, then by Name.</summary>
    private static List<FolderRow> FlattenFolderTree(List<CachedFolder> all)
    {
        // Root folders have a null ParentFolderId, so they are grouped under key 0, which is where
        // Walk starts.
        var byParent = all.GroupBy(f => f.ParentFolderId ?? 0)
            .ToDictionary(g => g.Key, g => g.OrderBy(f => f.SortOrder).ThenBy(f => f.Name).ToList());
        var result = new List<FolderRow>();
        // Each folder is added before its children, which get depth + 1. For example, roots A
        // (SortOrder 1) and B (SortOrder 2), with C under A, come out as A/0, C/1, B/0. A folder
        // whose parent is never reached from key 0 is left out.
        void Walk(int parentId, int depth)
        {
            if (!byParent.TryGetValue(parentId, out var kids)) return;
            foreach (var f in kids)
            {
                result.Add(new FolderRow { Folder = f, Depth = depth });
                Walk(f.Id, depth + 1);
            }
        }
        Walk(0, 0);
        return result;
    }

    private void RebuildList()
    {
        IEnumerable<MessageRow> rows;
        // Sent rows come from the separate _mailboxSent list and are not passed through
        // ApplyFilters.
        if (CurrentView == "sent")
        {
            Title = "Sent";
            rows = _mailboxSent.Select(MessageRow.From);
        }
        else
        {
            // The folder view uses the name of the folder whose Id equals CurrentFolderId, and
            // "Folder" when none matches.
            Title = CurrentView switch
            {
                "inbox" => "Inbox",
                "unread" => "Unread",
                "spam" => "Spam",
                "trash" => "Trash",
                "pending" => "Pending Deletion",
                "flagged" => "Flagged",
                "folder" => Folders.FirstOrDefault(f => f.Id == CurrentFolderId)?.Name ?? "Folder",
                _ => "Inbox",
            };
            var msgs = (IEnumerable<CachedMessage>)_mailboxMessages;
            // This is captured so the unread view keeps the open message after it is marked read,
            // instead of dropping it from under the reader.
            var readingId = ReadingId;
            // The inbox holds messages that are not deleted, not spam and in no folder. The
            // pending view is empty unless the retention policy is enabled, and then holds
            // messages downloaded before its warning cutoff. An unknown view shows every message,
            // including trash.
            msgs = CurrentView switch
            {
                "inbox" => msgs.Where(m => !m.IsDeleted && !m.IsSpam && !m.FolderId.HasValue),
                "unread" => msgs.Where(m => !m.IsDeleted && !m.IsSpam && (!m.IsRead || m.Id == readingId)),
                "spam" => msgs.Where(m => !m.IsDeleted && m.IsSpam),
                "trash" => msgs.Where(m => m.IsDeleted),
                "pending" => _retention is { Enabled: true } p
                    ? msgs.Where(m => !m.IsDeleted && !m.IsSpam && m.DownloadedUtc < p.WarningCutoffUtc)
                    : Enumerable.Empty<CachedMessage>(),
                "flagged" => msgs.Where(m => !m.IsDeleted && m.IsFlagged),
                "folder" => msgs.Where(m => !m.IsDeleted && m.FolderId == CurrentFolderId),
                _ => msgs,
            };
            // Rows are sorted newest first by DownloadedUtc before the filters are applied.
            rows = ApplyFilters(msgs.OrderByDescending(m => m.DownloadedUtc).Select(MessageRow.From));
        }
        ReplaceRows(rows);
    }

    /// <summary>True while a rebuild selects the open message again, which doesn't mark it read.</summary>
    private bool _reselecting;

    /// <summary>Shows these rows in place of the list, keeping the selected message selected.</summary>
    private void ReplaceRows(IEnumerable<MessageRow> rows)
    {
        // Outbox rows carry local ids that can equal message ids, so the selection is matched on
        // both Id and IsOutgoing.
        var selId = SelectedRow?.Id;
        var wasOutgoing = SelectedRow?.IsOutgoing ?? false;
        Messages.Clear();
        foreach (var r in rows) Messages.Add(r);
        _reselecting = true;
        // If the previously selected row is no longer in the list, SelectedRow becomes null.
        SelectedRow = Messages.FirstOrDefault(r => r.Id == selId && r.IsOutgoing == wasOutgoing);
        _reselecting = false;
    }

    private void RecomputeCounts()
    {
        // InboxCount counts only unread messages outside folders, while UnreadCount covers every
        // folder.
        InboxCount = _mailboxMessages.Count(m => !m.IsDeleted && !m.IsSpam && !m.FolderId.HasValue && !m.IsRead);
        UnreadCount = _mailboxMessages.Count(m => !m.IsDeleted && !m.IsSpam && !m.IsRead);
        SpamCount = _mailboxMessages.Count(m => !m.IsDeleted && m.IsSpam);
        TrashCount = _mailboxMessages.Count(m => m.IsDeleted);
        var policy = _retention;
        // This uses the same predicate as the pending view, so the badge matches that list.
        PendingDeletionCount = policy is { Enabled: true }
            ? _mailboxMessages.Count(m => !m.IsDeleted && !m.IsSpam && m.DownloadedUtc < policy.WarningCutoffUtc)
            : 0;
        HasPendingDeletion = PendingDeletionCount > 0;
        // The warning is empty only when there is no policy. A disabled policy still produces the
        // text.
        PendingDeletionWarning = policy is null ? ""
            : $"These messages are more than {policy.WarningDays} days old. Mail is permanently deleted " +
              $"at {policy.RetentionDays} days and cannot be recovered — save anything you need " +
              "(attachments, order numbers, receipts) somewhere outside SelreLor now.";
        FlaggedCount = _mailboxMessages.Count(m => !m.IsDeleted && m.IsFlagged);
        // OutboxCount already tracks the finite queue. Temp is intentionally server-backed,
        // so its badge is populated when the Temp view loads instead of being cached forever.
        _ = UpdateOutboxCountAsync();
    }

    private async Task UpdateOutboxCountAsync()
    {
        // If the read fails, the previous OutboxCount stays.
        try { OutboxCount = (await _cache.GetOutboxAsync()).Count; }
        catch { /* non-critical badge update */ }
    }

    [RelayCommand]
    private async Task ToggleFlag()
    {
        var row = SelectedRow;
        // Outgoing rows are outbox entries, not messages, so there is nothing to flag.
        if (row is null || row.IsOutgoing) return;
        // The new state comes from the cached message rather than the row. A message missing from
        // the cache counts as unflagged, so it becomes flagged.
        var current = await _cache.GetMessageAsync(row.Id);
        var flag = !(current?.IsFlagged ?? false);
        await ActAsync(row.Id, m => m.IsFlagged = flag, () => _api.FlagAsync(row.Id, flag));
    }

    /// <summary>Apply a mail action to several messages at once — one cache update and API call
    /// each, but a single list refresh and (for delete) a single sound at the end.</summary>
    public async Task BulkAsync(IReadOnlyList<int> ids, string action)
    {
        // Ids are handled one at a time. The cache is changed before the API call, so the local
        // state shows the action even when the call fails. A failure on one id does not stop the
        // others.
        foreach (var id in ids)
        {
            try
            {
                // An unrecognised action changes nothing for any id, but the list is still
                // refreshed afterwards.
                switch (action)
                {
                    case "delete":
                        await _cache.UpdateMessageAsync(id, m => m.IsDeleted = true);
                        await _api.DeleteAsync(id);
                        break;
                    case "read":
                        await _cache.UpdateMessageAsync(id, m => m.IsRead = true);
                        await _api.MarkReadAsync(id, true);
                        break;
                    case "unread":
                        await _cache.UpdateMessageAsync(id, m => m.IsRead = false);
                        await _api.MarkReadAsync(id, false);
                        break;
                    case "flag":
                        await _cache.UpdateMessageAsync(id, m => m.IsFlagged = true);
                        await _api.FlagAsync(id, true);
                        break;
                    case "spam":
                        // Clearing FolderId takes the message out of folder views, and IsSpam
                        // keeps it out of the inbox.
                        await _cache.UpdateMessageAsync(id, m => { m.IsSpam = true; m.FolderId = null; });
                        await _api.MarkSpamAsync(id, "address");
                        break;
                    case "block":
                        // Blocking hides the message locally by marking it deleted, so it shows up
                        // under trash.
                        await _cache.UpdateMessageAsync(id, m => m.IsDeleted = true);
                        await _api.BlockAsync(id, "address");
                        break;
                }
            }
            catch (ApiException ex) when (ex.IsAuthError)
            {
                // On an auth error this returns at once, so the remaining ids are skipped and no
                // refresh or sound happens.
                App.Current.SignOutToLogin(); return;
            }
            catch { /* optimistic updates; the next reconcile corrects drift */ }
        }
        // The mailbox is re-read so the rebuilt list and counts see the cache updates. Without a
        // mailbox, the old list is kept.
        if (CurrentMailbox is not null)
            _mailboxMessages = await _cache.GetMessagesAsync(CurrentMailbox.Id);
        Refresh();
        RecomputeCounts();
        UpdateBadge();
        // The sound plays once per batch, not once per message.
        if (action == "delete") _sound.Play(SoundEvent.Deleted);
    }

    /// <summary>Move several messages into a folder, clearing spam/trash like the single move.</summary>
    public async Task MoveManyAsync(IReadOnlyList<int> ids, int? folderId)
    {
        foreach (var id in ids)
        {
            try
            {
                // Spam and deleted are cleared so the message shows in its destination. With a
                // null folderId it lands back in the inbox, because the inbox holds messages
                // without a FolderId.
                await _cache.UpdateMessageAsync(id, m => { m.FolderId = folderId; m.IsSpam = false; m.IsDeleted = false; });
                await _api.MoveAsync(id, folderId);
            }
            catch (ApiException ex) when (ex.IsAuthError)
            {
                App.Current.SignOutToLogin(); return;
            }
            catch { /* optimistic updates; the next reconcile corrects drift */ }
        }
        if (CurrentMailbox is not null)
            _mailboxMessages = await _cache.GetMessagesAsync(CurrentMailbox.Id);
        Refresh();
        RecomputeCounts();
        UpdateBadge();
    }

    /// <summary>Register each sender as a spam source and delete the message.</summary>
    public async Task RegisterSpamAndDeleteAsync(IReadOnlyList<int> ids)
    {
        foreach (var id in ids)
        {
            try
            {
                // The message is hidden locally before the server registers the sender.
                await _cache.UpdateMessageAsync(id, m => m.IsDeleted = true);
                await _api.RegisterSpamAndDeleteAsync(id);
            }
            catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); return; }
            catch { /* optimistic updates; the next reconcile corrects drift */ }
        }
        if (CurrentMailbox is not null)
            _mailboxMessages = await _cache.GetMessagesAsync(CurrentMailbox.Id);
        Refresh();
        RecomputeCounts();
        UpdateBadge();
        // The sound plays even if individual calls failed. Only an auth error returns before
        // reaching this line.
        _sound.Play(SoundEvent.Deleted);
    }

    [RelayCommand]
    private async Task CancelOutbox()
    {
        var row = SelectedRow;
        // Cancelling only applies in the outbox view, where row.Id is the local outbox id.
        if (row is not null && row.IsOutgoing && CurrentView == "outbox")
        {
            await _cache.RemoveOutboxAsync(row.Id);
            // The list and its badge are reloaded, so the cancelled entry disappears from both.
            await LoadOutboxAsync();
            await UpdateOutboxCountAsync();
        }
    }

    private async Task SwitchMailboxAsync()
    {
        // With no mailbox, the list is emptied and IsSwitchingMailbox is never set.
        if (CurrentMailbox is null) { Messages.Clear(); return; }
        IsSwitchingMailbox = true;
        try { await RefreshCurrentMailboxAsync(); }
        finally
        {
            // The reload runs and the flag is cleared whatever happens in the refresh.
            await ReloadCurrentAsync();
            IsSwitchingMailbox = false;
        }
    }

    private async Task RefreshCurrentMailboxAsync()
    {
        if (CurrentMailbox is null) return;
        // The mailbox is captured once so every await below works on the same mailbox, even if
        // CurrentMailbox changes meanwhile.
        var box = CurrentMailbox;
        try
        {
            // This asks for changes since the stored cursor and tells reconcile whether no cursor
            // was stored yet. The new cursor is saved only after reconcile returns, so a failed
            // reconcile is retried from the old cursor.
            var cursor = await _cache.GetCursorAsync(box.Id);
            var changes = await _api.GetChangesAsync(box.Id, cursor);
            if (changes is not null)
            {
                await _cache.ReconcileMessagesAsync(box.Id, changes.Messages, string.IsNullOrEmpty(cursor));
                await _cache.SetCursorAsync(box.Id, changes.Cursor);
            }

            // A null sent list is reconciled as an empty one.
            var sent = await _api.GetSentAsync(box.Id) ?? new List<SentSummaryDto>();
            await _cache.ReconcileSentAsync(box.Id, sent);
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            // Errors other than auth errors are swallowed, leaving the cache as it was.
            App.Current.SignOutToLogin();
        }
        catch { }
    }

    [RelayCommand]
    private void SelectView(string view)
    {
        // Choosing a view closes any shown search results.
        _searchShown = false;
        CurrentView = view;
        // CurrentFolderId is cleared here, and SelectFolder sets it again after choosing the
        // folder view.
        CurrentFolderId = null;
        // These views load asynchronously without being awaited. All other views rebuild at once
        // from the cached messages.
        if (view == "drafts") { _ = LoadDraftsAsync(); return; }
        if (view == "unified") { _ = LoadUnifiedAsync(); return; }
        if (view == "outbox") { _ = LoadOutboxAsync(); return; }
        if (view == "temp") { _ = LoadTempAsync(); return; }
        RebuildList();
    }

    /// <summary>Every mailbox's Inbox-queue messages merged into one newest-first list, with the
    /// filters applied.</summary>
    private async Task LoadUnifiedAsync()
    {
        Title = "All inboxes";
        var all = new List<CachedMessage>();
        // Each mailbox is read from the cache, using the same predicate as the inbox view.
        foreach (var mb in Mailboxes)
            all.AddRange((await _cache.GetMessagesAsync(mb.Id))
                .Where(m => !m.IsDeleted && !m.IsSpam && !m.FolderId.HasValue));
        // Another view chosen while the mailboxes were read keeps its own rows.
        if (CurrentView != "unified") return;
        ReplaceRows(ApplyFilters(all.OrderByDescending(m => m.DownloadedUtc).Select(MessageRow.From)));
    }

    private async Task LoadTempAsync()
    {
        Title = "Temp";
        // Temp rows do not go through ReplaceRows, so the selection is matched on Id alone. The
        // list is cleared before the fetch, so if the fetch fails it stays empty.
        var selId = SelectedRow?.Id;
        Messages.Clear();
        try
        {
            var rows = (await _api.GetTempMessagesAsync() ?? new List<MessageSummaryDto>())
                .Where(m => !m.IsDeleted)
                .OrderByDescending(m => m.DownloadedUtc)
                .Select(MessageRow.From);
            foreach (var r in rows) Messages.Add(r);
            // TempCount counts the unread rows that were just fetched.
            TempCount = Messages.Count(r => !r.IsRead);
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            App.Current.SignOutToLogin();
        }
        catch { }
        _reselecting = true;
        SelectedRow = Messages.FirstOrDefault(r => r.Id == selId);
        _reselecting = false;
    }

    private async Task LoadOutboxAsync()
    {
        Title = "Outbox";
        Messages.Clear();
        // Each queued item becomes an outgoing row keyed by its local id. Its preview shows the
        // last send error, if any. IsRead is set so the row is not styled as unread.
        foreach (var o in await _cache.GetOutboxAsync())
            Messages.Add(new MessageRow
            {
                Id = o.LocalId,
                IsOutgoing = true,
                Title = "To: " + o.To,
                Subject = string.IsNullOrWhiteSpace(o.Subject) ? "(no subject)" : o.Subject,
                Preview = o.LastError ?? "Waiting to send…",
                Date = o.CreatedUtc,
                IsRead = true,
            });
    }

    private async Task LoadDraftsAsync()
    {
        Title = "Drafts";
        Messages.Clear();
        // Without a mailbox, the drafts list stays empty.
        if (CurrentMailbox is null) return;
        try
        {
            var drafts = await _api.GetDraftsAsync(CurrentMailbox.Id) ?? new List<DraftSummaryDto>();
            foreach (var d in drafts)
                Messages.Add(new MessageRow
                {
                    Id = d.Id,
                    IsDraft = true,
                    Title = "To: " + (d.ToAddresses ?? "(no recipient)"),
                    Subject = string.IsNullOrWhiteSpace(d.Subject) ? "(no subject)" : d.Subject,
                    Date = d.LastSavedUtc,
                    IsRead = true,
                });
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            App.Current.SignOutToLogin();
        }
        catch { }
    }

    private async Task OpenDraftAsync(int draftId)
    {
        if (CurrentMailbox is null) return;
        try
        {
            var draft = await _api.GetDraftAsync(draftId);
            if (draft is null) return;
            // The draft is opened in a compose window for the current mailbox.
            var win = new ComposeWindow(new ComposeViewModel(CurrentMailbox.Id, DraftType.New, null, draft));
            // The drafts list is reloaded when the compose window closes, so saved or sent changes
            // show up, unless another view is showing by then.
            win.Closed += async (_, _) => { if (CurrentView == "drafts") await LoadDraftsAsync(); };
            win.Show();
        }
        catch { }
    }

    [RelayCommand]
    private void SelectFolder(FolderRow folder)
    {
        // A null folder is ignored and the current view stays as it is.
        if (folder is null) return;
        _searchShown = false;
        CurrentView = "folder";
        CurrentFolderId = folder.Id;
        RebuildList();
    }

    [RelayCommand]
    private void SelectMailbox(CachedMailbox mailbox)
    {
        // A null mailbox leaves CurrentMailbox unchanged.
        if (mailbox is not null)
            CurrentMailbox = mailbox;
    }
}
