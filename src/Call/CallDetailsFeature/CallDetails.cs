/*
 * Returns the call record for an id as a list. When a conference is requested and the record has a
 * conference name, it returns every record of the tenant with that name, oldest first, instead.
 * The record is loaded once with the tenant from the request context, and its conference name
 * drives the second query.
 */
namespace cyvitix.services.call.CallDetailsFeature
{
    public class CallDetailsQuery : IRequest<CallDetailsResponse>
    {
        public string? CallRecordId { get; set; }
        public bool IsConference { get; set; }
    }

    public class CallDetailsResponse : Response<List<CallRecord>?>
    {
    }

    public class CallDetailsHandler : IRequestHandler<CallDetailsQuery, CallDetailsResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IRequestContext _requestContext;

        public CallDetailsHandler(IEntityRepository<CallRecord> callRecordRepository, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _requestContext = requestContext;
        }

        public async Task<CallDetailsResponse> Handle(CallDetailsQuery request, CancellationToken cancellationToken)
        {
            var tenantCode = _requestContext.TenantCode;
            var callRecord = await _callRecordRepository.FindByIdAsync(tenantCode, request.CallRecordId).ConfigureAwait(false);
            if (callRecord == null)
            {
                // An unknown id gives a success response with null Data, not a failure, so callers
                // must check Data for null.
                return new CallDetailsResponse();
            }

            var conferenceName = callRecord.ConferenceName;
            // Requests that are not for a conference, and records without a conference name, get
            // only the found record in a one-item list.
            if (!request.IsConference || conferenceName == null)
            {
                return new CallDetailsResponse { Data = new List<CallRecord> { callRecord } };
            }

            var conferenceRecords = await _callRecordRepository.GetAsync(c =>
                c.TenantCode == tenantCode && c.IsDeleted == false && c.ConferenceName == conferenceName).ConfigureAwait(false);
            return new CallDetailsResponse { Data = conferenceRecords.OrderBy(c => c.CreatedAt).ToList() };
        }
    }
}
