namespace cyvitix.services.host.Tests;

[Collection(nameof(AppCollection))]
public class CallCentreTests
{
    private readonly AppFactory _app;

    public CallCentreTests(AppFactory app)
    {
        _app = app;
    }

    [Fact]
    public async Task ServerCallIsCreatedThroughTwilioAndTheCrmObjectAttached()
    {
        var tenant = await _app.SeedTenantAsync();
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);
        var created = await AppFactory.JsonAsync(await client.PostAsJsonAsync("/api/v1/callcentre/call", new
        {
            from = tenant.AnnNumber, to = "+447700900555", contactDetails = new { remoteId = "crm-" + tenant.Code, name = "Carl" }
        }));

        var callRecord = (await _app.FindAsync<CallRecord>(created["data"]!["id"]!.ToString()))!;
        var twilioCall = (await AppFactory.StandInReceivedAsync("twilio-calls")).Last(c => c!["sid"]!.ToString() == callRecord.RemoteId)!;
        Assert.Contains($"twilio/call/reconnect?userId={tenant.Ann.Id}", twilioCall["Url"]!.ToString());
        Assert.Contains("callstatus/skipFunction", twilioCall["StatusCallback"]!.ToString());
        Assert.Equal("crm-" + tenant.Code, (await _app.FindAsync<Contact>(callRecord.ContactId!))!.RemoteId);

