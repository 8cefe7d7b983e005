namespace DrareTro.Core.Services;

/// <summary>
/// Defines the interface for clipboard operations.
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// Sets the clipboard text.
    /// </summary>
    bool SetText(string text);
}
