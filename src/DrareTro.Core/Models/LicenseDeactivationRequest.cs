namespace DrareTro.Core.Models;

/// <summary>
/// Represents the body of a license deactivation request.
/// </summary>
public sealed class LicenseDeactivationRequest
{
    public string Email { get; init; } = string.Empty;

    public string LicenseKey { get; init; } = string.Empty;

    public string ActivationId { get; init; } = string.Empty;
}
