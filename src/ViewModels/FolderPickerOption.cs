namespace SelreLor.Desktop.ViewModels;

/// <summary>A folder offered as a parent in the folder dialog.</summary>
public record FolderPickerOption(int Id, string Name);
