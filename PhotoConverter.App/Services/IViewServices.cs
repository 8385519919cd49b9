/*
 * Lets view models ask the view to pick files or a folder, and get the native window handle.
 */
namespace PhotoConverter.App.Services;

public interface IViewServices
{
    Task<IReadOnlyList<string>> PickFilesAsync();
    Task<string?> PickFolderAsync(string title);
    nint WindowHandle { get; }
}
