/*
 * Holds an attachment's file name, path, content type and byte size.
 */
namespace SelreLor.Desktop.ViewModels;

public class AttachmentItem
{
    public string FileName { get; init; } = "";
    public string Path { get; init; } = "";
    public string ContentType { get; init; } = "application/octet-stream";
    public long Size { get; init; }
    /// <summary>
    /// KB is whole: 1536 bytes shows "1 KB"; 1572864 shows "1.5 MB".
    /// </summary>
    public string SizeDisplay => Size < 1024 ? $"{Size} B" : Size < 1024 * 1024 ? $"{Size / 1024} KB" : $"{Size / 1024.0 / 1024.0:0.0} MB";
}
