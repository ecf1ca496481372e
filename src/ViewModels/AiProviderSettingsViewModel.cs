/*
 * Builds one row for each AiProvider enum value, filling it from what the server has stored, and
 * rebuilds every row after each save or key removal so HasKey and IsDefault match the server. The
 * row type holds the editable state, and the Save and RemoveKey commands take a row as their
 * parameter.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.ViewModels;

// One row per supported AI provider (plus the user's own Custom endpoint), each with its own
// saved/has-key state, editable model + (Custom-only) base URL + default checkbox, and a
// transient plaintext API-key box that is never pre-filled with the stored key's value.
public partial class AiProviderSettingsViewModel : ObservableObject
{
    private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();

    public ObservableCollection<AiProviderRowViewModel> Providers { get; } = new();

    [ObservableProperty] private string? status;
    [ObservableProperty] private bool busy;

    public AiProviderSettingsViewModel() { _ = LoadAsync(); }

    private async Task LoadAsync()
    {
        Providers.Clear();
        List<AiCredentialDto> stored = new();
        // An auth failure returns before any rows are built; any other failure leaves the stored
        // list empty, so rows are still built with blank defaults.
        try { stored = await _api.GetAiProvidersAsync() ?? new(); }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); return; }
        catch { Status = "Couldn't load AI provider settings — check your connection."; }

        // Rows come from the enum, so a provider the server has nothing stored for still gets a
        // row with no key.
        foreach (var provider in Enum.GetValues<AiProvider>())
        {
            // If the server returns the same provider twice, the first entry is used.
            var saved = stored.FirstOrDefault(s => s.Provider == provider);
            Providers.Add(new AiProviderRowViewModel
            {
                Provider = provider,
                HasKey = saved?.HasKey ?? false,
                Model = saved?.Model ?? "",
                CustomBaseUrl = saved?.CustomBaseUrl ?? "",
                IsDefault = saved?.IsDefault ?? false,
            });
        }
    }

    [RelayCommand]
    private async Task Save(AiProviderRowViewModel? row)
    {
        if (row == null) return;
        Busy = true;
        try
        {
            // The key box is sent exactly as typed, including when it is empty.
            await _api.SaveAiProviderAsync(row.Provider, row.ApiKey, row.Model, row.CustomBaseUrl, row.IsDefault);
            Status = $"{row.Provider} settings saved.";
            // Cleared only after a successful save, so a failed save keeps the typed key for a
            // retry.
            row.ApiKey = ""; // wipe the plaintext box after a successful save
            // The reload replaces every row object, so unsaved edits in other rows are lost, and a
            // load failure overwrites the saved message.
            await LoadAsync();
        }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); }
        catch (ApiException ex) { Status = ex.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task RemoveKey(AiProviderRowViewModel? row)
    {
        if (row == null) return;
        Busy = true;
        try
        {
            // On success the list is reloaded so the row's HasKey reflects the removal.
            await _api.DeleteAiProviderAsync(row.Provider);
            Status = $"{row.Provider} key removed.";
            await LoadAsync();
        }
        catch (ApiException ex) when (ex.IsAuthError) { App.Current.SignOutToLogin(); }
        catch (ApiException ex) { Status = ex.Message; }
        finally { Busy = false; }
    }
}

public partial class AiProviderRowViewModel : ObservableObject
{
    public AiProvider Provider { get; init; }
    /// <summary>
    /// True only for the Custom row.
    /// </summary>
    public bool IsCustom => Provider == AiProvider.Custom;

    [ObservableProperty] private bool hasKey;
    [ObservableProperty] private string apiKey = ""; // transient, write-only — never pre-filled with the real stored key
    [ObservableProperty] private string model = "";
    [ObservableProperty] private string customBaseUrl = "";
    [ObservableProperty] private bool isDefault;
}
