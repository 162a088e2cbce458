/*
 * Computes call statistics for one tenant over a date range. The handler validates the tenant code
 * and range, then loads that tenant's non-deleted call records created within the range. It folds
 * them in memory into counts by call type and by status, plus total and average duration, in a
 * TenantCallAnalytics result. The tenant comes from the command, not from a request context.
 */
using cyvitix.services.call.TenantAnalytics.TenanatCallAnalyticsFeature.Models;

namespace cyvitix.services.call.TenantAnalytics.TenanatCallAnalyticsFeature.Models
{
    public class TenantCallAnalytics
    {
        public int TotalCalls { get; set; }
        public Dictionary<string, int> CallsByType { get; set; } = new();
        public Dictionary<string, int> CallsByStatus { get; set; } = new();
        public int TotalDurationInSeconds { get; set; }
        public double AverageDurationInSeconds { get; set; }
    }
}

namespace cyvitix.services.call.TenantAnalytics
{
    public class TenantCallAnalyticsCommand : IRequest<TenantCallAnalyticsResponse>
    {
        public string? TenantCode { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }

    public class TenantCallAnalyticsResponse : Response<TenantCallAnalytics>
    {
    }

    public class TenantCallAnalyticsHandler : IRequestHandler<TenantCallAnalyticsCommand, TenantCallAnalyticsResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;

        public TenantCallAnalyticsHandler(IEntityRepository<CallRecord> callRecordRepository)
        {
            _callRecordRepository = callRecordRepository;
        }

        public async Task<TenantCallAnalyticsResponse> Handle(TenantCallAnalyticsCommand request, CancellationToken cancellationToken)
        {
            // FromDate equal to ToDate passes. Both ends are inclusive in the query below, so such
            // a range matches only records created at exactly that instant.
            if (string.IsNullOrEmpty(request.TenantCode) || request.FromDate > request.ToDate)
            {
                return Response.Fail<TenantCallAnalyticsResponse>(ErrorCodes.ValidationError, "A tenant code and a valid date range are required.");
            }

            // All matching records are loaded and then grouped in memory, so the work grows with
            // the number of calls in the range.
            var callRecords = await _callRecordRepository.GetAsync(c => c.TenantCode == request.TenantCode && c.IsDeleted == false
                && c.CreatedAt >= request.FromDate && c.CreatedAt <= request.ToDate).ConfigureAwait(false);
            // Records with a null Status are counted under "unknown". The average is guarded
            // because Enumerable.Average throws on an empty sequence. With durations 30 and 90 the
            // result is 2 calls, a total of 120 and an average of 60.0.
            return new TenantCallAnalyticsResponse
            {
                Data = new TenantCallAnalytics
                {
                    TotalCalls = callRecords.Count,
                    CallsByType = callRecords.GroupBy(c => c.CallType.ToString()).ToDictionary(g => g.Key, g => g.Count()),
                    CallsByStatus = callRecords.GroupBy(c => c.Status ?? "unknown").ToDictionary(g => g.Key, g => g.Count()),
                    TotalDurationInSeconds = callRecords.Sum(c => c.DurationInSeconds),
                    AverageDurationInSeconds = callRecords.Count == 0 ? 0 : callRecords.Average(c => c.DurationInSeconds)
                }
            };
        }
    }
}
