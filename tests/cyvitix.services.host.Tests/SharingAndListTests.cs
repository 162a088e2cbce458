/*
 * Tests call sharing by hash and call list management. A share created by Ann returns a password
 * hash and is read by hash either signed in or anonymously with the password. Repeated wrong
 * passwords block further attempts, and an expired share is refused. Call lists are checked for
 * creator scoping, showAll, search with paging, rename, adding or replacing contacts, and delete.
 */
namespace cyvitix.services.host.Tests;

[Collection(nameof(AppCollection))]
public class SharingAndListTests
{
    private readonly AppFactory _app;

    public SharingAndListTests(AppFactory app)
    {
        _app = app;
    }

    [Fact]
    public async Task SharedCallIsReadByHashWithPasswordUntilTooManyFailures()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant);
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);
        var share = await AppFactory.JsonAsync(await client.PostAsJsonAsync("/api/v1/call/share",
            new { callRecordId = call.Id, expiryDate = DateTime.UtcNow.AddDays(1), password = "s3cret", isPublic = true, name = "Demo" }));
        var hash = share["data"]!["hash"]!.ToString();
        // The returned passwordHash must differ from the plain password.
        Assert.NotEqual("s3cret", share["data"]!["passwordHash"]!.ToString());

        var signedIn = await AppFactory.JsonAsync(await client.PostAsJsonAsync($"/api/v1/call/share/{hash}", new { }));
        Assert.Equal(call.Id, signedIn["data"]!["id"]!.ToString());
        var anonymous = _app.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await anonymous.PostAsJsonAsync($"/api/v1/call/share/public/{hash}", new { password = "s3cret" })).StatusCode);
        // Each of three wrong passwords gives Unauthorized. The fourth attempt, with the correct
        // password, gives TooManyRequests, so the block holds even for the right password.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync($"/api/v1/call/share/public/{hash}", new { password = "wrong" })).StatusCode);
        }

        Assert.Equal(HttpStatusCode.TooManyRequests, (await anonymous.PostAsJsonAsync($"/api/v1/call/share/public/{hash}", new { password = "s3cret" })).StatusCode);
        // An unknown hash on the public route gives BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.PostAsJsonAsync("/api/v1/call/share/public/unknown", new { password = "x" })).StatusCode);
    }

    [Fact]
    public async Task ExpiredShareIsRejected()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant);
        // Seeded directly with an expiry one minute in the past. The hash embeds the tenant code
        // so it cannot collide with other tests.
        var share = await _app.SeedAsync(new CallShare { TenantCode = tenant.Code, Hash = "h" + tenant.Code, CallRecordId = call.Id, ExpiryDate = DateTime.UtcNow.AddMinutes(-1) });
        var client = await _app.ClientAsync(tenant.Code);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/v1/call/share/{share.Hash}", new { })).StatusCode);
    }

    [Fact]
    public async Task CallListsAreCreatedSearchedUpdatedAndDeleted()
    {
        var tenant = await _app.SeedTenantAsync();
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);
        var created = await AppFactory.JsonAsync(await client.PostAsJsonAsync("/api/v1/calllist", new { name = "Leeds leads", contactIds = new[] { "c1" } }));
        var id = created["data"]!["id"]!.ToString();
        await client.PostAsJsonAsync("/api/v1/calllist", new { name = "Bradford leads" });
        // Bob's list is seeded directly, so Ann created two lists and Bob created one.
        await _app.SeedAsync(new CallList { TenantCode = tenant.Code, Name = "Bob's leads", CreatorId = tenant.Bob.Id });

        // By default only Ann's own two lists come back, while showAll returns all three.
        var mine = await AppFactory.JsonAsync(await client.GetAsync("/api/v1/calllist"));
        Assert.Equal(2, mine["data"]!.AsArray().Count);
        var all = await AppFactory.JsonAsync(await client.GetAsync("/api/v1/calllist?showAll=true"));
        Assert.Equal(3, all["data"]!.AsArray().Count);
        // The uppercase query must match the lowercase names. With name order, pageSize 2 and
        // pageOffset 1, "Leeds leads" must head the page, which fixes together how search scope
        // and offset are read.
        var page = await AppFactory.JsonAsync(await client.GetAsync("/api/v1/calllist/search?query=LEADS&orderBy=name&order=asc&pageSize=2&pageOffset=1"));
        Assert.Equal("Leeds leads", page["data"]![0]!["name"]!.ToString());

        await client.PutAsJsonAsync($"/api/v1/calllist/{id}", new { name = "Leeds hot leads" });
        // Without replace, contacts are appended, so c1 is followed by c2.
        await client.PutAsJsonAsync($"/api/v1/calllist/{id}/contacts", new { contactIds = new[] { "c2" } });
        var added = (await _app.FindAsync<CallList>(id))!;
        Assert.Equal("Leeds hot leads", added.Name);
        Assert.Equal(new[] { "c1", "c2" }, added.ContactIds);
        // With replace set to true, the list becomes just c3.
        await client.PutAsJsonAsync($"/api/v1/calllist/{id}/contacts", new { contactIds = new[] { "c3" }, replace = true });
        Assert.Equal(new[] { "c3" }, (await client.GetFromJsonAsync<JsonObject>($"/api/v1/calllist/{id}"))!["data"]!["contactIds"]!.AsArray().Select(c => c!.ToString()));

        // After deletion by ids, reading the list gives NotFound, and so does an update to an
        // unknown id.
        await client.DeleteAsync($"/api/v1/calllist?ids={id}");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/v1/calllist/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/v1/calllist/unknown", new { name = "x" })).StatusCode);
    }
}
