/*
 * Answers a hold callback for a call with the hold-music response from the voice service. The call
 * record is looked up among non-deleted records by id alone. The tenant code stored on that record
 * then selects the cached tenant settings that supply the hold music URL. A missing record fails
 * with ErrorCodes.DataNotFound.
 */
using CYVITIX.Service.Datastore.Postgres.Services.Cache;
using cyvitix.services.call.HoldCallFeature.Models;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.HoldCallFeature.Models
{
    public class TwilioHoldCallResponse : Response<string>
    {
    }
}

namespace cyvitix.services.call.HoldCallFeature.Twilio.Hold
{
    public class TwilioHoldCallCommand : IRequest<TwilioHoldCallResponse>
    {
        public string? CallRecordId { get; set; }
    }

    public class TwilioHoldCallHandler : IRequestHandler<TwilioHoldCallCommand, TwilioHoldCallResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly ITenantCacheService _tenantCacheService;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;

        public TwilioHoldCallHandler(IEntityRepository<CallRecord> callRecordRepository, ITenantCacheService tenantCacheService,
            ICallVoiceTwilioService callVoiceTwilioService)
        {
            _callRecordRepository = callRecordRepository;
            _tenantCacheService = tenantCacheService;
            _callVoiceTwilioService = callVoiceTwilioService;
        }

        public async Task<TwilioHoldCallResponse> Handle(TwilioHoldCallCommand request, CancellationToken cancellationToken)
        {
            var callRecord = await _callRecordRepository.GetFirstOrDefaultAsync(c => c.Id == request.CallRecordId && c.IsDeleted == false)
                .ConfigureAwait(false);
            if (callRecord == null)
            {
                return Response.Fail<TwilioHoldCallResponse>(ErrorCodes.DataNotFound, $"Call record {request.CallRecordId} was not found.");
            }

            var tenantSettings = await _tenantCacheService.GetTenantSettingsAsync(callRecord.TenantCode).ConfigureAwait(false);
            // When the tenant has no cached settings, a null URL is passed through to
            // PlayHoldMusic rather than the handler failing.
            return new TwilioHoldCallResponse { Data = _callVoiceTwilioService.PlayHoldMusic(tenantSettings?.HoldMusicUrl) };
        }
    }
}
