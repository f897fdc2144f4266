using System.Reflection;
using Wellalia.Licensing;

namespace PribeVo.App.Services;

/// <summary>
/// Builds the App's licence service from the compiled-in trust roots. Every App service that talks
/// to the licence server takes its base address from ProductionActivationEndpoint, so the
/// WELLALIA_LICENSE_ENDPOINT setting moves them all together.
/// </summary>
public static class PribeVoLicenseServiceFactory
{
    private static readonly Uri ProductEndpoint = new("https://wellalia.com/");

    /// <summary>
    /// The product's server, unless the WELLALIA_LICENSE_ENDPOINT setting names another one.
    /// </summary>
    public static Uri ProductionActivationEndpoint => WellaliaLocalLicenseService.ResolveEndpoint(ProductEndpoint);

    /// <summary>
    /// Read through the trust-root getter, so an unprovisioned build stops here.
    /// </summary>
    public static string ReleasePublicKeyPem => PribeVoTrustRoots.GetReleasePublicKeyPem();

    /// <summary>
    /// The installed licence and device credential live in %LOCALAPPDATA%\PribeVo, beside the
    /// database. The version is the one cloud backups record.
    /// </summary>
    public static WellaliaLocalLicenseService Create() => new(new WellaliaLicenseServiceOptions
    {
        ProductCode = "PRIBEVO",
        ProductName = "PribeVo",
        AppVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.2.0",
        Endpoint = ProductionActivationEndpoint,
        LicenseKeyId = PribeVoTrustRoots.GetLicenseSigningKeyId(),
        LicensePublicKeyPem = PribeVoTrustRoots.GetLicensePublicKeyPem(),
        ReleaseKeyId = PribeVoTrustRoots.GetReleaseSigningKeyId(),
        ReleasePublicKeyPem = ReleasePublicKeyPem,
        DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo")
    });
}
