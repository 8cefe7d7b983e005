using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DrareTro.Core.Services;

/// <summary>
/// Handles cryptographic operations and security validation.
/// </summary>
public sealed partial class OtpSecurityService
{
    /// <summary>
    /// Accepts 4 to 8 ASCII digits only, e.g. "1234" or "12345678"; "123", "12 34" and "1234\n" fail.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{4,8}\z")]
    private static partial Regex OtpFormatRegex();

    /// <summary>
    /// Computes HMAC-SHA256 of the given string using the shared secret.
    /// </summary>
    /// <param name="canonicalString">The string to hash.</param>
    /// <param name="sharedSecretBase64">Base64 encoded shared secret.</param>
    /// <returns>Base64 encoded HMAC.</returns>
    public string ComputeHmac(string canonicalString, string sharedSecretBase64)
    {
        // Throws FormatException if the stored secret is not valid Base64; callers do not catch
        // this.
        var secretBytes = Convert.FromBase64String(sharedSecretBase64);
        var dataBytes = Encoding.UTF8.GetBytes(canonicalString);

        using var hmac = new HMACSHA256(secretBytes);
        var hash = hmac.ComputeHash(dataBytes);
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Verifies that provided HMAC matches computed HMAC.
    /// </summary>
    /// <param name="canonicalString">The canonical string that was signed.</param>
    /// <param name="providedHmac">The HMAC provided in the request.</param>
    /// <param name="sharedSecretBase64">Base64 encoded shared secret.</param>
    /// <returns>True if HMAC is valid.</returns>
    public bool VerifyHmac(string canonicalString, string providedHmac, string sharedSecretBase64)
    {
        var computed = ComputeHmac(canonicalString, sharedSecretBase64);
        // Compares the Base64 text of both MACs in constant time; a length mismatch returns false
        // immediately.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(computed),
            Encoding.UTF8.GetBytes(providedHmac));
    }

    /// <summary>
    /// Validates that a timestamp is within acceptable bounds.
    /// </summary>
    /// <param name="timestamp">The timestamp to validate.</param>
    /// <param name="maxAgeSeconds">Maximum age in seconds.</param>
    /// <returns>True if timestamp is valid.</returns>
    public bool ValidateTimestamp(DateTime timestamp, int maxAgeSeconds)
    {
        // Timestamp is assumed to be UTC; with max age 60 the accepted window is 5 seconds ahead
        // to 60 seconds behind the desktop clock.
        var age = DateTime.UtcNow - timestamp;
        // Allow 5 seconds of clock skew in the future
        return age.TotalSeconds >= -5 && age.TotalSeconds <= maxAgeSeconds;
    }

    /// <summary>
    /// Validates OTP format (4-8 digits only).
    /// </summary>
    /// <param name="otp">The OTP to validate.</param>
    /// <returns>True if format is valid.</returns>
    public bool ValidateOtpFormat(string otp)
    {
        if (string.IsNullOrEmpty(otp))
        {
            return false;
        }

        return OtpFormatRegex().IsMatch(otp);
    }

    /// <summary>
    /// Masks an OTP for safe display (shows first 2 digits, rest are stars).
    /// </summary>
    /// <param name="otp">The OTP to mask.</param>
    /// <returns>Masked OTP.</returns>
    public string MaskOtp(string otp)
    {
        // Codes shorter than two characters are fully starred, and null or empty yields an empty
        // string.
        if (string.IsNullOrEmpty(otp) || otp.Length < 2)
        {
            return new string('*', otp?.Length ?? 0);
        }

        // Example: "123456" becomes "12****", keeping the length visible.
        var firstTwo = otp[..2];
        var masked = new string('*', otp.Length - 2);
        return firstTwo + masked;
    }
}
