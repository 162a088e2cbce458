/*
 * Drives the call-record HTTP API end to end through AppFactory. Each test seeds its own tenant
 * and calls, then builds a client for that tenant, sometimes acting as a given user. It calls the
 * endpoints for call details, feedback topics, recordings, transcriptions, AI summaries and
 * analyses. It then checks the JSON responses and the CallRecord read back with FindAsync. Unknown
 * ids are probed after the success path to pin the NotFound or BadRequest status each endpoint
 * returns.
 */
namespace cyvitix.services.host.Tests;

/// <summary>
/// Under xUnit, classes in the AppCollection collection do not run in parallel with one another,
/// and the AppFactory instance arrives through the constructor.
/// </summary>
[Collection(nameof(AppCollection))]
public class CallRecordTests
{
    private readonly AppFactory _app;

    public CallRecordTests(AppFactory app)
    {
        _app = app;
    }

    [Fact]
    public async Task CallDetailsAreReadCompletedAndShared()
    {
        var tenant = await _app.SeedTenantAsync();
        // Both calls get the same conference name. The isConference=true read below expects both
        // records back, compared by id in seed order, so a change in ordering fails the assertion.
        var call = await _app.SeedCallAsync(tenant, c => c.ConferenceName = "conf-" + tenant.Code);
        var agentLeg = await _app.SeedCallAsync(tenant, c => c.ConferenceName = "conf-" + tenant.Code);
        var contact = await _app.SeedAsync(new Contact { TenantCode = tenant.Code, Name = "Carl" });
        // The second argument is Ann's id, so requests act as Ann; the share step later grants the
        // call to Bob, another user of the same tenant.
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);

        var details = await AppFactory.JsonAsync(await client.GetAsync($"/api/v1/calldetails/{call.Id}?isConference=true"));
        Assert.Equal(new[] { call.Id, agentLeg.Id }, details["data"]!.AsArray().Select(c => c!["id"]!.ToString()));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/v1/calldetails/unknown")).StatusCode);

