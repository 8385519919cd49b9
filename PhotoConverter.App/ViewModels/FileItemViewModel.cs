using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PhotoConverter.Core;

namespace PhotoConverter.App.ViewModels;

/// <summary>
/// One row in the file list. Files stay on disk and the app holds paths.
/// </summary>
public partial class FileItemViewModel : ObservableObject
{
    public string Path { get; }
    public string Name { get; }
    public string Folder { get; }

    /// <summary>Format badge ("HEIC", "RAW", ...).</summary>
    public string Label { get; }

    public long InputBytes { get; }

    /// <summary>Set when the conversion lands.</summary>
    public string? OutputPath { get; set; }

    public bool IsWaiting => State == ItemState.Waiting;
    public bool IsWorking => State == ItemState.Working;
    public bool IsDone => State == ItemState.Done;
    public bool IsFailed => State == ItemState.Failed;
    public bool IsSkipped => State == ItemState.Skipped;
    public bool IsLimited => State == ItemState.Limited;

    /// <summary>True until the thumbnail arrives, so the label only shows in the
    /// gap.</summary>
    public bool ShowLabel => Thumbnail is null;

    /// <summary>Input size, plus output size once the row is done.</summary>
    public string SizeText => OutputBytes > 0
        ? $"{Format.Bytes(InputBytes)} → {Format.Bytes(OutputBytes)}"
        : Format.Bytes(InputBytes);

    /// <summary>
    /// Failed and Skipped show Message when it is set and fall back to fixed text when it is null.
    /// </summary>
    public string StatusText => State switch
    {
        ItemState.Waiting => "Ready",
        ItemState.Working => "Converting…",
        ItemState.Done => "Done",
        ItemState.Failed => Message ?? "Couldn't convert",
        ItemState.Skipped => Message ?? "Skipped",
        ItemState.Limited => "Free limit reached for today",
        _ => ""
    };

    /// <summary>Maps the folder caption for display, e.g. the user profile to
    /// "~". Unset does nothing.</summary>
    public static Func<string, string> FolderDisplay { get; set; } = s => s;

    public FileItemViewModel(string path, long size)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        // FolderDisplay is read only here, so changing it later leaves existing rows as they were.
        // A path with no directory part passes "".
        Folder = FolderDisplay(System.IO.Path.GetDirectoryName(path) ?? "");
        Label = SupportedFormats.Label(path);
        InputBytes = size;
    }

    /// <summary>Readies the row for a new batch: back to Waiting, the old message cleared.</summary>
    public void Prepare()
    {
        State = ItemState.Waiting;
        Message = null;
    }

    /// <summary>
    /// Every property derived from State must be listed here, or its bindings keep the old value
    /// after a state change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(IsWaiting), nameof(IsWorking), nameof(IsDone),
        nameof(IsFailed), nameof(IsSkipped), nameof(IsLimited), nameof(ShowLabel))]
    private ItemState _state;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLabel))]
    private Bitmap? _thumbnail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string? _message;

    /// <summary>
    /// Zero counts as no output yet, so SizeText shows only the input size until this is positive.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SizeText))]
    private long _outputBytes;
}
