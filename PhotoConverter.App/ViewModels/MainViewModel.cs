/*
 * Holds the state behind the main window of a batch photo converter: the list of photos, the
 * options panel, progress, the end-of-batch summary and the unlock sheet for the free tier. Paths
 * come in from pickers, drag-and-drop or the command line through AddPathsAsync, which scans them
 * off the UI thread and adds one row per new file. ConvertAsync checks the free daily allowance
 * and then runs RunBatchAsync, which hands the paths to the engine. The engine's progress
 * callbacks are posted back to the UI thread and applied to rows, which are looked up by path in
 * _byPath. Every option change is saved at once, except while LoadSettings is restoring them, and
 * the license service's Changed event and the usage limiter are re-read into the visible license
 * text after each photo and after each batch.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhotoConverter.App.Services;
using PhotoConverter.Core;

namespace PhotoConverter.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// One engine instance is reused for every batch this view model starts.
    /// </summary>
    private readonly PhotoConverterEngine _engine = new();
    private readonly ILicenseService _license;
    private readonly IViewServices _view;
    private readonly AppSettings _settings;
    private readonly UsageLimiter _limiter;

    /// <summary>
    /// Maps each listed file path to its row, ignoring case, so the same file added twice gets one
    /// row and so progress results, which carry only a path, can find the row they belong to. It
    /// must be kept in step with Items on every add and remove.
    /// </summary>
    private readonly Dictionary<string, FileItemViewModel> _byPath = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Replaced for each batch; Cancel and StopAsync signal whichever batch is current.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Starts as a completed task so StopAsync called before any batch has run returns at once.
    /// </summary>
    private Task _currentBatch = Task.CompletedTask;
    /// <summary>
    /// Debounces auto-start: each auto-start request restarts it, so conversion begins 700 ms after
    /// the last scan asks for it.
    /// </summary>
    private readonly DispatcherTimer _autoStartTimer;
    private bool _autoStartPending;
    private bool _loadingSettings;
    /// <summary>
    /// Set when the unlock sheet interrupts a batch, so that a successful purchase or activation
    /// continues that batch.
    /// </summary>
    private bool _resumeAfterUnlock;
    /// <summary>
    /// Lets a newer thumbnail pass cancel the one before it.
    /// </summary>
    private CancellationTokenSource? _thumbCts;
    /// <summary>
    /// Counts overlapping AddPathsAsync calls so IsScanning only turns false when the last of them
    /// ends.
    /// </summary>
    private int _scansRunning;
    /// <summary>
    /// The license service's startup task; the auto-start timer waits on it, and InitializeAsync
    /// swaps it for a completed task if it runs too long.
    /// </summary>
    private Task? _licenseInit;
    /// <summary>
    /// Thumbnails are loaded for the first 300 rows at most; later rows show none until they are
    /// converted.
    /// </summary>
    private const int MaxPreviews = 300;
    /// <summary>The review invitation waits until the app has been used for a while: this many launches…</summary>
    public const int ReviewAfterLaunches = 3;
    /// <summary>…and this many photos converted across every session.</summary>
    public const int ReviewAfterPhotos = 20;

    // ----- Observable state ------------------------------------------------

    public ObservableCollection<FileItemViewModel> Items { get; } = new();

    /// <summary>
    /// Changing HasItems also raises change notices for IsEmpty and CanConvert, whose getters read
    /// it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(CanConvert))]
    private bool _hasItems;

    /// <summary>
    /// CanConvert and IsIdle both depend on this flag, so they are re-announced with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConvert), nameof(IsIdle))]
    private bool _isConverting;

    /// <summary>
    /// Scanning blocks Convert until the new rows are in the list.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConvert))]
    private bool _isScanning;

    [ObservableProperty] private bool _isFinished;
    [ObservableProperty] private bool _isDragOver;
    [ObservableProperty] private string _itemsSummary = "";

    // Progress
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConvert), nameof(ConvertButtonText))]
    private int _pendingCount;
    /// <summary>
    /// Ranges from 0 to 100, set in ApplyProgress from done photos over batch size.
    /// </summary>
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _etaText = "";

    // Summary
    [ObservableProperty] private string _summaryTitle = "";
    /// <summary>
    /// Chosen in BuildSummary together with SummaryTitle.
    /// </summary>
    [ObservableProperty] private string _summaryDetail = "";
    [ObservableProperty] private bool _summaryHasProblems;
    [ObservableProperty] private bool _summaryShowsUnlock;
    /// <summary>
    /// The first converted output of the current batch; cleared when a batch starts so OpenOutput
    /// never points at an older batch.
    /// </summary>
    private string? _lastOutputFile;

    // Small notices
    [ObservableProperty] private string? _notice;

    // License
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFree))] private bool _isPro;
    [ObservableProperty] private string _freeLeftText = "";
    [ObservableProperty] private string _priceText = "$4.99";
    [ObservableProperty] private bool _showRightClickTip = true;
    [ObservableProperty] private bool _showReviewPrompt;

    // Unlock sheet
    [ObservableProperty] private bool _showUnlock;
    [ObservableProperty] private string _unlockTitle = "";
    [ObservableProperty] private string _unlockReason = "";
    [ObservableProperty] private string _unlockMessage = "";
    [ObservableProperty] private bool _unlockMessageIsError;
    [ObservableProperty] private bool _unlockBusy;
    [ObservableProperty] private string _licenseKeyInput = "";
    [ObservableProperty] private bool _canConvertPartial;
    [ObservableProperty] private string _partialButtonText = "";
    /// <summary>
    /// How many photos the "convert the free ones" button converts; set by OpenUnlock and read by
    /// ConvertPartial.
    /// </summary>
    private int _partialCount;

    // Settings (Options panel)
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConvertButtonText))] private int _formatIndex;
    [ObservableProperty] private int _qualityIndex = (int)QualityPreset.High;
    [ObservableProperty] private int _sizeIndex;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCustomFolder))] private int _saveIndex;
    [ObservableProperty] private int _conflictIndex;
    [ObservableProperty] private bool _keepPhotoInfo = true;
    [ObservableProperty] private bool _removeLocation;
    [ObservableProperty] private bool _keepFileDates = true;
    [ObservableProperty] private bool _convertToSrgb = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCustomFolder))] private string? _customFolder;
    private int _previousSaveIndex;

    /// <summary>
    /// The four services are kept for the view model's lifetime, and the license service's Changed
    /// event is posted to the UI thread before it touches bound properties. Settings are loaded
    /// before the license is first read.
    /// </summary>
    public MainViewModel(ILicenseService license, IViewServices view, AppSettings settings, UsageLimiter limiter)
    {
        _license = license;
        _view = view;
        _settings = settings;
        _limiter = limiter;
        _license.Changed += (_, _) => Dispatcher.UIThread.Post(RefreshLicense);

        // Each tick first stops the timer; it is started again only when it must keep waiting.
        _autoStartTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _autoStartTimer.Tick += async (_, _) =>
        {
            _autoStartTimer.Stop();
            // A tick left over after the request was already handled does nothing.
            if (!_autoStartPending)
            {
                return;
            }

            // Wait until the license check and any scan have finished.
            if ((_licenseInit is { IsCompleted: false }) || IsScanning)
            {
                // Re-arming polls again in 700 ms until the license state is known and every scan
                // has ended.
                _autoStartTimer.Start();
                return;
            }

            // A batch is already running, so this tick ends without starting another and leaves
            // the request flag set.
            if (IsConverting)
            {
                return;
            }
            _autoStartPending = false;
            await ConvertAsync();
        };

        // Adding, removing or clearing rows updates the counts and summary; a row changing state
        // does not raise this event, so the state-change paths call RefreshCounts themselves.
        Items.CollectionChanged += (_, _) => RefreshCounts();
        LoadSettings();
        RefreshLicense();
    }

    /// <summary>Called once on launch. Counts the launch and initialises licensing.</summary>
    public async Task InitializeAsync()
    {
        // The launch count is saved at once; the review prompt in RunBatchAsync compares it with
        // ReviewAfterLaunches.
        _settings.LaunchCount++;
        SaveSettings();

        // Small backstop so a dead network can never leave the app waiting.
        _licenseInit = _license.InitializeAsync();
        try
        {
            // The wait ends after the license task finishes or after 8 seconds, whichever comes
            // first.
            await Task.WhenAny(_licenseInit, Task.Delay(TimeSpan.FromSeconds(8)));
        }
        catch (Exception ex)
        {
            AppPaths.Log("License init: " + ex.Message);
        }
        // On a timeout the task keeps running: a continuation refreshes the license text when it
        // ends, and _licenseInit is set to a finished task so the auto-start timer stops waiting
        // for it.
        if (!_licenseInit.IsCompleted)
        {
            _ = _licenseInit.ContinueWith(_ => Dispatcher.UIThread.Post(RefreshLicense),
                TaskScheduler.Default);
            _licenseInit = Task.CompletedTask;
        }

        RefreshLicense();
    }

    /// <summary>
    /// Turns the option indexes back into enum values, so each choice list must keep the same order
    /// as its enum.
    /// </summary>
    private ConversionOptions CurrentOptions() => new()
    {
        Format = (OutputFormat)FormatIndex,
        Quality = (QualityPreset)QualityIndex,
        Size = (SizePreset)SizeIndex,
        SaveLocation = (SaveLocation)SaveIndex,
        CustomFolder = CustomFolder,
        Conflict = (ConflictMode)ConflictIndex,
        KeepPhotoInfo = KeepPhotoInfo,
        RemoveLocation = RemoveLocation,
        KeepFileDates = KeepFileDates,
        ConvertToSrgb = ConvertToSrgb,
    };

    /// <summary>
    /// Order must match OutputFormat (0 JPG, 1 PNG, 2 WebP).
    /// </summary>
    public static IReadOnlyList<string> FormatChoices { get; } = new[]
    {
        "JPG — works everywhere", "PNG — lossless, keeps transparency", "WebP — smallest files",
    };
    /// <summary>
    /// Index order is the QualityPreset order, read back by the cast in CurrentOptions.
    /// </summary>
    public static IReadOnlyList<string> QualityChoices { get; } = new[]
    {
        "Best quality", "High (recommended)", "Smaller files",
    };
    /// <summary>
    /// Index order is the SizePreset order.
    /// </summary>
    public static IReadOnlyList<string> SizeChoices { get; } = new[]
    {
        "Original size", "Large (2560 px)", "Medium (1920 px)", "Small (1280 px)",
    };
    /// <summary>
    /// Index order is the SaveLocation order; the last entry opens a folder picker when no folder
    /// is set.
    /// </summary>
    public static IReadOnlyList<string> SaveChoices { get; } = new[]
    {
        "Next to the originals", "In a \"Converted\" folder", "Choose a folder…",
    };
    /// <summary>
    /// Index order is the ConflictMode order.
    /// </summary>
    public static IReadOnlyList<string> ConflictChoices { get; } = new[]
    {
        "Keep both (add a number)", "Replace the old copy", "Skip that photo",
    };

    // ----- Derived properties ----------------------------------------------

    public bool IsEmpty => !HasItems;
    /// <summary>
    /// Bound to controls that must be locked while a batch runs.
    /// </summary>
    public bool IsIdle => !IsConverting;
    /// <summary>
    /// Convert is available only when there is something pending and no scan or batch is under way.
    /// </summary>
    public bool CanConvert => HasItems && !IsConverting && !IsScanning && PendingCount > 0;

    /// <summary>
    /// For example, 3 pending photos with FormatIndex 1 gives "Convert " plus Format.Photos(3) plus
    /// " to PNG".
    /// </summary>
    public string ConvertButtonText => PendingCount == 0
        ? "Convert"
        : "Convert " + Format.Photos(PendingCount) + " to " + FormatName;

    /// <summary>
    /// Any index that is not PNG or WebP is shown as JPG.
    /// </summary>
    private string FormatName => FormatIndex switch { (int)OutputFormat.Png => "PNG", (int)OutputFormat.WebP => "WebP", _ => "JPG" };

    public bool IsFree => !IsPro;
    public bool PurchaseInApp => _license.PurchaseInApp;
    public bool PurchaseOnWeb => !_license.PurchaseInApp;

    /// <summary>
    /// True only when the chosen-folder option is selected and a folder has actually been picked.
    /// </summary>
    public bool HasCustomFolder => SaveIndex == (int)SaveLocation.ChosenFolder &&
                                   !string.IsNullOrEmpty(CustomFolder);

    // ----- Settings --------------------------------------------------------

    private void LoadSettings()
    {
        // While this flag is set, each option setter's change handler skips SaveSettings, so
        // partly loaded options are never written back.
        _loadingSettings = true;
        var o = _settings.Options;
        FormatIndex = (int)o.Format;
        QualityIndex = (int)o.Quality;
        SizeIndex = (int)o.Size;
        CustomFolder = o.CustomFolder;
        // A saved chosen-folder location with no folder falls back to next-to-originals; otherwise
        // the change handler would open a folder picker during start-up.
        SaveIndex = o.SaveLocation == SaveLocation.ChosenFolder && string.IsNullOrEmpty(o.CustomFolder)
            ? (int)SaveLocation.NextToOriginals
            : (int)o.SaveLocation;
        ConflictIndex = (int)o.Conflict;
        KeepPhotoInfo = o.KeepPhotoInfo;
        RemoveLocation = o.RemoveLocation;
        KeepFileDates = o.KeepFileDates;
        ConvertToSrgb = o.ConvertToSrgb;
        ShowRightClickTip = _settings.ShowRightClickTip;
        _loadingSettings = false;
    }

    /// <summary>
    /// Builds fresh options from the current indexes and writes the whole settings object, so every
    /// change handler can call it.
    /// </summary>
    public void SaveSettings()
    {
        if (_loadingSettings)
        {
            return;
        }
        _settings.Options = CurrentOptions();
        _settings.ShowRightClickTip = ShowRightClickTip;
        SettingsStore.Save(_settings);
    }

    partial void OnFormatIndexChanged(int value) => SaveSettings();
    partial void OnQualityIndexChanged(int value) => SaveSettings();
    partial void OnSizeIndexChanged(int value) => SaveSettings();
    /// <summary>
    /// Picking the chosen-folder entry with no folder set opens the picker and saves only once a
    /// folder is picked; any other selection is saved at once.
    /// </summary>
    partial void OnSaveIndexChanged(int oldValue, int newValue)
    {
        if (_loadingSettings)
        {
            _previousSaveIndex = newValue;
            return;
        }
        if (newValue == (int)SaveLocation.ChosenFolder && string.IsNullOrEmpty(CustomFolder))
        {
            // The picker is not awaited here, so the selection stays on the chosen-folder entry
            // while the dialog is open; oldValue is passed along so a cancel can go back to it.
            _ = PickCustomFolderAsync(oldValue);
            return;
        }
        _previousSaveIndex = newValue;
        SaveSettings();
    }
    partial void OnConflictIndexChanged(int value) => SaveSettings();
    partial void OnKeepPhotoInfoChanged(bool value) => SaveSettings();
    partial void OnRemoveLocationChanged(bool value) => SaveSettings();
    partial void OnKeepFileDatesChanged(bool value) => SaveSettings();
    partial void OnConvertToSrgbChanged(bool value) => SaveSettings();

    private async Task PickCustomFolderAsync(int revertTo)
    {
        var folder = await _view.PickFolderAsync("Choose where to save converted photos");
        if (string.IsNullOrEmpty(folder))
        {
            // Cancelling the picker reverts the selection, which runs OnSaveIndexChanged again
            // with the old value and saves that.
            SaveIndex = revertTo;
            return;
        }
        CustomFolder = folder;
        _previousSaveIndex = (int)SaveLocation.ChosenFolder;
        // HasCustomFolder reads both SaveIndex and CustomFolder; it is announced here as well so
        // the folder line appears as soon as the folder is set.
        OnPropertyChanged(nameof(HasCustomFolder));
        SaveSettings();
    }

    /// <summary>
    /// Picking a new folder from the options panel passes the current selection as the revert
    /// target, so cancelling changes nothing.
    /// </summary>
    [RelayCommand]
    private Task ChangeFolder() => PickCustomFolderAsync(SaveIndex);

    // ----- Refresh ---------------------------------------------------------

    private void RefreshLicense()
    {
        // Reads the license state and the remaining daily allowance into the bound texts; called
        // after license changes, after each photo and after each free-tier batch.
        IsPro = _license.IsPro;
        PriceText = _license.PriceText;
        int left = _limiter.RemainingToday;
        // With 7 photos left, the text reads "7 of" the daily limit "free photos left today".
        FreeLeftText = left == 0
            ? "No free photos left today"
            : $"{left} of {UsageLimiter.DailyFreeLimit} free photos left today";
    }

    /// <summary>
    /// Recomputes HasItems, the pending count and the list's size summary from the rows.
    /// </summary>
    private void RefreshCounts()
    {
        HasItems = Items.Count > 0;
        // Pending uses the same three states that ConvertAsync collects, so the button count
        // matches what a batch would take.
        PendingCount = Items.Count(i => i.State is ItemState.Waiting or ItemState.Failed or ItemState.Limited);

        // Sizes are summed as long so large lists do not overflow; rows whose size could not be
        // read add 0.
        long bytes = 0;
        foreach (var i in Items)
        {
            bytes += i.InputBytes;
        }
        ItemsSummary = Items.Count == 0
            ? ""
            : Format.Photos(Items.Count) + " · " + Format.Bytes(bytes);
    }

    // ----- Adding photos ---------------------------------------------------

    [RelayCommand]
    private async Task AddPhotos()
    {
        var files = await _view.PickFilesAsync();
        // An empty pick means the dialog was cancelled.
        if (files.Count > 0)
        {
            await AddPathsAsync(files);
        }
    }

    [RelayCommand]
    private async Task AddFolder()
    {
        var folder = await _view.PickFolderAsync("Choose a folder of photos");
        if (!string.IsNullOrEmpty(folder))
        {
            await AddPathsAsync(new[] { folder });
        }
    }

    /// <summary>Add files/folders from anywhere: drag-and-drop, file picker, or first launch with a file.</summary>
    public async Task AddPathsAsync(IEnumerable<string> paths, bool autoStart = false)
    {
        // The input is copied once so it can be counted and passed to the scan without enumerating
        // the caller's sequence again.
        var list = paths.ToList();
        if (list.Count == 0)
        {
            return;
        }

        // The counter is raised before the first await so a second call that overlaps this one
        // keeps IsScanning true.
        _scansRunning++;
        IsScanning = true;
        Notice = null;
        try
        {
            // A fresh pile after a finished job starts clean.
            if (IsFinished && !IsConverting)
            {
                // When a finished batch is still on screen, its Done and Skipped rows are removed
                // first, while Failed and Waiting rows stay for the next batch.
                ClearInternal(onlyFinished: true);
            }

            // Photos already in the list are left out of the scan.
            var existing = new HashSet<string>(_byPath.Keys, StringComparer.OrdinalIgnoreCase);
            // The scan and the per-file size lookups run on a worker thread; the results come back
            // as a list so the rows are built on the UI thread.
            var (result, found) = await Task.Run(() =>
            {
                var r = FileScanner.Scan(list, existing);
                return (r, r.Files.Select(f => (f, Size(f))).ToList());
            });

            foreach (var (f, size) in found)
            {
                // Checked again because another scan may have added the same file while this one
                // was awaiting.
                if (_byPath.ContainsKey(f))
                {
                    continue;
                }
                var item = new FileItemViewModel(f, size);
                _byPath[f] = item;
                Items.Add(item);
            }

            // Notices depend on what the scan found: nothing but unsupported files, nothing new,
            // or new photos with some files skipped. A plain successful add shows no notice.
            if (result.Files.Count == 0 && result.SkippedUnsupported > 0)
            {
                Notice = result.SkippedUnsupported == 1
                    ? "That file isn't a photo this app can convert."
                    : $"None of those {result.SkippedUnsupported} files are photos this app can convert.";
            }
            else if (result.Files.Count == 0)
            {
                Notice = "No new photos found there.";
            }
            else if (result.SkippedUnsupported > 0)
            {
                Notice = $"Added {Format.Photos(result.Files.Count)}. " +
                         $"Skipped {result.SkippedUnsupported} other file" +
                         (result.SkippedUnsupported == 1 ? "" : "s") + ".";
            }
        }
        finally
        {
            // Runs even if the scan throws, so IsScanning cannot stay stuck on.
            _scansRunning--;
            IsScanning = _scansRunning > 0;
            RefreshCounts();
        }

        // Thumbnails are not started during a batch; converted rows get theirs from the result in
        // ApplyProgress.
        if (!IsConverting)
        {
            StartThumbnailLoading();
        }

        // Auto-start only happens when something is actually pending after the scan.
        if (autoStart && PendingCount > 0)
        {
            // Start converting once the scan has settled.
            _autoStartPending = true;
            // Stop then Start restarts the 700 ms interval, so several quick drops lead to a
            // single conversion.
            _autoStartTimer.Stop();
            _autoStartTimer.Start();
        }
    }

    // ----- Thumbnails ------------------------------------------------------

    private void StartThumbnailLoading()
    {
        // A newer pass replaces any earlier one, whose workers check the old token and stop
        // posting results.
        _thumbCts?.Cancel();
        // Only rows that still have no picture and are waiting, among the first MaxPreviews rows,
        // are decoded.
        var todo = Items.Take(MaxPreviews).Where(i => i.Thumbnail is null && i.State == ItemState.Waiting).ToList();
        if (todo.Count == 0)
        {
            return;
        }
        // The token is captured in a local so the workers keep checking their own pass even after
        // _thumbCts is replaced.
        var cts = _thumbCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            // Only a few decodes at a time.
            using var sem = new SemaphoreSlim(2);
            // Every row gets its own task, but the semaphore lets only two decodes run at once.
            await Task.WhenAll(todo.Select(async item =>
            {
                await sem.WaitAsync();
                try
                {
                    // Rows whose turn comes after cancellation are skipped without decoding.
                    if (cts.IsCancellationRequested)
                    {
                        return;
                    }
                    var png = PhotoConverterEngine.LoadThumbnail(item.Path);
                    if (png is null || cts.IsCancellationRequested)
                    {
                        return;
                    }
                    // The bitmap is built on the UI thread at background priority so it does not
                    // hold up input.
                    Dispatcher.UIThread.Post(() =>
                    {
                        // The row may have received a thumbnail from a conversion result in the
                        // meantime; that one is kept.
                        if (item.Thumbnail is not null)
                        {
                            return;
                        }
                        try
                        {
                            // A PNG that fails to decode leaves the row without a picture rather
                            // than failing the whole pass.
                            item.Thumbnail = new Bitmap(new MemoryStream(png));
                        }
                        catch
                        {
                        }
                    }, DispatcherPriority.Background);
                }
                finally
                {
                    sem.Release();
                }
            }));
        });
    }

    /// <summary>
    /// A file that cannot be read reports a size of 0 instead of stopping the scan.
    /// </summary>
    private static long Size(string f)
    {
        try { return new FileInfo(f).Length; } catch { return 0; }
    }

    // ----- Command line ----------------------------------------------------

    /// <summary>
    /// Files passed on the command line. "--to png|webp" picks the format and "--convert"
    /// starts converting straight away; both start the batch automatically.
    /// </summary>
    public void HandleArguments(string[] args)
    {
        // For example, "--to WEBP photo.heic" sets the WebP format, turns on auto-start and adds
        // photo.heic. Other options that start with "--" are dropped, and so is "--to" when it is
        // the last argument.
        var paths = new List<string>();
        bool autoStart = false;
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a.Equals("--to", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                // The value is matched without regard to case, and anything other than png or webp
                // selects JPG.
                FormatIndex = args[++i].ToLowerInvariant() switch
                {
                    "png" => (int)OutputFormat.Png, "webp" => (int)OutputFormat.WebP, _ => (int)OutputFormat.Jpg,
                };
                autoStart = true;
            }
            else if (a.Equals("--convert", StringComparison.OrdinalIgnoreCase))
            {
                autoStart = true;
            }
            else if (!a.StartsWith("--", StringComparison.Ordinal))
            {
                paths.Add(a);
            }
        }
        if (paths.Count > 0)
        {
            // Nothing is converted unless at least one path was given, even when "--convert" was
            // passed.
            _ = AddPathsAsync(paths, autoStart: autoStart);
        }
    }

    // ----- List actions ----------------------------------------------------

    [RelayCommand]
    private void RemoveItem(FileItemViewModel? item)
    {
        // Rows are locked during a batch because progress results look rows up by path.
        if (item is null || IsConverting)
        {
            return;
        }
        // The row and its path entry are removed together to keep Items and _byPath in step.
        Items.Remove(item);
        _byPath.Remove(item.Path);
    }

    [RelayCommand]
    private void Clear()
    {
        if (IsConverting)
        {
            return;
        }
        ClearInternal(onlyFinished: false);
    }

    private void ClearInternal(bool onlyFinished)
    {
        if (onlyFinished)
        {
            // The matching rows are copied to a list first because Items is changed inside the
            // loop.
            foreach (var item in Items.Where(i => i.State is ItemState.Done or ItemState.Skipped).ToList())
            {
                Items.Remove(item);
                _byPath.Remove(item.Path);
            }
        }
        else
        {
            Items.Clear();
            _byPath.Clear();
        }
        // Clearing also leaves the finished-summary state, so the empty list shows its initial
        // view.
        IsFinished = false;
        Notice = null;
        RefreshCounts();
    }

    [RelayCommand]
    private void StartOver()
    {
        // Unlike Clear, this does not check IsConverting.
        ClearInternal(onlyFinished: false);
    }

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    [RelayCommand]
    private void DismissTip()
    {
        ShowRightClickTip = false;
        SaveSettings();
    }

    // ----- Converting ------------------------------------------------------

    [RelayCommand]
    private async Task ConvertAsync()
    {
        // A second Convert press, or a late auto-start, does nothing while a batch runs.
        if (IsConverting)
        {
            return;
        }

        // Failed and Limited rows are included, so Convert also retries earlier failures and
        // photos held back by the daily limit.
        var batch = Items.Where(i => i.State is ItemState.Waiting or ItemState.Failed or ItemState.Limited).ToList();
        if (batch.Count == 0)
        {
            return;
        }

        // The free-tier check happens up front: with 0 photos left the unlock sheet opens with no
        // partial option; with 25 waiting and 4 left it opens offering to convert 4 now.
        if (!IsPro)
        {
            int left = _limiter.RemainingToday;
            if (left == 0)
            {
                _resumeAfterUnlock = true;
                OpenUnlock(
                    "You've used today's free photos",
                    $"The free version converts 10 photos a day. Unlock unlimited to convert all {Format.Photos(batch.Count)} right now.");
                return;
            }
            if (batch.Count > left)
            {
                _resumeAfterUnlock = true;
                OpenUnlock(
                    "Convert all your photos at once",
                    $"The free version converts 10 photos a day — you have {left} left today, and {Format.Photos(batch.Count)} are waiting.",
                    partial: left);
                return;
            }
        }

        // The running task is stored before it is awaited so StopAsync can return it.
        await (_currentBatch = RunBatchAsync(batch));
    }

    /// <summary>
    /// Signals the current batch to stop and returns its task so the caller can wait for it to end.
    /// </summary>
    public Task StopAsync()
    {
        _cts?.Cancel();
        return _currentBatch;
    }

    [RelayCommand]
    private async Task ConvertPartial()
    {
        // Taking the free offer closes the sheet, and the first _partialCount pending rows, in
        // list order, form the batch.
        ShowUnlock = false;
        var batch = Items
            .Where(i => i.State is ItemState.Waiting or ItemState.Failed or ItemState.Limited)
            .Take(_partialCount)
            .ToList();
        if (batch.Count > 0)
        {
            await (_currentBatch = RunBatchAsync(batch));
        }
    }

    /// <summary>
    /// Options are read once at the start, so changes made during the batch apply only to the next
    /// one.
    /// </summary>
    private async Task RunBatchAsync(List<FileItemViewModel> batch)
    {
        var options = CurrentOptions();
        // Each row in the batch is prepared and the progress display reset before the engine
        // starts.
        IsConverting = true;
        IsFinished = false;
        Notice = null;
        // Open folder shows this batch's output, not an earlier batch's.
        _lastOutputFile = null;
        ProgressPercent = 0;
        EtaText = "";
        foreach (var item in batch)
        {
            item.Prepare();
        }
        ProgressText = "Getting ready…";

        // A new token source per batch means a Cancel from an earlier batch does not affect this
        // one.
        var cts = _cts = new CancellationTokenSource();
        var sw = Stopwatch.StartNew();
        int total = batch.Count;

        BatchSummary summary;
        try
        {
            // License is checked (and counted) once per photo, right where the work happens.
            Func<bool>? permit = IsPro ? null : () => _license.IsPro || _limiter.TryConsume();
            Action? refund = IsPro ? null : () => { if (!_license.IsPro) _limiter.Refund(); };

            // The engine's callbacks can run off the UI thread, so each one posts its work back to
            // the dispatcher.
            summary = await _engine.ConvertAsync(
                batch.Select(i => i.Path),
                options,
                permit,
                refund,
                onItemStarting: path => Dispatcher.UIThread.Post(() =>
                {
                    // A path that is no longer in the list is ignored.
                    if (_byPath.TryGetValue(path, out var it))
                    {
                        it.State = ItemState.Working;
                    }
                }),
                progress: p => Dispatcher.UIThread.Post(() => ApplyProgress(p, total, sw.Elapsed)),
                cancellationToken: cts.Token);
        }
        finally
        {
            // Cleared even if the engine throws; in that case the exception propagates and the
            // summary, counters and review check below are skipped.
            IsConverting = false;
        }

        IsFinished = true;
        BuildSummary(summary, options);

        // The running total survives across sessions through SaveSettings and is compared with
        // ReviewAfterPhotos.
        _settings.TotalConverted += summary.Converted;
        // Shown once: dismissing or accepting it sets AskedForReview.
        ShowReviewPrompt |= _license.CanRequestReview && !_settings.AskedForReview
                            && _settings.LaunchCount >= ReviewAfterLaunches
                            && _settings.TotalConverted >= ReviewAfterPhotos;
        SaveSettings();

        // Free users see their remaining allowance updated after the batch.
        if (!IsPro)
        {
            RefreshLicense();
        }
    }

    /// <summary>
    /// Applies one finished photo's result to its row, then updates the pending count, the progress
    /// bar and the time estimate.
    /// </summary>
    private void ApplyProgress(BatchProgress p, int total, TimeSpan elapsed)
    {
        if (_byPath.TryGetValue(p.Result.InputPath, out var item))
        {
            var r = p.Result;
            switch (r.Status)
            {
                // A successful result records the output path and size on the row and marks it
                // Done.
                case ConversionStatus.Converted:
                    item.OutputPath = r.OutputPath;
                    item.OutputBytes = r.OutputBytes;
                    item.State = ItemState.Done;
                    // Keeps the batch's first successful output; OpenOutput reveals its folder.
                    _lastOutputFile ??= r.OutputPath;
                    // The converted row's picture is replaced with the thumbnail that came with
                    // the result, if any.
                    if (r.ThumbnailPng is not null)
                    {
                        try
                        {
                            item.Thumbnail = new Bitmap(new MemoryStream(r.ThumbnailPng));
                        }
                        catch
                        {
                        }
                    }
                    break;
                // Failed rows keep their message and stay pending, so the next Convert retries
                // them.
                case ConversionStatus.Failed:
                    item.Message = r.Message;
                    item.State = ItemState.Failed;
                    break;
                // A skipped row is not pending and is removed by the next add after the batch
                // finishes.
                case ConversionStatus.Skipped:
                    item.Message = r.Message;
                    item.State = ItemState.Skipped;
                    break;
                default:
                    // Limited — stays "Waiting" (not converted this time).
                    item.State = ItemState.Waiting;
                    break;
            }
        }

        // The row changed state, so the pending count and the Convert button follow it.
        RefreshCounts();

        // Done 3 of 10 gives 30 percent; Math.Max keeps an empty total from dividing by zero.
        ProgressPercent = 100.0 * p.Done / Math.Max(1, total);
        // The text names the photo now in progress: with 3 of 10 done it reads "Converting 4 of
        // 10…", and it stops at the total on the last result.
        ProgressText = $"Converting {Math.Min(p.Done + 1, total)} of {total}…";

        // The estimate needs at least two finished photos and is not shown after the last one.
        if (p.Done >= 2 && p.Done < total)
        {
            // The average time per photo is multiplied by the photos left: 30 seconds elapsed with
            // 3 of 10 done gives 10 seconds each times 7, so about 70 seconds.
            var e = TimeSpan.FromTicks(elapsed.Ticks / p.Done * (total - p.Done));
            EtaText = e.TotalSeconds < 5 ? "almost done" : "about " + Format.Duration(e) + " left";
        }

        // Free users see their allowance go down as each photo uses a slot.
        if (!IsPro)
        {
            RefreshLicense();
        }
    }

    /// <summary>
    /// Picks one title and detail in order of precedence: stopped by the user, held back by the
    /// free limit, some failures, everything already existing, then plain success.
    /// </summary>
    private void BuildSummary(BatchSummary s, ConversionOptions o)
    {
        SummaryHasProblems = s.Failed > 0;
        // The unlock link is shown only to free users who had photos held back by the limit.
        SummaryShowsUnlock = s.NotConvertedLimit > 0 && !IsPro;

        string where = o.SaveLocation switch
        {
            SaveLocation.ConvertedSubfolder => "saved in a \"Converted\" folder next to the originals",
            SaveLocation.ChosenFolder => "saved to your chosen folder",
            _ => "saved next to the originals",
        };

        if (s.Cancelled)
        {
            // Photos not reached keep their state, so the next Convert continues with them.
            SummaryTitle = s.Converted == 0 ? "Stopped" : "Stopped — " + Format.Photos(s.Converted) + " converted";
            SummaryDetail = "The rest are still in the list. Press Convert to continue.";
        }
        else if (s.NotConvertedLimit > 0 && !IsPro)
        {
            SummaryTitle = Format.Photos(s.Converted) + " converted — today's free limit reached";
            SummaryDetail = Format.Photos(s.NotConvertedLimit) + " still waiting. Unlock unlimited to convert them now, or come back tomorrow.";
        }
        else if (s.Failed > 0)
        {
            // With 0 converted the wording depends on whether one or several failed; otherwise
            // both counts are given.
            SummaryTitle = s.Converted == 0
                ? (s.Failed == 1 ? "That photo couldn't be converted" : "Those photos couldn't be converted")
                : $"{Format.Photos(s.Converted)} converted, {s.Failed} couldn't be";
            SummaryDetail = "The reason is shown next to each red item below. Your original files are untouched.";
        }
        else if (s.Converted == 0 && s.Skipped > 0)
        {
            // Reached when nothing converted or failed and at least one photo was skipped.
            SummaryTitle = "Nothing new to convert";
            SummaryDetail = "Converted copies already exist. Change \"If a copy already exists\" in More options to replace them.";
        }
        else
        {
            SummaryTitle = s.Converted == 1 ? "Done! Your photo is converted" : "Done! " + Format.Photos(s.Converted) + " converted";
            // Only say we saved space when we actually did (PNG can come out a little larger).
            string size = s.InputBytes > s.OutputBytes && s.OutputBytes > 0
                ? Format.Bytes(s.InputBytes) + " → " + Format.Bytes(s.OutputBytes) + " · "
                : "";
            // For example, 12 MB in and 4 MB out gives the two sizes joined by an arrow, then the
            // time taken, then where the files went.
            SummaryDetail = $"{size}took {Format.Duration(s.Elapsed)} · {where}";
        }
    }

    // ----- Cancel / output -------------------------------------------------

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Shows the folder of the batch's first output, or if no batch has produced one, the folder
    /// the current options would use for the first listed photo.
    /// </summary>
    [RelayCommand]
    private void OpenOutput()
    {
        if (_lastOutputFile is not null)
        {
            Platform.ShowInFolder(_lastOutputFile);
            return;
        }
        var first = Items.FirstOrDefault();
        if (first is not null)
        {
            Platform.ShowInFolder(ConversionPaths.OutputFolderFor(first.Path, CurrentOptions()));
        }
    }

    /// <summary>
    /// Reveals the converted copy when it still exists on disk, otherwise the original file.
    /// </summary>
    [RelayCommand]
    private void OpenItem(FileItemViewModel? item)
    {
        if (item?.OutputPath is not null && File.Exists(item.OutputPath))
        {
            Platform.ShowInFolder(item.OutputPath);
        }
        else if (item is not null)
        {
            Platform.ShowInFolder(item.Path);
        }
    }

    // ----- Unlock / license ------------------------------------------------

    private void OpenUnlock(string title, string reason, int partial = 0)
    {
        // Fills in the unlock sheet's texts and clears any message from an earlier attempt before
        // showing it.
        UnlockTitle = title;
        UnlockReason = reason;
        UnlockMessage = "";
        UnlockMessageIsError = false;
        _partialCount = partial;
        // A partial count of 0 hides the "convert the free ones" button.
        CanConvertPartial = partial > 0;
        PartialButtonText = partial > 0 ? $"Convert {partial} free now" : "";
        // The price is re-read in case the license service has updated it since start-up.
        PriceText = _license.PriceText;
        ShowUnlock = true;
    }

    /// <summary>
    /// Opened without a partial offer and without setting _resumeAfterUnlock.
    /// </summary>
    [RelayCommand]
    private void ShowUnlockPanel() => OpenUnlock(
        "Unlock unlimited conversions",
        "Convert as many photos as you want, whenever you want.");

    [RelayCommand]
    private void CloseUnlock() => ShowUnlock = false;

    [RelayCommand]
    private async Task Buy()
    {
        // Marks the sheet busy for the whole purchase; the finally block clears it even if the
        // purchase throws.
        UnlockBusy = true;
        UnlockMessage = "";
        try
        {
            var result = await _license.BuyAsync(_view.WindowHandle);
            await AfterLicenseAction(result);
        }
        finally
        {
            UnlockBusy = false;
        }
    }

    [RelayCommand]
    private async Task Activate()
    {
        UnlockBusy = true;
        UnlockMessage = "Checking your license key…";
        UnlockMessageIsError = false;
        try
        {
            // Sends the typed key to the license service and shows its result message.
            var result = await _license.ActivateKeyAsync(LicenseKeyInput);
            await AfterLicenseAction(result);
        }
        finally
        {
            UnlockBusy = false;
        }
    }

    [RelayCommand]
    private async Task Restore()
    {
        UnlockBusy = true;
        try
        {
            // Asks the license service to restore an earlier purchase.
            var result = await _license.RestoreAsync();
            await AfterLicenseAction(result);
        }
        finally
        {
            UnlockBusy = false;
        }
    }

    /// <summary>
    /// Shared by purchase, key activation and restore: shows the result message, and if the user is
    /// now Pro, closes the sheet and the summary's unlock link.
    /// </summary>
    private async Task AfterLicenseAction(LicenseActionResult result)
    {
        RefreshLicense();
        UnlockMessage = result.Message;
        UnlockMessageIsError = !result.Success;

        if (_license.IsPro)
        {
            // The result message stays on screen for 1.2 seconds before the sheet closes.
            await Task.Delay(1200);
            ShowUnlock = false;
            SummaryShowsUnlock = false;
            // Conversion resumes only when something is pending and either a batch was interrupted
            // by the sheet or some rows are in the Limited state.
            if (PendingCount > 0
                && (_resumeAfterUnlock || Items.Any(i => i.State == ItemState.Limited)))
            {
                // The flag is cleared first so it cannot carry over into a later unlock.
                _resumeAfterUnlock = false;
                await ConvertAsync();
            }
        }
    }

    // ----- Review ----------------------------------------------------------

    [RelayCommand]
    private async Task Review()
    {
        // Accepting the review prompt is recorded the same way as dismissing it, so the prompt is
        // not offered again.
        ShowReviewPrompt = false;
        _settings.AskedForReview = true;
        SaveSettings();
        await _license.RequestReviewAsync(_view.WindowHandle);
    }

    [RelayCommand]
    private void DismissReview()
    {
        // Records AskedForReview and saves it, so the condition in RunBatchAsync stays false in
        // later sessions.
        ShowReviewPrompt = false;
        _settings.AskedForReview = true;
        SaveSettings();
    }

    // ----- Footer links ----------------------------------------------------

    [RelayCommand]
    private void OpenWebsite() => Platform.OpenUrl("https://www.photoconverter.example/");

    /// <summary>
    /// Opens the default mail client through Platform.OpenUrl with a fixed subject line.
    /// </summary>
    [RelayCommand]
    private void EmailSupport()
    {
        Platform.OpenUrl("mailto:support@photoconverter.example?subject=Offline%20Photo%20Converter");
    }
}
