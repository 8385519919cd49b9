/*
 * Checks the stores kept on disk between runs. These are settings saved and loaded back, the daily
 * usage count with its signature, and the channel that hands a second launch's arguments to the
 * first. Each test starts from ResetFiles, and later steps read what earlier steps wrote, so the
 * order of steps matters.
 */
using PhotoConverter.Core;

namespace PhotoConverter.Tests;

public class StoreTests
{
    public StoreTests() => TestSetup.ResetFiles();

    [Fact]
    public void SavedOptionsLoadBackAndDamagedFileLoadsDefaults()
    {
        var settings = new AppSettings { LaunchCount = 4 };
        settings.Options.Format = OutputFormat.WebP;
        settings.Options.SaveLocation = SaveLocation.ChosenFolder;
        settings.Options.CustomFolder = "/photos/out";
        SettingsStore.Save(settings);

        var loaded = SettingsStore.Load();
        Assert.Equal(OutputFormat.WebP, loaded.Options.Format);
        Assert.Equal(SaveLocation.ChosenFolder, loaded.Options.SaveLocation);
        Assert.Equal("/photos/out", loaded.Options.CustomFolder);
        Assert.Equal(4, loaded.LaunchCount);

        File.WriteAllText(AppPaths.SettingsFile, "{ not json");
        // A file that cannot be parsed loads default settings, where quality is High.
        Assert.Equal(QualityPreset.High, SettingsStore.Load().Options.Quality);
    }

    [Fact]
    public void UsageLimiterAllowsTenADayRefundsAndStartsEachDayAtZero()
    {
        var now = new DateTime(2026, 3, 1, 10, 0, 0);
        var limiter = new UsageLimiter(() => now);
        // On one day, all 10 free uses succeed and the 11th is refused.
        for (int i = 0; i < UsageLimiter.DailyFreeLimit; i++) Assert.True(limiter.TryConsume());
        Assert.False(limiter.TryConsume());

        limiter.Refund();
        // Refunding one of the 10 used leaves 1 remaining.
        Assert.Equal(1, limiter.RemainingToday);
        // A new limiter reads the same day back from the file.
        Assert.Equal(9, new UsageLimiter(() => now).UsedToday);

        now = now.AddDays(1);
        // The clock moves on a day and the same limiter starts over at the full allowance, since
        // its count belongs to a date.
        Assert.Equal(UsageLimiter.DailyFreeLimit, limiter.RemainingToday);
    }

    [Fact]
    public void EditedUsageFileUsesUpTheDay()
    {
        var limiter = new UsageLimiter();
        limiter.TryConsume();
        // The count is set back to zero, and the old signature no longer fits.
        var tag = File.ReadAllText(AppPaths.UsageFile).Split('.')[1];
        var payload = System.Text.Encoding.UTF8.GetBytes(DateTime.Now.ToString("yyyy-MM-dd") + "|0");
        File.WriteAllText(AppPaths.UsageFile, System.Convert.ToBase64String(payload) + "." + tag);

        // A record whose tag no longer fits counts as the whole day used, so none remain.
        Assert.Equal(0, new UsageLimiter().RemainingToday);
    }

    [Fact]
    public async Task SecondInstanceHandsItsArgumentsToTheFirst()
    {
        // A fresh id for each run keeps this channel apart from any other instance.
        var appId = "PhotoConverterTest-" + Guid.NewGuid().ToString("N");
        var photo = TestSetup.Photo(TestSetup.NewFolder(), "a.png");
        var received = new TaskCompletionSource<string[]>();
        using var first = new SingleInstance(appId);
        first.ArgumentsReceived += args => received.TrySetResult(args);
        first.StartListening();

        using var second = new SingleInstance(appId);
        Assert.True(first.IsFirst);
        Assert.False(second.IsFirst);
        Assert.True(second.SendToFirst([photo, "--to", "png"]));
        // The wait is capped at 5 seconds, so a lost message fails the test instead of hanging it.
        Assert.Equal([photo, "--to", "png"], await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
