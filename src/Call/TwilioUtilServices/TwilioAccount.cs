using Microsoft.Extensions.Options;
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

    public class TwilioActivePhoneNumbersHandler : IRequestHandler<TwilioActivePhoneNumbersCommand, TwilioActivePhoneNumbersResponse>
    {
        private readonly IClientCacheService _clientCacheService;
        private readonly TwilioConfiguration _twilioConfiguration;
        private readonly IRequestContext _requestContext;

        public TwilioActivePhoneNumbersHandler(IClientCacheService clientCacheService, IOptions<TwilioConfiguration> twilioConfiguration,
            IRequestContext requestContext)
        {
            _clientCacheService = clientCacheService;
            _twilioConfiguration = twilioConfiguration.Value;
            _requestContext = requestContext;
        }

        public async Task<TwilioActivePhoneNumbersResponse> Handle(TwilioActivePhoneNumbersCommand request, CancellationToken cancellationToken)
        {
            try
            {
                var client = await TwilioRestClientBuilder.BuildAsync(_clientCacheService, _twilioConfiguration, _requestContext.TenantCode)
                    .ConfigureAwait(false);
                var numbers = await Twilio.Rest.Api.V2010.Account.IncomingPhoneNumberResource.ReadAsync(client: client).ConfigureAwait(false);
                return new TwilioActivePhoneNumbersResponse
                {
                    Data = numbers.Select(n => new ActivePhoneNumber { Sid = n.Sid, PhoneNumber = n.PhoneNumber?.ToString(), FriendlyName = n.FriendlyName })
                        .ToList()
                };
            }
            catch (Twilio.Exceptions.TwilioException exception)
            {
                return exception.ToResponse<TwilioActivePhoneNumbersResponse>();
            }
        }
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

    public class TwilioAllowedCountriesHandler : IRequestHandler<TwilioAllowedCountriesCommand, TwilioAllowedCountriesResponse>
    {
        private readonly IClientCacheService _clientCacheService;
        private readonly TwilioConfiguration _twilioConfiguration;
        private readonly IRequestContext _requestContext;

        public TwilioAllowedCountriesHandler(IClientCacheService clientCacheService, IOptions<TwilioConfiguration> twilioConfiguration,
            IRequestContext requestContext)
        {
            _clientCacheService = clientCacheService;
            _twilioConfiguration = twilioConfiguration.Value;
            _requestContext = requestContext;
        }

        public async Task<TwilioAllowedCountriesResponse> Handle(TwilioAllowedCountriesCommand request, CancellationToken cancellationToken)
        {
            try
            {
                var client = await TwilioRestClientBuilder.BuildAsync(_clientCacheService, _twilioConfiguration, _requestContext.TenantCode)
                    .ConfigureAwait(false);
                var countries = await Twilio.Rest.Voice.V1.DialingPermissions.CountryResource.ReadAsync(client: client).ConfigureAwait(false);
                return new TwilioAllowedCountriesResponse
                {
                    Data = countries.Select(c => new AllowedCountry { IsoCode = c.IsoCode, Name = c.Name }).ToList()
                };
            }
            catch (Twilio.Exceptions.TwilioException exception)
            {
                return exception.ToResponse<TwilioAllowedCountriesResponse>();
            }
        }
    }
}
