/*
 * Adds an agent's leg to the conference of an earlier call. It loads the previous call record,
 * makes sure that record has a conference name, and creates and saves a new call record for the
 * agent's leg linked to it. It then returns markup that joins that conference. The tenant code
 * comes from the command, not from a request context. The new record shares the previous record's
 * contact and conference name. The callback URL carries the tenant, user, new record id, call type
 * and remote call id.
 */
using CYVITIX.Service.Datastore.Postgres.Enums;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.HotTransfer.ConferenceDialToAgentFeature
{
    public class ConferenceDialToAgentCommand : IRequest<ConferenceDialToAgentResponse>
    {
        public string? From { get; set; }
        public string? To { get; set; }
        public string? TenantCode { get; set; }
        public string? RemoteId { get; set; }
        public string? UserId { get; set; }
        public string? CallDirection { get; set; }
        public string? PreviousCallRecordId { get; set; }
        public string? CallRecordId { get; set; }
        public string? CorrelationToken { get; set; }
        public string? CallListId { get; set; }
    }

    public class ConferenceDialToAgentResponse : Response<string>
    {
    }

    public class ConferenceDialToAgentHandler : IRequestHandler<ConferenceDialToAgentCommand, ConferenceDialToAgentResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;

        public ConferenceDialToAgentHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork,
            ICallVoiceTwilioService callVoiceTwilioService)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _callVoiceTwilioService = callVoiceTwilioService;
        }

        public async Task<ConferenceDialToAgentResponse> Handle(ConferenceDialToAgentCommand request, CancellationToken cancellationToken)
        {
            var previous = await _callRecordRepository.FindByIdAsync(request.TenantCode, request.PreviousCallRecordId).ConfigureAwait(false);
            if (previous == null)
            {
                return Response.Fail<ConferenceDialToAgentResponse>(ErrorCodes.DataNotFound, $"Call record {request.PreviousCallRecordId} was not found.");
            }

            // A previous record without a conference name takes its own id as the name. For
            // example, record abc with no name gives both records the conference name abc. An
            // existing name is kept.
            previous.ConferenceName ??= previous.Id;
            // The new record uses the supplied CallRecordId when present and a new GUID otherwise,
            // and its Status starts as initiated. CallDirection is parsed case-sensitively into
            // CallType: User gives CallType.User, while user, null or an unknown name falls back
            // to Inbound.
            var agentCallRecord = await _callRecordRepository.AddAsync(new CallRecord
            {
                Id = request.CallRecordId ?? Guid.NewGuid().ToString(),
                TenantCode = request.TenantCode,
                RemoteId = request.RemoteId,
                From = request.From,
                To = request.To,
                UserId = request.UserId,
                ContactId = previous.ContactId,
                CallType = Enum.TryParse<CallType>(request.CallDirection, out var callType) ? callType : CallType.Inbound,
                PreviousCallRecordId = previous.Id,
                ConferenceName = previous.ConferenceName,
                CallListId = request.CallListId,
                Status = "initiated"
            }).ConfigureAwait(false);
            // The new record is saved before the response is built, so the callRecordId in the
            // callback URL refers to a stored record.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // JoinConference receives the previous record's conference name and a
            // callstatus/skipConferenceFunction callback URL. The callType value is the enum name,
            // for example Inbound.
            return new ConferenceDialToAgentResponse
            {
                Data = _callVoiceTwilioService.JoinConference(previous.ConferenceName, _callVoiceTwilioService.CallbackUrl(
                    "callstatus/skipConferenceFunction", new Dictionary<string, string?>
                    {
                        ["X-TENANT-CODE"] = request.TenantCode,
                        ["userId"] = request.UserId,
                        ["callRecordId"] = agentCallRecord.Id,
                        ["callType"] = agentCallRecord.CallType.ToString(),
                        ["callRemoteId"] = request.RemoteId
                    }))
            };
        }
    }
}
