using Microsoft.JSInterop;
using QRCoder;

namespace Buzz.SharedUI.Services;

public sealed class QrCoderPairingQrCodeService : IPairingQrCodeService
{
    public string CreateSvg(string payload)
    {
        using var generator = new QRCodeGenerator();
        // ECC level Q lets a scan recover from roughly a quarter of the code being damaged or
        // obscured.
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        var svg = new SvgQRCode(data);
        // Five pixels per module, dark on white; width and height attributes give the SVG a fixed
        // rendered size.
        return svg.GetGraphic(5, "#111820", "#ffffff", sizingMode: SvgQRCode.SizingMode.WidthHeightAttribute);
    }
}

public sealed class BrowserPairingQrScanner(IJSRuntime js) : IPairingQrScanner
{
    public async Task<string?> ScanAsync(CancellationToken cancellationToken)
    {
        // Missing JavaScript, unsupported QR detection, or no QR content all
        // return null so the caller can continue with the manual-payload fallback.
        try
        {
            return await js.InvokeAsync<string?>("buzzPairing.scanQrFromFile", cancellationToken);
        }
        catch (JSException)
        {
            // JavaScript errors and interop being unavailable both turn into null, the same result
            // as finding no code.
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
