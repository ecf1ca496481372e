/*
 * Loads contacts from the API into an observable list sorted by display name, falling back to
 * email. It copies the selected contact into separate edit fields, which the save and delete
 * commands send back. Setting the selection to null blanks those fields, so starting a new contact
 * and resetting after a save or delete use the same path. An auth error on any call sends the user
 * back to login, and other failures are reported through Status.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.ViewModels;

public partial class AddressBookViewModel : ObservableObject
{
    /// <summary>
    /// Resolved from App.Services when the view model is constructed, so the container must already
    /// be built by then.
    /// </summary>
    private readonly ApiClient _api = App.Services.GetRequiredService<ApiClient>();

    public ObservableCollection<ContactDto> Contacts { get; } = new();

    [ObservableProperty] private ContactDto? selectedContact;
    [ObservableProperty] private int? editId;
    [ObservableProperty] private string editEmail = "";
    [ObservableProperty] private string editDisplayName = "";
    [ObservableProperty] private string editCompany = "";
    [ObservableProperty] private string editNotes = "";
    [ObservableProperty] private string? status;
    [ObservableProperty] private bool busy;

    public AddressBookViewModel()
    {
        // The load is started without being awaited, which is acceptable because LoadAsync catches
        // every exception itself.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The list is cleared before the request, so if the request fails the list stays empty
        // rather than showing stale contacts.
        Contacts.Clear();
        try
        {
            var list = await _api.GetContactsAsync() ?? new();
            // A contact with no display name sorts by its email, so an entry with only an email
            // sits alphabetically among named entries.
            foreach (var c in list.OrderBy(c => c.DisplayName ?? c.Email))
                Contacts.Add(c);
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            App.Current.SignOutToLogin();
        }
        catch
        {
            Status = "Couldn't load contacts — check your connection.";
        }
    }

    partial void OnSelectedContactChanged(ContactDto? value)
    {
        // A null EditId marks the fields as a new contact: Save passes the null on, and Delete
        // returns early.
        EditId = value?.Id;
        EditEmail = value?.Email ?? "";
        EditDisplayName = value?.DisplayName ?? "";
        EditCompany = value?.Company ?? "";
        EditNotes = value?.Notes ?? "";
    }

    [RelayCommand]
    private void NewContact()
    {
        // Setting null runs OnSelectedContactChanged, which clears EditId and every edit field.
        SelectedContact = null;
    }

    [RelayCommand]
    private async Task Save()
    {
        if (string.IsNullOrWhiteSpace(EditEmail))
        {
            Status = "Email is required.";
            return;
        }
        Busy = true;
        try
        {
            // Only the email is trimmed; the other fields are sent exactly as typed.
            await _api.SaveContactAsync(EditId, EditEmail.Trim(), EditDisplayName, EditCompany, EditNotes);
            Status = "Saved.";
            // LoadAsync handles its own errors, so a failed reload replaces "Saved." with the
            // connection message.
            await LoadAsync();
            SelectedContact = null;
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            App.Current.SignOutToLogin();
        }
        catch (ApiException ex)
        {
            Status = ex.Message;
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task Delete()
    {
        // An unsaved contact has no id, so there is nothing to delete.
        if (EditId is not int id) return;
        Busy = true;
        try
        {
            await _api.DeleteContactAsync(id);
            Status = "Contact removed.";
            await LoadAsync();
            SelectedContact = null;
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            App.Current.SignOutToLogin();
        }
        catch (ApiException ex)
        {
            Status = ex.Message;
        }
        finally { Busy = false; }
    }
}
