using System.Diagnostics;
using System.Security.Cryptography;
using PribeVo.App.Services;
using Wellalia.Licensing;

namespace PribeVo.Tests.Licensing;

/// <summary>
/// Starts the licence-server stand-in (stubs/licence-server, built with the tests) on a free
/// loopback port, and stops it at the end.
/// </summary>
public sealed class LicenceServerFixture : IDisposable
{
    public const string BannedKey = "PRIBEVO-BANNED-0001";
    public const string TestLicenceRootKeyId = "test-licence-root";
    private readonly Process _server;
    private readonly List<string> _folders = [];

    public LicenceServerFixture()
    {
        Downloads = NewFolder();
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "PribeVo.sln")))
        {
            root = root.Parent ?? throw new InvalidOperationException("PribeVo.sln not found above the test output.");
        }

        var server = Path.Combine(root.FullName, "stubs", "licence-server", "bin", output.Parent!.Name, output.Name, "LicenceServer.dll");
        _server = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { server, "--port", "0", "--bannedKeys", BannedKey, "--downloads", Downloads },
            RedirectStandardOutput = true,
            UseShellExecute = false
        })!;
        string? line;
        while ((line = _server.StandardOutput.ReadLine()) is not null && !line.StartsWith("Listening on ", StringComparison.Ordinal))
        {
        }

        Endpoint = new Uri((line ?? throw new InvalidOperationException("The licence-server stand-in did not start."))
            ["Listening on ".Length..].Split(' ')[0] + "/");
    }

    public Uri Endpoint { get; }

    public string Downloads { get; }

    /// <summary>
    /// The service as the App builds it: its product, its trust roots, the stand-in's endpoint
    /// (or the one given). A test licence root, when given, takes the place of the licence trust
    /// root, so the test can sign licences.
    /// </summary>
    public WellaliaLocalLicenseService CreateService(Uri? endpoint = null, RSA? testLicenceRoot = null) => new(new WellaliaLicenseServiceOptions
    {
        ProductCode = "PRIBEVO",
        ProductName = "PribeVo",
        AppVersion = "1.2.0",
        Endpoint = endpoint ?? Endpoint,
        LicenseKeyId = testLicenceRoot is null ? PribeVoTrustRoots.GetLicenseSigningKeyId() : TestLicenceRootKeyId,
        LicensePublicKeyPem = testLicenceRoot?.ExportSubjectPublicKeyInfoPem() ?? PribeVoTrustRoots.GetLicensePublicKeyPem(),
        ReleaseKeyId = PribeVoTrustRoots.GetReleaseSigningKeyId(),
        ReleasePublicKeyPem = PribeVoTrustRoots.GetReleasePublicKeyPem(),
        DataDirectory = NewFolder()
    });

    public string NewFolder()
    {
        var folder = Directory.CreateTempSubdirectory("pribevo-licensing-").FullName;
        lock (_folders) _folders.Add(folder);
        return folder;
    }

    public void Dispose()
    {
        _server.Kill(entireProcessTree: true);
        _server.WaitForExit();
        _server.Dispose();
        foreach (var folder in _folders) Directory.Delete(folder, recursive: true);
    }
}
