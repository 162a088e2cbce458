/*
 * Checks endpoints that go through to the Twilio account: the voice access token, call recording,
 * caller-ID validation, and the account's numbers and allowed countries. Responses are read with
 * AppFactory.JsonAsync and indexed under data. What the host sent outward is read back by resource
 * name with StandInReceivedAsync, and what it must find there is put in first with
 * PostToStandInAsync.
 */
using System.Text;

namespace cyvitix.services.host.Tests;

[Collection(nameof(AppCollection))]
public class TwilioAccountTests
{
    private readonly AppFactory _app;

    public TwilioAccountTests(AppFactory app)
    {
        _app = app;
    }

    [Fact]
    public async Task VoiceTokenCarriesTheUserAndTheClientsTwimlApp()
    {
        var tenant = await _app.SeedTenantAsync();
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);
        var response = await AppFactory.JsonAsync(await client.PostAsJsonAsync("/api/v1/twilio/token", new { }));

        // The token is a JWT, so the second dot-separated segment is its payload.
        var payload = response["data"]!["token"]!.ToString().Split('.')[1];
        // The payload is base64url without padding, and PadRight restores '=' up to a multiple of
        // four: a length of 10 gets (4 - 10 % 4) % 4 = 2 characters, while a length of 12 gets (4
        // - 0) % 4 = 0.
        var grants = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))))!["grants"]!;
        Assert.Equal(tenant.Ann.Id, grants["identity"]!.ToString());
        // The outgoing voice grant must name the client's VoipSubAccountAppId as its application.
        Assert.Equal(tenant.Client.VoipSubAccountAppId, grants["voice"]!["outgoing"]!["application_sid"]!.ToString());
    }

    [Fact]
    public async Task RecordingStartsWithStatusCallbackAndPausesThroughTwilio()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant);
        // Registers the seeded call's RemoteId under twilio-calls; CAunknown, never registered, is
        // answered with 404 at the end of this test.
        await AppFactory.PostToStandInAsync("twilio-calls", new { sid = call.RemoteId });
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);

        var started = await AppFactory.JsonAsync(await client.PostAsJsonAsync($"/api/v1/twilio/call/{call.RemoteId}/recording", new { userId = tenant.Ann.Id }));
        var recordingSid = started["data"]!.ToString();
        // data holds the new recording sid. Last takes the newest recorded entry with that sid,
        // since all tests share that list, and its RecordingStatusCallback must name the tenant
        // and call record.
        var recording = (await AppFactory.StandInReceivedAsync("twilio-recordings")).Last(r => r!["sid"]!.ToString() == recordingSid)!;
        Assert.Contains($"recording/status?tenantCode={tenant.Code}&callRecordId={call.Id}", recording["RecordingStatusCallback"]!.ToString());

        var paused = await AppFactory.JsonAsync(await client.PostAsJsonAsync("/api/v1/twilio/recording/toggle",
            new { callRemoteId = call.RemoteId, recordingRemoteId = recordingSid, isPaused = true }));
        Assert.Equal("paused", paused["data"]!.ToString());

        var unknown = await client.PostAsJsonAsync("/api/v1/twilio/recording/toggle", new { callRemoteId = call.RemoteId, recordingRemoteId = "REunknown", isPaused = true });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/v1/twilio/call/CAunknown/recording", new { })).StatusCode);
    }

    [Fact]
    public async Task CallerIdIsValidatedThroughTwilioAndMarkedVerifiedWhenTheCallCompletes()
    {
        var tenant = await _app.SeedTenantAsync();
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);
        var callerId = "cid-" + tenant.Code;

        var created = await AppFactory.JsonAsync(await client.PostAsJsonAsync($"/api/v1/twilio/verify/caller/{callerId}", new { phoneNumber = tenant.Ann.PhoneNumber }));
        // The validationCode given back must equal validation_code in the entry recorded for Ann's
        // number under twilio-validation-requests.
        var sent = (await AppFactory.StandInReceivedAsync("twilio-validation-requests")).Last(v => v!["PhoneNumber"]!.ToString() == tenant.Ann.PhoneNumber)!;
        Assert.Equal(sent["validation_code"]!.ToString(), created["data"]!["validationCode"]!.ToString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/v1/twilio/verify/caller/{callerId}", new { phoneNumber = "" })).StatusCode);

        // The body names only the user and the call event, yet the CallerId created above changes:
        // ringing leaves IsVerified false, completed sets it true, and an unknown user gets 404.
        var ringing = new { userId = tenant.Ann.Id, callEvent = new { callStatus = "ringing" } };
        await client.PostAsJsonAsync("/api/v1/caller/verificationstatus", ringing);
        Assert.False((await _app.FindAsync<CallerId>(callerId))!.IsVerified);
        await client.PostAsJsonAsync("/api/v1/caller/verificationstatus", new { userId = tenant.Ann.Id, callEvent = new { callStatus = "completed" } });
        Assert.True((await _app.FindAsync<CallerId>(callerId))!.IsVerified);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/v1/caller/verificationstatus", new { userId = "nobody", callEvent = new { } })).StatusCode);
    }

    [Fact]
    public async Task AccountNumbersAndAllowedCountriesAreReadFromTwilio()
    {
        var tenant = await _app.SeedTenantAsync();
        // The host reads these entries and renames snake_case phone_number and iso_code to
        // phoneNumber and isoCode in its data arrays.
        await AppFactory.PostToStandInAsync("twilio-incoming-phone-numbers", new { sid = "PN" + tenant.Code, phone_number = tenant.AnnNumber, friendly_name = "Leeds" });
        await AppFactory.PostToStandInAsync("twilio-countries", new { iso_code = "IE", name = "Ireland" });
        var client = await _app.ClientAsync(tenant.Code);

        var numbers = await AppFactory.JsonAsync(await client.GetAsync("/api/v1/twilio/call/activephonenumbers"));
        Assert.Contains(numbers["data"]!.AsArray(), n => n!["phoneNumber"]!.ToString() == tenant.AnnNumber);
        var countries = await AppFactory.JsonAsync(await client.GetAsync("/api/v1/twilio/call/allowed-countries"));
        Assert.Contains(countries["data"]!.AsArray(), c => c!["isoCode"]!.ToString() == "IE");
    }
}
