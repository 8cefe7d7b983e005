using DrareTro.Core.Models;

namespace DrareTro.Core.Services;

/// <summary>
/// Defines the interface for configuration management operations.
/// </summary>
public interface IConfigService
{
    /// <summary>
    /// Loads configuration from disk.
    /// </summary>
    DrareTroConfig LoadConfig();

    /// <summary>
    /// Saves configuration to disk.
    /// </summary>
    void SaveConfig(DrareTroConfig config);

    /// <summary>
    /// Checks if configuration file exists.
    /// </summary>
    bool ConfigExists();

    /// <summary>
    /// Gets the application configuration directory path.
    /// </summary>
    string GetConfigDirectory();
}
