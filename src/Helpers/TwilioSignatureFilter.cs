/*
 * Action filter that lets a webhook call through only when its X-Twilio-Signature header validates
 * against the tenant's sub-account token. The X-TENANT-CODE query value picks the tenant, and the
 * client comes from the client cache. The signature is checked over the rebuilt callback URL and
 * the posted form fields.
 */
using cyvitix.services.core.Models.Configuration;
using CYVITIX.Service.Datastore.Postgres.Services.Cache;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using Twilio.Security;

namespace cyvitix.services.host.Helpers
{
    public class TwilioSignatureFilter : IAsyncActionFilter
    {
        private readonly IClientCacheService _clientCacheService;
        private readonly TwilioConfiguration _twilioConfiguration;

        public TwilioSignatureFilter(IClientCacheService clientCacheService, IOptions<TwilioConfiguration> twilioConfiguration)
        {
            _clientCacheService = clientCacheService;
            _twilioConfiguration = twilioConfiguration.Value;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var request = context.HttpContext.Request;
            var client = await _clientCacheService.GetClientAsync(request.Query["X-TENANT-CODE"]).ConfigureAwait(false);
            // The URL is rebuilt from the configured callback base plus the request path and query
            // string, because the signature covers the full URL including its query.
            var url = $"{_twilioConfiguration.CallbackUrl.TrimEnd('/')}{request.Path}{request.QueryString}";
            // Requests without form content are validated against an empty parameter set.
            var form = request.HasFormContentType ? (await request.ReadFormAsync().ConfigureAwait(false)).ToDictionary(f => f.Key, f => f.Value.ToString()) : new();

            var signature = request.Headers["X-Twilio-Signature"].ToString();

            // A missing client or token, an empty signature header or a failed check each end the
            // call with 403, and the action never runs.
            if (client?.VoipSubAccountToken == null || signature.Length == 0
                || !new RequestValidator(client.VoipSubAccountToken).Validate(url, form, signature))
            {
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
                return;
            }

            await next().ConfigureAwait(false);
        }
    }
}
