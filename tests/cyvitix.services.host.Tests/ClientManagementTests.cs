/*
 * Drives client management over HTTP. Onboarding creates a client and its first user and refuses
 * the same body a second time. A multipart update sets the SIP endpoint, cost markup and logo, and
 * the logo's signed URL serves the uploaded bytes back. License replacement is validated, and the
 * entry read from IClientCacheService must already hold the updated values. A second test writes
 * an organisation id straight into the store and finds the client through the external lookup
 * route.
 */
using System.Net.Http.Headers;
using CYVITIX.Service.Datastore.Postgres.Services.Cache;

namespace cyvitix.services.host.Tests;

[Collection(nameof(AppCollection))]
public class ClientManagementTests
{
    private readonly AppFactory _app;

    public ClientManagementTests(AppFactory app)
    {
        _app = app;
    }

    [Fact]
    public async Task ClientIsOnboardedUpdatedWithLogoAndLicensedAndTheCacheFollows()
    {
        var code = AppFactory.NewTenant();
        var client = await _app.ClientAsync(code);
        var onboard = new
        {
            tenantCode = code, name = "Acme", voipDetails = new { subAccountId = "AC" + code, subAccountToken = "token", subAccountAppId = "AP" + code },
            crmDetails = new { crmType = "Salesforce" }, purchasedLicenses = new[] { new { name = "premium", quantity = 3 } }, email = "ann@acme.test", firstName = "Ann"
        };
        // The response holds both the new client and its user. Posting the identical body again is
        // refused with BadRequest.
        var onboarded = await AppFactory.JsonAsync(await client.PostAsJsonAsync("/api/v1/management/client", onboard));
        var id = onboarded["data"]!["client"]!["id"]!.ToString();
        Assert.Equal("ann@acme.test", onboarded["data"]!["user"]!["email"]!.ToString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/management/client", onboard)).StatusCode);
        Assert.Contains((await AppFactory.JsonAsync(await client.GetAsync("/api/v1/management/client")))["data"]!.AsArray(), c => c!["id"]!.ToString() == id);

        // Part names must match the endpoint's fields. The text "0.05" is later read from the
        // cache as the decimal 0.05m.
        var form = new MultipartFormDataContent { { new StringContent("acme.sip.test"), "SipEndpoint" }, { new StringContent("0.05"), "CostMarkupInDollar" } };
        var logo = new ByteArrayContent(new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        logo.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        // The logo part needs a file name. The stored logoUrl must end with "/logo.png".
        form.Add(logo, "ClientLogo", "logo.png");
        var updated = await AppFactory.JsonAsync(await client.PutAsync($"/api/v1/management/client/{id}", form));
        Assert.EndsWith("/logo.png", updated["data"]!["logoUrl"]!.ToString());

        var details = await AppFactory.JsonAsync(await client.GetAsync($"/api/v1/management/client/tenant/{code}"));
        // The signed URL is fetched with a separate HttpClient, and the same four bytes must come
        // back unchanged.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, await new HttpClient().GetByteArrayAsync(details["data"]!["logoSignedUrl"]!.ToString()));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/v1/management/client/tenant/unknown")).StatusCode);

        // Licenses are replaced rather than merged. After sending Standard with quantity 10, the
        // premium entry of 3 from onboarding is gone, so Single() finds one entry.
        await client.PutAsJsonAsync($"/api/v1/management/client/{id}/licenses", new { purchasedLicenses = new[] { new { name = "Standard", quantity = 10 } } });
        var licences = (await AppFactory.JsonAsync(await client.GetAsync($"/api/v1/management/client/tenant/{code}")))["data"]!["licenses"]!.AsArray();
        Assert.Equal(10, licences.Single()!["quantity"]!.GetValue<int>());
        // An entry named "gold" with no quantity is refused with BadRequest, and an unknown client
        // id gives NotFound even with an empty list.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"/api/v1/management/client/{id}/licenses", new { purchasedLicenses = new[] { new { name = "gold" } } })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/v1/management/client/unknown/licenses", new { purchasedLicenses = Array.Empty<object>() })).StatusCode);

        // A fresh DI scope resolves the cache service directly. The cached entry for this tenant
        // code must already reflect the multipart update.
        using var scope = _app.Services.CreateScope();
        var cached = await scope.ServiceProvider.GetRequiredService<IClientCacheService>().GetClientAsync(code);
        Assert.Equal(("acme.sip.test", 0.05m), (cached!.SipEndpoint!, cached.CostMarkupInDollar));
    }

    [Fact]
    public async Task ExternalLookupFindsTheClientByOrganisation()
    {
        var tenant = await _app.SeedTenantAsync();
        // The organisation id is written straight into the store, and the request below finds the
        // client by it.
        await _app.UpdateAsync<Client>(tenant.Client.Id, c => c.OrganisationId = "org-" + tenant.Code);
        var client = await _app.ClientAsync(tenant.Code);

        var found = await AppFactory.JsonAsync(await client.GetAsync($"/external/api/v1/client/org-{tenant.Code}"));
        Assert.Equal(tenant.Code, found["data"]!["client"]!["tenantCode"]!.ToString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/external/api/v1/client/org-unknown")).StatusCode);
    }
}
