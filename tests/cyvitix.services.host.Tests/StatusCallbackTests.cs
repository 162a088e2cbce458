/*
 * Drives the call-status webhooks through the shared AppFactory host and checks what they persist
 * on CallRecord and User rows. Form callbacks to the skip endpoints are sent twice where it
 * matters. The first goes through plain AppFactory.PostFormAsync and must get 403 and change
 * nothing; the second goes through PostTwilioFormAsync and must be applied. JSON callbacks go
 * through a client authenticated as Ann, and the rocketcell endpoints answer with markup chosen by
 * the number called.
 */
namespace cyvitix.services.host.Tests;

/// <summary>
/// Tests in AppCollection share one AppFactory, so each test seeds its own tenant and call to keep
/// its rows apart from those of other tests.
/// </summary>
[Collection(nameof(AppCollection))]
public class StatusCallbackTests
{
    private readonly AppFactory _app;

    public StatusCallbackTests(AppFactory app)
    {
        _app = app;
    }

    [Fact]
    public async Task CallProgressRecordsTheOtherLegTimesAndTheAgentsLiveCall()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant);
        var client = _app.CreateClient();
        var url = $"/api/v1/callstatus/skipFunction?X-TENANT-CODE={tenant.Code}&callRecordId={call.Id}&userId={tenant.Ann.Id}";

        // The refused post must not apply its 999-second duration; DurationInSeconds still reads
        // 0, so the 42 checked later can only come from the accepted callback.
        var forged = await AppFactory.PostFormAsync(client, url, ("CallSid", call.RemoteId!), ("CallStatus", "completed"), ("CallDuration", "999"));
        Assert.Equal(HttpStatusCode.Forbidden, forged.StatusCode);
        Assert.Equal(0, (await _app.FindAsync<CallRecord>(call.Id))!.DurationInSeconds);

        // A new CallSid whose ParentCallSid is the record's RemoteId is the other leg: it becomes
        // ChildRemoteId and sets StartTime, and the userId in the URL marks Ann as connected to
        // this call.
        await _app.PostTwilioFormAsync(tenant, url, ("CallSid", "CA-child"), ("ParentCallSid", call.RemoteId!), ("CallStatus", "in-progress"));
        var live = (await _app.FindAsync<CallRecord>(call.Id))!;
        Assert.Equal(("CA-child", "in-progress"), (live.ChildRemoteId!, live.Status!));
        Assert.NotNull(live.StartTime);
        Assert.Equal(call.Id, (await _app.FindAsync<User>(tenant.Ann.Id))!.ConnectedCallId);

        // The parent leg completing stores CallDuration as DurationInSeconds and clears Ann's
        // ConnectedCallId.
        await _app.PostTwilioFormAsync(tenant, url, ("CallSid", call.RemoteId!), ("CallStatus", "completed"), ("CallDuration", "42"));
        var ended = (await _app.FindAsync<CallRecord>(call.Id))!;
        Assert.Equal(("completed", 42), (ended.Status!, ended.DurationInSeconds));
        Assert.Null((await _app.FindAsync<User>(tenant.Ann.Id))!.ConnectedCallId);

        // An unknown callRecordId gives 400, even on the accepted posting path.
        var unknown = await _app.PostTwilioFormAsync(tenant, $"/api/v1/callstatus/skipFunction?X-TENANT-CODE={tenant.Code}&callRecordId=unknown",
            ("CallSid", "CA-unknown"), ("CallStatus", "completed"));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }

    [Fact]
    public async Task AuthorizedCallbacksRecordStatusAndConference()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant);
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);

        await client.PostAsJsonAsync("/api/v1/callstatus", new { callRecordId = call.Id, callType = "Inbound", callEvent = new { callSid = call.RemoteId, callStatus = "ringing" } });
        Assert.Equal("ringing", (await _app.FindAsync<CallRecord>(call.Id))!.Status);
        // A body with no callRecordId, callType Fax and an empty event gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/callstatus", new { callType = "Fax", callEvent = new { } })).StatusCode);

        // Conference fields are copied onto the record: ConferenceSid, ConferenceName from
        // friendlyName, and IsOnHold from hold.
        await client.PostAsJsonAsync("/api/v1/callstatus/conference", new
        {
            callRecordId = call.Id, callType = "Inbound",
            callEvent = new { conferenceSid = "CF1", friendlyName = call.Id, statusCallbackEvent = "participant-hold", callSid = "CA-contact", hold = true }
        });
        var held = (await _app.FindAsync<CallRecord>(call.Id))!;
        Assert.Equal(("CF1", call.Id, true), (held.ConferenceSid!, held.ConferenceName!, held.IsOnHold));

        var conferenceUrl = $"/api/v1/callstatus/skipConferenceFunction?X-TENANT-CODE={tenant.Code}&callRecordId={call.Id}&callType=Inbound";
        var forged = await AppFactory.PostFormAsync(_app.CreateClient(), conferenceUrl, ("ConferenceSid", "CF1"), ("StatusCallbackEvent", "participant-join"), ("CallSid", "CA-forged"));
        Assert.Equal(HttpStatusCode.Forbidden, forged.StatusCode);
        await _app.PostTwilioFormAsync(tenant, conferenceUrl, ("ConferenceSid", "CF1"), ("StatusCallbackEvent", "participant-join"), ("CallSid", "CA-contact-2"));
        Assert.Equal("CA-contact-2", (await _app.FindAsync<CallRecord>(call.Id))!.ChildRemoteId);
    }

    [Fact]
    public async Task RocketCellCallsAreAnsweredForKnownUsersAndHandedToThePeerOtherwise()
    {
        var tenant = await _app.SeedTenantAsync();
        var client = _app.CreateClient();
        // The tenant-code suffix keeps CallSids unique across tests, so the search of recorded
        // rocketcell forms below finds this test's entry.
        var callSid = "CARC" + tenant.Code;

        var incoming = await AppFactory.PostFormAsync(client, "/api/v1/rocketcell/IncomingCall", ("From", "+447700900801"), ("To", tenant.Ann.PhoneNumber!), ("CallSid", callSid));
        Assert.Contains($">{tenant.Ann.Id}</Client>", await incoming.Content.ReadAsStringAsync());
        var outgoing = await AppFactory.PostFormAsync(client, "/api/v1/rocketcell/OutgoingCall", ("From", tenant.Bob.PhoneNumber!), ("To", "+447700900802"), ("CallSid", callSid + "2"));
        Assert.Contains(">+447700900802</Number>", await outgoing.Content.ReadAsStringAsync());

        // A number owned by no user is dialled as given, and the form is also recorded under
        // rocketcell with the same CallSid.
        var peer = await AppFactory.PostFormAsync(client, "/api/v1/rocketcell/IncomingCall", ("From", "+447700900801"), ("To", "+441134960000"), ("CallSid", callSid + "3"));
        Assert.Contains("<Dial>+441134960000</Dial>", await peer.Content.ReadAsStringAsync());
        Assert.Contains(await AppFactory.StandInReceivedAsync("rocketcell"), f => f!["CallSid"]!.ToString() == callSid + "3");
        var nobody = await AppFactory.PostFormAsync(client, "/api/v1/rocketcell/IncomingCall", ("From", "+447700900801"), ("To", "+441134969998"));
        Assert.Equal(HttpStatusCode.BadRequest, nobody.StatusCode);

        var callRecord = await _app.SeedCallAsync(tenant);
        // This endpoint reads tenantCode instead of X-TENANT-CODE and returns the new status as a
        // JSON string, hence the quoted expected body.
        var status = await AppFactory.PostFormAsync(client, $"/api/v1/rocketcell/callstatus?tenantCode={tenant.Code}&callRecordId={callRecord.Id}&callRemoteId={callRecord.RemoteId}",
            ("CallSid", callRecord.RemoteId!), ("CallStatus", "in-progress"));
        Assert.Equal("\"in-progress\"", await status.Content.ReadAsStringAsync());
    }
}
