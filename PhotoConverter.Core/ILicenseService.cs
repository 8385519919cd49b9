namespace PhotoConverter.Core;

/// <summary>Licensing operations available to the app.</summary>
public interface ILicenseService
{
    bool IsPro { get; }
    bool PurchaseInApp { get; }
    string PriceText { get; }
    event EventHandler? Changed;
    System.Threading.Tasks.Task InitializeAsync();
    /// <summary>
    /// Windows travel as raw native handles (nint), so this interface needs no reference to a UI
    /// framework.
    /// </summary>
    System.Threading.Tasks.Task<LicenseActionResult> BuyAsync(nint windowHandle);
    System.Threading.Tasks.Task<LicenseActionResult> ActivateKeyAsync(string key);
    System.Threading.Tasks.Task<LicenseActionResult> RestoreAsync();
    bool CanRequestReview { get; }
    System.Threading.Tasks.Task RequestReviewAsync(nint windowHandle);
}
