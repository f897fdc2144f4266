namespace PribeVo.App.Services.Ocr;

/// <summary>
/// Local OCR as the windows and the capture flow use it: an availability check, then one image
/// read. Nothing behind it leaves the device.
/// </summary>
public interface ILocalOcrService
{
    LocalOcrAvailability GetAvailability();

    Task<LocalOcrReadResult> ReadAsync(string filePath, CancellationToken cancellationToken = default);
}

/// <summary>The pass that produced one entry of <see cref="LocalOcrReadResult.Passes"/>.</summary>
public enum LocalOcrPassKind
{
    Primary,
    PhotographedPaper,
    VisualZone,
    ArabicPaper,
    CivilAdministrativeRegion,
    CivilIdentityRegion,
    MachineReadableZone,
    MachineReadableCode,
    CloudRecovery,
}

/// <summary>
/// Outcome of a local read. Only Success carries text; every other status explains why the
/// image was not read.
/// </summary>
public enum LocalOcrReadStatus
{
    Success,
    Unavailable,
    FileNotFound,
    UnsupportedFormat,
    FileTooLarge,
    InvalidImage,
    Failed,
}
