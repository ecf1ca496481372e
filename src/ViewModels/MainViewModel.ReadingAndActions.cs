using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;
using SelreLor.Desktop.Views;

namespace SelreLor.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Loads the reading pane for the selected row.</summary>
    private async Task LoadDetailAsync(MessageRow? row)
    {
        // Read before any await: only a rebuild's own selection sets it.
        bool reselected = _reselecting;
        // Each call takes a number; one overtaken by a newer selection stops after its next await,
        // before it writes to the pane.
        int load = ++_detailLoad;
        HasSelection = row is not null;
        DetailAttachments.Clear();
        // Reset the sender-extras state — the new selection's own state is
        // populated further below (either branch), this just prevents a stale
        // "Add to Contacts" from the previous message lingering.
        SelectionSenderIsContact = false;
        SelectionUnsubscribeAvailable = false;
        SelectionUnsubscribeOneClick = false;
        SelectionUnsubscribeHttpUrl = null;
        SelectionUnsubscribeMailtoUrl = null;
        if (row is null)
        {
            RenderHtml?.Invoke(EmptyDoc());
            return;
        }
        SelectionIsOutgoing = row.IsOutgoing;

        if (row.IsOutgoing)
        {
            // An outbox row's id is its queue id, which may match an unrelated sent message, so a
            // queued mail is shown from the outbox.
            var cached = CurrentView != "outbox"
                ? await _cache.GetSentMessageAsync(row.Id)
                : (await _cache.GetOutboxAsync()).Where(o => o.LocalId == row.Id)
                    .Select(o => new CachedSent { ToAddresses = o.To, SentUtc = o.CreatedUtc, HtmlBody = o.Body, BodyFetched = true })
                    .FirstOrDefault();
            // Attachments aren't cached, so a sent message that has some is fetched each time to
            // list them.
            if (cached is not null && (!cached.BodyFetched || cached.HasAttachments))
            {
                try
                {
                    var full = await _api.GetSentMessageAsync(row.Id);
                    if (full is not null)
                    {
                        await _cache.SaveSentBodyAsync(full);
                        // Re-read after saving so the rendered body comes from the row just
                        // written.
                        cached = await _cache.GetSentMessageAsync(row.Id);
                        if (load != _detailLoad) return;
                        foreach (var att in full.Attachments) DetailAttachments.Add(att);
                    }
                }
                catch { /* keep whatever is cached */ }
            }
            if (load != _detailLoad) return;
            // A sent message missing from the cache renders nothing.
            if (cached is null) return;

            DetailSubject = row.Subject;
            DetailFrom = cached.FromName ?? cached.FromAddress ?? "";
            DetailTo = cached.ToAddresses ?? "";
            DetailDate = cached.SentUtc.ToLocalTime().ToString("f");
            // Sent mail carries no spam, trash, spoof, blocked-image or due state, so any values left
            // from the previous selection are cleared.
            SelectionIsSpam = false;
            HasBlockedImages = false;
            SelectionIsDeleted = false;
            SelectionIsSpoofSuspected = false;
            SpoofBannerText = "";
            ApplyDue(null, false);
            SelectionDueNote = "";
            RenderHtml?.Invoke(BuildDoc(cached.HtmlBody, cached.TextBody));
            return;
        }

        // Temp-address mail has no local cache entry, so it is always fetched from the server.
        if (row.IsTemp)
        {
            // A reply can only go back to the address the message was sent to —
            // a shared Inbox shows temp-address mail from several addresses, not
            // just the one selected in the sidebar. CanReply is computed per row
            // when the temp list is loaded (LoadTempAsync).
            SelectionCanReply = row.CanReply;
            MessageDetailDto? full = null;
            try { full = await _api.GetMessageAsync(row.Id); }
            catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); return; }
            catch { }
            if (load != _detailLoad) return;
            // When the call fails or returns nothing, the pane is emptied as for no selection.
            if (full is null) { HasSelection = false; RenderHtml?.Invoke(EmptyDoc()); return; }
            // Set only after a successful fetch. UnsubscribeAsync sends this id to the server.
            _currentDetailId = row.Id;
            ApplyDue(full.DueDate, full.DueCompletedUtc.HasValue);
            SelectionDueNote = full.DueNote ?? "";
            // Cleared before repopulating so cid images from the previous message can't resolve in
            // this one.
            _inlineImages.Clear();
            foreach (var att in full.Attachments)
            {
                // An inline part with no Content-ID matches neither branch, so it is neither
                // embedded in the body nor listed as an attachment.
                if (att.IsInline && !string.IsNullOrEmpty(att.ContentId))
                {
                    // Embedded image — inline it as a data URL so the message
                    // renders it in place.
                    try
                    {
                        var bytes = await _api.DownloadAttachmentAsync(att.Id);
                        if (load != _detailLoad) return;
                        // Content-ID headers carry angle brackets, but cid: references in the HTML
                        // use the bare id. For example, "<img1@host>" is stored under "img1@host".
                        string cid = att.ContentId.Trim('<', '>');
                        // A missing content type falls back to image/png. If the download fails,
                        // that cid is left unmapped and the image doesn't render.
                        _inlineImages[cid] = $"data:{(att.ContentType ?? "image/png")};base64,{Convert.ToBase64String(bytes)}";
                    }
                    catch { }
                }
                else if (!att.IsInline)
                {
                    DetailAttachments.Add(att);
                }
            }
            DetailSubject = row.Subject;
            // Show the sender's name with the address, or the bare address
            // when there is no name.
            DetailFrom = !string.IsNullOrWhiteSpace(full.FromName) ? $"{full.FromName} <{full.FromAddress}>" : full.FromAddress ?? "";
            DetailTo = full.ToAddresses ?? "";
            DetailDate = full.DateSent.ToLocalTime().ToString("f");
            SelectionIsSpam = full.IsSpam;
            SelectionIsDeleted = full.IsDeleted;
            SelectionIsSpoofSuspected = full.IsSpoofSuspected;
            SpoofBannerText = full.IsSpoofSuspected
                ? $"⚠ This sender may be impersonated. {(string.IsNullOrWhiteSpace(full.SpoofReasons) ? "Header analysis suggests the message may not really be from the address shown." : full.SpoofReasons)} Be careful with links, attachments and payment requests."
                : "";
            _lastHtml = full.HtmlBody;
            _lastText = full.TextBody;
            // The blocked-images bar shows only when the HTML references remote images and images
            // haven't been allowed for this message id.
            HasBlockedImages = HasRemoteImages(full.HtmlBody) && !_showImagesFor.Contains(row.Id);
            RenderHtml?.Invoke(BuildReceivedDoc(full.HtmlBody, full.TextBody, row.Id));
            // Opening a message marks it read. For a temp row this also reloads the temp list.
            if (!full.IsRead && !reselected) await ToggleReadAsync(row.Id, true);
            if (load != _detailLoad) return;
            // Runs after rendering, so the body doesn't wait on the contact and unsubscribe calls.
            await RefreshSenderExtrasAsync(row.Id, full.FromAddress, full.FromName);
            return;
        }

        // Received mail from the local cache can always be answered.
        SelectionCanReply = true;

        // A received message missing from the cache renders nothing.
        var m = await _cache.GetMessageAsync(row.Id);
        if (load != _detailLoad || m is null) return;
        _currentDetailId = row.Id;
        _inlineImages.Clear();
        // Cleared until the fetch below sets them, so offline the previous message's due state
        // doesn't stay.
        ApplyDue(null, false);
        SelectionDueNote = "";

        // If we're online, always try a fresh fetch, not just when the local
        // cache has nothing, so the spoof flags and due state stay current.
        // Offline, the cached body is all there is.
        string? html = m.HtmlBody, text = m.TextBody;
        // Online, this always refetches. Offline, it still tries when the cache holds no body at
        // all.
        if (IsOnline || (string.IsNullOrEmpty(html) && string.IsNullOrEmpty(text)))
        {
            try
            {
                var full = await _api.GetMessageAsync(row.Id);
                if (load != _detailLoad) return;
                if (full is not null)
                {
                    html = full.HtmlBody;
                    text = full.TextBody;
                    // The fresh spoof values go onto the loaded entity, so the banner built below
                    // reflects them even when the body is already cached.
                    m.IsSpoofSuspected = full.IsSpoofSuspected;
                    m.SpoofReasons = full.SpoofReasons;
                    ApplyDue(full.DueDate, full.DueCompletedUtc.HasValue);
                    SelectionDueNote = full.DueNote ?? "";
                    // Cache the body only if it wasn't fetched before.
                    if (!m.BodyFetched)
                        await _cache.SaveMessageBodyAsync(row.Id, full.HtmlBody, full.TextBody, full.CcAddresses, full.SpoofReasons);
                    if (load != _detailLoad) return;
                    foreach (var att in full.Attachments)
                    {
                        if (att.IsInline && !string.IsNullOrEmpty(att.ContentId))
                        {
                            try
                            {
                                var bytes = await _api.DownloadAttachmentAsync(att.Id);
                                if (load != _detailLoad) return;
                                string cid = att.ContentId.Trim('<', '>');
                                _inlineImages[cid] = $"data:{(att.ContentType ?? "image/png")};base64,{Convert.ToBase64String(bytes)}";
                            }
                            catch { }
                        }
                        else if (!att.IsInline)
                        {
                            DetailAttachments.Add(att);
                        }
                    }
                }
            }
            catch { /* offline / API error — render whatever's cached */ }
            if (load != _detailLoad) return;
        }

        DetailSubject = row.Subject;
        // Show the sender's display name with the address, or the bare
        // address when there is no name.
        DetailFrom = !string.IsNullOrWhiteSpace(m.FromName) ? $"{m.FromName} <{m.FromAddress}>" : m.FromAddress ?? "";
        DetailTo = m.ToAddresses ?? "";
        DetailDate = m.DateSent.ToLocalTime().ToString("f");
        SelectionIsSpam = m.IsSpam;
        SelectionIsDeleted = m.IsDeleted;
        SelectionIsSpoofSuspected = m.IsSpoofSuspected;
        SpoofBannerText = m.IsSpoofSuspected
            ? $"⚠ This sender may be impersonated. {(string.IsNullOrWhiteSpace(m.SpoofReasons) ? "Header analysis suggests the message may not really be from the address shown." : m.SpoofReasons)} Be careful with links, attachments and payment requests."
            : "";
        _lastHtml = html;
        _lastText = text;
        HasBlockedImages = HasRemoteImages(html) && !_showImagesFor.Contains(row.Id);
        RenderHtml?.Invoke(BuildReceivedDoc(html, text, row.Id));
        if (!m.IsRead && !reselected) await ToggleReadAsync(row.Id, true);
        if (load != _detailLoad) return;
        await RefreshSenderExtrasAsync(row.Id, m.FromAddress, m.FromName);
    }

    /// <summary>
    /// Whether the signed-in user already has the currently-viewed sender saved as a contact, and whether the open message has a List-Unsubscribe header.
    /// </summary>
    private async Task RefreshSenderExtrasAsync(int messageId, string? fromAddress, string? fromName)
    {
        // Called by the newest load, which is overtaken if this number changes during an await.
        int load = _detailLoad;
        SelectionSenderAddress = fromAddress;
        SelectionSenderName = fromName;
        // Offline or without a sender, the contact and unsubscribe state stays at the false/null
        // values reset in LoadDetailAsync.
        if (!IsOnline || string.IsNullOrWhiteSpace(fromAddress)) return;
        try
        {
            var matches = await _api.SearchContactsAsync(fromAddress);
            if (load != _detailLoad) return;
            // Results are narrowed to an exact address, compared case-insensitively.
            SelectionSenderIsContact = matches is not null && matches.Any(c =>
                string.Equals(c.Email, fromAddress, StringComparison.OrdinalIgnoreCase));
        }
        catch { /* non-fatal */ }
        // A separate try block means a failed contact lookup doesn't stop the unsubscribe info
        // from loading.
        try
        {
            var info = await _api.GetUnsubscribeInfoAsync(messageId);
            if (load != _detailLoad) return;
            // A null response leaves the unsubscribe option off.
            if (info is not null)
            {
                SelectionUnsubscribeAvailable = info.Available;
                SelectionUnsubscribeOneClick = info.OneClick;
                SelectionUnsubscribeHttpUrl = info.HttpUrl;
                SelectionUnsubscribeMailtoUrl = info.MailtoUrl;
            }
        }
        catch { /* non-fatal */ }
    }

    [RelayCommand]
    private async Task SaveSenderToContactsAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectionSenderAddress)) return;
        try
        {
            await _api.SaveContactAsync(null, SelectionSenderAddress, SelectionSenderName, null, null);
            // Set locally so the Add to Contacts option hides without another lookup.
            SelectionSenderIsContact = true;
        }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); }
        catch
        {
            System.Windows.MessageBox.Show(
                "Couldn't save the contact — check your connection.",
                "SelreLor Mail", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task UnsubscribeAsync()
    {
        // One-click takes precedence over the links. The server performs the request for the open
        // message, and an HTTP link takes precedence over mailto.
        if (SelectionUnsubscribeOneClick)
        {
            try
            {
                var res = await _api.ExecuteUnsubscribeAsync(_currentDetailId);
                System.Windows.MessageBox.Show(
                    res?.Message ?? "Unsubscribe request sent.",
                    "SelreLor Mail", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); }
            catch
            {
                System.Windows.MessageBox.Show(
                    "Couldn't reach the sender's unsubscribe service.",
                    "SelreLor Mail", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        if (!string.IsNullOrEmpty(SelectionUnsubscribeHttpUrl))
        {
            try
            {
                // Only absolute http or https URLs are handed to the shell. Any other value does
                // nothing and gives no message.
                if (Uri.TryCreate(SelectionUnsubscribeHttpUrl, UriKind.Absolute, out var httpUri)
                    && (httpUri.Scheme == Uri.UriSchemeHttp || httpUri.Scheme == Uri.UriSchemeHttps))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SelectionUnsubscribeHttpUrl) { UseShellExecute = true });
            }
            catch { }
            return;
        }
        if (!string.IsNullOrEmpty(SelectionUnsubscribeMailtoUrl))
        {
            try
            {
                // Only a mailto URI is passed to the shell here. Anything else is ignored.
                if (Uri.TryCreate(SelectionUnsubscribeMailtoUrl, UriKind.Absolute, out var mailtoUri)
                    && mailtoUri.Scheme == Uri.UriSchemeMailto)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SelectionUnsubscribeMailtoUrl) { UseShellExecute = true });
            }
            catch { }
        }
    }

    /// <summary>
    /// Fetches and shows the selected message's raw header block — SPF/DKIM/DMARC results, Received path, message IDs — in a small window.
    /// </summary>
    [RelayCommand]
    private async Task ViewHeadersAsync()
    {
        var row = SelectedRow;
        // Headers are offered only for received messages, not for sent items or drafts.
        if (row is null || row.IsOutgoing || row.IsDraft) return;
        try
        {
            var headers = await _api.GetMessageHeadersAsync(row.Id);
            var win = new SelreLor.Desktop.Views.HeadersWindow(DetailSubject, headers?.RawHeaders)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            win.Show();
        }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); }
        catch (ApiException ex) { StatusText = ex.Message; }
    }

    [RelayCommand] private Task Reply()    => OpenCompose(DraftType.Reply,    SelectedRow);
    [RelayCommand] private Task ReplyAll() => OpenCompose(DraftType.ReplyAll, SelectedRow);
    [RelayCommand] private Task Forward()  => OpenCompose(DraftType.Forward,  SelectedRow);
    [RelayCommand] private Task NewMessage() => OpenCompose(DraftType.New, null);

    private Task OpenCompose(DraftType mode, MessageRow? row)
    {
        if (mode == DraftType.New)
        {
            // A new message needs a mailbox to send from.
            if (CurrentMailbox is null) return Task.CompletedTask;
            new SelreLor.Desktop.Views.ComposeWindow(new ComposeViewModel(CurrentMailbox.Id, mode)).Show();
            return Task.CompletedTask;
        }

        // Replying to or forwarding outgoing rows isn't offered.
        if (row is null || row.IsOutgoing) return Task.CompletedTask;

        if (!row.CanReply)
        {
            System.Windows.MessageBox.Show(
                "You can't reply — the temporary email address this message was sent to has expired and no longer exists.",
                "SelreLor Mail", MessageBoxButton.OK, MessageBoxImage.Information);
            return Task.CompletedTask;
        }

        // For a temporary inbox address, reply from whichever inbox address the
        // message actually went to (row.MailboxId), not CurrentMailbox.Id — on
        // the shared account view, "Inbox" mixes mail from every address and
        // there's no single "current" one that's always right for an
        // individual reply. All inboxes mixes mailboxes the same way.
        int mailboxId = row.IsTemp || CurrentView == "unified" ? row.MailboxId : (CurrentMailbox?.Id ?? row.MailboxId);
        new SelreLor.Desktop.Views.ComposeWindow(new ComposeViewModel(mailboxId, mode, row.Id)).Show();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task Delete()
    {
        var row = SelectedRow;
        if (row is null || row.IsOutgoing) return;
        // This is a soft delete. The message moves to Trash and can be restored.
        await ActAsync(row.Id, m => m.IsDeleted = true, () => _api.DeleteAsync(row.Id));
        _sound.Play(SoundEvent.Deleted);
    }

    /// <summary>
    /// Jump to a specific received message — switching to that inbox first if
    /// it's a different one than the one currently showing.
    /// </summary>
    public async Task OpenMessageAsync(int mailboxId, int messageId)
    {
        var target = Mailboxes.FirstOrDefault(m => m.Id == mailboxId);
        // An unknown mailbox id keeps the current mailbox.
        if (target is not null && target.Id != CurrentMailbox?.Id)
            CurrentMailbox = target;

        // Switches to the Inbox root before reloading so the target message is in the list.
        _searchShown = false;
        CurrentView = "inbox";
        CurrentFolderId = null;
        await ReloadCurrentAsync();
        // Sent and received rows come from different stores, so a bare id can also match a sent
        // row. If nothing matches after the reload, the selection becomes null.
        SelectedRow = Messages.FirstOrDefault(r => r.Id == messageId && !r.IsOutgoing);
    }

    [RelayCommand]
    private async Task Restore()
    {
        var row = SelectedRow;
        if (row is null || row.IsOutgoing) return;
        await ActAsync(row.Id, m => m.IsDeleted = false, () => _api.RestoreAsync(row.Id));
    }

    [RelayCommand]
    private async Task PermanentDelete()
    {
        var row = SelectedRow;
        if (row is null || row.IsOutgoing) return;
        if (MessageBox.Show("Permanently delete this message?", "SelreLor Mail",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // Temp mail has nothing cached, so it is deleted on the server and the temp list reloaded.
        // Failures are ignored.
        if (row.IsTemp)
        {
            try { await _api.PermanentDeleteAsync(row.Id); } catch { }
            await LoadTempAsync();
            return;
        }

        // The cache entry goes first. The list then reloads whether or not the server call
        // succeeds.
        await _cache.RemoveMessageAsync(row.Id);
        try { await _api.PermanentDeleteAsync(row.Id); } catch { }
        await ReloadCurrentAsync();
    }

    /// <summary>
    /// Permanently removes everything currently in the Trash view, after one
    /// confirmation.
    /// </summary>
    [RelayCommand]
    private async Task EmptyTrash()
    {
        if (CurrentMailbox is null) return;
        // Trash here means soft-deleted messages in the current mailbox's loaded list.
        var ids = _mailboxMessages.Where(m => m.IsDeleted).Select(m => m.Id).ToList();
        if (ids.Count == 0) return;
        if (MessageBox.Show($"Permanently delete all {ids.Count} message(s) in Trash? This can't be undone.",
            "SelreLor Mail", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        foreach (var id in ids)
        {
            await _cache.RemoveMessageAsync(id);
            // An auth error signs out and stops the loop. Any other failure moves on to the next
            // id.
            try { await _api.PermanentDeleteAsync(id); } catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); return; } catch { }
        }
        await ReloadCurrentAsync();
    }

    [RelayCommand]
    private async Task MarkSpam()
    {
        var row = SelectedRow;
        if (row is null || row.IsOutgoing) return;
        // Clearing the folder takes the message out of any user folder, so it shows only under
        // Spam.
        await ActAsync(row.Id, m => { m.IsSpam = true; m.FolderId = null; }, () => _api.MarkSpamAsync(row.Id, "address"));
    }

    [RelayCommand]
    private async Task NotSpam()
    {
        var row = SelectedRow;
        if (row is null || row.IsOutgoing) return;
        await ActAsync(row.Id, m => m.IsSpam = false, () => _api.NotSpamAsync(row.Id));
    }

    [RelayCommand]
    private async Task Whitelist()
    {
        var row = SelectedRow;
        if (row is null || row.IsOutgoing) return;
        // Trusting a sender also clears the spam flag locally.
        await ActAsync(row.Id, m => { m.IsWhitelisted = true; m.IsSpam = false; },
            () => _api.WhitelistAsync(row.Id, "address", false));
    }

    [RelayCommand]
    private async Task TrustAndStar()
    {
        var row = SelectedRow;
        if (row is null || row.IsOutgoing) return;
        await ActAsync(row.Id,
            m => { m.IsWhitelisted = true; m.IsSpam = false; m.IsStarredSender = true; },
            () => _api.WhitelistAsync(row.Id, "address", star: true));
    }

    [RelayCommand]
    private async Task Block()
    {
        var row = SelectedRow;
        if (row is null || row.IsOutgoing) return;
        if (MessageBox.Show($"Block {row.Title}? Future messages from this sender will be deleted automatically — never filed anywhere.",
            "Block sender", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await ActAsync(row.Id, m => m.IsDeleted = true, () => _api.BlockAsync(row.Id, "address"));
        _sound.Play(SoundEvent.Deleted);
    }

    [RelayCommand]
    private async Task ToggleRead()
    {
        var row = SelectedRow;
        if (row is null || row.IsOutgoing) return;
        if (row.IsTemp)
        {
            await ToggleReadAsync(row.Id, read: !row.IsRead);
            return;
        }
        // The read state comes from the cache, not the row. A message missing from the cache
        // counts as read, so the toggle marks it unread: !(null ?? true) is false.
        var m = await _cache.GetMessageAsync(row.Id);
        await ToggleReadAsync(row.Id, read: !(m?.IsRead ?? true));
    }

    private async Task ToggleReadAsync(int id, bool read)
    {
        var row = SelectedRow;
        // The server-only path is taken only when the selected row is that same temp message.
        // Every other id goes through the local cache.
        if (row is not null && row.IsTemp && row.Id == id)
        {
            try { await _api.MarkReadAsync(id, read); } catch { }
            await LoadTempAsync();
            return;
        }
        await _cache.UpdateMessageAsync(id, m => m.IsRead = read);
        // Reloaded from the cache so the list, counts and badge reflect the new read state at
        // once.
        _mailboxMessages = await _cache.GetMessagesAsync(CurrentMailbox!.Id);
        Refresh();
        RecomputeCounts();
        UpdateBadge();
        // Failures are ignored, and the local read state stays as set.
        try { await _api.MarkReadAsync(id, read); } catch { }
    }

    [RelayCommand]
    private async Task MoveToFolder(FolderRow? folder)
    {
        var row = SelectedRow;
        if (row is null || row.IsOutgoing || folder is null) return;
        // Moving clears the spam and deleted flags so the message shows in the target folder.
        await ActAsync(row.Id, m => { m.FolderId = folder.Id; m.IsSpam = false; m.IsDeleted = false; },
            () => _api.MoveAsync(row.Id, folder.Id));
    }

    [RelayCommand]
    private async Task MoveToInbox()
    {
        var row = SelectedRow;
        if (row is null || row.IsOutgoing) return;
        // A null folder id means Inbox.
        await ActAsync(row.Id, m => { m.FolderId = null; m.IsSpam = false; m.IsDeleted = false; },
            () => _api.MoveAsync(row.Id, null));
    }

    /// <summary>
    /// Applies a change locally first so the list and counts update at once,
    /// then sends it to the API. Temp address mail has no local DB and is
    /// reloaded from the server instead.
    /// </summary>
    private async Task ActAsync(int id, Action<CachedMessage> localMutate, Func<Task> apiCall)
    {
        var row = SelectedRow;
        // Temp mail is handled this way only when it is the selected row. Any other id is mutated
        // in the cache, which requires CurrentMailbox.
        if (row is not null && row.IsTemp && row.Id == id)
        {
            try { await apiCall(); }
            catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); return; }
            catch { }
            await LoadTempAsync();
            return;
        }

        await _cache.UpdateMessageAsync(id, localMutate);
        _mailboxMessages = await _cache.GetMessagesAsync(CurrentMailbox!.Id);
        Refresh();
        RecomputeCounts();
        UpdateBadge();
        try { await apiCall(); }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); }
        catch { }
    }

    /// <summary>
    /// Folder choices for the folder dialog's parent picker, optionally
    /// leaving one folder out.
    /// </summary>
    private List<FolderPickerOption> FolderPickerOptions(int? exceptFolderId = null) =>
        Folders
            .Where(f => f.Id != exceptFolderId)
            .Select(f => new FolderPickerOption(f.Id, f.DisplayName))
            .ToList();

    /// <summary>
    /// Prompts for a folder name and optional parent (blank = top level) and
    /// creates it under the current mailbox.
    /// </summary>
    [RelayCommand]
    private async Task CreateFolder()
    {
        if (CurrentMailbox is null)
        {
            System.Windows.MessageBox.Show("Select a mailbox first, then add a folder.", "New Folder",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        var result = Prompt.ShowFolder("New Folder", "Folder name:", FolderPickerOptions());
        // A cancelled dialog or a blank name creates nothing. The name is trimmed before sending.
        if (result is null || string.IsNullOrWhiteSpace(result.Value.Name)) return;

        try
        {
            await _api.CreateFolderAsync(CurrentMailbox.Id, result.Value.Name.Trim(), result.Value.ParentFolderId);
            // The folder list is refreshed from a sync, not inserted locally.
            await SyncNow();
        }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Couldn't create the folder: {ex.Message}", "New Folder",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Renames a folder and/or moves it under a different parent.
    /// </summary>
    [RelayCommand]
    private async Task EditFolder(FolderRow? folder)
    {
        if (folder is null) return;
        // The folder being edited is left out of the parent choices. The dialog starts with its
        // current name and parent.
        var result = Prompt.ShowFolder("Edit Folder", "Folder name:", FolderPickerOptions(folder.Id), folder.Name, folder.ParentFolderId);
        if (result is null || string.IsNullOrWhiteSpace(result.Value.Name)) return;

        try
        {
            await _api.RenameFolderAsync(folder.Id, result.Value.Name.Trim(), result.Value.ParentFolderId);
            await SyncNow();
        }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Couldn't save the folder: {ex.Message}", "Edit Folder",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Deletes a folder. Asks where to send this folder's messages — Yes moves
    /// them to Inbox, No moves them to Trash, Cancel does nothing.
    /// </summary>
    [RelayCommand]
    private async Task DeleteFolder(FolderRow? folder)
    {
        if (folder is null) return;
        var answer = System.Windows.MessageBox.Show(
            $"Delete \"{folder.Name}\"? Any subfolders go too.\n\nYes = move their messages to Inbox.\nNo = move their messages to Trash.\nCancel = don't delete.",
            "Delete Folder", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Warning);
        if (answer == System.Windows.MessageBoxResult.Cancel) return;

        // "No" sends "delete", which the dialog describes as moving the messages to Trash.
        string action = answer == System.Windows.MessageBoxResult.Yes ? "inbox" : "delete";
        try
        {
            await _api.DeleteFolderAsync(folder.Id, action);
            await SyncNow();
        }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Couldn't delete the folder: {ex.Message}", "Delete Folder",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

}
