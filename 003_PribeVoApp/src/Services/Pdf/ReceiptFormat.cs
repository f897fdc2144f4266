namespace PribeVo.App.Services.Pdf;

/// <summary>
/// Paper layout of a payment receipt: the 80 mm slip for receipt printers, or a full A4 page.
/// </summary>
public enum ReceiptFormat
{
    Compact,
    A4
}
