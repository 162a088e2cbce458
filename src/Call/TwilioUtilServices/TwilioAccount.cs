/*
 * Reads account-level lists from Twilio for the current tenant: the incoming phone numbers and the
 * countries with voice dialing permissions. TwilioAccountHandler holds the shared setup. Its
 * ReadAsync builds a Twilio REST client for the tenant in the request context, runs the caller's
 * read function with it and wraps the list in the response type. It turns a TwilioException into a
 * failure response. Each feature handler supplies only a read function that maps Twilio resources
 * to the plain ActivePhoneNumber or AllowedCountry models.
 */
using Microsoft.Extensions.Options;
using Twilio.Clients;
using CYVITIX.Service.Datastore.Postgres.Services.Cache;
using cyvitix.services.call.CallRecordingFeature;
using cyvitix.services.call.Models;
using cyvitix.services.call.twilio;
using cyvitix.services.core.Models.Configuration;

namespace cyvitix.services.call.Models
{
    public class ActivePhoneNumber
    {
        public string? Sid { get; set; }
        public string? PhoneNumber { get; set; }
        public string? FriendlyName { get; set; }
    }

    public class AllowedCountry
    {
        public string? IsoCode { get; set; }
        public string? Name { get; set; }
    }

    public abstract class TwilioAccountHandler
    {
        private readonly IClientCacheService _clientCacheService;
        private readonly TwilioConfiguration _twilioConfiguration;
        private readonly IRequestContext _requestContext;

        protected TwilioAccountHandler(IClientCacheService clientCacheService, IOptions<TwilioConfiguration> twilioConfiguration, IRequestContext requestContext)
        {
            _clientCacheService = clientCacheService;
            // The options value is read once at construction, so every ReadAsync call on this
            // instance uses that configuration.
            _twilioConfiguration = twilioConfiguration.Value;
            _requestContext = requestContext;
        }

        /// <summary>
        /// The new() constraint lets ReadAsync create TResponse itself and set Data to the list, so
        /// a derived handler supplies only the Twilio call and the mapping. Only TwilioException is
        /// converted; any other exception type leaves the method.
        /// </summary>
        protected async Task<TResponse> ReadAsync<TResponse, TItem>(Func<ITwilioRestClient, Task<List<TItem>>> read)
            where TResponse : Response<List<TItem>>, new()
        {
            try
            {
                // A client is built on each call from the client cache and configuration for the
                // request's tenant, so each tenant reads its own account.
                var client = await TwilioRestClientBuilder.BuildAsync(_clientCacheService, _twilioConfiguration, _requestContext.TenantCode)
                    .ConfigureAwait(false);
                return new TResponse { Data = await read(client).ConfigureAwait(false) };
            }
            catch (Twilio.Exceptions.TwilioException exception)
            {
                return exception.ToResponse<TResponse>();
            }
        }
    }

    public class ContactDetails
    {
        public string? RemoteId { get; set; }
        public string? Name { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Email { get; set; }
    }
}

namespace cyvitix.services.call.TwilioUtilServices.TwilioActivePhoneNumbersFeature
{
    public class TwilioActivePhoneNumbersCommand : IRequest<TwilioActivePhoneNumbersResponse>
    {
    }

    public class TwilioActivePhoneNumbersResponse : Response<List<ActivePhoneNumber>>
    {
    }

    public class TwilioActivePhoneNumbersHandler : TwilioAccountHandler, IRequestHandler<TwilioActivePhoneNumbersCommand, TwilioActivePhoneNumbersResponse>
    {
        public TwilioActivePhoneNumbersHandler(IClientCacheService clientCacheService, IOptions<TwilioConfiguration> twilioConfiguration,
            IRequestContext requestContext) : base(clientCacheService, twilioConfiguration, requestContext)
        {
        }

        /// <summary>
        /// PhoneNumber is a Twilio phone number object; the null-conditional ToString turns a
        /// missing number into null instead of throwing.
        /// </summary>
        public Task<TwilioActivePhoneNumbersResponse> Handle(TwilioActivePhoneNumbersCommand request, CancellationToken cancellationToken) =>
            ReadAsync<TwilioActivePhoneNumbersResponse, ActivePhoneNumber>(async client =>
                (await Twilio.Rest.Api.V2010.Account.IncomingPhoneNumberResource.ReadAsync(client: client).ConfigureAwait(false))
                .Select(n => new ActivePhoneNumber { Sid = n.Sid, PhoneNumber = n.PhoneNumber?.ToString(), FriendlyName = n.FriendlyName }).ToList());
    }
}

namespace cyvitix.services.call.TwilioUtilServices.TwilioAllowedCountriesFeature
{
    public class TwilioAllowedCountriesCommand : IRequest<TwilioAllowedCountriesResponse>
    {
    }

    public class TwilioAllowedCountriesResponse : Response<List<AllowedCountry>>
    {
    }

    public class TwilioAllowedCountriesHandler : TwilioAccountHandler, IRequestHandler<TwilioAllowedCountriesCommand, TwilioAllowedCountriesResponse>
    {
        public TwilioAllowedCountriesHandler(IClientCacheService clientCacheService, IOptions<TwilioConfiguration> twilioConfiguration,
            IRequestContext requestContext) : base(clientCacheService, twilioConfiguration, requestContext)
        {
        }

        /// <summary>
        /// Each dialing-permission country is reduced to its ISO code and name.
        /// </summary>
        public Task<TwilioAllowedCountriesResponse> Handle(TwilioAllowedCountriesCommand request, CancellationToken cancellationToken) =>
            ReadAsync<TwilioAllowedCountriesResponse, AllowedCountry>(async client =>
                (await Twilio.Rest.Voice.V1.DialingPermissions.CountryResource.ReadAsync(client: client).ConfigureAwait(false))
                .Select(c => new AllowedCountry { IsoCode = c.IsoCode, Name = c.Name }).ToList());
    }
}
