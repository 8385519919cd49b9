namespace PhotoConverter.Core;

/// <summary>The single point the Gumroad product settings are kept.</summary>
public static class GumroadConfig
{
    /// <summary>
    /// Constants are compiled into calling assemblies, so changing them needs those callers
    /// rebuilt.
    /// </summary>
    public const string ProductId = "YOUR_GUMROAD_PRODUCT_ID";
    public const string CheckoutUrl = "https://shop.example/l/offline-photo-converter";
    public const int MaxComputers = 3;                  // per-product abuse ceiling, not a gate to pay
    public const string SupportEmail = "support@vendor.example";
    /// <summary>The licence server's verify call. PHOTOCONVERTER_VERIFY_URL, when set, replaces it.</summary>
    public const string VerifyUrl = "https://api.gumroad.com/v2/licenses/verify";
}
