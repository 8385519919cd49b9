using System.Diagnostics;

namespace PhotoConverter.Core;

/// <summary>The batch: several photos at once, each through Convert.</summary>
public sealed partial class PhotoConverterEngine
{
    /// <param name="permit">Asked just before each photo; null means no limit.</param>
    /// <param name="refund">Called once for each permitted photo that ends without an output.</param>
    public async Task<BatchSummary> ConvertAsync(IEnumerable<string> paths, ConversionOptions options,
        Func<bool>? permit, Action? refund, Action<string>? onItemStarting = null,
        Action<BatchProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        var inputs = paths.Select(Path.GetFullPath).ToList();
        // Every original of the batch counts as taken, so no copy is ever written over one.
        var taken = new HashSet<string>(inputs, StringComparer.OrdinalIgnoreCase);
        var results = new List<ConversionResult>();
        int limited = 0;
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
        // Items are taken in list order, so the free allowance goes to the first photos.
        await Parallel.ForEachAsync(inputs, parallel, (input, _) =>
        {
            // Stops new photos from starting; one already running gets the token and ends Cancelled.
            if (cancellationToken.IsCancellationRequested) return ValueTask.CompletedTask;
            ConversionResult result;
            if (permit is not null && !permit())
            {
                // Cancelled is the status the list turns back into Waiting.
                result = new ConversionResult { InputPath = input, Status = ConversionStatus.Cancelled,
                                                Message = "Free limit reached for today" };
                Interlocked.Increment(ref limited);
            }
            else
            {
                onItemStarting?.Invoke(input);
                var output = ReserveOutput(input, options, taken);
                result = output is null
                    ? new ConversionResult { InputPath = input, Status = ConversionStatus.Skipped,
                                             Message = "A converted copy already exists." }
                    : Convert(input, output, options, cancellationToken);
                if (permit is not null && result.Status != ConversionStatus.Converted) refund?.Invoke();
            }
            int done;
            lock (results) { results.Add(result); done = results.Count; }
            progress?.Invoke(new BatchProgress(result, done));
            return ValueTask.CompletedTask;
        });
        var converted = results.Where(r => r.Status == ConversionStatus.Converted).ToList();
        return new BatchSummary
        {
            Converted = converted.Count,
            Failed = results.Count(r => r.Status == ConversionStatus.Failed),
            Skipped = results.Count(r => r.Status == ConversionStatus.Skipped),
            NotConvertedLimit = limited,
            Cancelled = cancellationToken.IsCancellationRequested,
            InputBytes = converted.Sum(r => r.InputBytes),
            OutputBytes = converted.Sum(r => r.OutputBytes),
            Elapsed = sw.Elapsed,
        };
    }

    /// <summary>
    /// Picks the copy's path under the Conflict rule and marks it taken; null means Skip. A name
    /// taken by an original or by another photo of this batch always gets the next number.
    /// </summary>
    private static string? ReserveOutput(string input, ConversionOptions options, HashSet<string> taken)
    {
        var folder = ConversionPaths.OutputFolderFor(input, options);
        var name = Path.GetFileNameWithoutExtension(input);
        var ext = ConversionPaths.Extension(options.Format);
        var path = Path.Combine(folder, name + ext);
        lock (taken)
        {
            bool clash = taken.Contains(path);
            if (!clash && options.Conflict == ConflictMode.Skip && File.Exists(path)) return null;
            if (clash || (options.Conflict == ConflictMode.AddNumber && File.Exists(path)))
            {
                // "photo (2).jpg", "photo (3).jpg", … until a name is free on disk and in this batch.
                for (int n = 2; taken.Contains(path) || File.Exists(path); n++)
                    path = Path.Combine(folder, $"{name} ({n}){ext}");
            }
            taken.Add(path);
            return path;
        }
    }
}
