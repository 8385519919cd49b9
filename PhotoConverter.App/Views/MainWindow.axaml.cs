/*
 * Hosts the main window and supplies the view model's platform services through IViewServices:
 * file and folder pickers, the native handle, and bringing the window forward. Dropped files and
 * picked files are reduced to local paths and passed to the view model. Drag highlighting and
 * drops are accepted only while the view model reports idle. Closing during a conversion is
 * postponed until the stop finishes or five seconds pass.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PhotoConverter.App.Services;
using PhotoConverter.App.ViewModels;
using PhotoConverter.Core;

namespace PhotoConverter.App.Views;

public partial class MainWindow : Window, IViewServices
{
    /// <summary>
    /// Set once a close has been postponed, so the later Close() call passes through OnClosing
    /// without being cancelled again.
    /// </summary>
    private bool _closeRequested;

    public MainWindow()
    {
        InitializeComponent();

        // Direct plus Bubble routing lets drags over child controls reach these window handlers
        // too.
        AddHandler(DragDrop.DragEnterEvent, OnDragEnter, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Leaves the close alone if another handler already cancelled it, if this is the second
        // pass, or if no conversion is running.
        if (e.Cancel || _closeRequested || Vm is not { IsConverting: true } vm) return;

        // Stop the running conversion before closing.
        e.Cancel = true;
        _closeRequested = true;
        try
        {
            // Whichever finishes first wins, so a stop that hangs delays closing by five seconds
            // at most.
            await Task.WhenAny(vm.StopAsync(), Task.Delay(TimeSpan.FromSeconds(5)));
        }
        catch { /* closing regardless */ }
        // Re-enters OnClosing; the flag set above makes that pass return early and the window
        // closes.
        Close();
    }

    // IViewServices

    public nint WindowHandle => TryGetPlatformHandle()?.Handle ?? nint.Zero;

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        if (Vm is { } vm && vm.IsIdle && e.Data.Contains(DataFormats.Files))
        {
            vm.IsDragOver = true;
        }
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Copy shows an accepting cursor; None refuses the drag when busy or when the payload
        // holds no files.
        e.DragEffects = Vm is { } vm && vm.IsIdle && e.Data.Contains(DataFormats.Files)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private void OnDragLeave(object? sender, DragEventArgs e)
    {
        if (Vm is { } vm)
        {
            // Cleared even if DragEnter never set it, which is harmless.
            vm.IsDragOver = false;
        }
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (Vm is not { } vm) return;
        // Cleared before the idle check so the highlight does not stay on when a busy drop is
        // refused.
        vm.IsDragOver = false;
        if (!vm.IsIdle) return;

        var items = e.Data.GetFiles();
        if (items is null) return;

        // Items with no local file-system path are discarded; if none remain, nothing is added.
        var paths = items.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Cast<string>().ToList();
        if (paths.Count > 0)
        {
            await vm.AddPathsAsync(paths, false);
        }
    }

    private void Drop_OnDrop(object? sender, DragEventArgs e)
    {
        // Takes only the first item that has a local path; any others are ignored.
        if (e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).FirstOrDefault(p => p is not null) is { } p)
        {
            _ = Vm?.AddPathsAsync(new[] { p });
        }
    }

    // Callback, not a one-shot pick — see IViewServices for why.
    public Action<string>? FileOpened { get; set; }

    public TopLevel? TopLevel => this;

    protected override void OnKeyDown(KeyEventArgs keyEventArgs)
    {
        base.OnKeyDown(keyEventArgs);
        // Skips keys a child control already handled, and does nothing when the list is empty.
        if (keyEventArgs.Handled || Files.Items.Count == 0)
        {
            return;
        }

        if (keyEventArgs.Key == Key.Delete && keyEventArgs.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Copied first, since removing a row changes the selection being read.
            foreach (var item in Files.SelectedItems!.OfType<FileItemViewModel>().ToList())
            {
                // If there is no view model, nothing is removed but the key is still marked
                // handled.
                Vm?.RemoveItemCommand.Execute(item);
            }
            keyEventArgs.Handled = true;
        }
    }

    public async Task<IReadOnlyList<string>> PickFilesAsync()
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose photos to convert",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Photos")
                {
                    // Each supported extension is prefixed with "*" to form a picker glob pattern.
                    Patterns = SupportedFormats.InputExtensions.Select(e => "*" + e).ToArray(),
                },
                FilePickerFileTypes.All,
            ],
        });
        // A cancelled picker yields an empty list rather than null.
        return picked.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Cast<string>().ToList();
    }

    public async Task<string?> PickFolderAsync(string title)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });
        // Null when the dialog is cancelled or the chosen folder has no local path.
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        // Setting Topmost and clearing it again raises the window above others, then restores
        // normal stacking.
        Topmost = true;
        Topmost = false;
    }
}
