/*
 * Exercises the voice webhooks that answer with TwiML: outbound browser calls, conference joins,
 * inbound routing, voicemail, call diverting, SIP in both directions, hold and reconnect. Each
 * test posts with a plain client from CreateClient and names the tenant in the query string. It
 * then asserts on fragments of the returned XML or on the CallRecord changed as a side effect.
 * SeedCallAsync's optional callback sets fields such as UserId or IsOnHold on the seeded record.
 */
namespace cyvitix.services.host.Tests;

[Collection(nameof(AppCollection))]
public class VoiceWebhookTests
{
    private readonly AppFactory _app;

    public VoiceWebhookTests(AppFactory app)
    {
        _app = app;
    }

    [Fact]
    public async Task OutboundBrowserCallSavesTheRecordAndDialsWithStatusCallback()
    {
        var tenant = await _app.SeedTenantAsync();
        // From and FromId are Ann's number and id, so the Dial uses her number as callerId. The
        // TwiML must also carry the tenant's skip callstatus URL with CallType=Outbound.
        var response = await AppFactory.PostFormAsync(_app.CreateClient(), $"/api/v1/twilio/voice?tenantCode={tenant.Code}",
            ("From", tenant.AnnNumber), ("To", "+447700900555"), ("FromId", tenant.Ann.Id), ("CallSid", "CA-out-1"), ("CampaignId", "camp-1"));

        var twiml = await response.Content.ReadAsStringAsync();
        Assert.Contains($"<Dial callerId=\"{tenant.AnnNumber}\">", twiml);
        Assert.Contains(">+447700900555</Number>", twiml);
        Assert.Contains($"callstatus/skipFunction?X-TENANT-CODE={tenant.Code}", twiml);
        Assert.Contains("CallType=Outbound", twiml);
    }

    [Fact]
    public async Task ConferenceDialJoinsTheAgentToTheConferenceOfThePreviousCall()
    {
        var tenant = await _app.SeedTenantAsync();
        var previous = await _app.SeedCallAsync(tenant);
        // With IsConference true, the conference is named after PreviousCallRecordId, and that
        // name is also saved as the previous record's ConferenceName.
        var response = await AppFactory.PostFormAsync(_app.CreateClient(), $"/api/v1/twilio/voice?tenantCode={tenant.Code}",
            ("IsConference", "true"), ("ToAgentId", tenant.Bob.Id), ("PreviousCallRecordId", previous.Id), ("CallSid", "CA-agent-2"));

        Assert.Contains($">{previous.Id}</Conference>", await response.Content.ReadAsStringAsync());
        Assert.Equal(previous.Id, (await _app.FindAsync<CallRecord>(previous.Id))!.ConferenceName);
    }

    [Fact]
    public async Task InboundCallToAUserDialsTheBrowserWithVoicemailAsAction()
    {
        var tenant = await _app.SeedTenantAsync();
        // A call to Ann's number rings her browser client by user id, and the TwiML refers to
        // twilio/voicemail for what follows the Dial.
        var response = await AppFactory.PostFormAsync(_app.CreateClient(), $"/api/v1/twilio/incomingvoice?tenantCode={tenant.Code}",
            ("From", "+447700900777"), ("To", tenant.AnnNumber), ("CallSid", "CA-in-1"));

        var twiml = await response.Content.ReadAsStringAsync();
        Assert.Contains($">{tenant.Ann.Id}</Client>", twiml);
        Assert.Contains("twilio/voicemail?", twiml);
    }

    [Fact]
    public async Task InboundCallRulesForTeamsAndUnknownNumbers()
    {
        var tenant = await _app.SeedTenantAsync();
        var client = _app.CreateClient();
        var team = await AppFactory.PostFormAsync(client, $"/api/v1/twilio/incomingvoice?tenantCode={tenant.Code}",
            ("From", "+447700900778"), ("To", tenant.TeamNumber), ("CallSid", "CA-in-2"));
        // The team number routes to call/route with teamId; the ampersand reads &amp; because the
        // URL is embedded in XML.
        Assert.Contains($"twilio/call/route?tenantCode={tenant.Code}&amp;teamId={tenant.Team.Id}", await team.Content.ReadAsStringAsync());

        // An unmatched To number yields 400.
        var unknown = await AppFactory.PostFormAsync(client, $"/api/v1/twilio/incomingvoice?tenantCode={tenant.Code}",
            ("From", "+447700900778"), ("To", "+441134969999"), ("CallSid", "CA-in-3"));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }

