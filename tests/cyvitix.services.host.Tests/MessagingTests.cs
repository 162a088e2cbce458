/*
 * Covers email, SMS and their templates over HTTP. Emails are sent as multipart forms built by
 * Mail. The default path is checked against messages captured under "sendgrid", and a tenant
 * switched to Gmail is checked through a local SMTP inbox's HTTP API. Sending an SMS resolves a
 * contact and template, stores an SmsRecord and answers with the contact's activities. The
 * remaining tests page, update and delete templates and probe unknown ids.
 */
using CYVITIX.Service.Datastore.Postgres.Enums;

namespace cyvitix.services.host.Tests;

[Collection(nameof(AppCollection))]
public class MessagingTests
{
    private readonly AppFactory _app;

    public MessagingTests(AppFactory app)
    {
        _app = app;
    }

    /// <summary>
    /// Builds the send endpoint's form with a fixed HTML body and one "Recipients" part per
    /// address. With no addresses the form has no Recipients part at all, which the send endpoint
    /// refuses with BadRequest.
    /// </summary>
    private static MultipartFormDataContent Mail(string from, string subject, params string[] recipients)
    {
        var form = new MultipartFormDataContent { { new StringContent(from), "FromAddress" }, { new StringContent(subject), "Subject" }, { new StringContent("<p>Hi</p>"), "Body" } };
        foreach (var recipient in recipients)
        {
            form.Add(new StringContent(recipient), "Recipients");
        }

        return form;
    }

    [Fact]
    public async Task EmailIsSentThroughSendGridStoredAndRead()
    {
        var tenant = await _app.SeedTenantAsync();
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);
        var mail = Mail("ann@acme.test", "Quote " + tenant.Code, "carl@example.test");
        // The attachment goes in a part named Attachment. The captured message's first attachment
        // must keep the file name quote.pdf.
        mail.Add(new ByteArrayContent(new byte[] { 1, 2, 3 }), "Attachment", "quote.pdf");

        var sent = await AppFactory.JsonAsync(await client.PostAsync("/api/v1/email/send", mail));
        // The subject embeds the tenant code, so this test's message can be picked out of
        // everything captured.
        var received = (await AppFactory.StandInReceivedAsync("sendgrid")).Last(m => m!["subject"]?.ToString() == "Quote " + tenant.Code)!;
        // The stored remoteId must equal the message_id of the outgoing message.
        Assert.Equal(received["message_id"]!.ToString(), sent["data"]!["remoteId"]!.ToString());
        Assert.Equal("quote.pdf", received["attachments"]![0]!["filename"]!.ToString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/v1/email/send", Mail("ann@acme.test", "No one"))).StatusCode);

        var id = sent["data"]!["id"]!.ToString();
        await client.PutAsJsonAsync($"/api/v1/email/{id}/context", new { activityContext = "Deal", referenceId = "d-1" });
        var read = await AppFactory.JsonAsync(await client.GetAsync($"/api/v1/email/{id}"));
        Assert.Equal("Deal", read["data"]!["activityContext"]!.ToString());
        // An unknown email id gives BadRequest, not NotFound.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/v1/email/unknown")).StatusCode);
    }

    [Fact]
    public async Task GmailTenantSendsThroughItsSmtpServer()
    {
        var tenant = await _app.SeedTenantAsync();
        // The provider is switched in the store before the client is built, so sending goes over
        // SMTP instead.
        await _app.UpdateAsync<Client>(tenant.Client.Id, c => c.EmailProvider = EmailProvider.Gmail);
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);
        client.DefaultRequestHeaders.Add("X-TENANT-CODE", tenant.Code);

