/*
 * Drives the licence service as the App builds it against the licence server started by
 * LicenceServerFixture, and checks the refusals: online activation, licence files whose signature
 * cannot verify, status refresh, device sessions, update checks and downloads. It also checks that
 * the machine code is stable and that the cloud backup cipher round-trips. Tests that need an
 * installed licence write it straight into the service's LicensePath through InstallByHand, with a
 * payload from LicenceFile. The shared collection keeps these tests apart from the factory test,
 * which changes the endpoint setting for the whole process. Each CreateService call gets a fresh
 * data folder, which the fixture deletes at the end.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PribeVo.App.Services;
using Wellalia.Licensing;

namespace PribeVo.Tests.Licensing;

[Collection(nameof(LicenceServerFixture))]
public sealed class WellaliaLocalLicenseServiceTests(LicenceServerFixture server) : IClassFixture<LicenceServerFixture>
{
    /// <summary>
    /// Web defaults write camelCase property names and are used both for the licence payload and
    /// for the installed file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [Theory]
    [InlineData("PRIBEVO-UNKNOWN-0001", "This licence key was not found.", WellaliaOnlineLicenseFailureReason.NotFound)]
    [InlineData(LicenceServerFixture.BannedKey, "This licence has been banned.", WellaliaOnlineLicenseFailureReason.Banned)]
    public async Task OnlineActivation_IsRefusedWithTheServersMessageAndReason(string key, string message, WellaliaOnlineLicenseFailureReason reason)
    {
        var service = server.CreateService();

        // The key goes to the server, which answers with the refusal message and reason asserted
        // below.
        var result = await service.ActivateOnlineAsync(key);

        Assert.False(result.IsValid);
        Assert.Equal(message, result.Message);
        Assert.Equal(reason, result.FailureReason);
        // A refused activation leaves no key installed, so the read returns an empty string.
        Assert.Equal(string.Empty, await service.ReadInstalledActivationKeyAsync());
    }

    /// <summary>
    /// No licence can be signed here, so every case carries a signature that does not verify; the
    /// signature check comes first, and a refused licence hands back no content. With no content,
    /// the App goes read-only and asks for activation (ShellViewModel.RefreshLicenseCoreAsync).
    /// </summary>
    [Theory]
    [InlineData(false, true, 30)]   // unsigned
    [InlineData(true, true, 30)]    // tampered: the signature is not the payload's
    [InlineData(true, false, 30)]   // for another machine
    [InlineData(true, true, -1)]    // expired
    public async Task LicenceFile_ThatDoesNotVerify_IsRefusedInstalledOrNot(bool signed, bool thisMachine, int expiresInDays)
    {
        var service = server.CreateService();
        // The other-machine case uses a fixed code different from this machine's code.
        var file = LicenceFile(thisMachine ? service.MachineCode : "0000-0000-0000-0000-0000", expiresInDays, signed);
        var path = Path.Combine(server.NewFolder(), "licence.fiklic");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(file, Json));

        // Each case is checked both ways: installing the file from disk, and validating a licence
        // already placed in the installed file.
        var installed = await service.InstallLicenseFileAsync(path);
        await InstallByHand(service, "PRIBEVO-TEST-0001", file);
        var current = await service.ValidateCurrentLicenseAsync();

        foreach (var result in new[] { installed, current })
        {
            Assert.False(result.IsValid);
            Assert.Equal("LicenseInvalid", result.Message);
            Assert.Null(result.License);
        }
    }

    [Theory]
    [InlineData("PRIBEVO-UNKNOWN-0002", WellaliaOnlineLicenseFailureReason.NotFound, true)]
    [InlineData(LicenceServerFixture.BannedKey, WellaliaOnlineLicenseFailureReason.Banned, false)]
    public async Task StatusRefresh_IsRefused_AndABannedLicenceIsRemoved(string key, WellaliaOnlineLicenseFailureReason reason, bool kept)
    {
        var service = server.CreateService();
        // The licence has a random signature, so only the server's answer for the key decides the
        // refresh.
        await InstallByHand(service, key, LicenceFile(service.MachineCode, 30, signed: true));

        var result = await service.RefreshCurrentLicenseStatusAsync();

        Assert.False(result.IsValid);
        Assert.Equal(reason, result.FailureReason);
        // A NotFound answer keeps the installed key; a Banned answer removes it, leaving an empty
        // string.
        Assert.Equal(kept ? key : string.Empty, await service.ReadInstalledActivationKeyAsync());
    }

    [Fact]
    public async Task DeviceSession_IsRefused_AndNoCredentialIsStored()
    {
        var service = server.CreateService();
        await InstallByHand(service, "PRIBEVO-UNKNOWN-0003", LicenceFile(service.MachineCode, 30, signed: true));

        // Neither a plain request nor a forced registration yields a token for an unknown key.
        Assert.Null(await service.GetDeviceSessionTokenAsync(forceRegistration: false));
        Assert.Null(await service.GetDeviceSessionTokenAsync(forceRegistration: true));
        // Nothing is stored after the refusals.
        Assert.False(await service.HasStoredDeviceCredentialAsync());
    }

    [Fact]
    public async Task UpdateCheck_FindsNoRelease()
    {
        var result = await server.CreateService().CheckForUpdateAsync("Stable");

        // The server answered, so it counts as reachable, but it offers no release on the Stable
        // channel.
        Assert.True(result.IsAuthorityReachable);
        Assert.False(result.UpdateAvailable);
        Assert.Null(result.Release);
    }

    [Fact]
    public async Task DownloadedRelease_WhoseSignatureDoesNotVerify_IsRejectedAndDeleted()
    {
        var installer = RandomNumberGenerator.GetBytes(200_000);
        await File.WriteAllBytesAsync(Path.Combine(server.Downloads, "PribeVo-9.9.9-Setup.exe"), installer);
        // The manifest's size and SHA-256 match the file served from Downloads; only the
        // signature, random bytes, is wrong, so only the signature check can reject it.
        var release = new WellaliaReleaseManifest(
            "9.9.9", "PribeVo-9.9.9-Setup.exe", installer.Length, "/downloads/PribeVo-9.9.9-Setup.exe",
            Convert.ToHexString(SHA256.HashData(installer)), Convert.ToBase64String(RandomNumberGenerator.GetBytes(384)),
            PribeVoTrustRoots.GetReleaseSigningKeyId(), IsMandatory: true);
        var destination = Path.Combine(server.NewFolder(), "PribeVo-9.9.9-Setup.exe");

        var result = await server.CreateService().DownloadUpdateAsync(
            release, destination, publicKeyPem: PribeVoTrustRoots.GetReleasePublicKeyPem());

        Assert.False(result.IsDownloaded);
        Assert.Null(result.FilePath);
        // The destination folder is new, so an empty folder shows the rejected download was
        // deleted.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(destination)!));
    }

    [Fact]
    public void MachineCode_IsStableForThisMachine()
    {
        var first = server.CreateService().MachineCode;

        Assert.Equal(first, server.CreateService().MachineCode);
        // Five groups of four upper-case hex digits joined by hyphens.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){4}$", first);
    }

    [Fact]
    public async Task CloudBackupFile_DecryptsToTheSame_AndAChangedByteIsRejected()
    {
        var folder = server.NewFolder();
        var key = RandomNumberGenerator.GetBytes(32);
        var plain = RandomNumberGenerator.GetBytes(2_500_000);
        string Path_(string name) => Path.Combine(folder, name);
        await File.WriteAllBytesAsync(Path_("plain"), plain);

        await WellaliaCloudBackupCrypto.EncryptFileAsync(Path_("plain"), Path_("sealed"), key);
        await WellaliaCloudBackupCrypto.DecryptFileAsync(Path_("sealed"), Path_("opened"), key);
        // The encrypt-then-decrypt round trip must give back every byte.
        Assert.Equal(plain, await File.ReadAllBytesAsync(Path_("opened")));

        var sealedBytes = await File.ReadAllBytesAsync(Path_("sealed"));
        // Flips the lowest bit of the byte 100 positions from the end of the sealed file.
        sealedBytes[^100] ^= 1;
        await File.WriteAllBytesAsync(Path_("sealed"), sealedBytes);
        // ThrowsAnyAsync also accepts subclasses of CryptographicException; the failed decryption
        // must leave no opened file behind.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => WellaliaCloudBackupCrypto.DecryptFileAsync(Path_("sealed"), Path_("opened"), key));
        Assert.False(File.Exists(Path_("opened")));
    }

    /// <summary>
    /// A licence file whose signature is random bytes (or empty): nothing here can sign one.
    /// </summary>
    private static WellaliaSignedLicenseFile LicenceFile(string machineCode, int expiresInDays, bool signed)
    {
        var payload = new WellaliaLicensePayload(
            "LIC-1", "PRIBEVO", "PRIBEVO-TEST-0001", machineCode, "Auto-école Test", "test@example.org", "Annual",
            DateTime.UtcNow.AddDays(-10), DateTime.UtcNow.AddDays(expiresInDays));
        // The payload is the base64 of its JSON; the key id is the real licence signing key's, so
        // only the signature fails.
        return new WellaliaSignedLicenseFile(
            PribeVoTrustRoots.GetLicenseSigningKeyId(),
            Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(payload, Json)),
            signed ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(384)) : string.Empty);
    }

    /// <summary>
    /// Puts a licence in the installed file as if it had been installed earlier.
    /// </summary>
    private static Task InstallByHand(WellaliaLocalLicenseService service, string key, WellaliaSignedLicenseFile file) =>
        File.WriteAllTextAsync(service.LicensePath, JsonSerializer.Serialize(new { activationKey = key, licenseFile = file }, Json));
}
