// Stand-in for the SelreLor mail server, for local runs and tests; not the real server.
// Mail routes: messages and their actions, follow-ups, dashboard, search, sent mail, attachments,
// folders, prefix routes, signatures, drafts, spam preferences, sending, AI clean-up, unsubscribe.
using System.Text.RegularExpressions;
using static SelreLorServer.StubServer;

namespace SelreLorServer;

internal static class MailRoutes
{
    public static void Map(IEndpointRouteBuilder api)
    {
        // ---------- message lists ----------
        api.MapGet("/mailboxes/{id:int}/messages", ForBox((s, _, box) => Results.Ok(Summaries(s, s.MailboxMessages(box.Id)))));

        // The cursor is the global change counter: every message change stamps the message with it.
        api.MapGet("/mailboxes/{id:int}/messages/changes", (int id, string? since, HttpContext c) => Run(c, (s, me) =>
        {
            var after = long.TryParse(since, out var n) ? n : 0;
            return Results.Ok(new MessageChangesResponse(s.Cursor, Summaries(s, s.MailboxMessages(Box(s, me, id).Id).Where(m => m.Stamp > after))));
        }));

        api.MapGet("/mailboxes/{id:int}/search", (int id, string? q, HttpContext c) => Run(c, (s, me) =>
        {
            var term = (q ?? "").Trim();
            return Results.Ok(Summaries(s, s.MailboxMessages(Box(s, me, id).Id).Where(m => term.Length > 0
                && (Store.Has(m.Subject, term) || Store.Has(m.FromName, term) || Store.Has(m.FromAddress, term)
                    || Store.Has(m.TextBody, term) || Store.Has(Html.ToText(m.HtmlBody), term)))));
        }));

        api.MapGet("/temp-messages", Plain((s, me) =>
            Results.Ok(Summaries(s, s.Messages.Where(m => m.TempAddressId != null && s.OwnerOf(m) == me.UserId)))));

        api.MapGet("/dashboard", Plain((s, me) =>
        {
            var today = DateOnly.FromDateTime(DateTime.Now);
            return Results.Ok(s.Mailboxes.Where(b => b.UserId == me.UserId).Select(b =>
            {
                var live = s.MailboxMessages(b.Id).Where(m => !m.IsDeleted && !m.IsSpam).ToList();
                var open = live.Where(m => m.IsFollowUpOpen).ToList();
                return new MailboxCardDto(b.Id, b.Address, b.DisplayName, live.Count, live.Count(m => !m.IsRead),
                    open.Count, open.Count(m => m.DueDate == today), open.Count(m => m.DueDate < today));
            }).ToList());
        }));

        api.MapGet("/followups", (bool? done, HttpContext c) => Run(c, (s, me) => Results.Ok(s.Messages
            .Where(m => m.DueDate != null && !m.IsDeleted && (m.DueCompletedUtc != null) == (done ?? false) && s.OwnerOf(m) == me.UserId)
            .OrderBy(m => m.DueDate)
            .Select(m =>
            {
                var box = s.Mailboxes.First(b => b.Id == m.MailboxId);
                return new FollowUpDto(m.Id, box.Id, box.DisplayName ?? box.Address, m.FromName, m.FromAddress, m.Subject,
                    m.DateSent, m.DueDate!.Value, m.IsRead, m.DueCompletedUtc != null, m.DueNote);
            })
            .ToList())));

        // ---------- one message ----------
        api.MapGet("/messages/{id:int}", WithId((s, me, id) => Results.Ok(MessageDetailDto.Of(s, Msg(s, me, id)))));
        api.MapGet("/messages/{id:int}/headers", WithId((s, me, id) => Results.Ok(new MessageHeadersDto(id, RawHeaders(Msg(s, me, id))))));
        api.MapGet("/attachments/{id:int}", WithId((s, me, id) => Download(s, me, s.Messages, m => m.Attachments, id)));

        Act(api, "read", (_, m) => m.IsRead = true);
        Act(api, "unread", (_, m) => m.IsRead = false);
        Act(api, "flag", (_, m) => m.IsFlagged = true);
        Act(api, "unflag", (_, m) => m.IsFlagged = false);
        Act(api, "delete", (_, m) => m.IsDeleted = true);
        Act(api, "restore", (_, m) => m.IsDeleted = false);
        Act(api, "permanent-delete", (s, m) => s.Messages.Remove(m));
        Act(api, "notspam", (_, m) => m.IsSpam = false);
        Act<MoveReq>(api, "move", (s, m, r) =>
        {
            if (r.FolderId is int f && s.Owned(s.Folders, f, s.OwnerOf(m)).MailboxId != m.MailboxId)
                throw new HttpError(400, "That folder belongs to another mailbox.");
            m.FolderId = r.FolderId;
            m.IsSpam = m.IsDeleted = false;
        });
        Act<ScopeReq>(api, "spam", (s, m, r) => { s.AddSenderFilter(m, "blacklist", r.Scope); m.IsSpam = true; m.FolderId = null; });
        Act(api, "register-spam-delete", (s, m) => { s.AddSenderFilter(m, "blacklist", "address"); m.IsDeleted = true; });
        Act<ScopeReq>(api, "block", (s, m, r) => { s.AddSenderFilter(m, "blackhole", r.Scope); m.IsDeleted = true; });
        Act<ScopeReq>(api, "whitelist", (s, m, r) =>
        {
            s.AddSenderFilter(m, "whitelist", r.Scope, r.Star);
            m.IsWhitelisted = true;
            m.IsSpam = false;
            m.IsStarredSender |= r.Star;
        });
        Act<DueReq>(api, "due", (_, m, r) => { m.DueDate = r.DueDate; m.DueCompletedUtc = null; });
        Act<NoteReq>(api, "due/note", (_, m, r) => m.DueNote = r.Note);
        Act(api, "due/complete", (_, m) => m.DueCompletedUtc = DateTime.UtcNow);
        Act(api, "due/reopen", (_, m) => m.DueCompletedUtc = null);

        api.MapGet("/messages/{id:int}/unsubscribe", WithId((s, me, id) => Results.Ok(UnsubscribeInfo(Msg(s, me, id)))));

        api.MapPost("/messages/{id:int}/unsubscribe", WithId((s, me, id) =>
        {
            var m = Msg(s, me, id);
            var info = UnsubscribeInfo(m);
            if (!info.Available) return Results.Ok(new { success = false, message = "This message has no unsubscribe link." });
            m.UnsubscribedUtc = DateTime.UtcNow;
            s.Unsubscribes.Add(new UnsubscribeRequest(m.Id, me.UserId, info.HttpUrl ?? info.MailtoUrl, m.UnsubscribedUtc.Value));
            return Results.Ok(new { success = true, message = $"Unsubscribe request recorded for {m.FromAddress}." });
        }));

        // ---------- sent mail ----------
        api.MapGet("/mailboxes/{id:int}/sent", ForBox((s, _, box) =>
            Results.Ok(s.Sent.Where(x => x.MailboxId == box.Id).OrderByDescending(x => x.SentUtc).Select(SentDto.Of).ToList())));
        api.MapGet("/sent/{id:int}", WithId((s, me, id) => Results.Ok(SentDetailDto.Of(s.Owned(s.Sent, id, me.UserId)))));
        api.MapGet("/sent-attachments/{id:int}", WithId((s, me, id) => Download(s, me, s.Sent, x => x.Attachments, id)));

        api.MapPost("/send", async (HttpContext c) =>
        {
            if (!c.Request.HasFormContentType) return Error(400, "Send a multipart form.");
            var form = await c.Request.ReadFormAsync();
            var files = new List<Attachment>();
            foreach (var file in form.Files.GetFiles("attachments"))
            {
                using var data = new MemoryStream();
                await file.CopyToAsync(data);
                var type = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType;
                files.Add(new Attachment { FileName = file.FileName, ContentType = type, Data = data.ToArray() });
            }
            return await Run(c, (s, me) => Send(s, me, form, files));
        });

        // ---------- folders ----------
        api.MapGet("/mailboxes/{id:int}/folders", ForBox((s, _, box) =>
            Results.Ok(s.Folders.Where(f => f.MailboxId == box.Id).OrderBy(f => f.SortOrder).ThenBy(f => f.Name).Select(FolderDto.Of).ToList())));

        api.MapPost("/mailboxes/{id:int}/folders", ForBox<FolderReq>((s, me, box, r) => Results.Ok(FolderDto.Of(Upsert(s, me, s.Folders, null, f =>
        {
            f.MailboxId = box.Id;
            f.SortOrder = s.Folders.Count(x => x.MailboxId == box.Id) + 1;
            SetFolder(s, me, f, r);
        })))));

        api.MapPut("/folders/{id:int}", WithId<FolderReq>((s, me, id, r) =>
        {
            var folder = s.Owned(s.Folders, id, me.UserId);
            SetFolder(s, me, folder, r);
            return Results.Ok(FolderDto.Of(folder));
        }));

        // Deletes the folder and its subfolders; their messages go to the inbox or, with messageAction=delete, to trash.
        api.MapDelete("/folders/{id:int}", (int id, string? messageAction, HttpContext c) => Run(c, (s, me) =>
        {
            var doomed = new HashSet<int> { s.Owned(s.Folders, id, me.UserId).Id };
            while (s.Folders.FirstOrDefault(f => f.ParentFolderId is int p && doomed.Contains(p) && !doomed.Contains(f.Id)) is { } child)
                doomed.Add(child.Id);
            var toTrash = string.Equals(messageAction, "delete", StringComparison.OrdinalIgnoreCase);
            foreach (var m in s.Messages.Where(m => m.FolderId is int f && doomed.Contains(f)))
            {
                m.FolderId = null;
                m.IsDeleted |= toTrash;
                s.Touch(m);
            }
            s.Folders.RemoveAll(f => doomed.Contains(f.Id));
            s.PrefixRoutes.RemoveAll(r => doomed.Contains(r.FolderId));
            return Results.Ok();
        }));

        // ---------- prefix routes ----------
        api.MapGet("/mailboxes/{id:int}/prefix-routes", ForBox((s, _, box) =>
            Results.Ok(s.PrefixRoutes.Where(r => r.MailboxId == box.Id).Select(r => RouteDto(s, r)).ToList())));

        api.MapPost("/mailboxes/{id:int}/prefix-routes", ForBox<PrefixRouteReq>((s, me, box, r) =>
        {
            if (string.IsNullOrWhiteSpace(r.PrefixText)) return Error(400, "A prefix route needs prefix text.");
            InBox(s, me, box.Id, s.Folders, r.FolderId);
            var route = Upsert(s, me, s.PrefixRoutes, r.Id, x => { x.MailboxId = box.Id; x.PrefixText = r.PrefixText.Trim(); x.FolderId = r.FolderId; });
            return Results.Ok(RouteDto(s, route));
        }));

        api.MapDelete("/mailboxes/{id:int}/prefix-routes/{routeId:int}", (int id, int routeId, HttpContext c) => Run(c, (s, me) =>
        {
            s.PrefixRoutes.Remove(InBox(s, me, id, s.PrefixRoutes, routeId));
            return Results.Ok();
        }));

        // ---------- signatures ----------
        api.MapGet("/mailboxes/{id:int}/signatures", ForBox((s, _, box) =>
            Results.Ok(s.Signatures.Where(x => x.MailboxId == box.Id).OrderBy(x => x.SortOrder).Select(SignatureDto.Of).ToList())));

        api.MapPost("/mailboxes/{id:int}/signatures", ForBox<SignatureReq>((s, me, box, r) =>
        {
            var signature = Upsert(s, me, s.Signatures, r.Id, x =>
            {
                if (x.MailboxId != box.Id) x.SortOrder = s.Signatures.Count(y => y.MailboxId == box.Id) + 1;
                x.MailboxId = box.Id;
                x.Name = r.Name?.Trim() ?? "";
                x.HtmlBody = r.HtmlBody;
                x.IsDefault = r.IsDefault;
            });
            if (signature.IsDefault) // one default per mailbox
                foreach (var other in s.Signatures.Where(x => x.MailboxId == box.Id && x != signature)) other.IsDefault = false;
            return Results.Ok(SignatureDto.Of(signature));
        }));

        MapRemove(api, "/signatures/{id:int}", s => s.Signatures);

        // ---------- drafts ----------
        api.MapGet("/mailboxes/{id:int}/drafts", ForBox((s, _, box) =>
            Results.Ok(s.Drafts.Where(d => d.MailboxId == box.Id).OrderByDescending(d => d.LastSavedUtc).Select(DraftDto.Of).ToList())));
        api.MapGet("/drafts/{id:int}", WithId((s, me, id) => Results.Ok(DraftDetailDto.Of(s.Owned(s.Drafts, id, me.UserId)))));

        api.MapPost("/mailboxes/{id:int}/drafts", ForBox<DraftReq>((s, me, box, r) =>
        {
            var draft = Upsert(s, me, s.Drafts, r.Id, d =>
            {
                d.MailboxId = box.Id;
                d.ToAddresses = r.To;
                d.CcAddresses = r.Cc;
                d.BccAddresses = r.Bcc;
                d.Subject = r.Subject;
                d.HtmlBody = r.HtmlBody;
                d.SignatureId = r.SignatureId;
                d.LastSavedUtc = DateTime.UtcNow;
            });
            return Results.Ok(new { id = draft.Id });
        }));

        MapRemove(api, "/drafts/{id:int}", s => s.Drafts);

        // ---------- spam preferences ----------
        api.MapGet("/mailboxes/{id:int}/preferences", ForBox((s, _, box) =>
        {
            List<FilterEntryDto> ListOf(string list) =>
                s.Filters.Where(f => f.MailboxId == box.Id && f.List == list).Select(FilterEntryDto.Of).ToList();
            return Results.Ok(new PreferencesDto(box.SpamAggressiveness, s.DefaultSignatureId(box.Id),
                ListOf("whitelist"), ListOf("blacklist"), ListOf("blackhole")));
        }));

        api.MapPost("/mailboxes/{id:int}/preferences/aggressiveness", ForBox<LevelReq>((_, _, box, r) =>
        {
            box.SpamAggressiveness = r.Level;
            return Results.Ok();
        }));

        api.MapPost("/mailboxes/{id:int}/preferences/filters", ForBox<FilterReq>((s, _, box, r) =>
            Results.Ok(FilterEntryDto.Of(s.AddFilter(box.Id, r.List ?? "", r.Type, r.Value ?? "")))));

        api.MapDelete("/mailboxes/{id:int}/preferences/filters/{list}/{entryId:int}", (int id, string list, int entryId, HttpContext c) => Run(c, (s, me) =>
        {
            s.Filters.Remove(FilterIn(s, me, id, list, entryId));
            return Results.Ok();
        }));

        api.MapPost("/mailboxes/{id:int}/preferences/whitelist/{entryId:int}/star", (int id, int entryId, HttpContext c) => Run(c, (s, me) =>
        {
            var entry = FilterIn(s, me, id, "whitelist", entryId);
            entry.IsStarred = !entry.IsStarred;
            return Results.Ok(new { starred = entry.IsStarred });
        }));

        // ---------- AI clean-up (plain stand-in: the request text is matched literally) ----------
        api.MapPost("/mailboxes/{id:int}/ai-clean/preview", ForBox<CleanPreviewReq>((s, _, box, r) =>
        {
            var text = r.WhatToFind?.Trim() ?? "";
            if (text.Length == 0) return Results.Ok(new { error = "Describe which messages to find." });
            var messages = s.MailboxMessages(box.Id).ToList();
            var bySender = new CleanExecuteReq(null, null, text, null, null, null);
            var filter = messages.Any(m => Matches(m, bySender)) ? bySender : bySender with { FromContains = null, SubjectContains = text };
            var hits = messages.Where(m => Matches(m, filter)).OrderByDescending(m => m.DateSent).ToList();
            return Results.Ok(new AiCleanPreviewResponse(hits.Count,
                $"Found {hits.Count} message(s) whose {(filter.FromContains != null ? "sender" : "subject")} contains \"{text}\" (matched literally by the stand-in server).",
                filter.SubjectContains, filter.FromContains,
                hits.Take(5).Select(m => new AiCleanSampleDto(m.Id, Store.Named(m.FromName, m.FromAddress), m.Subject, m.DateSent)).ToList()));
        }));

        api.MapPost("/mailboxes/{id:int}/ai-clean/execute", ForBox<CleanExecuteReq>((s, _, box, r) =>
        {
            var action = r.Action?.ToLowerInvariant();
            if (action is not ("delete" or "spam")) return Results.Ok(new { error = "The action must be delete or spam." });
            if (string.IsNullOrEmpty(r.SubjectContains) && string.IsNullOrEmpty(r.FromContains) && string.IsNullOrEmpty(r.BodyContains)
                && r.DateFromUtc == null && r.DateToUtc == null)
                return Results.Ok(new { error = "Give at least one filter." });
            var hits = s.MailboxMessages(box.Id).Where(m => Matches(m, r)).ToList();
            foreach (var m in hits)
            {
                if (action == "delete") m.IsDeleted = true;
                else { m.IsSpam = true; m.FolderId = null; }
                s.Touch(m);
            }
            return Results.Ok(new AiCleanExecuteResponse(hits.Count, hits.Count, 0));
        }));
    }

