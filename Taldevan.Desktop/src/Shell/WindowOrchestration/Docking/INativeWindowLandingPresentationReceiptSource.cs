namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Source of the native window's landing presentation receipts.
/// </summary>
internal interface INativeWindowLandingPresentationReceiptSource
{
    event Action<NativeWindowLandingPresentationReceipt>? ReceiptReported;

    bool RequestReceipt(NativeWindowLandingPresentationRequest request);

    void CancelReceipt(NativeWindowLandingPresentationRequest request);
}
