namespace DrareTro.Core.Services;

/// <summary>
/// Represents the response from a license activation request.
/// </summary>
public sealed class LicenseActivationResponse
{
    /// <summary>
    /// Gets or sets the activation result: "ok" or "error".
    /// </summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the activation ID for this machine (returned on success).
    /// </summary>
    public string? ActivationId { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of machines for this license.
    /// </summary>
    public int MaxMachines { get; set; }

    /// <summary>
    /// Gets or sets the number of machines currently activated.
    /// </summary>
    public int UsedMachines { get; set; }

    /// <summary>
    /// Gets or sets the error reason if activation failed.
    /// </summary>
    public string? Reason { get; set; }

    /// <summary>
    /// Gets whether the activation was successful.
    /// </summary>
    public bool IsSuccess => Status == "ok";

    /// <summary>
    /// Creates a successful activation response.
    /// </summary>
    public static LicenseActivationResponse Success(string activationId, int maxMachines, int usedMachines)
    {
        return new LicenseActivationResponse
        {
            Status = "ok",
            ActivationId = activationId,
            MaxMachines = maxMachines,
            UsedMachines = usedMachines
        };
    }

    /// <summary>
    /// Creates an error activation response.
    /// </summary>
    public static LicenseActivationResponse Error(string reason)
    {
        return new LicenseActivationResponse
        {
            Status = "error",
            Reason = reason
        };
    }
}
