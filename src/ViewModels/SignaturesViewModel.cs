using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Data;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.ViewModels;

/// <summary>Per-mailbox signatures — pick the mailbox, pick/create a signature, edit it
/// in the composer-style rich editor (the view owns that editor and drives Load/Save through here).</summary>
public partial class SignaturesViewModel : ObservableObject
{
    /// <summary>
    /// Services are resolved from App.Services when this is constructed, so that container must
    /// already be built.
    /// </summary>
    private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();
    private readonly CacheStore _cache = App.Services.GetRequiredService<CacheStore>();

    public ObservableCollection<CachedMailbox> Mailboxes { get; } = new();
    public ObservableCollection<SignatureDto> Signatures { get; } = new();

    [ObservableProperty] private CachedMailbox? selectedMailbox;
    [ObservableProperty] private SignatureDto? selectedSignature;     // null = composing a new one
    [ObservableProperty] private string editName = "";
    [ObservableProperty] private bool editIsDefault;
    [ObservableProperty] private string? status;

    /// <summary>Hands the editor a signature's HTML body (the view loads it).</summary>
    public event Action<string>? LoadEditor;

    /// <summary>
    /// Loading is started without awaiting, so the lists fill in after the constructor returns and
    /// the view first sees them empty.
    /// </summary>
    public SignaturesViewModel() { _ = InitAsync(); }

    private async Task InitAsync()
    {
        foreach (var m in await _cache.GetMailboxesAsync()) Mailboxes.Add(m);
        // Setting this runs OnSelectedMailboxChanged, which loads that mailbox's signatures. With
        // no mailboxes it stays null and the list stays empty.
        SelectedMailbox = Mailboxes.FirstOrDefault();
    }

    partial void OnSelectedMailboxChanged(CachedMailbox? value) => _ = LoadSignaturesAsync();
    partial void OnSelectedSignatureChanged(SignatureDto? value)
    {
        EditName = value?.Name ?? "";
        EditIsDefault = value?.IsDefault ?? false;
        LoadEditor?.Invoke(value?.HtmlBody ?? "");      // the view drops this into the editor
    }

    private async Task LoadSignaturesAsync()
    {
        // The list is cleared before the null check, so switching to no mailbox leaves no
        // signatures from the previous one.
        Signatures.Clear();
        if (SelectedMailbox == null) return;
        // A switch to another mailbox during the request leaves the list to that mailbox's load.
        var box = SelectedMailbox;
        var list = new List<SignatureDto>();
        try { list = await _api.GetSignaturesAsync(box.Id) ?? list; }
        catch { /* shown as empty */ }
        if (box != SelectedMailbox) return;
        foreach (var s in list) Signatures.Add(s);
        // land on a signature, not a half-built new one — the editor would otherwise sit on the
        // placeholder "New signature" and an accidental Save would quietly rename something
        SelectedSignature = Signatures.FirstOrDefault();
        if (SelectedSignature == null) NewSignature();
    }

    [RelayCommand]
    private void NewSignature()
    {
        // If nothing was selected, setting null again raises no change callback, so the fields and
        // editor are reset explicitly below.
        SelectedSignature = null;
        EditName = "";
        EditIsDefault = false;
        LoadEditor?.Invoke("");
    }

    public async Task SaveAsync(string html)
    {
        if (SelectedMailbox == null) return;
        if (string.IsNullOrWhiteSpace(EditName)) { Status = "Give the signature a name."; return; }
        try
        {
            // When composing a new signature, the id passed here is null.
            await _api.SaveSignatureAsync(SelectedMailbox.Id, SelectedSignature?.Id, EditName.Trim(), html, EditIsDefault);
            Status = "Saved.";
            // The reload selects the first signature again, not necessarily the one just saved.
            await LoadSignaturesAsync();
        }
        catch (ApiException e) when (e.IsAuthError) { App.Current.SignOutToLogin(); }
        catch (Exception e) { Status = e.Message; }
    }

    [RelayCommand]
    private async Task Delete()
    {
        // With nothing selected there is nothing on the server to delete, so this only discards
        // the draft.
        if (SelectedSignature == null) { NewSignature(); return; }
        try
        {
            await _api.DeleteSignatureAsync(SelectedSignature.Id);
            Status = "Deleted.";
            await LoadSignaturesAsync();
        }
        catch (ApiException e) when (e.IsAuthError) { App.Current.SignOutToLogin(); }
        catch (Exception e) { Status = e.Message; }
    }
}
