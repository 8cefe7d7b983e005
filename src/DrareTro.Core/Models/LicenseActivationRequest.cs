namespace DrareTro.Core.Models;

/// <summary>
/// Represents the body of a license activation request.
/// </summary>
public sealed class LicenseActivationRequest
{
    public string Email { get; init; } = string.Empty;

    public string LicenseKey { get; init; } = string.Empty;

    public string MachineId { get; init; } = string.Empty;
}
