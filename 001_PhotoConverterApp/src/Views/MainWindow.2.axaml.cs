using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PhotoConverter.App.Services;

namespace PhotoConverter.App.Views;

public partial class MainWindow : Window, IViewServices
{
    /// <summary>The settings panel relocates between the sidebar host and the form
    /// sheet, carrying its x:Name scope along, so it is looked up at call time.</summary>
    private Control? Settings =>
        SettingsHost.Content as Control ?? SettingsSheetContent.Content as Control;

    private void Drop_OnDrop(object? sender, DragEventArgs e)
    {
        // Only the first dropped item with a local path is added. The rest of a multi-file drop is
        // ignored, and nothing happens if no item has a path.
        if (e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).FirstOrDefault(p => p is not null) is { } p)
        {
            // Not awaited, so the drop handler returns at once while the add carries on.
            _ = Shell.AddPathAsync(p);
        }
    }

    // Callback, not a one-shot pick — see IViewServices for why.
    public Action<string>? FileOpened { get; set; }

    public TopLevel? TopLevel => this;

    /// <summary>Runs the setting's side effects (start-with-Windows registry /
    /// launchd, tray visibility) the moment the user toggles it.</summary>
    public void ApplyBehavior(bool shellOwnsClose = false) =>
        App.ApplyBehavior(Settings!, Shell, shellOwnsClose);

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        App.PlaceTrayPopout(this);
    }

    protected override void OnKeyDown(KeyEventArgs keyEventArgs)
    {
        base.OnKeyDown(keyEventArgs);
        // Base runs first so that a key a focused control has already handled is left alone.
        if (keyEventArgs.Handled || Shell.Files.Items.Count == 0)
        {
            return;
        }

        if (keyEventArgs.Key == Key.Delete && keyEventArgs.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            Shell.RemoveSelection();
            keyEventArgs.Handled = true;
        }
    }
}
