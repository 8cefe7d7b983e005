/*
 * Builds a machine fingerprint from four strings read from the registry. It serializes them as
 * compact JSON, hashes the UTF-8 bytes with SHA-256 and returns the 32-byte hash as a 64-character
 * uppercase hex string. Each reader falls back to "unknown" when a key or value is missing or an
 * exception is thrown, so a result is always produced, but it changes if any source value changes.
 * The first result is cached in the instance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DrareTro.Desktop.Services;

/// <summary>
/// Generates a deterministic 32-byte hardware fingerprint for key derivation.
/// </summary>
public sealed class MachineIdService
{
    /// <summary>
    /// Null until the first GetMachineId call; later calls return this value without reading the
    /// registry again.
    /// </summary>
    private string? _cachedMachineId;

    public string GetMachineId()
    {
        if (_cachedMachineId != null)
            return _cachedMachineId;

        var data = new Dictionary<string, string>
        {
            ["machineGuid"] = GetWindowsMachineGuid(),
            ["productId"] = GetWindowsProductId(),
            ["processorId"] = GetProcessorId(),
            ["biosSerial"] = GetBiosSerial()
        };

        var jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        // PropertyNamingPolicy does not rename dictionary keys, so the keys appear in the JSON
        // exactly as written above.
        var json = JsonSerializer.Serialize(data, jsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        var hash = SHA256.HashData(bytes);
        _cachedMachineId = Convert.ToHexString(hash);
        return _cachedMachineId;
    }

    private static string GetWindowsMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid");
            return value?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    private static string GetWindowsProductId()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var value = key?.GetValue("ProductId");
            return value?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    private static string GetProcessorId()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // A missing key gives "unknown|unknown", while an exception gives plain "unknown", so
            // the two cases hash differently.
            var name = key?.GetValue("ProcessorNameString")?.ToString() ?? "unknown";
            var identifier = key?.GetValue("Identifier")?.ToString() ?? "unknown";
            return $"{name}|{identifier}";
        }
        catch
        {
            return "unknown";
        }
    }

    private static string GetBiosSerial()
    {
        try
        {
            // The returned value joins the system manufacturer and the product name with a pipe;
            // no serial number is read here.
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            var manufacturer = key?.GetValue("SystemManufacturer")?.ToString() ?? "unknown";
            var product = key?.GetValue("SystemProductName")?.ToString() ?? "unknown";
            return $"{manufacturer}|{product}";
        }
        catch
        {
            return "unknown";
        }
    }
}
