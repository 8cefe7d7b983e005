/*
 * Turns a PairingPayload into a QR code image for WPF. The payload is serialized to compact
 * camelCase JSON and encoded with error-correction level M. It is drawn as a black-on-white bitmap
 * with quiet zones, then converted through an in-memory PNG into a frozen BitmapImage.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;
using DrareTro.Core.Models;
using QRCoder;

namespace DrareTro.Desktop.Services;

public static class QrCodeGenerator
{
    public static BitmapImage GenerateQrCode(PairingPayload payload, int pixelsPerModule = 10)
    {
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        });

        return GenerateQrCodeFromString(json, pixelsPerModule);
    }

    public static BitmapImage GenerateQrCodeFromString(string content, int pixelsPerModule = 10)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        using var qrCode = new QRCode(data);
        // Each module is drawn as a pixelsPerModule-square block; with the default 10, a 25-module
        // grid is 250 pixels wide before the quiet zone.
        using var bitmap = qrCode.GetGraphic(pixelsPerModule, Color.Black, Color.White, drawQuietZones: true);
        return BitmapToImageSource(bitmap);
    }

    private static BitmapImage BitmapToImageSource(Bitmap bitmap)
    {
        using var memory = new MemoryStream();
        bitmap.Save(memory, ImageFormat.Png);
        // Rewinds so the BitmapImage reads from the start; OnLoad decodes the image at EndInit, so
        // the stream can be disposed when the method returns.
        memory.Position = 0;

        var bitmapImage = new BitmapImage();
        bitmapImage.BeginInit();
        bitmapImage.StreamSource = memory;
        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
        bitmapImage.EndInit();
        bitmapImage.Freeze();
        return bitmapImage;
    }

    /// <summary>
    /// Indented output differs from the compact text that GenerateQrCode encodes.
    /// </summary>
    public static string GetPairingJson(PairingPayload payload)
    {
        return JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        });
    }
}
