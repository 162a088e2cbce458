/*
 * Sends e-mail through two interchangeable IEmailService implementations: one posts to the
 * SendGrid API with a key and host from configuration, the other speaks SMTP to the host stored in
 * the tenant's settings. Each builds a message from an EmailRecord, using plain text when BodyType
 * is exactly "text" and HTML otherwise, adds To, Cc and Bcc recipients and an optional uploaded
 * attachment, then hands the message to its private SendAsync. Both return a message id on
 * success. Voicemail notifications use a stored template on the API path and a plain-text message
 * on the SMTP path.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Options;
using MimeKit;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace cyvitix.services.email.Models.Configuration
{
    public class EmailCredentialsConfiguration
    {
        public string? SendGridApiKey { get; set; }
        /// <summary>
        /// Read as the SendGrid template id for voicemail notifications.
        /// </summary>
        public string? VoicemailNotification { get; set; }
        public string? SendGridHost { get; set; }
    }
}

namespace cyvitix.services.email.Services
{
    using cyvitix.services.email.Models.Configuration;

    public interface IEmailService
    {
        Task<string?> SendEmailAsync(EmailRecord email, IFormFile? attachment, TenantSettings? tenantSettings);

        Task SendVoicemailNotificationAsync(string toAddress, string? caller, string? recordingUrl, TenantSettings? tenantSettings);
    }

    public class SendGridService : IEmailService
    {
        private const string VoicemailSender = "voicemail@cyvitix.com";
        private readonly ILogger<SendGridService>? _logger;
        private readonly EmailCredentialsConfiguration _configuration;

        /// <summary>
        /// A missing options object becomes an empty configuration, so sends then run with a null
        /// API key and host instead of failing here.
        /// </summary>
        public SendGridService(ILogger<SendGridService>? logger, IOptions<EmailCredentialsConfiguration>? configuration)
        {
            _logger = logger;
            _configuration = configuration?.Value ?? new EmailCredentialsConfiguration();
        }

        public async Task<string?> SendEmailAsync(EmailRecord email, IFormFile? attachment, TenantSettings? tenantSettings)
        {
            var message = new SendGridMessage { From = new EmailAddress(email.FromAddress), Subject = email.Subject };
            // The comparison is exact and case-sensitive, so a BodyType of "Text" or null sends
            // the body as HTML.
            if (email.BodyType == "text")
            {
                message.PlainTextContent = email.Body;
            }
            else
            {
                message.HtmlContent = email.Body;
            }

            message.AddTos(email.Recipients.Select(r => new EmailAddress(r)).ToList());
            email.RecipientsCc.ForEach(r => message.AddCc(r));
            email.RecipientsBcc.ForEach(r => message.AddBcc(r));
            if (attachment != null)
            {
                // The upload is attached under its own file name and content type.
                await message.AddAttachmentAsync(attachment.FileName, attachment.OpenReadStream(), attachment.ContentType).ConfigureAwait(false);
            }

            return await SendAsync(message).ConfigureAwait(false);
        }

        public async Task SendVoicemailNotificationAsync(string toAddress, string? caller, string? recordingUrl, TenantSettings? tenantSettings)
        {
            var message = new SendGridMessage { From = new EmailAddress(VoicemailSender), TemplateId = _configuration.VoicemailNotification };
            message.AddTo(toAddress);
            // The anonymous object's property names, caller and recordingUrl, become the keys the
            // template receives.
            message.SetTemplateData(new { caller, recordingUrl });
            await SendAsync(message).ConfigureAwait(false);
        }

        private async Task<string?> SendAsync(SendGridMessage message)
        {
            // A new client is built for each send from the configured key and host.
            var client = new SendGridClient(new SendGridClientOptions { ApiKey = _configuration.SendGridApiKey, Host = _configuration.SendGridHost });
            var response = await client.SendEmailAsync(message).ConfigureAwait(false);
            // A failed status is logged with the response body and then raised as an
            // HttpRequestException, so a caller never receives an id for a message that was not
            // accepted.
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Body.ReadAsStringAsync().ConfigureAwait(false);
                _logger?.LogError("SendGrid answered {StatusCode}: {Body}", response.StatusCode, body);
                throw new HttpRequestException($"SendGrid answered {response.StatusCode}");
            }

            // The id comes from the X-Message-Id response header; if that header is missing, the
            // result is null.
            return response.Headers.TryGetValues("X-Message-Id", out var ids) ? ids.FirstOrDefault() : null;
        }
    }

    public class GmailMailService : IEmailService
    {
        private readonly ILogger<GmailMailService>? _logger;

        public GmailMailService(ILogger<GmailMailService>? logger)
        {
            _logger = logger;
        }

        public async Task<string?> SendEmailAsync(EmailRecord email, IFormFile? attachment, TenantSettings? tenantSettings)
        {
            var builder = new BodyBuilder();
            if (email.BodyType == "text")
            {
                builder.TextBody = email.Body;
            }
            else
            {
                builder.HtmlBody = email.Body;
            }

            if (attachment != null)
            {
                await builder.Attachments.AddAsync(attachment.FileName, attachment.OpenReadStream(), ContentType.Parse(attachment.ContentType))
                    .ConfigureAwait(false);
            }

            var message = new MimeMessage { Subject = email.Subject, Body = builder.ToMessageBody() };
            // MailboxAddress.Parse throws on a malformed address, so one bad recipient stops the
            // whole message before any connection is made.
            message.From.Add(MailboxAddress.Parse(email.FromAddress));
            message.To.AddRange(email.Recipients.Select(MailboxAddress.Parse));
            message.Cc.AddRange(email.RecipientsCc.Select(MailboxAddress.Parse));
            message.Bcc.AddRange(email.RecipientsBcc.Select(MailboxAddress.Parse));
            return await SendAsync(message, tenantSettings).ConfigureAwait(false);
        }

        public async Task SendVoicemailNotificationAsync(string toAddress, string? caller, string? recordingUrl, TenantSettings? tenantSettings)
        {
            var message = new MimeMessage
            {
                Subject = $"New voicemail from {caller}",
                Body = new TextPart("plain") { Text = $"You have a new voicemail from {caller}: {recordingUrl}" }
            };
            // Without tenant settings or an SMTP user name, the recipient is also used as the
            // sender; SendAsync still throws if there is no SMTP host.
            message.From.Add(MailboxAddress.Parse(tenantSettings?.SmtpUserName ?? toAddress));
            message.To.Add(MailboxAddress.Parse(toAddress));
            await SendAsync(message, tenantSettings).ConfigureAwait(false);
        }

        private async Task<string?> SendAsync(MimeMessage message, TenantSettings? tenantSettings)
        {
            // This check runs before connecting, and it also guarantees that tenantSettings is
            // non-null for the lines below.
            if (string.IsNullOrEmpty(tenantSettings?.SmtpHost))
            {
                throw new InvalidOperationException("The tenant has no SMTP settings.");
            }

            using var client = new SmtpClient();
            // SecureSocketOptions.Auto lets MailKit choose implicit TLS or STARTTLS from the port
            // and what the server offers.
            await client.ConnectAsync(tenantSettings.SmtpHost, tenantSettings.SmtpPort, SecureSocketOptions.Auto).ConfigureAwait(false);
            // Login is attempted only when the server advertises authentication and a user name is
            // set; otherwise the message is sent unauthenticated.
            if (client.Capabilities.HasFlag(SmtpCapabilities.Authentication) && !string.IsNullOrEmpty(tenantSettings.SmtpUserName))
            {
                await client.AuthenticateAsync(tenantSettings.SmtpUserName, tenantSettings.SmtpPassword).ConfigureAwait(false);
            }

            await client.SendAsync(message).ConfigureAwait(false);
            // Passing true sends QUIT, so the server ends the session cleanly before the client is
            // disposed.
            await client.DisconnectAsync(true).ConfigureAwait(false);
            _logger?.LogInformation("Sent e-mail {MessageId} through {SmtpHost}", message.MessageId, tenantSettings.SmtpHost);
            // Returns the message's own Message-Id, the same value logged above.
            return message.MessageId;
        }
    }
}
