/*
 * Runs the program's start sequence with a temporary data folder and a licence server fixture.
 * FirstLaunchTests sets XDG_DATA_HOME to a fresh temporary folder. It then follows the start
 * order: create the schema, complete the first-launch setup once, initialize, and sign in. Its
 * Dispose restores the process cultures and removes the folder. StartGateTests checks two gates.
 * The update gate is tested with an unreachable endpoint and with the reachable server, both
 * sharing one checkpoint store. The licence gate is tested with a key the server rejects and with
 * locally signed expired licences.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using PribeVo.App.Services;
using PribeVo.Core.Licensing;
using PribeVo.Data;
using PribeVo.Tests.Data;
using PribeVo.Tests.Licensing;
using Wellalia.Licensing;

namespace PribeVo.Tests.App;

/// <summary>
/// First launch on a new database, as the start runs it: schema, setup, then the seal.
/// </summary>
[Collection("Data")]
public sealed class FirstLaunchTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pribevo-first-launch-").FullName;
    /// <summary>
    /// The cultures are captured at construction, before the language choice in a test can change
    /// them.
    /// </summary>
    private readonly (CultureInfo, CultureInfo, CultureInfo?, CultureInfo?) _cultures = (CultureInfo.CurrentCulture,
        CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture);

    /// <summary>
    /// Environment variables are process-wide, so this only holds because the "Data" collection
    /// runs its tests one after another.
    /// </summary>
    public FirstLaunchTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);

    /// <summary>The language choice sets the process cultures; they are put back.</summary>
    public void Dispose()
    {
        (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentCulture,
            CultureInfo.DefaultThreadCurrentUICulture) = _cultures;
        // Pooled connections can keep the database file open, which would make the recursive
        // delete below fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Only some fields are filled. The director shown later comes from the administrator's name
    /// passed to setup, not from this input.
    /// </summary>
    private static FirstLaunchSchoolInfoInput School => new(
        "Auto-école Horizon", "مدرسة الأفق", "", "", "12 rue Didouche", "Bab Ezzouar, Alger", "", "0555 12 34 56", "",
        "contact@horizon.dz", "", "", "");

    [Fact]
    public async Task FirstLaunch_SavesTheSchool_AndTheFirstAdministratorSignsInOnceSealed()
    {
        // The same licence state goes to the context factory here and to AuthService below, so
        // both see one access mode.
        var licenseState = new LicenseAccessState();
        var factory = new AppDbContextFactory(licenseState, new UserAccessState());
        var language = new AppLanguageService();
        var setup = new FirstLaunchSetupService(factory, language);
        await AppDatabaseInitializer.CreateSchemaAsync(factory);
        // A freshly created schema with no school and no administrator must still require setup.
        Assert.True(await setup.IsRequiredAsync());

        await setup.CompleteAsync(School, "Karim Benali", "karim", "Horizon-2024", "ar");
        // Once setup has completed, a second completion is refused, even with a padded copy of the
        // same user name and other details.
        await Assert.ThrowsAsync<InvalidOperationException>(() => setup.CompleteAsync(School, "Other", " karim ", "Another-2024", "fr"));
        Assert.False(await setup.IsRequiredAsync());
        // InitializeAsync runs only after setup, matching the order the start uses.
        await AppDatabaseInitializer.InitializeAsync(factory);

        var school = WhatsAppMessageTemplateSettings.LoadSchoolInfo();
        Assert.Equal(("Auto-école Horizon", "Bab Ezzouar, Alger", "Karim Benali"), (school.Name, school.AddressLine2, school.Director));
        // A new service instance reads the persisted choice, which shows that "ar" was stored and
        // not just held in memory.
        Assert.Equal("ar", new AppLanguageService().CurrentCulture);
        var signIn = await new AuthService(factory, licenseState).SignInAsync("karim", "Horizon-2024");
        Assert.True(signIn.Succeeded);
        Assert.Equal(PribeVo.Core.Models.Role.Admin, signIn.User!.Role);
    }
}

/// <summary>
/// The start's update and licence gates against the licence-server stand-in.
/// </summary>
[Collection(nameof(LicenceServerFixture))]
public sealed class StartGateTests(LicenceServerFixture server) : IClassFixture<LicenceServerFixture>
{
    /// <summary>
    /// Web defaults use camelCase names, which the licence payload and envelope written below rely
    /// on.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [Fact]
    public async Task UpdateGate_BlocksUntilTheServerHasAnsweredOnce_ThenAllowsOfflineWithinTheGracePeriod()
    {
        // Binding to port 0 gets a free port from the operating system. Stopping the listener
        // right away leaves that port closed, so connections are refused at once instead of timing
        // out.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var offline = server.CreateService(new Uri($"http://127.0.0.1:{closedPort}/"));
        var store = new RequiredUpdateGateCheckpointStore(Path.Combine(server.NewFolder(), "required-update-check.json"));
        var now = DateTimeOffset.UtcNow;

        // There is no checkpoint yet and the server cannot be reached, so the gate must block.
        Assert.Equal(RequiredUpdateOfflineDecision.BlockUntilAuthorityIsReachable,
            (await StartupGates.CheckRequiredUpdateAsync(offline, store, now)).Decision);
        // A successful answer from the reachable server writes a checkpoint into the same store.
        Assert.Equal(RequiredUpdateOfflineDecision.AllowWithinGracePeriod,
            (await StartupGates.CheckRequiredUpdateAsync(server.CreateService(), store, now)).Decision);
        // Forty-eight hours later the server is unreachable again, but the stored checkpoint keeps
        // the start allowed. The grace period must therefore cover at least that span.
        Assert.Equal(RequiredUpdateOfflineDecision.AllowWithinGracePeriod,
            (await StartupGates.CheckRequiredUpdateAsync(offline, store, now.AddHours(48))).Decision);
    }

    [Fact]
    public async Task LicenceGate_WithoutAnAcceptedLicence_AsksForActivation_AndLeavesTheProgramReadOnly()
    {
        var license = server.CreateService();
        Assert.False((await license.ActivateOnlineAsync("PRIBEVO-UNKNOWN-0005")).IsValid);
        var state = new LicenseAccessState();

        // The gate returns false when activation is needed, and it still sets the state to
        // read-only.
        Assert.False(await StartupGates.ApplyLicenseAsync(license, state, new AppLanguageService(Path.Combine(server.NewFolder(), "language.txt"))));
        Assert.True(state.IsReadOnly);
    }

    /// <summary>
    /// An expired licence signed for this machine goes on read-only; signed for another machine,
    /// its expiry does not count, and activation is required.
    /// </summary>
    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public async Task LicenceGate_GoesOnReadOnlyOnlyWhenTheLicenceFailedBecauseItExpired(bool thisMachine, bool goesOn)
    {
        // A new 3072-bit root key is created for each run and handed to the service as its test
        // licence root, so the signature below verifies.
        using var root = RSA.Create(3072);
        var license = server.CreateService(testLicenceRoot: root);
        // The licence was issued 40 days ago and expired yesterday. Only the machine code differs
        // between the two cases.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new WellaliaLicensePayload(
            "LIC-1", "PRIBEVO", "PRIBEVO-TEST-0001", thisMachine ? license.MachineCode : "0000-0000-0000-0000-0000",
            "Auto-école Test", "test@example.org", "Annual", DateTime.UtcNow.AddDays(-40), DateTime.UtcNow.AddDays(-1)), Json);
        // The payload and its RSA-PSS SHA-256 signature are both stored as Base64 in the signed
        // envelope.
        var file = new WellaliaSignedLicenseFile(LicenceServerFixture.TestLicenceRootKeyId, Convert.ToBase64String(payload),
            Convert.ToBase64String(root.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
        await File.WriteAllTextAsync(license.LicensePath, JsonSerializer.Serialize(new { activationKey = "PRIBEVO-TEST-0001", licenseFile = file }, Json));
        var state = new LicenseAccessState();

        // In both cases the program ends up read-only. Only the return value tells a licence that
        // merely expired apart from one that needs activation.
        Assert.Equal(goesOn, await StartupGates.ApplyLicenseAsync(license, state, new AppLanguageService(Path.Combine(server.NewFolder(), "language.txt"))));
        Assert.True(state.IsReadOnly);
    }
}
