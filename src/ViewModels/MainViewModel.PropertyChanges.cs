/*
 * Partial hooks that the toolkit's generated properties call after a value changes; each starts
 * async work with a discard, so the task is not awaited and its errors are not observed here.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelreLor.Desktop.Data;

namespace SelreLor.Desktop.ViewModels;

/// <summary>The main message window: the current mailbox's folders with a reader.</summary>
public partial class MainViewModel : ObservableObject
{
    partial void OnCurrentMailboxChanged(CachedMailbox? value)
    {
        // Choosing the mailbox already switched to reloads it instead of switching.
        if (value?.Id == _lastSwitchedMailboxId)
        {
            _ = ReloadCurrentAsync();
            return;
        }
        _lastSwitchedMailboxId = value?.Id;
        _ = SwitchMailboxAsync();
    }

    partial void OnCurrentViewChanged(string value)
    {
        IsTrashView = value == "trash";
        IsSpamView = value == "spam";
        IsPendingView = value == "pending";
    }

    partial void OnSelectedRowChanged(MessageRow? value)
    {
        // A null row skips this check and still goes to LoadDetailAsync.
        if (value is { IsDraft: true })
        {
            _ = OpenDraftAsync(value.Id);
            return;
        }
        _ = LoadDetailAsync(value);
    }

    partial void OnFilterUnreadOnlyChanged(bool value) => Refresh();

    partial void OnFilterAttachmentsOnlyChanged(bool value) => Refresh();

    partial void OnSelectionDueDateChanged(DateTime? value)
    {
        // This guard stops a due date that is being loaded from being saved back.
        if (_loadingDue || _currentDetailId <= 0) return;
        int id = _currentDetailId;
        // Only the date is kept, so 5 March 14:30 is saved as 5 March.
        DateOnly? due = value.HasValue ? DateOnly.FromDateTime(value.Value) : null;
        _ = SetDueAsync(id, due);
    }
}
