/*
 * Sets up the desktop app at startup by building the main window and its view model, then passing
 * the command-line arguments to the view model once the window opens. When a single-instance
 * channel is present, arguments it forwards later are posted to the UI thread, bring the window to
 * the front and go through the same handler.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PhotoConverter.App.ViewModels;
using PhotoConverter.App.Views;
using PhotoConverter.Core;

namespace PhotoConverter.App;

public partial class App : Application
{
    public static string[] StartupArgs { get; set; } = Array.Empty<string>();
    public static SingleInstance? Single { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();

            // The lambda reads WindowHandle only when the license service invokes it, not at this
            // point.
            var licenseService = Platform.CreateLicenseService(() => window.WindowHandle);

            var vm = new MainViewModel(licenseService, window, SettingsStore.Load(), new UsageLimiter(null));
            window.DataContext = vm;

            desktop.MainWindow = window;
            desktop.ShutdownRequested += (_, _) => vm.SaveSettings();

            window.Opened += async (_, _) =>
            {
                // Awaiting initialization first means startup arguments are handled only after
                // InitializeAsync completes.
                await vm.InitializeAsync();
                vm.HandleArguments(StartupArgs);
            };

            if (Single != null)
            {
                Single.ArgumentsReceived += args => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    window.BringToFront();
                    vm.HandleArguments(args);
                });
                Single.StartListening();
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
