namespace SelreLor.Desktop.ViewModels;

/// <summary>One entry (or the trailing "Add account…" item) in the sidebar switcher menu.</summary>
public record AccountMenuRow(string Profile, string Display, bool CanOpen, bool IsAdd = false);
