/*
 * Drives the real main window and its view model in a headless Avalonia session. Each test feeds
 * the window folders, command-line arguments, a drop or key presses, then checks the files
 * written, the view model's texts and what was saved. Conversions are polled with Until before
 * results are checked, not taken as finished when the command returns. The daily allowance and
 * settings live in files, so a new UsageLimiter or SettingsStore.Load reads what the view model
 * left there.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using PhotoConverter.App;
using PhotoConverter.App.ViewModels;
using PhotoConverter.App.Views;
using PhotoConverter.Core;
using static PhotoConverter.Tests.TestSetup;

namespace PhotoConverter.Tests;

/// <summary>The window and its view model, joined as App joins them.</summary>
public class AppTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test converts inside its own empty
    /// folder.
    /// </summary>
    private readonly string _dir = NewFolder();

    /// <summary>
    /// Runs before every test, since xUnit makes one instance per test.
    /// </summary>
    public AppTests() => ResetFiles();

    /// <summary>
    /// Joins window and view model as App does. The licence service reads window.WindowHandle only
    /// when it calls the lambda, not here before Show. DataContext is set before Show so the first
    /// layout already binds to the view model.
    /// </summary>
    private static (MainWindow Window, MainViewModel Vm) Open(AppSettings? settings = null)
    {
        var window = new MainWindow();
        var license = Platform.CreateLicenseService(() => window.WindowHandle);
        var vm = new MainViewModel(license, window, settings ?? new AppSettings(), new UsageLimiter(null));
        window.DataContext = vm;
        window.Show();
        return (window, vm);
    }

    [AvaloniaFact]
    public async Task FolderIsListedWithItsPhotosAndConverted()
    {
        Photo(_dir, "a.png");
        Photo(Directory.CreateDirectory(Path.Combine(_dir, "sub")).FullName, "b.tif");
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "text");
        var (_, vm) = Open();

        await vm.AddPathsAsync([_dir]);
        Assert.Equal(2, vm.Items.Count);
        Assert.Equal("Added 2 photos. Skipped 1 other file.", vm.Notice);

        await vm.ConvertCommand.ExecuteAsync(null);
        // Rows are polled for IsDone rather than taken as finished when ExecuteAsync returns.
        await Until(() => vm.Items.All(i => i.IsDone));
        // With default options each copy is a JPG written beside its original, the one in the
        // subfolder included.
        Assert.True(File.Exists(Path.Combine(_dir, "a.jpg")) && File.Exists(Path.Combine(_dir, "sub", "b.jpg")));
        Assert.Equal("Done! 2 photos converted", vm.SummaryTitle);
        // A new limiter reads the usage file the view model wrote: the daily allowance of 10 minus
        // the 2 converted leaves 8.
        Assert.Equal(8, new UsageLimiter().RemainingToday);
    }

    [AvaloniaFact]
    public async Task OpenFolderShowsWhereTheLastBatchSaved()
    {
        // A file manager that writes down the folder it is asked to show.
        var bin = NewFolder();
        var shown = Path.Combine(bin, "shown.txt");
        // The script writes its first argument, the folder it is asked to open, into shown.txt. It
        // needs read and execute rights to run.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{shown}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting bin first on PATH finds the fake before any real xdg-open. PATH is process-wide,
        // so the finally block must restore it for the tests that follow.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var (_, vm) = Open();
            var second = NewFolder();
            // Two batches go to two folders, and opening the output must show the second.
            foreach (var dir in new[] { _dir, second })
            {
                await vm.AddPathsAsync([Photo(dir, "a.png")]);
                await vm.ConvertCommand.ExecuteAsync(null);
                await Until(() => vm.Items.All(i => i.IsDone));
            }

            vm.OpenOutputCommand.Execute(null);
            // echo ends with a newline, so waiting for it keeps the test from reading a
            // half-written file.
            await Until(() => File.Exists(shown) && File.ReadAllText(shown).EndsWith('\n'));
            Assert.Equal(second, File.ReadAllText(shown).Trim());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [AvaloniaFact]
    public async Task CommandLinePhotosAreListedAndConvertedToTheGivenFormat()
    {
        var (_, vm) = Open();

        // The arguments are not awaited, so the test polls for the listed row to finish. --to png
        // picks the output format and also stores it in the saved settings.
        vm.HandleArguments([Photo(_dir, "a.tif"), "--to", "png"]);
        await Until(() => vm.Items.Count == 1 && vm.Items[0].IsDone);
        Assert.True(File.Exists(Path.Combine(_dir, "a.png")));
        Assert.Equal(OutputFormat.Png, SettingsStore.Load().Options.Format);
    }

    [AvaloniaFact]
    public async Task DroppedFilesAreListedOnceAndOtherFilesSkipped()
    {
        var (window, vm) = Open();
        var paths = new[] { Photo(_dir, "a.png"), Photo(_dir, "b.webp"), Path.Combine(_dir, "notes.txt") };
        File.WriteAllText(paths[2], "text");
        var data = new DataObject();
        // Each path becomes a storage file under the Files format, as a real drop carries them.
        // The text file is there to be counted as skipped.
        data.Set(DataFormats.Files, await Task.WhenAll(paths.Select(p => window.StorageProvider.TryGetFileFromPathAsync(new Uri(p)))));
        // Lays the window out, so the drop point hits the drop area.
        Dispatcher.UIThread.RunJobs();

        var point = new Point(window.Bounds.Width / 2, window.Bounds.Height / 2);
        // DragEnter comes before Drop, as in a real drag, at the centre of the laid-out window.
        window.DragDrop(point, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        window.DragDrop(point, RawDragEventType.Drop, data, DragDropEffects.Copy);
        // The drop starts a scan that finishes later, so the test waits for scanning to stop and
        // the notice to appear.
        await Until(() => !vm.IsScanning && vm.Notice is not null);
        Assert.Equal(["a.png", "b.webp"], vm.Items.Select(i => i.Name).Order());
        Assert.Equal("Added 2 photos. Skipped 1 other file.", vm.Notice);
    }

    [AvaloniaFact]
    public async Task SpentAllowanceOpensUnlockSheetAndPartialConvertUsesWhatIsLeft()
    {
        var limiter = new UsageLimiter();
        while (limiter.RemainingToday > 2) limiter.TryConsume();
        var (_, vm) = Open();
        await vm.AddPathsAsync(Enumerable.Range(1, 3).Select(i => Photo(_dir, $"{i}.png")));

        await vm.ConvertCommand.ExecuteAsync(null);
        // With 3 pending and 2 free, Convert opens the unlock sheet and offers a partial run sized
        // to what is left.
        Assert.True(vm.ShowUnlock && vm.CanConvertPartial);
        Assert.Equal("Convert 2 free now", vm.PartialButtonText);

        await vm.ConvertPartialCommand.ExecuteAsync(null);
        await Until(() => vm.Items.Count(i => i.IsDone) == 2);
        Assert.Equal(1, vm.PendingCount);
        Assert.Equal("No free photos left today", vm.FreeLeftText);

        await vm.ConvertCommand.ExecuteAsync(null);
        Assert.True(vm.ShowUnlock);
        // With nothing free the sheet still opens, but no partial run is offered.
        Assert.False(vm.CanConvertPartial);
    }

    [AvaloniaFact]
    public async Task RemoveClearAndCtrlDeleteTakeRowsOut()
    {
        var (window, vm) = Open();
        await vm.AddPathsAsync(Enumerable.Range(1, 4).Select(i => Photo(_dir, $"{i}.png")));

        vm.RemoveItemCommand.Execute(vm.Items[0]);
        Assert.Equal(3, vm.Items.Count);

        var list = window.FindControl<ListBox>("Files")!;
        // After 1.png is removed the rows are 2.png, 3.png and 4.png. Selecting the first and
        // third and pressing Ctrl+Delete leaves only 3.png.
        list.SelectedItems!.Add(vm.Items[0]);
        list.SelectedItems.Add(vm.Items[2]);
        window.KeyPress(Key.Delete, RawInputModifiers.Control, PhysicalKey.Delete, null);
        Assert.Equal(["3.png"], vm.Items.Select(i => i.Name));

        vm.ClearCommand.Execute(null);
        Assert.True(vm.IsEmpty);
    }

    [AvaloniaFact]
    public async Task ReviewInvitationShowsOnceAfterEnoughUse()
    {
        // Launches already meet their threshold and the photo count is two short. Only the second
        // one-photo batch brings TotalConverted up to ReviewAfterPhotos and shows the invitation.
        var settings = new AppSettings { LaunchCount = MainViewModel.ReviewAfterLaunches, TotalConverted = MainViewModel.ReviewAfterPhotos - 2 };
        var (_, vm) = Open(settings);

        await vm.AddPathsAsync([Photo(_dir, "1.png")]);
        await vm.ConvertCommand.ExecuteAsync(null);
        await Until(() => vm.Items.All(i => i.IsDone));
        Assert.False(vm.ShowReviewPrompt);

        await vm.AddPathsAsync([Photo(_dir, "2.png")]);
        await vm.ConvertCommand.ExecuteAsync(null);
        await Until(() => vm.Items.All(i => i.IsDone));
        Assert.True(vm.ShowReviewPrompt);
        Assert.Equal(MainViewModel.ReviewAfterPhotos, SettingsStore.Load().TotalConverted);

        vm.DismissReviewCommand.Execute(null);
        Assert.False(vm.ShowReviewPrompt);
        // Dismissal is saved, so the third batch must not bring the invitation back.
        Assert.True(SettingsStore.Load().AskedForReview);

        await vm.AddPathsAsync([Photo(_dir, "3.png")]);
        await vm.ConvertCommand.ExecuteAsync(null);
        Assert.False(vm.ShowReviewPrompt);
    }
}
