/*
 * Backs a message compose window. InitAsync fills the From list, recipients, subject and context
 * line from the local cache, and fetches a reply's original from the server when it is not cached.
 * Setting SelectedMailbox triggers LoadSignaturesAsync, which seeds the editor body once through
 * SeedBody. The view passes editor HTML in through Body and SaveDraftAsync, and listens to
 * SeedBody, RequestInsertHtml and Sent. Sending goes through the API, falls back to a local outbox
 * when offline, and attachments are checked against two size thresholds on every change.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.ViewModels
{
    public partial class ComposeViewModel : ObservableObject
    {
        private const long WarnBytes = 20 * 1024 * 1024;  // 20 MB — warn
        private const long MaxBytes = 50 * 1024 * 1024;   // 50 MB — block

        /// <summary>
        /// The services are resolved from the app-wide container when the object is built, so
        /// App.Services must already exist before any ComposeViewModel is constructed.
        /// </summary>
        private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();
        private readonly CacheStore _cache = App.Services.GetRequiredService<CacheStore>();
        private readonly SoundService _sound = App.Services.GetRequiredService<SoundService>();
        /// <summary>
        /// These three are set once in the constructor and decide which branches InitAsync,
        /// LoadSignaturesAsync, SaveDraftAsync and SendAsync take for the window's whole life.
        /// </summary>
        private readonly DraftType _mode;
        private readonly int? _originalId;
        private readonly DraftDto? _draft;
        /// <summary>
        /// Set on the first LoadSignaturesAsync run that gets past the signature load, so only that
        /// run seeds the body.
        /// </summary>
        private bool _bodySeeded;

        [ObservableProperty] private string headerText = "New message";
        [ObservableProperty] private string to = "";
        [ObservableProperty] private string cc = "";
        [ObservableProperty] private string bcc = "";
        [ObservableProperty] private string subject = "";
        /// <summary>
        /// Stays true for new mail and drafts; InitAsync sets it false for Reply and ReplyAll and
        /// true for Forward.
        /// </summary>
        [ObservableProperty] private bool showRecipients = true;
        [ObservableProperty] private bool busy;
        [ObservableProperty] private string? error;
        [ObservableProperty] private string? attachmentWarning;
        [ObservableProperty] private CachedSignature? selectedSignature;
        [ObservableProperty] private string contextLine = "";
        [ObservableProperty] private bool canChangeFrom;
        [ObservableProperty] private CachedMailbox? selectedMailbox;

        public ObservableCollection<CachedMailbox> Mailboxes { get; } = new();
        public ObservableCollection<CachedSignature> Signatures { get; } = new();
        public ObservableCollection<AttachmentItem> Attachments { get; } = new();

        /// <summary>
        /// Written by the view with the editor's HTML. SendAsync and the outbox read this property,
        /// not the html argument given to SaveDraftAsync, so the view must keep it current before
        /// sending.
        /// </summary>
        public string Body { get; set; } = "";
        /// <summary>
        /// The HTML handed to SeedBody: a draft's saved body, or a signature block for new mail, or
        /// empty.
        /// </summary>
        public string InitialBodyHtml { get; private set; } = "";
        public int? DraftId { get; private set; }
        public bool IsReply => _mode is DraftType.Reply or DraftType.ReplyAll;
        public int? OriginalMessageId => _originalId;

        public ObservableCollection<AiCredentialDto> AiProviders { get; } = new();
        [ObservableProperty] private AiCredentialDto? selectedAiProvider;
        [ObservableProperty] private bool aiComposeVisible;
        [ObservableProperty] private string aiPrompt = "";
        [ObservableProperty] private bool aiComposeBusy;
        [ObservableProperty] private string? aiComposeStatus;
        [ObservableProperty] private string aiComposeResult = "";
        [ObservableProperty] private bool aiComposeHasResult;
        [ObservableProperty] private bool aiReplyVisible;
        [ObservableProperty] private string aiReplyGuidance = "";
        [ObservableProperty] private bool aiReplyBusy;
        [ObservableProperty] private string? aiReplyStatus;
        [ObservableProperty] private string aiReplyResult = "";
        [ObservableProperty] private bool aiReplyHasResult;
        [ObservableProperty] private bool hasAiProviders;
        [ObservableProperty] private bool hasMultipleAiProviders;

        public event Action? Sent;
        /// <summary>
        /// SeedBody fires at most once per instance with the starting HTML; RequestInsertHtml
        /// carries AI text already converted by ToHtml.
        /// </summary>
        public event Action<string>? SeedBody;
        public event Action<string>? RequestInsertHtml;

        /// <summary>
        /// Only credentials with HasKey are listed. The one flagged IsDefault is preselected,
        /// otherwise the first, and the selection is null when none qualify. The two Has flags
        /// follow from the final count.
        /// </summary>
        private async Task LoadAiProvidersAsync()
        {
            AiProviders.Clear();
            try
            {
                // A null response is treated as an empty list, so the picker ends empty rather
                // than throwing.
                var creds = await _api.GetAiProvidersAsync() ?? new();
                foreach (var c in creds.Where(p => p.HasKey)) AiProviders.Add(c);
            }
            catch { /* offline / not probed yet — picker simply stays empty */ }

            SelectedAiProvider = AiProviders.FirstOrDefault(p => p.IsDefault) ?? AiProviders.FirstOrDefault();
            HasAiProviders = AiProviders.Count > 0;
            HasMultipleAiProviders = AiProviders.Count > 1;
        }

        public void ToggleAiCompose() => AiComposeVisible = !AiComposeVisible;
        public void ToggleAiReply() => AiReplyVisible = !AiReplyVisible;

        /// <summary>
        /// HasResult is cleared before the call so a stale result is hidden while generating. A
        /// non-empty Error in the response becomes the status and leaves HasResult false. An auth
        /// failure signs the user out, any other exception shows a retry message, and Busy is
        /// cleared in every case.
        /// </summary>
        public async Task GenerateAiComposeAsync()
        {
            AiComposeBusy = true;
            AiComposeStatus = "Generating…";
            AiComposeHasResult = false;
            try
            {
                // With no provider selected, null is passed as the provider.
                var resp = await _api.GenerateComposeAsync(AiPrompt, SelectedAiProvider?.Provider);
                // Returning here still runs the finally block, so AiComposeBusy is reset.
                if (resp?.Error is { Length: > 0 } err) { AiComposeStatus = err; return; }
                AiComposeStatus = null;
                AiComposeResult = resp?.Text ?? "";
                AiComposeHasResult = true;
            }
            catch (ApiException ex) when (ex.IsAuthError)
            {
                SelreLor.Desktop.App.Current.SignOutToLogin();
            }
            catch
            {
                AiComposeStatus = "Couldn't reach the AI provider. Try again.";
            }
            finally
            {
                AiComposeBusy = false;
            }
        }

        /// <summary>
        /// Same flow as GenerateAiComposeAsync, but it needs the original message id; without one
        /// it returns at once and leaves every AI reply property unchanged.
        /// </summary>
        public async Task GenerateAiReplyAsync()
        {
            if (_originalId is not int origId) return;
            AiReplyBusy = true;
            AiReplyStatus = "Generating…";
            AiReplyHasResult = false;
            try
            {
                var resp = await _api.GenerateReplyAsync(origId, AiReplyGuidance, SelectedAiProvider?.Provider);
                if (resp?.Error is { Length: > 0 } err) { AiReplyStatus = err; return; }
                AiReplyStatus = null;
                AiReplyResult = resp?.Text ?? "";
                AiReplyHasResult = true;
            }
            catch (ApiException ex) when (ex.IsAuthError)
            {
                SelreLor.Desktop.App.Current.SignOutToLogin();
            }
            catch
            {
                AiReplyStatus = "Couldn't reach the AI provider. Try again.";
            }
            finally
            {
                AiReplyBusy = false;
            }
        }

        /// <summary>
        /// Splits on blank lines into paragraphs and HTML-encodes each before turning single
        /// newlines into &lt;br&gt;, so the inserted tags are not escaped. Example: "Hi\n\nA\nB"
        /// becomes "&lt;p&gt;Hi&lt;/p&gt;&lt;p&gt;A&lt;br&gt;B&lt;/p&gt;", and an empty string
        /// becomes "&lt;p&gt;&lt;/p&gt;".
        /// </summary>
        private static string ToHtml(string plainText) =>
            string.Join("", plainText
                .Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.None)
                .Select(p => "<p>" + System.Net.WebUtility.HtmlEncode(p).Replace("\n", "<br>") + "</p>"));

        public void UseAiComposeResult() => RequestInsertHtml?.Invoke(ToHtml(AiComposeResult));
        public void UseAiReplyResult() => RequestInsertHtml?.Invoke(ToHtml(AiReplyResult));

        /// <summary>
        /// CanChangeFrom is true only for DraftType.New, so replies, forwards and other modes keep
        /// the mailbox InitAsync selects.
        /// </summary>
        public ComposeViewModel(int mailboxId, DraftType mode, int? originalId = null, DraftDto? draft = null)
        {
            _mode = mode;
            _originalId = originalId;
            _draft = draft;
            DraftId = draft?.Id;
            CanChangeFrom = mode == DraftType.New;
            // A constructor can't await, so both loads start here without waiting; cache reads
            // may finish before it returns.
            _ = InitAsync(mailboxId);
            _ = LoadAiProvidersAsync();
        }

        /// <summary>
        /// Every change of From reloads that mailbox's signatures; only the first completed run
        /// seeds the body, because of _bodySeeded.
        /// </summary>
        partial void OnSelectedMailboxChanged(CachedMailbox? value) => _ = LoadSignaturesAsync();

        /// <summary>
        /// SelectedMailbox is set before any draft or reply fields, so the signature load and body
        /// seeding start while the rest of this method is still running.
        /// </summary>
        private async Task InitAsync(int mailboxId)
        {
            foreach (var m in await _cache.GetMailboxesAsync()) Mailboxes.Add(m);
            // Falls back to the first cached mailbox when the id is not found, and to null when
            // the cache has none, which later blocks saving and sending.
            SelectedMailbox = Mailboxes.FirstOrDefault(b => b.Id == mailboxId) ?? Mailboxes.FirstOrDefault();

            if (_draft is not null)
            {
                HeaderText = "Draft";
                To = _draft.ToAddresses ?? "";
                Cc = _draft.CcAddresses ?? "";
                Bcc = _draft.BccAddresses ?? "";
                Subject = _draft.Subject ?? "";
                // Body + signature are loaded by LoadSignaturesAsync.
                return;
            }

            // New mail, or a non-New mode with no original id, keeps the default header and empty
            // fields.
            if (_mode != DraftType.New && _originalId is int id)
            {
                var orig = await _cache.GetMessageAsync(id);
                // Temporary-address mail is never cached, so its original comes from the server.
                try
                {
                    // The server copy is only fetched when the cache has no entry, and only the
                    // sender name, address and subject are kept from it.
                    if (orig is null && await _api.GetMessageAsync(id) is { } full)
                        orig = new CachedMessage { FromName = full.FromName, FromAddress = full.FromAddress, Subject = full.Subject };
                }
                catch { /* offline — the fields stay empty, as for an unknown original */ }
                var origSubject = orig?.Subject ?? "";
                ShowRecipients = _mode == DraftType.Forward;

                switch (_mode)
                {
                    case DraftType.Reply:
                    case DraftType.ReplyAll:
                        HeaderText = _mode == DraftType.ReplyAll ? "Reply all" : "Reply";
                        To = orig?.FromAddress ?? "";
                        // The check ignores case, so "re: Hello" stays as it is, "Hello" becomes
                        // "Re: Hello", and an unknown original gives "Re: ".
                        Subject = origSubject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? origSubject : "Re: " + origSubject;
                        // Uses the sender's name when present, else the address; with neither, the
                        // name part is empty.
                        ContextLine = $"Replying to {(orig?.FromName ?? orig?.FromAddress)} — the original message is quoted automatically.";
                        break;
                    case DraftType.Forward:
                        HeaderText = "Forward";
                        Subject = origSubject.StartsWith("Fwd:", StringComparison.OrdinalIgnoreCase) ? origSubject : "Fwd: " + origSubject;
                        ContextLine = "The original message and its attachments are included automatically.";
                        break;
                }
            }
        }

        /// <summary>
        /// Picks the mailbox's DefaultSignatureId first, then any signature flagged IsDefault, else
        /// leaves no signature selected. With no mailbox the list is just cleared.
        /// </summary>
        private async Task LoadSignaturesAsync()
        {
            Signatures.Clear();
            if (SelectedMailbox is null) return;
            foreach (var s in await _cache.GetSignaturesAsync(SelectedMailbox.Id)) Signatures.Add(s);

            SelectedSignature = Signatures.FirstOrDefault(s => s.Id == SelectedMailbox.DefaultSignatureId)
                               ?? Signatures.FirstOrDefault(s => s.IsDefault);

            // The body is seeded once: choosing another From later keeps what was typed.
            if (_bodySeeded) return;
            _bodySeeded = true;

            // When editing an existing draft, keep the server-saved body instead of
            // regenerating it from the signature/quote logic.
            if (_draft is not null)
            {
                InitialBodyHtml = _draft.HtmlBody ?? "";
                SeedBody?.Invoke(InitialBodyHtml);
                return;
            }

            // Only new mail gets a signature block. Example: a signature of "<p>Sig</p>" gives
            // "<br><br><p>Sig</p>", leaving two empty lines above it for typing; an empty or
            // missing signature gives "".
            InitialBodyHtml = (_mode == DraftType.New ? SelectedSignature?.HtmlBody : "") is { Length: > 0 } sig
                ? "<br><br>" + sig : "";

            // For reply and forward, InitialBodyHtml ends empty and SeedBody is not raised from
            // here.
            if (_mode == DraftType.New)
            {
                SeedBody?.Invoke(InitialBodyHtml);
            }
        }

        /// <summary>
        /// Autosave applies only to DraftType.New with a mailbox selected. The current DraftId is
        /// sent (null until the server first returns one), and a returned "id" is kept so later
        /// saves carry it. Failures are ignored.
        /// </summary>
        public async Task SaveDraftAsync(string html)
        {
            var mailboxId = SelectedMailbox?.Id ?? 0;
            if (mailboxId == 0 || _mode != DraftType.New) return;
            // Don't save a completely empty draft.
            if (string.IsNullOrWhiteSpace(To) && string.IsNullOrWhiteSpace(Subject)
                && string.IsNullOrWhiteSpace(StripTags(html))) return;
            try
            {
                var result = await _api.SaveDraftAsync(mailboxId, DraftId, To, Cc, Bcc, Subject, html, SelectedSignature?.Id);
                if (result is not null && result.TryGetValue("id", out var id)) DraftId = id;
            }
            catch { /* best-effort autosave */ }
        }

        /// <summary>
        /// DraftId is cleared even when the delete call fails, since the exception is swallowed.
        /// </summary>
        private async Task DeleteDraftAsync()
        {
            if (DraftId is int id)
            {
                try { await _api.DeleteDraftAsync(id); } catch { }
                DraftId = null;
            }
        }

        /// <summary>
        /// Removes every run from "&lt;" to the next "&gt;" and trims, which is enough for the
        /// emptiness test in SaveDraftAsync.
        /// </summary>
        private static string StripTags(string? html) => string.IsNullOrEmpty(html)
            ? ""
            : System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", "").Trim();

        /// <summary>
        /// Paths that do not exist, or that exactly match a path already listed, are skipped. Each
        /// file's size is read once here and is not refreshed later.
        /// </summary>
        public void AddAttachments(IEnumerable<string> paths)
        {
            foreach (var p in paths)
            {
                if (!File.Exists(p) || Attachments.Any(a => a.Path == p)) continue;
                var info = new FileInfo(p);
                Attachments.Add(new AttachmentItem { FileName = info.Name, Path = p, Size = info.Length, ContentType = "application/octet-stream" });
            }
            UpdateAttachmentWarning();
        }

        public void RemoveAttachment(AttachmentItem item)
        {
            Attachments.Remove(item);
            UpdateAttachmentWarning();
        }

        private void UpdateAttachmentWarning()
        {
            // Example: 30 MB in total is over WarnBytes and shows "Large attachments (30.0 MB)";
            // 60 MB is over MaxBytes and shows the limit message; 20 MB or less clears the
            // warning.
            var size = Attachments.Sum(a => a.Size);
            AttachmentWarning = size > MaxBytes
                ? $"Attachments total {size / 1048576.0:0.0} MB — over the {MaxBytes / 1048576} MB limit. Remove some to send."
                : size > WarnBytes
                    ? $"Large attachments ({size / 1048576.0:0.0} MB) — this may be slow or rejected by some servers."
                    : null;
        }

        /// <summary>
        /// Checks run in order: mailbox, then a recipient for New and Forward (Reply and ReplyAll
        /// are not checked for To), then total size. Busy is set only once they pass, and true
        /// means the window can close.
        /// </summary>
        public async Task<bool> SendAsync()
        {
            var mailboxId = SelectedMailbox?.Id ?? 0;
            if (mailboxId == 0) { Error = "No mailbox selected."; return false; }
            if (_mode == DraftType.New && string.IsNullOrWhiteSpace(To))
            {
                Error = "Add at least one recipient."; return false;
            }
            if (_mode == DraftType.Forward && string.IsNullOrWhiteSpace(To))
            {
                Error = "Add a recipient to forward to."; return false;
            }
            if (Attachments.Sum(a => a.Size) > MaxBytes)
            {
                Error = "Attachments exceed the size limit."; return false;
            }

            Busy = true;
            Error = null;
            try
            {
                // Files that have disappeared since they were added are dropped without notice,
                // and each remaining file is read fully into memory.
                var files = Attachments
                    .Where(a => File.Exists(a.Path))
                    .Select(a => (a.FileName, System.IO.File.ReadAllBytes(a.Path), a.ContentType))
                    .ToList();

                await _api.SendAsync(mailboxId, _mode, _originalId, To, Cc, Bcc, Subject, Body, SelectedSignature?.Id, files);
                // The draft is removed only after the API send returns without throwing.
                await DeleteDraftAsync();
                _sound.Play(SoundEvent.Sent);
                Sent?.Invoke();
                return true;
            }
            catch (ApiException ex) when (ex.IsOffline)
            {
                // Offline counts as success: the message is queued, Sent fires so the window
                // closes as for a real send, and Error carries the queued notice instead of a
                // failure.
                await QueueToOutboxAsync(mailboxId);
                Error = "You're offline — the message was queued and will send automatically.";
                Sent?.Invoke();
                return true;
            }
            catch (ApiException ex) when (ex.IsAuthError)
            {
                // Unlike the AI calls, an expired session here does not sign out; it reports the
                // problem and keeps the compose window open.
                Error = "Your session expired. Sign in again.";
                _sound.Play(SoundEvent.Error);
                return false;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                _sound.Play(SoundEvent.Error);
                return false;
            }
            finally { Busy = false; }
        }

        /// <summary>
        /// Queue the failed send to the durable outbox instead of discarding it. Attachments
        /// are copied out of their (possibly short-lived) source paths into a managed dir,
        /// and the ORIGINAL send kind (new/reply/forward) + original message id are preserved
        /// so the drain can replay this as a real reply/forward, not a plain new mail.
        /// </summary>
        private async Task QueueToOutboxAsync(int mailboxId)
        {
            var staged = new List<StagedAttachment>();
            if (Attachments.Count > 0)
            {
                // Each queued send gets its own folder named by a fresh GUID, so files with the
                // same name from different queued sends never meet. Within a send each copy is
                // numbered, so two files of the same name from different folders both stay.
                var dir = Path.Combine(AppPaths.AttachmentsDir, "outbox", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                foreach (var a in Attachments.Where(a => File.Exists(a.Path)))
                {
                    // The running count keeps same-named files apart. Example: two files both
                    // named "a.txt" are stored as "0_a.txt" and "1_a.txt", while their original
                    // names are kept in StagedAttachment.
                    var dest = Path.Combine(dir, staged.Count + "_" + a.FileName);
                    File.Copy(a.Path, dest, overwrite: true);
                    staged.Add(new StagedAttachment(a.FileName, a.ContentType, dest));
                }
            }

            // AttachmentsJson stays null when nothing was staged, and the mode is stored as its
            // integer value.
            await _cache.EnqueueAsync(new OutboxItem
            {
                MailboxId = mailboxId,
                Mode = (int)_mode,
                OriginalMessageId = _originalId,
                To = To,
                Cc = Cc,
                Bcc = Bcc,
                Subject = Subject,
                Body = Body,                      // editor HTML, as captured at send time
                SignatureId = SelectedSignature?.Id,
                AttachmentsJson = staged.Count > 0 ? JsonSerializer.Serialize(staged) : null,
            });
        }
    }
}
