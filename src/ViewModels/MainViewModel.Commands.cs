using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Search results are showing, so a rebuild of the list runs the search again.</summary>
    private bool _searchShown;

    // ---- Commands ----
    [RelayCommand]
    private async Task Search()
    {
        _searchShown = !string.IsNullOrWhiteSpace(SearchText);
        // With no mailbox or a blank term, searching just reloads the normal view.
        if (CurrentMailbox is null || string.IsNullOrWhiteSpace(SearchText)) { await ReloadCurrentAsync(); return; }
        Title = "Search: " + SearchText;
        // Any failure from the API falls back to the local cache, and the title still reads as a
        // search.
        try
        {
            var term = SearchText.Trim();
            var results = await _api.SearchAsync(CurrentMailbox.Id, term);
            // A search for an older term, answered late, leaves the newer one's rows alone.
            if ((SearchText ?? "").Trim() != term) return;
            // A null result counts as no matches, which leaves the list empty.
            ReplaceRows((results ?? new()).Select(MessageRow.From));
        }
        catch { LocalSearch(); }
    }

    /// <summary>Offline fallback: search the local SQLite cache.</summary>
    private void LocalSearch()
    {
        var term = SearchText.Trim();
        var rows = _mailboxMessages
            .Where(m =>
                (m.Subject?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (m.FromAddress?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (m.FromName?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (m.Preview?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderByDescending(m => m.DownloadedUtc)
            .Select(MessageRow.From);

        ReplaceRows(rows);
    }

    [RelayCommand]
    private async Task ClearSearch() { SearchText = ""; await ReloadCurrentAsync(); }

    [RelayCommand]
    private async Task SyncNow() => await RunSyncAsync();

    [RelayCommand]
    private async Task Dashboard()
    {
        var w = new Views.DashboardWindow();
        w.ShowDialog();
        var id = w.SelectedMailboxId;
        // A selection counts only if that mailbox is still in the list. Picking the mailbox
        // already open just switches it to the inbox.
        if (id.HasValue && Mailboxes.Any(m => m.Id == id.Value))
        {
            var target = Mailboxes.First(m => m.Id == id.Value);
            if (CurrentMailbox?.Id != target.Id) CurrentMailbox = target;
            SelectView("inbox");
        }
        await Task.CompletedTask;
    }

    [RelayCommand]
    private void Settings() => new Views.SettingsWindow { Owner = null }.ShowDialog();

    [RelayCommand]
    private void TemporaryEmailSettings() => new Views.TemporaryEmailSettingsWindow { Owner = null }.ShowDialog();

    [RelayCommand]
    private void UserManual() => new Views.UserManualWindow { Owner = null }.Show();

    [RelayCommand]
    private void AddressBook() => new Views.AddressBookWindow { Owner = null }.ShowDialog();

    [RelayCommand]
    private void AiProviderSettings() => new Views.AiProviderSettingsWindow { Owner = null }.ShowDialog();

    [RelayCommand]
    private async Task PrefixRoutes()
    {
        new Views.PrefixRoutesWindow { Owner = null }.ShowDialog();
        // ShowDialog blocks until the window closes, so the sync runs only after the user is done.
        await SyncNow();
    }

    [RelayCommand]
    private async Task AiClean()
    {
        new Views.AiCleanWindow(CurrentMailbox?.Id) { Owner = null }.ShowDialog();
        await SyncNow();
    }

    [RelayCommand]
    private async Task ManageWhitelist()
    {
        new Views.WhitelistWindow(CurrentMailbox?.Id) { Owner = null }.ShowDialog();
        await SyncNow();
    }

    [RelayCommand]
    private void SignOut() => App.Current.SignOutAndForget();

    [RelayCommand]
    private async Task OpenAttachment(Models.AttachmentDto a)
    {
        if (a is null) return;
        try
        {
            var data = SelectionIsOutgoing
                ? await _api.DownloadSentAttachmentAsync(a.Id)
                : await _api.DownloadAttachmentAsync(a.Id);
            // The id prefix keeps attachments with the same file name apart in the shared
            // directory.
            var path = Path.Combine(AppPaths.AttachmentsDir, $"{a.Id}_{SafeName(a.FileName ?? "")}");
            await File.WriteAllBytesAsync(path, data);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { System.Windows.MessageBox.Show("Couldn't open attachment: " + ex.Message); }
    }

    /// <summary>Until this time a background sync leaves StatusText alone.</summary>
    private DateTime? _statusHoldUntil;

    private void OnSyncCompleted(SyncResult result)
    {
        // Invoke runs the update on the UI thread and blocks the caller until it finishes.
        RunOnUiThread(() =>
        {
            // Don't clobber a post-sync status (e.g. "Sent ✓") the user should see.
            if (!_statusHoldUntil.HasValue || DateTime.UtcNow > _statusHoldUntil.Value)
            {
                StatusText = result.Online
                    ? $"Synced — {result.NewMessages.Count} new, {result.Deleted} removed"
                    : "Offline — showing cached mail";
            }
            IsSyncing = false;
            IsOnline = result.Online;
            UpdateBadge();
            // The first sync after sign-in is what brings the mailboxes into the cache.
            _ = Mailboxes.Count == 0 ? ReloadMailboxesAsync() : ReloadCurrentAsync();
            // Every sync ends here, timed, realtime and Sync now alike, so new mail is announced once.
            if (result.Online && result.NewMessages.Count > 0)
            {
                // Spam counts toward alerts only when NotifyForSpam is on; mail the server filed as
                // deleted (from a blocked sender) never does.
                var newOnes = result.NewMessages.Where(n => !n.Message.IsDeleted && (_settings.Current.NotifyForSpam || !n.Message.IsSpam)).ToList();
                if (newOnes.Count > 0)
                {
                    // Play the new-mail tone.
                    _sound.Play(SelreLor.Desktop.Services.SoundEvent.NewMail);
                    var quiet = SelreLor.Desktop.Services.SoundService.IsQuiet(_settings.Current);
                    // Quiet hours and the notification setting gate only the tray notice.
                    if (_settings.Current.NotificationsEnabled && !quiet)
                    {
                        // A single message gets a notice that opens it; several get only a count.
                        if (newOnes.Count == 1)
                        {
                            var n = newOnes[0];
                            _tray.Notify("New message",
                                $"{n.Message.FromName ?? n.Message.FromAddress}: {n.Message.Subject}",
                                () => OpenMessageAsync(n.MailboxId, n.Message.Id));
                        }
                        else
                        {
                            _tray.Notify("New mail", $"{newOnes.Count} new messages", null);
                        }
                    }
                }
            }
        });
    }

    /// <summary>
    /// The empty catch matters here, because an exception escaping an async void method is raised
    /// on the dispatcher rather than returned to the caller.
    /// </summary>
    private async void UpdateBadge()
    {
        try
        {
            var unread = await _cache.GetUnreadByMailboxAsync();
            // The badge shows the total across all mailboxes, so unread counts of 3 and 4 show as
            // 7.
            _tray.SetUnread(unread.Values.Sum());
        }
        catch { }
    }

    // ---- Reading pane ----
    [RelayCommand]
    private void ShowImages()
    {
        // The opt-in is keyed by message id, so another message still opens with its remote images
        // blocked.
        _showImagesFor.Add(_currentDetailId);   // only this message
        HasBlockedImages = false;
        RenderHtml?.Invoke(BuildReceivedDoc(_lastHtml, _lastText, _currentDetailId));
    }

    [RelayCommand]
    private async Task SaveAllAttachments()
    {
        if (DetailAttachments.Count == 0) return;
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Save all attachments to…" };
        if (dlg.ShowDialog() != true) return;
        int saved = 0;
        // A name already saved in this run takes the attachment id in front, as Open does.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The list is copied first, because a change to the collection while a download is awaited
        // would otherwise break the loop.
        foreach (var a in DetailAttachments.ToList())
        {
            try
            {
                var data = SelectionIsOutgoing
                    ? await _api.DownloadSentAttachmentAsync(a.Id)
                    : await _api.DownloadAttachmentAsync(a.Id);
                var name = SafeName(a.FileName ?? "");
                if (!used.Add(name)) name = $"{a.Id}_{name}";
                await File.WriteAllBytesAsync(Path.Combine(dlg.FolderName, name), data);
                saved++;
            }
            catch { }
        }
        StatusText = $"Saved {saved} attachment(s).";
    }

    private static string SafeName(string name)
    {
        // Invalid characters become underscores, so "a/b:c.pdf" becomes "a_b_c.pdf", and a name
        // that is empty or only whitespace becomes "attachment".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "attachment" : name;
    }

    /// <summary>
    /// Only quoted http or https URLs in src or background attributes count, so data: and cid:
    /// sources never set this.
    /// </summary>
    private static bool HasRemoteImages(string html) =>
        !string.IsNullOrEmpty(html) &&
        System.Text.RegularExpressions.Regex.IsMatch(html,
            "(src|background)\\s*=\\s*[\"']https?://",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>Removes sender-specified backgrounds and colors so the viewer's own
    /// white/dark sheet wins: color-scheme metas, background/color declarations inside
    /// embedded &lt;style&gt; blocks and inline style="" attributes, and background attributes.</summary>
    private static string NeutralizeDarkBackgrounds(string html)
    {
        if (string.IsNullOrEmpty(html)) return html;

        // Drop any explicit color-scheme meta.
        html = ColorSchemeMetaRegex.Replace(html, "");

        // Strip background/color declarations inside <style> blocks sent by the sender.
        html = StyleBlockRegex.Replace(html, m => "<style>" + BgOrColorDeclInBlockRegex.Replace(m.Groups[1].Value, "") + "</style>");

        // Strip background attributes and background/color declarations inside style="" attributes everywhere.
        return TagRegex.Replace(html, m =>
        {
            var tag = BgAttrRegex.Replace(m.Value, "");
            tag = StyleAttrRegex.Replace(tag, sm =>
            {
                // A match in group 1 means the value was double-quoted, so the cleaned value is
                // written back with the same quote character and the tag stays well-formed.
                char q = sm.Groups[1].Success ? '"' : '\'';
                var inner = sm.Groups[1].Success ? sm.Groups[1].Value : sm.Groups[2].Value;
                var cleaned = BgOrColorDeclRegex.Replace(inner, "").Trim().TrimEnd(';').Trim();
                // If nothing is left after stripping, the whole attribute is dropped rather than
                // left empty: style="color:red;" disappears, while style="color:red; margin:0"
                // becomes style="margin:0".
                return cleaned.Length > 0 ? "style=" + q + cleaned + q : "";
            });
            return tag;
        });
    }

    private const System.Text.RegularExpressions.RegexOptions RxOptions =
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled;
    private static readonly System.Text.RegularExpressions.Regex ColorSchemeMetaRegex =
        new(@"<meta\b[^>]*\bname\s*=\s*[""']?(color-scheme|supported-color-schemes)\b[^>]*>", RxOptions);
    private static readonly System.Text.RegularExpressions.Regex StyleBlockRegex =
        new(@"<style\b[^>]*>(.*?)</style\s*>", RxOptions | System.Text.RegularExpressions.RegexOptions.Singleline);
    /// <summary>background, background-color, background-image and color, but not e.g. border-color.</summary>
    private static readonly System.Text.RegularExpressions.Regex BgOrColorDeclInBlockRegex =
        new(@"(?<![-\w])(background(-color|-image)?|color)\s*:[^;}]*;?", RxOptions);
    private static readonly System.Text.RegularExpressions.Regex BgOrColorDeclRegex =
        new(@"(?<![-\w])(background(-color|-image)?|color)\s*:[^;]*;?", RxOptions);
    private static readonly System.Text.RegularExpressions.Regex TagRegex = new(@"<[a-z][^>]*>", RxOptions);
    private static readonly System.Text.RegularExpressions.Regex BgAttrRegex =
        new(@"\s(background|bgcolor)\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RxOptions);
    /// <summary>Group 1 holds a double-quoted value, group 2 a single-quoted one.</summary>
    private static readonly System.Text.RegularExpressions.Regex StyleAttrRegex =
        new(@"(?<=\s)style\s*=\s*(?:""([^""]*)""|'([^']*)')", RxOptions);

    private string BuildReceivedDoc(string html, string text, int messageId)
    {
        bool showImages = _showImagesFor.Contains(messageId);
        // A plain-text body is HTML-encoded so that any markup in it shows as text, and null text
        // gives an empty block.
        var body = !string.IsNullOrWhiteSpace(html)
            ? NeutralizeDarkBackgrounds(html)
            : "<pre style='white-space:pre-wrap;font-family:Segoe UI,Arial,sans-serif'>" + System.Net.WebUtility.HtmlEncode(text ?? "") + "</pre>";

        // Inline images (cid:) work regardless; remote images only when allowed.
        foreach (var kv in _inlineImages)
            body = body.Replace("cid:" + kv.Key, kv.Value, StringComparison.OrdinalIgnoreCase);

        // Remote images load only after Show images was used for this message; otherwise the
        // policy lets only data: sources through and any http(s) image is blocked.
        var imgSrc = showImages ? "img-src * data:;" : "img-src data:;";
        // The theme block sits inside the same head, and 'unsafe-inline' in style-src is what lets
        // it and the remaining inline style attributes apply.
        return $"<!doctype html><html><head><meta charset='utf-8'>\r\n<meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; script-src 'none'; style-src 'unsafe-inline'; {imgSrc} form-action 'none';\">\r\n{CurrentStyleBlock()}\r\n</head><body>{body}</body></html>";
    }

    /// <summary>Renders a document whose CSP blocks scripts and remote content.</summary>
    private static string BuildDoc(string html, string text)
    {
        var body = !string.IsNullOrWhiteSpace(html)
            ? NeutralizeDarkBackgrounds(html)
            : "<pre style='white-space:pre-wrap;font-family:Segoe UI,Arial,sans-serif'>" + System.Net.WebUtility.HtmlEncode(text ?? "") + "</pre>";
        return $"<!doctype html><html><head><meta charset='utf-8'>\r\n<meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; script-src 'none'; style-src 'unsafe-inline'; img-src data:; form-action 'none';\">\r\n{CurrentStyleBlock()}\r\n</head><body>{body}</body></html>";
    }

    /// <summary>
    /// The setting is read on every call, so a theme change affects the next render.
    /// </summary>
    private static bool IsDarkMode => App.Services.GetRequiredService<SettingsStore>().Current.DarkMode;

    private static string CurrentStyleBlock() => IsDarkMode ? ForceDarkStyleBlock : ForceWhiteStyleBlock;

    private static string EmptyDoc() => IsDarkMode
        ? "<!doctype html><html><body style='font-family:Segoe UI;background:#12151C;color:#94A2B8;display:flex;align-items:center;justify-content:center;height:90vh;margin:0'>Select a message to read</body></html>"
        : "<!doctype html><html><body style='font-family:Segoe UI;background:#fff;color:#6b7a99;display:flex;align-items:center;justify-content:center;height:90vh;margin:0'>Select a message to read</body></html>";

    /// <summary>Rebuild the open reading pane so its wrapper matches the current theme.
    /// NeutralizeDarkBackgrounds has no dependency on IsDarkMode, so the same body
    /// renders against either theme.</summary>
    public void RefreshReadingPaneTheme()
    {
        // With no message selected, or a draft (it opens in compose), the placeholder is shown in
        // the current theme. Otherwise the message is reloaded, as a reselection, so its wrapper
        // matches the theme and its read state stays as the user left it.
        if (SelectedRow is null or { IsDraft: true }) { RenderHtml?.Invoke(EmptyDoc()); return; }
        _reselecting = true;
        LoadDetailAsync(SelectedRow);
        _reselecting = false;
    }

    private static void RunOnUiThread(Action a) => System.Windows.Application.Current.Dispatcher.Invoke(a);
}
