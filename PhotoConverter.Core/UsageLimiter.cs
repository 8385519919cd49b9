/*
 * Counts free conversions per local calendar day and stores them in AppPaths.UsageFile as a signed
 * day|count record. TryConsume reserves one before a conversion and Refund returns it when nothing
 * was produced, each saving at once. Every public read or change calls Roll under _gate first, so
 * the count resets to zero the first time it is touched on a new day.
 */
using System.Globalization;

namespace PhotoConverter.Core;

/// <summary>Free tier: 10 conversions per day. Each successfully converted image counts once.</summary>
public sealed class UsageLimiter
{
    public const int DailyFreeLimit = 10;
    private readonly object _gate = new();
    private readonly Func<DateTime> _now;
    private string _day = "";
    private int _used;

    public UsageLimiter(Func<DateTime>? now = null)
    {
        // The clock can be supplied; by default it is local time, so the day turns over at local
        // midnight.
        _now = now ?? (() => DateTime.Now);
        Load();
    }

    private string Today => _now().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public int UsedToday { get { lock (_gate) { Roll(); return _used; } } }
    public int RemainingToday { get { lock (_gate) { Roll(); return Math.Max(0, DailyFreeLimit - _used); } } }

    /// <summary>Reserves one conversion. False when the daily allowance is spent.</summary>
    public bool TryConsume()
    {
        lock (_gate)
        {
            Roll();
            // Once 10 are used, further calls return false without saving.
            if (_used >= DailyFreeLimit) return false;
            _used++;
            Save();
            return true;
        }
    }

    /// <summary>Gives back a reservation whose conversion produced no output.</summary>
    public void Refund()
    {
        lock (_gate)
        {
            Roll();
            // A refund never takes the count below zero, so a reservation made yesterday and
            // refunded after the day rolled has no effect.
            if (_used <= 0) return;
            _used--;
            Save();
        }
    }

    private void Roll()
    {
        var today = Today;
        if (_day == today) return;
        _day = today;
        _used = 0;
    }

    private void Load()
    {
        lock (_gate)
        {
            _day = Today;
            _used = 0;
            try
            {
                if (!File.Exists(AppPaths.UsageFile)) return;
                var payload = Tamper.Verify(File.ReadAllText(AppPaths.UsageFile));
                if (payload is null)
                {
                    // Tampering does not refund; it maxes the day out.
                    _used = DailyFreeLimit;
                    return;
                }
                var parts = payload.Split('|');
                // A record from an earlier day or of the wrong shape leaves the count at 0; a
                // stored count is clamped, so 15 loads as 10.
                if (parts.Length == 2 && parts[0] == _day && int.TryParse(parts[1], out var used))
                    _used = Math.Clamp(used, 0, DailyFreeLimit);
            }
            catch { /* unreadable: start the day fresh */ }
        }
    }

    private void Save()
    {
        try
        {
            // Write failures are ignored, so the in-memory count still holds for this run.
            File.WriteAllText(AppPaths.UsageFile, Tamper.Sign($"{_day}|{_used}"));
        }
        catch { }
    }
}