        // These four writes are not status-checked; only the stored record afterwards proves each
        // of them. Linking the contact sets outcome Interested, and finalize then overwrites it
        // with Sale, which is what is asserted.
        await client.PostAsJsonAsync($"/api/v1/calldetails/{call.Id}/contact", new { contactId = contact.Id, callOutcome = "Interested" });
        await client.PutAsJsonAsync($"/api/v1/calldetails/{call.Id}/finalize", new { callOutcome = "Sale", note = "Ordered two", callDuration = 120 });
        await client.PutAsJsonAsync($"/api/v1/calldetails/{call.Id}/context", new { activityContext = "Opportunity", referenceId = "opp-1" });
        await client.PostAsJsonAsync($"/api/v1/calldetails/{call.Id}/share", new { userIds = new[] { tenant.Bob.Id } });
        var saved = (await _app.FindAsync<CallRecord>(call.Id))!;
        // The callDuration of 120 sent to finalize is expected in DurationInSeconds, and the
        // context call supplies ActivityContext and ReferenceId.
        Assert.Equal((contact.Id, "Sale", "Ordered two", 120, "Opportunity", "opp-1"),
            (saved.ContactId!, saved.CallOutcome!, saved.Note!, saved.DurationInSeconds, saved.ActivityContext!, saved.ReferenceId!));
        // The share request lists only Bob, so exactly one id must be stored.
        Assert.Equal(new[] { tenant.Bob.Id }, saved.SharedWithUserIds);
    }

    [Fact]
    public async Task FinalizingAnUnknownCallIsNotFound()
    {
        // The call id "unknown" is never seeded, so a tenant code from AppFactory.NewTenant is
        // enough to get NotFound from finalize.
        var client = await _app.ClientAsync(AppFactory.NewTenant());
        var response = await client.PutAsJsonAsync("/api/v1/calldetails/unknown/finalize", new { callOutcome = "Sale" });
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task FeedbackTopicIsAddedAndUnknownTypesRejected()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant);
        var client = await _app.ClientAsync(tenant.Code);

        // The lowercase type "negative" must come back as TopicType.Negative. Below, "angry",
        // which has no matching member, gives BadRequest, and a missing call gives NotFound.
        await client.PostAsJsonAsync($"/api/v1/feedback/{call.Id}/topic", new { type = "negative", description = "Long hold" });
        // Single() requires exactly one topic after the valid post. The rejected posts come later,
        // so the count is not rechecked.
        var topic = (await _app.FindAsync<CallRecord>(call.Id))!.Topics.Single();
        Assert.Equal((CYVITIX.Service.Datastore.Postgres.Enums.TopicType.Negative, "Long hold"), (topic.Type, topic.Description!));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/v1/feedback/{call.Id}/topic", new { type = "angry" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/v1/feedback/unknown/topic", new { type = "neutral" })).StatusCode);
    }

    [Fact]
    public async Task RecordingsAreAddedFromTheApiAndTwilioAndNotifyVoicemail()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant);
        // Only this second call has status "voicemail". It is the one used for the Twilio status
        // callback, and the email notification asserted below follows from it.
        var voicemail = await _app.SeedCallAsync(tenant, c => c.Status = "voicemail");
        var client = await _app.ClientAsync(tenant.Code);

        // The API route stores duration 30 as DurationInSeconds. A recordingService of "zoom" is
        // refused with BadRequest, while "twilio" is accepted.
        await client.PostAsJsonAsync("/api/v1/recording", new { callRecordId = call.Id, recordingRemoteId = "RE-api", duration = 30, recordingStatus = "completed", recordingService = "twilio" });
        Assert.Equal(30, (await _app.FindAsync<CallRecord>(call.Id))!.Recordings.Single().DurationInSeconds);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/recording", new { callRecordId = call.Id, recordingService = "zoom" })).StatusCode);

        // The recording sid embeds the tenant code, so the later lookup by sid can only match this
        // test's recording.
        var recordingSid = "RE" + tenant.Code;
        // The callback is posted as a form by an unauthenticated client. Tenant, call record and
        // user go in the query string, and the Twilio-named fields go in the form.
        // RecordingDuration "12" is expected back as durationInSeconds 12.
        await AppFactory.PostFormAsync(_app.CreateClient(), $"/api/v1/recording/status?tenantCode={tenant.Code}&callRecordId={voicemail.Id}&userId={tenant.Ann.Id}",
            ("CallSid", voicemail.RemoteId!), ("RecordingSid", recordingSid), ("RecordingStatus", "completed"), ("RecordingDuration", "12"),
            ("RecordingUrl", "http://recordings.test/vm"));
        var found = await AppFactory.JsonAsync(await client.GetAsync($"/api/v1/recording/{recordingSid}"));
        Assert.Equal(voicemail.Id, found["data"]!["callRecord"]!["id"]!.ToString());
        Assert.Equal(12, found["data"]!["recording"]!["durationInSeconds"]!.GetValue<int>());
        // Last() takes the newest message captured under "sendgrid". Its template id and
        // recordingUrl show that the voicemail email carries the RecordingUrl posted above.
        var notification = (await AppFactory.StandInReceivedAsync("sendgrid")).Last()!;
        Assert.Equal("d-voicemail-notification", notification["template_id"]!.ToString());
        Assert.Equal("http://recordings.test/vm", notification["personalizations"]![0]!["dynamic_template_data"]!["recordingUrl"]!.ToString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/v1/recording/REunknown")).StatusCode);
    }

    [Fact]
    public async Task TranscriptionIsAddedToTheCallRecord()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant);
        var client = await _app.ClientAsync(tenant.Code);

        // The response is the updated call record, whose transcriptions array holds the new remote
        // id.
        var response = await AppFactory.JsonAsync(await client.PostAsJsonAsync("/api/v1/transcription",
            new { callRecordId = call.Id, transcriptionRemoteId = "TR1", serviceName = "aws", transcriptionUrl = "http://transcripts.test/1" }));
        Assert.Equal("TR1", response["data"]!["transcriptions"]![0]!["transcriptionRemoteId"]!.ToString());
        Assert.Equal("http://transcripts.test/1", (await _app.FindAsync<CallRecord>(call.Id))!.Transcriptions.Single().TranscriptionUrl);
        // A callRecordId with no record gives NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/v1/transcription", new { callRecordId = "unknown" })).StatusCode);
    }

    [Fact]
    public async Task AiSummaryAndCoachingTipsAreStoredEditedAndRemoved()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant);
        var client = await _app.ClientAsync(tenant.Code);

        // The expected summary is the transcription text up to its first full stop. The transcript
        // id and first tip id from this response are reused by every later step.
        var summary = await AppFactory.JsonAsync(await client.PostAsJsonAsync($"/api/v1/calldetails/{call.Id}/callaisummary",
            new { transcription = "Customer asked about pricing. Agent offered a discount. Customer will call back." }));
        Assert.Equal("Customer asked about pricing", summary["data"]!["summary"]!.ToString());
        var transcriptId = summary["data"]!["id"]!.ToString();
        var tipId = summary["data"]!["coachingTips"]![0]!["id"]!.ToString();
        // Summarising for an unknown call id gives NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/v1/calldetails/unknown/callaisummary", new { transcription = "x." })).StatusCode);

        // The result is an array of transcriptions, and the first must carry two coaching tips.
        var tips = await AppFactory.JsonAsync(await client.GetAsync($"/api/v1/calldetails/getCoachingTips/{call.Id}"));
        Assert.Equal(2, tips["data"]![0]!["coachingTips"]!.AsArray().Count);

        // Tips are addressed by call, transcript and tip id together. The stored note is read at
        // index 0, so the edit must keep the tip in its place.
        await client.PutAsJsonAsync("/api/v1/callstatus/EditCoachingTips", new { callRecordId = call.Id, transcriptId, coachingTipsId = tipId, newTipsNote = "Confirm in writing" });
        Assert.Equal("Confirm in writing", (await _app.FindAsync<CallRecord>(call.Id))!.Transcriptions[0].CoachingTips[0].Note);
        // Deleting the same tip twice gives OK and then NotFound, so a repeated delete reports the
        // tip as already gone.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/v1/callstatus/{call.Id}/{transcriptId}/{tipId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/v1/callstatus/{call.Id}/{transcriptId}/{tipId}")).StatusCode);

        // Before this call one tip is left, because two were created and one was deleted. Single()
        // with the new note shows the given list replaces the stored tips rather than being
        // appended to them.
        await client.PutAsJsonAsync("/api/v1/callstatus/updateSummaryAndTips", new { callRecordId = call.Id, transcriptId, summary = "Pricing call", coachingTips = new[] { "Ask for budget" } });
        var updated = (await _app.FindAsync<CallRecord>(call.Id))!.Transcriptions[0];
        Assert.Equal(("Pricing call", "Ask for budget"), (updated.Summary!, updated.CoachingTips.Single().Note!));
        // An unknown transcript id under a real call gives NotFound.
        Assert.Equal(HttpStatusCode.NotFound,
            (await client.PutAsJsonAsync("/api/v1/callstatus/updateSummaryAndTips", new { callRecordId = call.Id, transcriptId = "unknown" })).StatusCode);
    }

    [Fact]
    public async Task AnalysesAreAppendedToTheCallRecord()
    {
        var tenant = await _app.SeedTenantAsync();
        var call = await _app.SeedCallAsync(tenant);
        var client = await _app.ClientAsync(tenant.Code);

        // Each analysis is wrapped in its own named body property. The three posts fill three
        // separate lists with one entry each, and talkTimePercentage 55 reads back as the double
        // 55.
        await client.PostAsJsonAsync($"/api/v1/callrecord/{call.Id}/sentiment", new { callSentimentAnalysis = new { speaker = "agent", sentiment = "positive", score = 0.9 } });
        await client.PostAsJsonAsync($"/api/v1/callrecord/{call.Id}/talktime", new { callTalkTimeAnalysis = new { speaker = "agent", talkTimeInSeconds = 60, talkTimePercentage = 55 } });
        await client.PostAsJsonAsync($"/api/v1/callrecord/{call.Id}/emotion", new { callEmotionAnalysis = new { speaker = "customer", emotion = "joy", score = 0.7 } });
        var saved = (await _app.FindAsync<CallRecord>(call.Id))!;
        Assert.Equal(("positive", 55d, "joy"), (saved.SentimentAnalyses.Single().Sentiment!, saved.TalkTimeAnalyses.Single().TalkTimePercentage, saved.EmotionAnalyses.Single().Emotion!));
        // An empty analysis for a missing call still gives NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/v1/callrecord/unknown/sentiment", new { callSentimentAnalysis = new { } })).StatusCode);
    }
}
