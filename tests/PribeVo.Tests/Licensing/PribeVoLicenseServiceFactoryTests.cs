using PribeVo.App.Services;
using Wellalia.Licensing;

namespace PribeVo.Tests.Licensing;

/// <summary>
/// Sets the endpoint setting for the whole process, so it shares a collection with the other
/// licence-server tests and never runs beside them.
/// </summary>
[Collection(nameof(LicenceServerFixture))]
public sealed class PribeVoLicenseServiceFactoryTests(LicenceServerFixture server) : IClassFixture<LicenceServerFixture>
{
    [Fact]
    public async Task TheAppsService_ReachesTheServerTheSettingNames_AndIsRefused()
    {
        var previous = Environment.GetEnvironmentVariable(WellaliaLocalLicenseService.EndpointSettingName);
        Environment.SetEnvironmentVariable(WellaliaLocalLicenseService.EndpointSettingName, server.Endpoint.ToString());
        try
        {
            Assert.Equal(server.Endpoint, PribeVoLicenseServiceFactory.ProductionActivationEndpoint);

            var result = await PribeVoLicenseServiceFactory.Create().ActivateOnlineAsync("PRIBEVO-UNKNOWN-0004");

            Assert.False(result.IsValid);
            Assert.Equal(WellaliaOnlineLicenseFailureReason.NotFound, result.FailureReason);
        }
        finally
        {
            Environment.SetEnvironmentVariable(WellaliaLocalLicenseService.EndpointSettingName, previous);
        }
    }
}
