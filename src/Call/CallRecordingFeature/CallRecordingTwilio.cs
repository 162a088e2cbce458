/*
 * Pauses or resumes a running call recording, or starts one, through the recording service, and
 * turns Twilio exceptions into failed responses. Both handlers return a
 * CallRecordingTwilioResponse whose Data is the string the service returns. Both use
 * TwilioFailures.ToResponse for errors. Starting a recording first resolves the call record from
 * the call sid. That record supplies the tenant, record, user and team ids for the status callback
 * URL.
 */
using cyvitix.services.call.CallRecordingFeature;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.CallRecordingFeature
{
    public class CallRecordingTwilioResponse : Response<string>
    {
    }

    public static class TwilioFailures
    {
        /// <summary>
        /// An ApiException with Status 404 becomes DataNotFound, and any other TwilioException
        /// becomes SystemError. For example, a 400 ApiException yields SystemError. The exception
        /// message is kept in both cases.
        /// </summary>
        public static TResponse ToResponse<TResponse>(this Twilio.Exceptions.TwilioException exception) where TResponse : Response, new() =>
            Response.Fail<TResponse>(
                exception is Twilio.Exceptions.ApiException { Status: 404 } ? ErrorCodes.DataNotFound : ErrorCodes.SystemError, exception.Message);
    }
}

namespace cyvitix.services.call.CallRecordingFeature.CallRecordingToggleFeature
{
    /// <summary>
    /// IsPaused is passed straight through as the paused state to set on the recording.
    /// </summary>
    public class CallRecordingToggleRequest
    {
        public string? CallRemoteId { get; set; }
        public bool IsPaused { get; set; }
        public string? RecordingRemoteId { get; set; }
    }

    public class CallRecordingToggleCommand : CallRecordingToggleRequest, IRequest<CallRecordingTwilioResponse>
    {
    }

    public class CallRecordingToggleHandler : IRequestHandler<CallRecordingToggleCommand, CallRecordingTwilioResponse>
    {
        private readonly ICallRecordingTwilioService _callRecordingTwilioService;
        private readonly IRequestContext _requestContext;

        public CallRecordingToggleHandler(ICallRecordingTwilioService callRecordingTwilioService, IRequestContext requestContext)
        {
            _callRecordingTwilioService = callRecordingTwilioService;
            _requestContext = requestContext;
        }

        public async Task<CallRecordingTwilioResponse> Handle(CallRecordingToggleCommand request, CancellationToken cancellationToken)
        {
            // Both ids are checked for null or empty before any remote call. IsPaused needs no
            // check because it is a bool.
            if (string.IsNullOrEmpty(request.CallRemoteId) || string.IsNullOrEmpty(request.RecordingRemoteId))
            {
                return Response.Fail<CallRecordingTwilioResponse>(ErrorCodes.ValidationError, "Call and recording ids are required.");
            }

            try
            {
                return new CallRecordingTwilioResponse
                {
                    Data = await _callRecordingTwilioService.SetRecordingPausedAsync(_requestContext.TenantCode, request.CallRemoteId,
                        request.RecordingRemoteId, request.IsPaused).ConfigureAwait(false)
                };
            }
            catch (Twilio.Exceptions.TwilioException exception)
            {
                // Only Twilio exceptions become failed responses; other exceptions reach the
                // caller.
                return exception.ToResponse<CallRecordingTwilioResponse>();
            }
        }
    }
}

namespace cyvitix.services.call.CallRecordingFeature.InitializeCallRecordingFeature
{
    public class InitializeCallRecordingRequest
    {
        public string? UserId { get; set; }
    }

    public class InitializeCallRecordingCommand : InitializeCallRecordingRequest, IRequest<CallRecordingTwilioResponse>
    {
        public string? CallSid { get; set; }
    }

    public class InitializeCallRecordingHandler : IRequestHandler<InitializeCallRecordingCommand, CallRecordingTwilioResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly ICallRecordingTwilioService _callRecordingTwilioService;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;
        private readonly IRequestContext _requestContext;

        public InitializeCallRecordingHandler(IEntityRepository<CallRecord> callRecordRepository, ICallRecordingTwilioService callRecordingTwilioService,
            ICallVoiceTwilioService callVoiceTwilioService, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _callRecordingTwilioService = callRecordingTwilioService;
            _callVoiceTwilioService = callVoiceTwilioService;
            _requestContext = requestContext;
        }

        public async Task<CallRecordingTwilioResponse> Handle(InitializeCallRecordingCommand request, CancellationToken cancellationToken)
        {
            var tenantCode = _requestContext.TenantCode;
            // The record is matched by RemoteId equal to CallSid within the current tenant.
            // Without a match no recording is started, because the callback URL needs the record's
            // ids.
            var callRecord = await _callRecordRepository.GetFirstOrDefaultAsync(c =>
                c.RemoteId == request.CallSid && c.TenantCode == tenantCode && c.IsDeleted == false).ConfigureAwait(false);
            if (callRecord == null)
            {
                return Response.Fail<CallRecordingTwilioResponse>(ErrorCodes.DataNotFound, $"No call record for call {request.CallSid}.");
            }

            try
            {
                return new CallRecordingTwilioResponse
                {
                    Data = await _callRecordingTwilioService.StartRecordingAsync(tenantCode, request.CallSid!,
                        _callVoiceTwilioService.RecordingStatusCallbackUrl(callRecord)).ConfigureAwait(false)
                };
            }
            catch (Twilio.Exceptions.TwilioException exception)
            {
                return exception.ToResponse<CallRecordingTwilioResponse>();
            }
        }
    }
}
