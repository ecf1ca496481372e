/*
 * Wraps a cached folder for a flat, indented folder list. The display name gets three non-breaking
 * spaces per Depth level, so depth 2 prefixes six before the folder icon.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelreLor.Desktop.Models;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.ViewModels;

public class FolderRow
{
    public SelreLor.Desktop.Data.CachedFolder Folder { get; init; } = null!;
    public int Depth { get; init; }
    public int Id => Folder.Id;
    public string Name => Folder.Name;
    public int? ParentFolderId => Folder.ParentFolderId;
    public string DisplayName => new string('\u00A0', Depth * 3) + "📁  " + Folder.Name;
}