    /// <summary>POST messages/{id}/{action}: applies a change to one of the caller's messages and stamps it.</summary>
    private static void Act(IEndpointRouteBuilder api, string action, Action<Store, Message> change) =>
        api.MapPost($"/messages/{{id:int}}/{action}", WithId((s, me, id) => Apply(s, Msg(s, me, id), m => change(s, m))));

    /// <summary>The same, with a JSON body.</summary>
    private static void Act<TBody>(IEndpointRouteBuilder api, string action, Action<Store, Message, TBody> change) =>
        api.MapPost($"/messages/{{id:int}}/{action}", WithId<TBody>((s, me, id, body) => Apply(s, Msg(s, me, id), m => change(s, m, body))));

    private static IResult Apply(Store s, Message m, Action<Message> change)
    {
        change(m);
        s.Touch(m);
        return Results.Ok();
    }

    private static List<MessageDto> Summaries(Store s, IEnumerable<Message> messages) =>
        messages.OrderByDescending(m => m.DateSent).Select(m => MessageDto.Of(s, m)).ToList();

    private static IResult Download<T>(Store s, Device me, List<T> holders, Func<T, List<Attachment>> attachments, int id) where T : Entity
    {
        var holder = holders.FirstOrDefault(h => attachments(h).Any(a => a.Id == id)) ?? throw new HttpError(404, "Not found.");
        var file = attachments(s.Owned(holders, holder.Id, me.UserId)).First(a => a.Id == id);
        return Results.File(file.Data, file.ContentType, file.FileName);
    }

