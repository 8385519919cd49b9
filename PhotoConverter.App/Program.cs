using Avalonia;
using PhotoConverter.Core;

namespace PhotoConverter.App;

/// <summary>The start: one window per user; a second launch hands its photos to the first.</summary>
internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        using var single = new SingleInstance("PhotoConverter");
        if (!single.IsFirst)
        {
            single.SendToFirst(args);
            return;
        }
        App.StartupArgs = args;
        App.Single = single;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