        var sent = await AppFactory.JsonAsync(await client.PostAsync("/api/v1/email/send", Mail("office@acme.test", "Smtp " + tenant.Code, "carl@example.test")));
        // Reads every message held by the local mail server's API and keeps the last one with this
        // tenant's subject.
        var inbox = JsonNode.Parse(await new HttpClient().GetStringAsync("http://127.0.0.1:1080/api/email"))!.AsArray();
        var delivered = inbox.Last(m => m!["subject"]!.ToString() == "Smtp " + tenant.Code)!;
        // The delivered message-id header is the stored remoteId wrapped in angle brackets.
        Assert.Equal($"<{sent["data"]!["remoteId"]}>", delivered["headers"]!["message-id"]!.ToString());
    }

    [Fact]
    public async Task DraftIsSavedThenUpdated()
    {
        var tenant = await _app.SeedTenantAsync();
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);
        // A PUT without an id creates the draft and returns its id. The second PUT carries that id
        // and updates the same record.
        var draft = await AppFactory.JsonAsync(await client.PutAsJsonAsync("/api/v1/email/draft", new { fromAddress = "ann@acme.test", recipientEmails = new[] { "carl@example.test" }, subject = "Draft" }));
        var id = draft["data"]!["id"]!.ToString();
        await client.PutAsJsonAsync("/api/v1/email/draft", new { id, recipientEmails = new[] { "dee@example.test" }, subject = "Draft 2" });

        var saved = (await _app.FindAsync<EmailRecord>(id))!;
        // The update's recipient list replaces the first one, so only dee remains, and IsDraft
        // stays true.
        Assert.Equal(("Draft 2", true, "dee@example.test"), (saved.Subject!, saved.IsDraft, saved.Recipients.Single()));
    }

    [Fact]
    public async Task EmailTemplatesAreCreatedPagedUpdatedAndDeleted()
    {
        var tenant = await _app.SeedTenantAsync();
        var client = await _app.ClientAsync(tenant.Code);
        var first = await AppFactory.JsonAsync(await client.PostAsJsonAsync("/api/v1/email/template", new { title = "Welcome", body = "<p>Hi</p>" }));
        await client.PostAsJsonAsync("/api/v1/email/template", new { title = "Follow up" });
        var id = first["data"]!["id"]!.ToString();
        // A template with no title is refused with BadRequest. The second template, with a title
        // but no body, is accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/email/template", new { body = "untitled" })).StatusCode);

        // With two templates, pageSize 1 and pageOffset 1 must return Welcome, the first one
        // created. This pins together the sort order and the meaning of the offset.
        var page = await AppFactory.JsonAsync(await client.GetAsync("/api/v1/email/template?pageSize=1&pageOffset=1"));
        Assert.Equal("Welcome", page["data"]![0]!["title"]!.ToString());
        await client.PutAsJsonAsync($"/api/v1/email/template/{id}", new { title = "Welcome 2" });
        Assert.Equal("Welcome 2", (await _app.FindAsync<EmailTemplate>(id))!.Title);
        // Deletion takes ids in the query string. Afterwards an update to the same id gives
        // NotFound.
        await client.DeleteAsync($"/api/v1/email/template?ids={id}");
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"/api/v1/email/template/{id}", new { title = "x" })).StatusCode);
    }

    [Fact]
    public async Task SmsIsPublishedStoredAndAnsweredWithTheContactsActivities()
    {
        var tenant = await _app.SeedTenantAsync();
        var contact = await _app.SeedAsync(new Contact { TenantCode = tenant.Code, Name = "Carl", PhoneNumber = "+447700900555" });
        // The seeded call is linked to the contact, so it appears among the contact's activities.
        var call = await _app.SeedCallAsync(tenant, c => c.ContactId = contact.Id);
        var client = await _app.ClientAsync(tenant.Code, tenant.Ann.Id);
        await client.PostAsJsonAsync("/api/v1/sms/template", new { title = "Reminder", body = "<b>See you soon</b>", plainBodyText = "See you soon" });

        // The request has no number or message. The stored number comes from the contact's phone,
        // and the text comes from the template's plainBodyText, not its HTML body. The new SMS is
        // listed before the earlier seeded call.
        var activities = await AppFactory.JsonAsync(await client.PostAsJsonAsync("/api/v1/sms", new { contactId = contact.Id, templateTitle = "Reminder" }));
        Assert.Equal(new[] { "Sms", "Call" }, activities["data"]!.AsArray().Select(a => a!["type"]!.ToString()));
        Assert.Equal(call.Id, activities["data"]![1]!["id"]!.ToString());

        var smsId = activities["data"]![0]!["id"]!.ToString();
        var sms = (await _app.FindAsync<SmsRecord>(smsId))!;
        Assert.Equal(("+447700900555", "See you soon"), (sms.Number!, sms.Message!));
        // The messages route looks up an SMS by its RemoteId rather than its own id.
        var byMessageId = await AppFactory.JsonAsync(await client.GetAsync($"/api/v1/messages/{sms.RemoteId}"));
        Assert.Equal(smsId, byMessageId["data"]!["id"]!.ToString());
        await client.PutAsJsonAsync($"/api/v1/sms/{smsId}/context", new { activityContext = "Case", referenceId = "c-1" });
        Assert.Equal("Case", (await AppFactory.JsonAsync(await client.GetAsync($"/api/v1/sms/{smsId}")))["data"]!["activityContext"]!.ToString());
    }

    [Fact]
    public async Task SmsRejectsMissingNumberUnknownTemplateAndUnknownIds()
    {
        var tenant = await _app.SeedTenantAsync();
        var client = await _app.ClientAsync(tenant.Code);
        // With neither a number nor a contact, the request gives BadRequest. An unknown template
        // gives NotFound even when a number is supplied.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/sms", new { message = "Hello" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/v1/sms", new { number = "+447700900555", templateTitle = "Unknown" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/v1/sms/unknown")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/v1/messages/unknown")).StatusCode);
    }

    [Fact]
    public async Task SmsTemplatesArePagedUpdatedAndDeleted()
    {
        var tenant = await _app.SeedTenantAsync();
        var client = await _app.ClientAsync(tenant.Code);
        var created = await AppFactory.JsonAsync(await client.PostAsJsonAsync("/api/v1/sms/template", new { title = "Reminder", plainBodyText = "Soon" }));
        var id = created["data"]!["id"]!.ToString();

        await client.PutAsJsonAsync($"/api/v1/sms/template/{id}", new { title = "Reminder 2", plainBodyText = "Very soon" });
        // The first item of the page must show the updated plainBodyText.
        var page = await AppFactory.JsonAsync(await client.GetAsync("/api/v1/sms/template?pageSize=5"));
        Assert.Equal("Very soon", page["data"]![0]!["plainBodyText"]!.ToString());
        await client.DeleteAsync($"/api/v1/sms/template?ids={id}");
        // The tenant's template list is empty after the delete, so only this tenant's templates
        // are listed. Deleting the same id again gives NotFound.
        Assert.Empty((await AppFactory.JsonAsync(await client.GetAsync("/api/v1/sms/template")))["data"]!.AsArray());
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/v1/sms/template?ids={id}")).StatusCode);
    }
}
