/*
 * Exercises the Twilio call-routing endpoints, which answer in TwiML, together with the team
 * queue. Tests seed a tenant whose team number routes to a team. They then hit the route, team,
 * IVR, meta, wait-music, dequeued and definition endpoints with an unauthenticated client and
 * check TwiML fragments or stored call state. The last test marks an agent available and checks
 * that the oldest queued call of their team is pulled. That call's update appears among messages
 * captured under "twilio-call-updates".
 */
namespace cyvitix.services.host.Tests;

[Collection(nameof(AppCollection))]
public class RoutingTests
{
    private readonly AppFactory _app;

    public RoutingTests(AppFactory app)
    {
        _app = app;
    }

    [Fact]
    public async Task TeamRouteDialsAvailableMembersAndQueuesWhenNoneAnswer()
    {
        var tenant = await _app.SeedTenantAsync();
        // The call's To is the team number, so routing resolves it to the seeded team.
        var call = await _app.SeedCallAsync(tenant, c => c.To = tenant.TeamNumber);
        var client = _app.CreateClient();
        // The first character of TeamNumber is replaced by %2B, the encoded plus, because a bare
        // plus in a query string reads as a space.
        var route = $"/api/v1/twilio/call/route?tenantCode={tenant.Code}&callSid={call.RemoteId}&to=%2B{tenant.TeamNumber[1..]}&from=%2B447700900777";

        // Without dialCallStatus the route dials agents. Ann's client must be dialled and Bob's id
        // must not appear.
        var dial = await client.GetStringAsync(route);
        Assert.Contains($"<Client>{tenant.Ann.Id}</Client>", dial);
        Assert.DoesNotContain(tenant.Bob.Id, dial);

        // After no-answer, the call is enqueued on the team id with the wait-music URL, and its
        // stored status becomes "queued".
        var queue = await client.GetStringAsync(route + "&dialCallStatus=no-answer");
        Assert.Contains($">{tenant.Team.Id}</Enqueue>", queue);
        Assert.Contains("twilio/call/wait-music?", queue);
        Assert.Equal("queued", (await _app.FindAsync<CallRecord>(call.Id))!.Status);

        // A completed dial ends in Hangup, and so does an unknown team id.
        Assert.Contains("<Hangup>", await client.GetStringAsync(route + "&dialCallStatus=completed"));
        Assert.Contains("<Hangup>", await client.GetStringAsync($"/api/v1/twilio/call/route?tenantCode={tenant.Code}&teamId=unknown-team"));
    }

