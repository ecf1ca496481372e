using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.ViewModels;

/// <summary>The Settings page's temporary-address management. Create/curate the daily
/// candidate (any shape), set its live duration (15-360 min), and watch — or cut short — the
/// currently active ones. Expired receivers stop accepting mail immediately; they're simply not
/// here anymore.</summary>
public partial class TemporaryEmailSettingsViewModel : ObservableObject
{
    /// <summary>
    /// The default duration is also the minimum.
    /// </summary>
    public const int MinDurationMinutes = 15;         // clamp range
    public const int DefaultDurationMinutes = 15;
    public const int MaxDurationMinutes = 360;

    private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();

    public ObservableCollection<TempAddressDto> Active { get; } = new();

    [ObservableProperty] private string candidateAddress = "";    // today's shared batch + editable draft
    [ObservableProperty] private int durationMinutes = DefaultDurationMinutes;
    [ObservableProperty] private string? status;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private bool hasActive;

    /// <summary>
    /// Loading starts without awaiting, so the candidate and active list appear after construction.
    /// </summary>
    public TemporaryEmailSettingsViewModel() { _ = InitAsync(); }

    private async Task InitAsync()
    {
        await RefreshCandidateAsync();
        await LoadActiveAsync();
    }

    private async Task RefreshCandidateAsync()
    {
        // A null reply and a failed call both leave the candidate empty.
        try { CandidateAddress = (await _api.GetTempAddressCandidateAsync())?.Address ?? ""; }
        catch { CandidateAddress = ""; }      // shown as empty; Create will surface the real error
    }

    private async Task LoadActiveAsync()
    {
        Active.Clear();
        // A failed call leaves the list empty. HasActive is recomputed afterwards either way.
        try { foreach (var t in await _api.GetTempAddressesAsync() ?? new List<TempAddressDto>()) Active.Add(t); }
        catch { /* shown as empty */ }
        HasActive = Active.Count > 0;
    }

    [RelayCommand]
    private async Task Create()
    {
        // Busy is cleared in the finally block on every path, including sign-out and errors.
        Busy = true;
        try
        {
            var created = await _api.CreateTempAddressAsync(DurationMinutes, CandidateAddress);
            if (created != null)
            {
                // The server's UTC expiry is shown in local short time. For example, 09:15 UTC
                // appears as 11:15 on a UTC+2 machine.
                Status = $"Created {created.Address} — active until {created.ExpiresUtc.ToLocalTime():t} today.";
                // The candidate is refreshed before the active list, one call after the other.
                await RefreshCandidateAsync();       // clears if it was this one, else refreshes today's singleton
                await LoadActiveAsync();
            }
            else Status = "Couldn't create the address — try again.";
        }
        catch (ApiException e) when (e.IsAuthError) { App.Current.SignOutToLogin(); }
        catch (ApiException e) { Status = e.Message; }       // 409 collision / 422 bad shape — real reason shown
        catch (Exception e) { Status = "Something went wrong creating the address: " + e.Message; App.LogError("TempAddress.Create", e); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task Extend(TempAddressDto? address)
    {
        if (address == null) return;
        try
        {
            await _api.ExtendTempAddressAsync(address.Id);
            Status = "Extended " + address.Address + ".";
            await LoadActiveAsync();
        }
        catch (ApiException e) when (e.IsAuthError) { App.Current.SignOutToLogin(); }
        catch (ApiException e) { Status = e.Message; }
    }

    /// <summary>Copying is safe input for a shared address, so there's one button
    /// per row — click copies (through the clipboard) and pops an alert confirming.</summary>
    [RelayCommand]
    private void CopyCandidate()
    {
        // An empty candidate, including one left empty by a failed fetch, makes this do nothing.
        if (string.IsNullOrEmpty(CandidateAddress)) return;
        CopyAndAlert(CandidateAddress);
    }

    [RelayCommand]
    private void CopyAddress(TempAddressDto? address)
    {
        if (address == null) return;
        CopyAndAlert(address.Address);
    }

    private static void CopyAndAlert(string address)
    {
        try
        {
            // This is false only when all four clipboard attempts have failed.
            if (TryCopyToClipboard(address))
                System.Windows.MessageBox.Show("Copied to clipboard:\n" + address, "SelreLor Mail",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            else
                System.Windows.MessageBox.Show("Couldn't copy — the clipboard is busy. Try again.", "SelreLor Mail",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception e)
        {
            App.LogError("TempAddress.Copy", e);
            System.Windows.MessageBox.Show("Couldn't copy the address: " + e.Message, "SelreLor Mail",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>Clipboard can be held open briefly by another app — retry a few times, and report
    /// the failure instead of crashing once out of retries.</summary>
    private static bool TryCopyToClipboard(string text)
    {
        // Four attempts are made, with a 30 ms sleep after each of the first three failures. That
        // adds up to at most 90 ms of sleep on the calling thread.
        for (var i = 0; i < 4; i++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return true;
            }
            catch (Exception e) when (i < 3)
            {
                // Each failed retry is logged with its index, from 0 to 2.
                App.LogError($"CopyToClipboard.attempt{i}", e);
                System.Threading.Thread.Sleep(30);
            }
            catch (Exception e)   // out of retries — report the failure instead of crashing the host
            {
                // The fourth failure (i == 3) ends the loop here with false.
                App.LogError("CopyToClipboard.final", e);
                return false;
            }
        }
        return false;
    }
}
