/*
 * Reads the config once, at construction, and exposes the desktop id, host and port along with a
 * QR code image built from a pairing payload of that same config. Nothing reloads it later, so the
 * values reflect the config as it was when the view model was created.
 */
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DrareTro.Core.Models;
using DrareTro.Core.Services;
using DrareTro.Desktop.Services;

namespace DrareTro.Desktop.ViewModels;

public partial class PairingViewModel : ObservableObject
{
    private readonly IConfigService _configService;

    [ObservableProperty]
    private BitmapImage? _qrCodeImage;

    [ObservableProperty]
    private string _desktopId = string.Empty;

    [ObservableProperty]
    private string _host = string.Empty;

    [ObservableProperty]
    private int _port;

    public PairingViewModel(IConfigService configService)
    {
        _configService = configService;
        LoadPairingInfo();
    }

    private void LoadPairingInfo()
    {
        var config = _configService.LoadConfig();
        DesktopId = config.DesktopId;
        Host = config.Host;
        Port = config.Port;

        var payload = PairingPayload.FromConfig(config);
        // The QR image is built from the same config snapshot as the text properties above, so
        // both always show matching values.
        QrCodeImage = QrCodeGenerator.GenerateQrCode(payload, 8);
    }
}