    [Fact]
    public async Task TeamIvrMetaWaitMusicDequeuedAndDefinition()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant, c => c.To = tenant.TeamNumber);
        var client = _app.CreateClient();

        var team = await client.PostAsync($"/api/v1/twilio/call/route/team?tenantCode={tenant.Code}&teamId={tenant.Team.Id}&callRecordId={call.Id}", null);
        Assert.Contains($"<Client>{tenant.Ann.Id}</Client>", await team.Content.ReadAsStringAsync());

        // The seeded tenant's IVR maps route code "11" to its team.
        var ivr = await AppFactory.JsonAsync(await AppFactory.PostFormAsync(client, $"/api/v1/twilio/call/route/ivr?tenantCode={tenant.Code}", ("RouteCode", "11")));
        Assert.Equal(tenant.Team.Id, ivr["data"]!["teamId"]!.ToString());

        var meta = await AppFactory.JsonAsync(await client.GetAsync($"/api/v1/twilio/call/meta?tenantCode={tenant.Code}&from=%2B447700900777&to=%2B{tenant.TeamNumber[1..]}"));
        Assert.Equal("Team", meta["data"]!["callRouteType"]!.ToString());
        Assert.True(meta["data"]!["isTeamHuntGroupEnabled"]!.GetValue<bool>());
        // A different caller number comes back as blocked. Which numbers are blocked is decided by
        // the seeded tenant data.
        var blocked = await AppFactory.JsonAsync(await client.GetAsync($"/api/v1/twilio/call/meta?tenantCode={tenant.Code}&from=%2B447700900666&to=%2B{tenant.TeamNumber[1..]}"));
        Assert.True(blocked["data"]!["isBlocked"]!.GetValue<bool>());

        // The queue position "3" is spoken back, followed by the tenant's wait music.
        var music = await AppFactory.PostFormAsync(client, $"/api/v1/twilio/call/wait-music?tenantCode={tenant.Code}&teamId={tenant.Team.Id}", ("QueuePosition", "3"));
        var musicTwiml = await music.Content.ReadAsStringAsync();
        Assert.Contains("number 3 in the queue", musicTwiml);
        Assert.Contains("<Play>http://music.test/wait.mp3</Play>", musicTwiml);
        // An unknown team gives BadRequest with DataNotFound in the body, not NotFound.
        var noTeam = await AppFactory.PostFormAsync(client, $"/api/v1/twilio/call/wait-music?tenantCode={tenant.Code}&teamId=nope", ("QueuePosition", "3"));
        Assert.Equal(HttpStatusCode.BadRequest, noTeam.StatusCode);
        Assert.Contains("DataNotFound", await noTeam.Content.ReadAsStringAsync());

        // QueueResult "bridged" and QueueTime "25" are stored as the call's Status and QueueTime.
        await AppFactory.PostFormAsync(client, $"/api/v1/twilio/call/dequeued?tenantCode={tenant.Code}&callRecordId={call.Id}", ("QueueResult", "bridged"), ("QueueTime", "25"));
        var dequeued = await _app.FindAsync<CallRecord>(call.Id);
        Assert.Equal(("bridged", 25), (dequeued!.Status, dequeued.QueueTime!.Value));

        var definition = await AppFactory.JsonAsync(await client.PostAsJsonAsync("/api/v1/callrouter/definition", new { tenantCode = tenant.Code, to = tenant.TeamNumber }));
        Assert.Equal(tenant.Ann.Id, definition["data"]!["availableUserIds"]![0]!.ToString());
    }

    [Fact]
    public async Task AvailableAgentTakesTheOldestQueuedCallOfTheirTeam()
    {
        var tenant = await _app.SeedTenantAsync();
        // Two calls are queued on the team, and the oldest is seeded first.
        var oldest = await _app.SeedCallAsync(tenant, c => { c.Status = "queued"; c.TeamId = tenant.Team.Id; });
        // Only the oldest call's sid is posted to "twilio-calls"; the newer one is not.
        await AppFactory.PostToStandInAsync("twilio-calls", new { sid = oldest.RemoteId });
        var newer = await _app.SeedCallAsync(tenant, c => { c.Status = "queued"; c.TeamId = tenant.Team.Id; });
        var client = await _app.ClientAsync(tenant.Code, tenant.Bob.Id);

        var count = await AppFactory.JsonAsync(await client.GetAsync($"/api/v1/callcentre/queue/team/{tenant.Team.Id}"));
        Assert.Equal(2, count["data"]!.GetValue<int>());

        // Making Bob available is expected to dequeue exactly one call, the oldest: it becomes
        // "dequeued" while the newer one stays "queued".
        var response = await client.PutAsJsonAsync($"/api/v1/userstatus/{tenant.Bob.Id}/availabilityStatus", new { available = true });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True((await _app.FindAsync<User>(tenant.Bob.Id))!.IsAvailable);
        Assert.Equal(("dequeued", "queued"), ((await _app.FindAsync<CallRecord>(oldest.Id))!.Status, (await _app.FindAsync<CallRecord>(newer.Id))!.Status));
        // The update sent for the oldest call's sid must point at the reconnect URL carrying Bob's
        // user id.
        var update = (await AppFactory.StandInReceivedAsync("twilio-call-updates")).Last(u => u!["sid"]!.ToString() == oldest.RemoteId);
        Assert.Contains($"twilio/call/reconnect?userId={tenant.Bob.Id}", update!["Url"]!.ToString());

        // An unknown team or an unknown user gives BadRequest on these routes.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/v1/callcentre/queue/team/unknown-team")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync("/api/v1/userstatus/unknown-user/availabilityStatus", new { available = true })).StatusCode);
    }
}
