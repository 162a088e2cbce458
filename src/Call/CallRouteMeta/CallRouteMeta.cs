/*
 * Reports whether the caller of an incoming call is on the tenant's blocked-number list. The
 * handler reads the tenant settings from the cache, normalises the caller's number with "GB" as
 * the default region, and tests that number against BlockedNumbers. Only IsBlocked is filled in,
 * and the other CallRouteMetadata fields keep their defaults.
 */
using CYVITIX.Services.Calls.Services.PhoneNumber;
using CYVITIX.Service.Datastore.Postgres.Services.Cache;
using cyvitix.services.call.CallRouteCalledPhoneNumberFeature.Models;

namespace cyvitix.services.call.CallRouteCalledPhoneNumberFeature
{
}

namespace cyvitix.services.call.CallRouteCalledPhoneNumberFeature.Models
{
    /// <summary>
    /// Shared result shape for route lookups. The block check sets only IsBlocked, while the route
    /// selection handler sets the route-type and team fields and leaves IsBlocked false.
    /// </summary>
    public class CallRouteMetadata
    {
        public bool IsBlocked { get; set; }
        public string? CallRouteType { get; set; }
        public bool IsTeamHuntGroupEnabled { get; set; }
        public string? TeamAutoAttendantMessage { get; set; }
        public string? TeamAutoAttendantAudioUrl { get; set; }
        public string? TeamId { get; set; }
    }
}

namespace cyvitix.services.call.CallRouteMeta
{
    public class CallRouteMetaQuery : IRequest<CallRouteMetaResponse>
    {
        public string? TenantCode { get; set; }
        public string? FromNumber { get; set; }
    }

    public class CallRouteMetaResponse : Response<CallRouteMetadata>
    {
    }

    public class CallRouteMetaHandler : IRequestHandler<CallRouteMetaQuery, CallRouteMetaResponse>
    {
        private readonly ITenantCacheService _tenantCacheService;
        private readonly IPhoneNumberFormatter _phoneNumberFormatter;

        public CallRouteMetaHandler(ITenantCacheService tenantCacheService, IPhoneNumberFormatter phoneNumberFormatter)
        {
            _tenantCacheService = tenantCacheService;
            _phoneNumberFormatter = phoneNumberFormatter;
        }

        public async Task<CallRouteMetaResponse> Handle(CallRouteMetaQuery request, CancellationToken cancellationToken)
        {
            var tenantSettings = await _tenantCacheService.GetTenantSettingsAsync(request.TenantCode).ConfigureAwait(false);
            // If formatting gives null or a null Number, the raw From value is compared instead. A
            // null From becomes an empty string, and missing tenant settings yield false rather
            // than an error.
            var from = _phoneNumberFormatter.FormatContactNumber(request.FromNumber, "GB")?.Number ?? request.FromNumber;
            return new CallRouteMetaResponse
            {
                Data = new CallRouteMetadata { IsBlocked = tenantSettings?.BlockedNumbers.Contains(from ?? string.Empty) == true }
            };
        }
    }
}
