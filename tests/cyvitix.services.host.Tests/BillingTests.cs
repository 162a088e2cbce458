namespace cyvitix.services.host.Tests;

[Collection(nameof(AppCollection))]
public class BillingTests
{
    private readonly AppFactory _app;

    public BillingTests(AppFactory app)
    {
        _app = app;
    }

    [Fact]
    public async Task CallDetailRecordsAreChargedPerStartedMinuteWithTheClientsMarkup()
    {
        var tenant = await _app.SeedTenantAsync();
        await _app.UpdateAsync<Client>(tenant.Client.Id, c => c.CostMarkupInDollar = 0.05m);
        var inRange = await _app.SeedCallAsync(tenant, c => { c.StartTime = new DateTime(2026, 3, 31, 10, 0, 0, DateTimeKind.Utc); c.DurationInSeconds = 61; });
        await _app.SeedCallAsync(tenant, c => c.StartTime = new DateTime(2026, 4, 10, 10, 0, 0, DateTimeKind.Utc));
        var client = await _app.ClientAsync(tenant.Code);

        var response = await client.GetAsync("/api/v1/billing/cdr?from=2026-03-01&to=2026-03-31");
        Assert.Equal($"{tenant.Client.Name}-CDR-01032026-31032026.csv", response.Content.Headers.ContentDisposition!.FileName);
        var rows = (await response.Content.ReadAsStringAsync()).Trim().Split('\n');
        Assert.Equal(2, rows.Length);
        Assert.StartsWith(inRange.Id, rows[1]);
        Assert.EndsWith(",61,0.14", rows[1].Trim());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/v1/billing/cdr?from=2026-03-31&to=2026-03-01")).StatusCode);
    }

    [Fact]
    public async Task ServiceDetailRecordsComeFromTwilioUsageInTheRange()
    {
        var tenant = await _app.SeedTenantAsync();
        var description = "Voice minutes " + tenant.Code;
        await AppFactory.PostToStandInAsync("twilio-usage-records", new
        {
            category = "calls", description, usage = "120", usage_unit = "minutes", price = "1.50", price_unit = "usd", start_date = "2025-05-01", end_date = "2025-05-31"
        });
        var client = await _app.ClientAsync(tenant.Code);

        var inRange = await client.GetStringAsync("/api/v1/billing/sdr?from=2025-05-01&to=2025-05-31");
        Assert.Contains($"calls,{description},120,minutes", inRange);
        Assert.DoesNotContain(description, await client.GetStringAsync("/api/v1/billing/sdr?from=2025-07-01&to=2025-07-31"));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/v1/billing/sdr?from=2025-05-31&to=2025-05-01")).StatusCode);
    }

    [Fact]
    public async Task TenantAnalyticsCountsCallsByTypeAndStatus()
    {
        var tenant = await _app.SeedTenantAsync();
        await _app.SeedCallAsync(tenant, c => { c.CallType = CYVITIX.Service.Datastore.Postgres.Enums.CallType.Inbound; c.Status = "completed"; c.DurationInSeconds = 30; });
        await _app.SeedCallAsync(tenant, c => { c.CallType = CYVITIX.Service.Datastore.Postgres.Enums.CallType.Outbound; c.Status = "completed"; c.DurationInSeconds = 90; });
        var client = _app.CreateClient();

        var analytics = (await AppFactory.JsonAsync(await client.GetAsync($"/api/v1/twilio/call/tenant-analytics?tenantCode={tenant.Code}")))["data"]!;
        Assert.Equal((2, 1, 2, 60d), (analytics["totalCalls"]!.GetValue<int>(), analytics["callsByType"]!["inbound"]!.GetValue<int>(),
            analytics["callsByStatus"]!["completed"]!.GetValue<int>(), analytics["averageDurationInSeconds"]!.GetValue<double>()));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/v1/twilio/call/tenant-analytics?tenantCode={tenant.Code}&fromDate=2026-12-20&toDate=2026-12-01")).StatusCode);
    }
}
