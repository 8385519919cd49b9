namespace PhotoConverter.Core;

/// <summary>Turns dropped or picked files and folders into the photos to list.</summary>
public static class FileScanner
{
    public sealed record Result(IReadOnlyList<string> Files, int SkippedUnsupported);

    /// <summary>Folders are searched with their subfolders; paths in <paramref name="existing"/> are left out.</summary>
    public static Result Scan(IEnumerable<string> paths, IReadOnlySet<string> existing)
    {
        var files = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int skipped = 0;
        // Unreadable subfolders are passed over instead of ending the whole scan.
        var deep = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var path in paths.Select(Path.GetFullPath))
        {
            var found = Directory.Exists(path) ? Directory.EnumerateFiles(path, "*", deep)
                : File.Exists(path) ? [path] : Enumerable.Empty<string>();
            foreach (var file in found)
            {
                if (!SupportedFormats.IsSupported(file)) skipped++;
                else if (!existing.Contains(file) && seen.Add(file)) files.Add(file);
            }
        }
        return new Result(files, skipped);
    }
}
