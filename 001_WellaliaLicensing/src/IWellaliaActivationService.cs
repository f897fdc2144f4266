namespace Wellalia.Licensing;

/// <summary>
/// What the activation windows need. Every result that installs something is valid only when the
/// licence it installed verified.
/// </summary>
public interface IWellaliaActivationService
{
    string MachineCode { get; }

    /// <summary>
    /// False or an exception both mean the activation server cannot be reached.
    /// </summary>
    Task<bool> IsOnlineActivationAvailableAsync(CancellationToken cancellationToken = default);

    Task<WellaliaTrialAccountResponse> RequestTrialAccountAsync(
        string fullName,
        string email,
        string password,
        string phone,
        string country,
        string language,
        CancellationToken cancellationToken = default);

    Task<WellaliaLicenseValidationResult> ActivateOnlineAsync(string licenseKey, CancellationToken cancellationToken = default);

    Task<WellaliaLicenseValidationResult> InstallActivationKeyAsync(string activationKey, CancellationToken cancellationToken = default);

    Task<WellaliaLicenseValidationResult> InstallLicenseFileAsync(string path, CancellationToken cancellationToken = default);
}