    /// <summary>Names a folder and places it under a parent of the same mailbox, never under itself or its own subfolder.</summary>
    private static void SetFolder(Store s, Device me, Folder folder, FolderReq r)
    {
        if (string.IsNullOrWhiteSpace(r.Name)) throw new HttpError(400, "A folder needs a name.");
        if (r.ParentFolderId is int parentId)
        {
            InBox(s, me, folder.MailboxId, s.Folders, parentId);
            for (int? p = parentId; p is int current; p = s.Folders.First(f => f.Id == current).ParentFolderId)
                if (current == folder.Id) throw new HttpError(400, "A folder can't be moved inside itself.");
        }
        folder.Name = r.Name.Trim();
        folder.ParentFolderId = r.ParentFolderId;
    }

    private static PrefixRouteDto RouteDto(Store s, PrefixRoute r) =>
        new(r.Id, r.PrefixText, r.FolderId, s.Folders.FirstOrDefault(f => f.Id == r.FolderId)?.Name, null);

    private static FilterEntry FilterIn(Store s, Device me, int mailboxId, string list, int entryId)
    {
        var entry = InBox(s, me, mailboxId, s.Filters, entryId);
        return Store.Same(entry.List, list) ? entry : throw new HttpError(404, "Not found in that list.");
    }

