using System.Diagnostics;
using PhotoConverter.Core;

namespace PhotoConverter.App;

/// <summary>What the app asks of the operating system: licensing, the file manager, the browser.</summary>
public static class Platform
{
    /// <summary>The purchase happens on the web page, so the licence service needs no owner window.</summary>
    public static ILicenseService CreateLicenseService(Func<nint> windowHandle) => new GumroadLicenseService(OpenUrl);

    /// <summary>Shows a file or folder in the system's file manager.</summary>
    public static void ShowInFolder(string path)
    {
        if (OperatingSystem.IsWindows()) Start("explorer.exe", $"/select,\"{path}\"");
        else if (OperatingSystem.IsMacOS()) Start("open", $"-R \"{path}\"");
        // Linux file managers have no common way to select a file, so its folder is opened.
        else Start("xdg-open", $"\"{(Directory.Exists(path) ? path : Path.GetDirectoryName(path))}\"");
    }

    /// <summary>Opens a web or mailto address with the default program.</summary>
    public static void OpenUrl(string url) => Start(url, null);

    private static void Start(string file, string? arguments)
    {
        try { Process.Start(new ProcessStartInfo(file, arguments ?? "") { UseShellExecute = arguments is null })?.Dispose(); }
        catch (Exception e) { AppPaths.Log($"Couldn't open {file}: {e.Message}"); }
    }
}
