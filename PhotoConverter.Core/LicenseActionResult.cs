namespace PhotoConverter.Core;

/// <summary>The outcome of a buy, activate or restore, with the message the unlock sheet shows.</summary>
public sealed record LicenseActionResult(bool Success, string Message);