    /// <summary>AND of the given filters, over messages not already deleted.</summary>
    private static bool Matches(Message m, CleanExecuteReq f) =>
        !m.IsDeleted
        && (string.IsNullOrEmpty(f.SubjectContains) || Store.Has(m.Subject, f.SubjectContains))
        && (string.IsNullOrEmpty(f.FromContains) || Store.Has(m.FromName, f.FromContains) || Store.Has(m.FromAddress, f.FromContains))
        && (string.IsNullOrEmpty(f.BodyContains) || Store.Has(m.TextBody, f.BodyContains))
        && (f.DateFromUtc is not { } from || m.DateSent >= from)
        && (f.DateToUtc is not { } to || m.DateSent <= to);

    private static string RawHeaders(Message m)
    {
        var headers = new List<string>
        {
            $"Return-Path: <{m.FromAddress}>",
            $"From: {Store.Named(m.FromName, m.FromAddress)}",
            $"To: {m.ToAddresses}",
        };
        if (!string.IsNullOrEmpty(m.CcAddresses)) headers.Add($"Cc: {m.CcAddresses}");
        headers.Add($"Subject: {m.Subject}");
        headers.Add($"Date: {m.DateSent:r}");
        headers.Add($"Message-ID: <selrelor-{m.Id}@{Store.DomainOf(m.FromAddress)}>");
        headers.Add("MIME-Version: 1.0");
        headers.Add($"Content-Type: {(m.Attachments.Count > 0 ? "multipart/mixed" : m.HtmlBody != null ? "text/html" : "text/plain")}; charset=utf-8");
        if (m.IsHighPriority) headers.Add("X-Priority: 1 (Highest)");
        headers.AddRange(m.Headers.Select(h => $"{h.Key}: {h.Value}"));
        return string.Join("\r\n", headers);
    }