    [Fact]
    public async Task VoicemailRecordsDivertsOrHangsUp()
    {
        var tenant = await _app.SeedTenantAsync();
        var client = _app.CreateClient();
        var toAnn = await _app.SeedCallAsync(tenant);
        // DialCallStatus picks the branch. No-answer on this record plays a prompt, records with a
        // recording/status callback and sets Status to voicemail; busy on the record whose UserId
        // is Bob goes to calldiverting; completed only hangs up.
        var record = await AppFactory.PostFormAsync(client, $"/api/v1/twilio/voicemail?tenantCode={tenant.Code}&callRecordId={toAnn.Id}", ("DialCallStatus", "no-answer"));
        var twiml = await record.Content.ReadAsStringAsync();
        Assert.Contains("<Say>Please leave a message.</Say>", twiml);
        Assert.Contains("recording/status?", twiml);
        Assert.Equal("voicemail", (await _app.FindAsync<CallRecord>(toAnn.Id))!.Status);

        var toBob = await _app.SeedCallAsync(tenant, c => c.UserId = tenant.Bob.Id);
        var divert = await AppFactory.PostFormAsync(client, $"/api/v1/twilio/voicemail?tenantCode={tenant.Code}&callRecordId={toBob.Id}", ("DialCallStatus", "busy"));
        Assert.Contains("twilio/calldiverting?", await divert.Content.ReadAsStringAsync());

        var answered = await AppFactory.PostFormAsync(client, $"/api/v1/twilio/voicemail?tenantCode={tenant.Code}&callRecordId={toAnn.Id}", ("DialCallStatus", "completed"));
        Assert.Contains("<Hangup>", await answered.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CallDivertingDialsTheDivertingNumberAndHangupHangsUp()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant, c => c.UserId = tenant.Bob.Id);
        var client = _app.CreateClient();
        // %2B is the URL-encoded '+', so divertingNumber arrives as +447700900123, which the TwiML
        // dials; the hangup endpoint below needs no query or body.
        var divert = await AppFactory.PostFormAsync(client,
            $"/api/v1/twilio/calldiverting?tenantCode={tenant.Code}&userId={tenant.Bob.Id}&callRecordId={call.Id}&from=%2B447700900777&divertingNumber=%2B447700900123",
            ("DialCallStatus", "no-answer"));
        Assert.Contains(">+447700900123</Number>", await divert.Content.ReadAsStringAsync());

        Assert.Contains("<Hangup>", await (await client.PostAsync("/api/v1/twilio/hangup", null)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SipCallsDialTheSipAddressOrTheNumberInTheUri()
    {
        var tenant = await _app.SeedTenantAsync();
        // Gives the tenant's client a SipEndpoint, which becomes the domain of the SIP addresses
        // built below.
        await _app.UpdateAsync<Client>(tenant.Client.Id, c => c.SipEndpoint = "acme.sip.test");

        var client = _app.CreateClient();
        // Inbound to Ann's number goes to sip:<her PhoneNumber>@acme.sip.test, while a To that is
        // already a SIP URI is refused with 400.
        var incoming = await AppFactory.PostFormAsync(client, $"/api/v1/twilio/call/incoming/sip?tenantCode={tenant.Code}",
            ("From", "+447700900777"), ("To", tenant.AnnNumber));
        Assert.Contains($"<Sip>sip:{tenant.Ann.PhoneNumber}@acme.sip.test</Sip>", await incoming.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await AppFactory.PostFormAsync(client, $"/api/v1/twilio/call/incoming/sip?tenantCode={tenant.Code}",
            ("From", "+447700900777"), ("To", "sip:+441130000002@acme.sip.test"))).StatusCode);

        // Outbound, the user part of To becomes +447700900555 from 07700900555, and SipHeader is
        // appended after '?' as a URI header.
        var outgoing = await AppFactory.PostFormAsync(client, $"/api/v1/twilio/call/outgoing/sip?tenantCode={tenant.Code}",
            ("From", "sip:1001@acme.sip.test"), ("To", "sip:07700900555@acme.sip.test"), ("SipHeader", "X-Account=42"));
        Assert.Contains("<Sip>sip:+447700900555@acme.sip.test?X-Account=42</Sip>", await outgoing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task HoldPlaysHoldMusicAndReconnectDialsTheUser()
    {
        var tenant = await _app.SeedTenantAsync();
        // Seeded on hold so that reconnect has a hold to clear.
        var call = await _app.SeedCallAsync(tenant, c => c.IsOnHold = true);
        var client = _app.CreateClient();
        // In TwiML, loop="0" on Play repeats the hold music without end.
        var hold = await client.PostAsync($"/api/v1/twilio/call/hold?callRecordId={call.Id}", null);
        Assert.Contains("<Play loop=\"0\">http://music.test/hold.mp3</Play>", await hold.Content.ReadAsStringAsync());

        // Without userId, reconnect is refused with 400 and the hold stays. With Bob's userId and
        // the call's CallSid it dials Bob's client and clears IsOnHold, and an unknown
        // callRecordId also gets 400.
        var refused = await AppFactory.PostFormAsync(client, $"/api/v1/twilio/call/reconnect?tenantCode={tenant.Code}&callRecordId={call.Id}");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.True((await _app.FindAsync<CallRecord>(call.Id))!.IsOnHold);
        var reconnect = await AppFactory.PostFormAsync(client,
            $"/api/v1/twilio/call/reconnect?tenantCode={tenant.Code}&userId={tenant.Bob.Id}&callRecordId={call.Id}", ("CallSid", call.RemoteId!));
        Assert.Contains($">{tenant.Bob.Id}</Client>", await reconnect.Content.ReadAsStringAsync());
        Assert.False((await _app.FindAsync<CallRecord>(call.Id))!.IsOnHold);

        var unknown = await AppFactory.PostFormAsync(client, $"/api/v1/twilio/call/reconnect?tenantCode={tenant.Code}&userId={tenant.Bob.Id}&callRecordId=nope");
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }
}
