using System.Text.Json;

namespace PhotoConverter.Core;

/// <summary>
/// A licence key bought on the web page and checked with the seller's licence server. The key
/// is saved signed with Tamper, so a copied or edited record doesn't count.
/// </summary>
public sealed class GumroadLicenseService : ILicenseService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly Action<string> _openUrl;

    /// <param name="openUrl">Opens a web address in the default browser.</param>
    public GumroadLicenseService(Action<string> openUrl) => _openUrl = openUrl;

    public bool IsPro { get; private set; }
    public bool PurchaseInApp => false;
    public string PriceText => "$4.99";
    public bool CanRequestReview => true;
    public event EventHandler? Changed;

    public Task InitializeAsync()
    {
        IsPro = SavedKey() is not null;
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<LicenseActionResult> BuyAsync(nint windowHandle)
    {
        _openUrl(GumroadConfig.CheckoutUrl);
        return Task.FromResult(new LicenseActionResult(true,
            "Finish the purchase in your browser, then enter the licence key from your receipt."));
    }

    public Task<LicenseActionResult> ActivateKeyAsync(string key) =>
        string.IsNullOrWhiteSpace(key)
            ? Task.FromResult(new LicenseActionResult(false, "Enter the licence key from your receipt."))
            : CheckAsync(key.Trim(), countUse: true);

    public Task<LicenseActionResult> RestoreAsync() => SavedKey() is { } key
        ? CheckAsync(key, countUse: false)
        : Task.FromResult(new LicenseActionResult(false,
            "No licence is saved on this computer. Enter the key from your receipt."));

    public Task RequestReviewAsync(nint windowHandle)
    {
        // Buyers rate the product on its own page.
        _openUrl(GumroadConfig.CheckoutUrl);
        return Task.CompletedTask;
    }

    /// <summary>Asks the licence server about the key and saves it when it is valid.</summary>
    private async Task<LicenseActionResult> CheckAsync(string key, bool countUse)
    {
        JsonElement answer;
        try
        {
            var url = Environment.GetEnvironmentVariable("PHOTOCONVERTER_VERIFY_URL") is { Length: > 0 } set
                ? set : GumroadConfig.VerifyUrl;
            using var response = await Http.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["product_id"] = GumroadConfig.ProductId,
                ["license_key"] = key,
                ["increment_uses_count"] = countUse ? "true" : "false",
            }));
            // An unknown key comes back as 404 with a JSON answer, so the status alone says nothing.
            answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }
        catch (Exception e)
        {
            AppPaths.Log($"Licence check: {e.Message}");
            return new(false, "Couldn't reach the licence server. Check your internet connection and try again.");
        }

        if (!answer.TryGetProperty("success", out var ok) || ok.ValueKind != JsonValueKind.True)
            return new(false, "That licence key wasn't accepted. Check it against your receipt.");
        if (answer.TryGetProperty("purchase", out var purchase)
            && (IsTrue(purchase, "refunded") || IsTrue(purchase, "chargebacked")))
            return new(false, "That purchase was refunded, so its key no longer unlocks the app.");
        if (answer.TryGetProperty("uses", out var uses) && uses.TryGetInt32(out var n) && n > GumroadConfig.MaxComputers)
            return new(false, $"That key is already used on {GumroadConfig.MaxComputers} computers. Write to {GumroadConfig.SupportEmail} to move it.");

        try { File.WriteAllText(AppPaths.LicenseFile, Tamper.Sign(key)); }
        catch (Exception e) { AppPaths.Log($"Licence save failed: {e.Message}"); }
        IsPro = true;
        Changed?.Invoke(this, EventArgs.Empty);
        return new(true, "Thank you! Unlimited conversions are unlocked.");
    }

    private static bool IsTrue(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>The key from the saved record, or null when there is none or its signature fails.</summary>
    private static string? SavedKey()
    {
        try { return File.Exists(AppPaths.LicenseFile) ? Tamper.Verify(File.ReadAllText(AppPaths.LicenseFile)) : null; }
        catch { return null; }
    }
}
