/*
 * Runs PhotoConverterEngine.ConvertAsync over real files in a fresh folder. It checks the batch
 * summary, the files written, and how the batch uses the permit, refund, progress and cancellation
 * hooks. The last test checks FileScanner, which builds the list a batch starts from. Run fills in
 * whatever hooks a test leaves out, with default options and a no-op onItemStarting.
 */
using PhotoConverter.Core;

namespace PhotoConverter.Tests;

public class BatchTests
{
    private readonly PhotoConverterEngine _engine = new();
    private readonly string _dir = TestSetup.NewFolder();

    private Task<BatchSummary> Run(IEnumerable<string> paths, ConversionOptions? options = null, Func<bool>? permit = null,
        Action? refund = null, Action<BatchProgress>? progress = null, CancellationToken token = default) =>
        _engine.ConvertAsync(paths, options ?? new ConversionOptions(), permit, refund,
            onItemStarting: _ => { }, progress: progress, cancellationToken: token);

    [Fact]
    public async Task SeveralPhotosConvertAndTheSummaryCountsThem()
    {
        var photos = new[] { "a.png", "b.tiff", "c.bmp" }.Select(n => TestSetup.Photo(_dir, n)).ToList();
        var done = new List<int>();

        var summary = await Run(photos, new ConversionOptions { Format = OutputFormat.WebP,
            SaveLocation = SaveLocation.ConvertedSubfolder }, progress: p => { lock (done) done.Add(p.Done); });

        Assert.Equal((3, 0, false), (summary.Converted, summary.Failed, summary.Cancelled));
        Assert.All(new[] { "a", "b", "c" }, n => Assert.True(File.Exists(Path.Combine(_dir, "Converted", n + ".webp"))));
        Assert.Equal([1, 2, 3], done.Order());
        Assert.True(summary.InputBytes > 0 && summary.OutputBytes > 0);
    }

    [Fact]
    public async Task EachConflictModeHandlesAnExistingCopy()
    {
        var photo = TestSetup.Photo(_dir, "p.png");
        var copy = Path.Combine(_dir, "p.jpg");
        File.WriteAllText(copy, "old copy");

        var skip = await Run([photo], new ConversionOptions { Conflict = ConflictMode.Skip });
        Assert.Equal((0, 1), (skip.Converted, skip.Skipped));
        Assert.Equal("old copy", File.ReadAllText(copy));

        // AddNumber leaves p.jpg alone and numbers the new copy, starting at (2).
        await Run([photo], new ConversionOptions { Conflict = ConflictMode.AddNumber });
        Assert.True(File.Exists(Path.Combine(_dir, "p (2).jpg")));
        Assert.Equal("old copy", File.ReadAllText(copy));

        await Run([photo], new ConversionOptions { Conflict = ConflictMode.Replace });
        Assert.NotEqual("old copy", File.ReadAllText(copy));
        // Replace overwrites p.jpg itself, so no further numbered copy appears.
        Assert.False(File.Exists(Path.Combine(_dir, "p (3).jpg")));
    }

    [Fact]
    public async Task OriginalsAreNeverWrittenOverAndNamesNeverCollide()
    {
        var jpg = TestSetup.Photo(_dir, "same.jpg");
        var png = TestSetup.Photo(_dir, "same.png");
        var before = File.ReadAllBytes(jpg);

        // Both inputs aim at same.jpg, and one of them is same.jpg. Even under Replace the
        // original keeps its bytes, and the two outputs become (2) and (3).
        var summary = await Run([jpg, png], new ConversionOptions { Conflict = ConflictMode.Replace });

        Assert.Equal(2, summary.Converted);
        Assert.Equal(before, File.ReadAllBytes(jpg));
        Assert.True(File.Exists(Path.Combine(_dir, "same (2).jpg")) && File.Exists(Path.Combine(_dir, "same (3).jpg")));
    }

    [Fact]
    public async Task PermitThatAllowsTwoOfFourConvertsTwoAndReportsTwoAsLimited()
    {
        var photos = Enumerable.Range(1, 4).Select(i => TestSetup.Photo(_dir, $"{i}.png")).ToList();
        int permits = 2;
        var limited = new List<string>();

        // Decrement gives 1 and 0 for the first two calls, which pass, then -1 and -2, which
        // refuse. Interlocked keeps the count right if permits are asked for at once. Refused
        // photos come back as Cancelled and are counted in NotConvertedLimit.
        var summary = await Run(photos, permit: () => Interlocked.Decrement(ref permits) >= 0, refund: () => { },
            progress: p => { if (p.Result.Status == ConversionStatus.Cancelled) lock (limited) limited.Add(p.Result.InputPath); });

        Assert.Equal((2, 2), (summary.Converted, summary.NotConvertedLimit));
        Assert.Equal(2, limited.Count);
        Assert.Equal(2, Directory.GetFiles(_dir, "*.jpg").Length);
    }

    [Fact]
    public async Task DamagedPhotoIsRefunded()
    {
        var damaged = Path.Combine(_dir, "damaged.png");
        File.WriteAllText(damaged, "damaged");
        int refunds = 0;

        // Both photos get a permit. The damaged one fails and returns its permit through exactly
        // one refund, while the good one keeps its own.
        var summary = await Run([damaged, TestSetup.Photo(_dir, "good.png")], permit: () => true,
            refund: () => Interlocked.Increment(ref refunds));

        Assert.Equal((1, 1), (summary.Converted, summary.Failed));
        Assert.Equal(1, refunds);
    }

    [Fact]
    public async Task CancelledBatchSaysCancelledAndStartsNothingNew()
    {
        var photos = Enumerable.Range(1, 3).Select(i => TestSetup.Photo(_dir, $"{i}.png")).ToList();
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the call, so the batch ends cancelled and writes no
        // output.
        cts.Cancel();

        var summary = await Run(photos, token: cts.Token);

        Assert.True(summary.Cancelled);
        Assert.Equal(0, summary.Converted);
        Assert.Empty(Directory.GetFiles(_dir, "*.jpg"));
    }

    [Fact]
    public void ScannerWalksSubfoldersCountsOtherFilesAndLeavesListedOut()
    {
        var listed = TestSetup.Photo(_dir, "listed.png");
        var fresh = TestSetup.Photo(_dir, "fresh.jpg");
        var deep = TestSetup.Photo(Directory.CreateDirectory(Path.Combine(_dir, "sub")).FullName, "deep.tif");
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "text");

        // fresh.jpg is reached both through the folder and as its own path, yet it is listed once.
        // listed.png is left out as already listed, the subfolder is searched, and notes.txt is
        // counted as unsupported.
        var result = FileScanner.Scan([_dir, fresh], new HashSet<string> { listed });

        Assert.Equal(new[] { deep, fresh }.Order(), result.Files.Order());
        Assert.Equal(1, result.SkippedUnsupported);
    }
}
