namespace DrareTro.Core.Services;

/// <summary>
/// Provides methods for license management and validation.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// Activates a license for this desktop machine.
    /// </summary>
    /// <param name="email">Email address associated with the license.</param>
    /// <param name="licenseKey">License key.</param>
    /// <param name="machineId">Unique identifier for this desktop machine.</param>
    /// <returns>Activation response with activation ID and machine count.</returns>
    Task<LicenseActivationResponse> ActivateAsync(string email, string licenseKey, string machineId);

    /// <summary>
    /// Deactivates an existing license activation.
    /// </summary>
    /// <param name="email">Email address associated with the license.</param>
    /// <param name="licenseKey">License key.</param>
    /// <param name="activationId">Activation ID returned from activation.</param>
    /// <returns>True if deactivation succeeded.</returns>
    Task<bool> DeactivateAsync(string email, string licenseKey, string activationId);

    /// <summary>
    /// Validates the cached license.
    /// </summary>
    /// <param name="email">Email address associated with the license.</param>
    /// <param name="licenseKey">License key.</param>
    /// <param name="machineId">Machine identifier.</param>
    /// <returns>True if license cache is valid.</returns>
    Task<bool> ValidateCachedLicenseAsync(string email, string licenseKey, string machineId);
}
