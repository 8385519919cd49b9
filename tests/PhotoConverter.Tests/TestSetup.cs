using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using ImageMagick;
using PhotoConverter.Core;

[assembly: AvaloniaTestApplication(typeof(PhotoConverter.Tests.TestSetup))]
// Settings, usage and licence files are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotoConverter.Tests;

public static class TestSetup
{
    /// <summary>Points the app's data folder at a temp folder before anything reads it, so no test touches the user's own.</summary>
    [ModuleInitializer]
    public static void KeepOffUserData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("pc-data-").FullName);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string NewFolder() => Directory.CreateTempSubdirectory("pc-test-").FullName;

    /// <summary>Writes a photo of the given size and format, with pixels that differ across it.</summary>
    public static string Photo(string folder, string name, uint width = 64, uint height = 48, MagickColor? fill = null)
    {
        using var image = new MagickImage(fill ?? MagickColors.SteelBlue, width, height);
        image.Draw(new ImageMagick.Drawing.Drawables().FillColor(MagickColors.Orange).Rectangle(0, 0, width / 2, height / 2));
        var path = Path.Combine(folder, name);
        image.Write(path);
        return path;
    }

    public static void ResetFiles()
    {
        foreach (var file in new[] { AppPaths.SettingsFile, AppPaths.UsageFile, AppPaths.LicenseFile }) File.Delete(file);
    }

    /// <summary>Runs the UI thread's queue until the condition holds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(condition());
    }
}
