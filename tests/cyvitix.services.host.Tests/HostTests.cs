/*
 * Checks the host's open endpoints and its tenant guard. Ping, the three health probes and the
 * swagger document are read with a plain client. The call list is then requested with no token,
 * with a tenant token, and with that token plus a mismatched X-TENANT-CODE header.
 */
namespace cyvitix.services.host.Tests;

[Collection(nameof(AppCollection))]
public class HostTests
{
    private readonly AppFactory _app;

    public HostTests(AppFactory app)
    {
        _app = app;
    }

    [Fact]
    public async Task ServiceIsUpHealthyAndDocumented()
    {
        var client = _app.CreateClient();
        Assert.Contains("version", await client.GetStringAsync("/api/ping"));
        foreach (var path in new[] { "/liveness", "/readiness", "/startup" })
        {
            Assert.Equal("Healthy", await client.GetStringAsync(path));
        }

        Assert.Contains("/api/v1/twilio/voice", await client.GetStringAsync("/swagger/v1/swagger.json"));
    }

    [Fact]
    public async Task AuthorizedEndpointsRejectMissingTokenAndForeignTenant()
    {
        var tenant = AppFactory.NewTenant();
        var anonymous = _app.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/v1/calllist")).StatusCode);

        var client = await _app.ClientAsync(tenant);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/v1/calllist")).StatusCode);
        // With this header set to a different tenant, the same authorised request changes from OK
        // to Unauthorized.
        client.DefaultRequestHeaders.Add("X-TENANT-CODE", "another-tenant");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v1/calllist")).StatusCode);
    }
}
