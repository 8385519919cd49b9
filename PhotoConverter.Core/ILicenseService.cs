/*
 * Declares the licensing contract the app uses: Pro status, price text, a Changed event, and async
 * buy, key activation, restore and review requests, two of them taking a window handle.
 */
namespace PhotoConverter.Core;

/// <summary>Licensing operations available to the app.</summary>
public interface ILicenseService
{
    bool IsPro { get; }
    bool PurchaseInApp { get; }
    string PriceText { get; }
    event EventHandler? Changed;
    Task InitializeAsync();
    Task<LicenseActionResult> BuyAsync(nint windowHandle);
    Task<LicenseActionResult> ActivateKeyAsync(string key);
    Task<LicenseActionResult> RestoreAsync();
    bool CanRequestReview { get; }
    Task RequestReviewAsync(nint windowHandle);
}
