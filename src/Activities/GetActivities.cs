/*
 * Builds one newest-first activity feed for the current tenant by merging call records and SMS
 * records into a single Activity shape. Calls are found only by contact. Messages are found by
 * contact or, when there is no contact, by phone number. Deleted rows are excluded from both.
 */
namespace cyvitix.services.activities.GetActivitiesFeature
{
    public class GetActivitiesQuery : IRequest<GetActivitiesResponse>
    {
        public string? ContactId { get; set; }
        public string? Number { get; set; }
    }

    public class Activity
    {
        public string? Id { get; set; }
        public string? Type { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? Summary { get; set; }
    }

    public class GetActivitiesResponse : Response<List<Activity>>
    {
    }

    public class GetActivitiesHandler : IRequestHandler<GetActivitiesQuery, GetActivitiesResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IEntityRepository<SmsRecord> _smsRecordRepository;
        private readonly IRequestContext _requestContext;

        public GetActivitiesHandler(IEntityRepository<CallRecord> callRecordRepository, IEntityRepository<SmsRecord> smsRecordRepository,
            IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _smsRecordRepository = smsRecordRepository;
            _requestContext = requestContext;
        }

        public async Task<GetActivitiesResponse> Handle(GetActivitiesQuery request, CancellationToken cancellationToken)
        {
            var tenantCode = _requestContext.TenantCode;
            // Without a ContactId no calls are queried at all, so a query by number alone returns
            // only SMS activity.
            var calls = request.ContactId == null
                ? new List<CallRecord>()
                : await _callRecordRepository.GetAsync(c => c.TenantCode == tenantCode && c.IsDeleted == false && c.ContactId == request.ContactId)
                    .ConfigureAwait(false);
            // ContactId takes precedence over Number: when both are set, Number is ignored.
            var messages = await _smsRecordRepository.GetAsync(s => s.TenantCode == tenantCode && s.IsDeleted == false
                && (request.ContactId != null ? s.ContactId == request.ContactId : s.Number == request.Number)).ConfigureAwait(false);
            // A call's summary is built from its type and status, so a call of type X with status
            // Y reads "X call Y"; an SMS summary is the message text. The descending sort is
            // stable, so when CreatedAt values are equal, calls stay ahead of messages.
            return new GetActivitiesResponse
            {
                Data = calls.Select(c => new Activity { Id = c.Id, Type = "Call", CreatedAt = c.CreatedAt, Summary = $"{c.CallType} call {c.Status}" })
                    .Concat(messages.Select(s => new Activity { Id = s.Id, Type = "Sms", CreatedAt = s.CreatedAt, Summary = s.Message }))
                    .OrderByDescending(a => a.CreatedAt)
                    .ToList()
            };
        }
    }
}