        var assigned = await AppFactory.JsonAsync(await client.PostAsJsonAsync("/api/v1/callcentre/call/assignobject",
            new { callId = callRecord.Id, contactDetails = new { phoneNumber = "07700900556", name = "Dee" } }));
        Assert.Equal("+447700900556", (await _app.FindAsync<Contact>(assigned["data"]!["contactId"]!.ToString()))!.PhoneNumber);
    }

    [Fact]
    public async Task HoldResumeAndHangupDriveTheCallLegs()
    {
        var tenant = await _app.SeedTenantAsync();
        var noLeg = await _app.SeedCallAsync(tenant);
        var call = await _app.SeedCallAsync(tenant, c => c.ChildRemoteId = "CA-child-" + tenant.Code);
        await AppFactory.PostToStandInAsync("twilio-calls", new { sid = call.ChildRemoteId });
        await AppFactory.PostToStandInAsync("twilio-calls", new { sid = call.RemoteId });
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/callcentre/call/hold", new { callRecordId = noLeg.Id })).StatusCode);
        await client.PostAsJsonAsync("/api/v1/callcentre/call/hold", new { callRecordId = call.Id });
        Assert.True((await _app.FindAsync<CallRecord>(call.Id))!.IsOnHold);
        await client.PostAsJsonAsync("/api/v1/callcentre/call/resume", new { callRecordId = call.Id });
        Assert.False((await _app.FindAsync<CallRecord>(call.Id))!.IsOnHold);
        var urls = (await AppFactory.StandInReceivedAsync("twilio-call-updates")).Where(u => u!["sid"]!.ToString() == call.ChildRemoteId).Select(u => u!["Url"]!.ToString()).ToList();
        Assert.Contains("twilio/call/hold?", urls[0]);
        Assert.Contains($"twilio/call/reconnect?userId={tenant.Ann.Id}", urls[1]);

        await client.PostAsJsonAsync("/api/v1/callcentre/call/hangup", new { callRecordId = call.Id });
        Assert.Equal("completed", (await _app.FindAsync<CallRecord>(call.Id))!.Status);
        Assert.Contains(await AppFactory.StandInReceivedAsync("twilio-call-updates"), u => u!["sid"]!.ToString() == call.RemoteId && u["Status"]?.ToString() == "completed");
    }

    [Fact]
    public async Task ForwardRedirectsTheOtherPartyAndOptionsFollowAvailability()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant, c => c.ChildRemoteId = "CA-fwd-" + tenant.Code);
        await AppFactory.PostToStandInAsync("twilio-calls", new { sid = call.ChildRemoteId });
        var client = await _app.ClientAsync(tenant.Code, "supervisor");

        await client.PostAsJsonAsync("/api/v1/callcentre/call/forward", new { callRecordId = call.Id, teamId = tenant.Team.Id });
        var update = (await AppFactory.StandInReceivedAsync("twilio-call-updates")).Last(u => u!["sid"]!.ToString() == call.ChildRemoteId)!;
        Assert.Contains($"teamId={tenant.Team.Id}", update["Url"]!.ToString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/callcentre/call/forward", new { callRecordId = call.Id })).StatusCode);

        var available = await AppFactory.JsonAsync(await client.GetAsync("/api/v1/callcentre/call/forward/options?includeTeams=true"));
        Assert.Equal(new[] { "Ann Lee" }, available["data"]!["users"]!.AsArray().Select(u => u!["name"]!.ToString()));
        Assert.Equal("Sales", available["data"]!["teams"]![0]!["name"]!.ToString());
        var all = await AppFactory.JsonAsync(await client.GetAsync("/api/v1/callcentre/call/forward/options/user?searchTerm=bob&includeUnavailableUser=true"));
        Assert.Equal(tenant.Bob.Id, all["data"]![0]!["userId"]!.ToString());

        await _app.UpdateAsync<User>(tenant.Ann.Id, u => u.ConnectedCallId = call.Id);
        var busy = await AppFactory.JsonAsync(await client.GetAsync("/api/v1/callcentre/call/forward/options/user"));
        Assert.Empty(busy["data"]!.AsArray());
        var teams = await AppFactory.JsonAsync(await client.GetAsync("/api/v1/callcentre/call/forward/options/team"));
        Assert.Empty(teams["data"]!.AsArray());
    }

    [Fact]
    public async Task HotTransferHoldsDialsAndReconnectsInTheConference()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant, c => { c.ConferenceSid = "CF" + tenant.Code; c.ChildRemoteId = "CA-contact-" + tenant.Code; });
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);

        await client.PostAsJsonAsync("/api/v1/callcentre/call/conference/contact/hold", new { callRecordId = call.Id });
        bool Held(JsonArray participants) => participants.Last(p => p!["call_sid"]!.ToString() == call.ChildRemoteId)!["hold"]!.GetValue<bool>();
        Assert.True(Held(await AppFactory.StandInReceivedAsync("twilio-participants")));

        var dialled = await AppFactory.JsonAsync(await client.PostAsJsonAsync("/api/v1/callcentre/call/conference/dial", new { callRecordId = call.Id, newAgentId = tenant.Bob.Id }));
        var agentRecord = (await _app.FindAsync<CallRecord>(dialled["data"]!["id"]!.ToString()))!;
        Assert.Equal((call.Id, tenant.Bob.Id), (agentRecord.PreviousCallRecordId!, agentRecord.UserId!));

        await client.PostAsJsonAsync("/api/v1/callcentre/call/conference/reconnect", new { callRecordId = agentRecord.Id, previousCallRecordId = call.Id });
        Assert.False(Held(await AppFactory.StandInReceivedAsync("twilio-participants")));
        await client.PostAsJsonAsync("/api/v1/callcentre/call/conference/contact/hold", new { callRecordId = call.Id });
        await client.PostAsJsonAsync("/api/v1/callcentre/call/conference/contact/un-hold", new { callRecordId = call.Id });
        Assert.False(Held(await AppFactory.StandInReceivedAsync("twilio-participants")));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/callcentre/call/conference/contact/hold", new { callRecordId = "unknown" })).StatusCode);
    }

    [Fact]
    public async Task LocalPresenceMatchesPostalCodeThenArea()
    {
        var tenant = await _app.SeedTenantAsync();
        var client = await _app.ClientAsync(tenant.Code);

        var byPostalCode = await AppFactory.JsonAsync(await client.GetAsync("/api/v1/callcentre/local-number?postalCode=ls2%202bb"));
        Assert.Equal(tenant.BobNumber, byPostalCode["data"]!["number"]!.ToString());
        var byArea = await AppFactory.JsonAsync(await client.GetAsync("/api/v1/callcentre/local-number?contactNumber=01132345678"));
        Assert.StartsWith("+44113", byArea["data"]!["number"]!.ToString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/v1/callcentre/local-number?contactNumber=02071234567")).StatusCode);
    }
}