    private static UnsubscribeInfoDto UnsubscribeInfo(Message m)
    {
        var links = Regex.Matches(m.Headers.GetValueOrDefault("List-Unsubscribe") ?? "", "<([^>]+)>").Select(x => x.Groups[1].Value).ToList();
        var http = links.FirstOrDefault(l => l.StartsWith("http", StringComparison.OrdinalIgnoreCase));
        var mailto = links.FirstOrDefault(l => l.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase));
        return new(http != null || mailto != null, http != null && m.Headers.ContainsKey("List-Unsubscribe-Post"), http, mailto);
    }

    /// <summary>Stores the sent message and delivers a copy to every recipient hosted here (mailboxes of any user, live temporary addresses).</summary>
    private static IResult Send(Store s, Device me, IFormCollection form, List<Attachment> files)
    {
        var box = Box(s, me, int.TryParse(form["mailboxId"], out var boxId) ? boxId : 0);
        var mode = Enum.TryParse<DraftType>(form["mode"], true, out var parsed) ? parsed : DraftType.New;
        var original = mode != DraftType.New && int.TryParse(form["originalMessageId"], out var originalId) ? Msg(s, me, originalId) : null;
        string? Field(string name) => string.IsNullOrWhiteSpace(form[name]) ? null : form[name].ToString().Trim();
        string? to = Field("to"), cc = Field("cc"), bcc = Field("bcc");

        if (mode == DraftType.ReplyAll && original != null)
        {
            var already = Store.SplitAddresses($"{to};{cc};{box.Address};{original.FromAddress}");
            var others = Store.SplitAddresses($"{original.ToAddresses};{original.CcAddresses}").Where(a => !already.Any(x => Store.Same(x, a)));
            cc = string.Join("; ", Store.SplitAddresses(cc).Concat(others).Distinct(StringComparer.OrdinalIgnoreCase)) is { Length: > 0 } all ? all : null;
        }
        var recipients = Store.SplitAddresses($"{to};{cc};{bcc}").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (recipients.Count == 0) return Error(400, "Add at least one recipient.");

        var html = Field("body") ?? "";
        // The client's editor may already hold the signature (new mail); then it is not added twice.
        if (int.TryParse(form["signatureId"], out var signatureId)
            && s.Owned(s.Signatures, signatureId, me.UserId).HtmlBody is { Length: > 0 } signature && !html.Contains(signature))
            html += "<br><br>" + signature;
        if (original != null) html += Quote(original, mode);
        if (mode == DraftType.Forward && original != null) files.AddRange(original.Attachments);

        var sent = new SentMessage
        {
            Id = s.NextId(), MailboxId = box.Id, FromAddress = box.Address, FromName = box.DisplayName,
            ToAddresses = to, CcAddresses = cc, BccAddresses = bcc, Subject = Field("subject"), SentUtc = DateTime.UtcNow,
            HtmlBody = html, TextBody = Html.ToText(html), Attachments = files.Select(a => a.Clone(s.NextId())).ToList(),
        };
        s.Sent.Add(sent);
        s.MarkChanged(me.UserId, box.Id);

        var conversation = original == null ? Guid.NewGuid().ToString("N") : original.ConversationId ?? $"m{original.Id}";
        foreach (var address in recipients)
            s.Deliver(address, new Message
            {
                FromName = box.DisplayName, FromAddress = box.Address, ToAddresses = to, CcAddresses = cc, Subject = sent.Subject,
                DateSent = sent.SentUtc, DownloadedUtc = DateTime.UtcNow, HtmlBody = html, TextBody = sent.TextBody,
                ConversationId = conversation, Attachments = sent.Attachments.Select(a => a.Clone(s.NextId())).ToList(),
            });
        return Results.Ok(new { id = sent.Id });
    }

    private static string Quote(Message m, DraftType mode)
    {
        var from = Html.Encode(Store.Named(m.FromName, m.FromAddress));
        var body = m.HtmlBody ?? Html.Encode(m.TextBody).Replace("\n", "<br>");
        return mode == DraftType.Forward
            ? $"<br><br><div>---------- Forwarded message ----------<br>From: {from}<br>Date: {m.DateSent:r}<br>Subject: {Html.Encode(m.Subject)}</div><br>{body}"
            : $"<br><br><div>On {m.DateSent:r}, {from} wrote:</div><blockquote>{body}</blockquote>";
    }
}
