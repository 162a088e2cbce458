/*
 * Prices a tenant's call records and usage records for a billing period. Each handler first calls
 * BillingPeriod.ClientForAsync, which rejects a reversed range and loads the tenant's client. The
 * billing engine then adds that client's markup to every charge. Call records come from the local
 * store and are charged per started minute. Service records come from the Twilio usage API and are
 * charged as their price plus the markup.
 */
using Microsoft.Extensions.Options;
using CYVITIX.Service.Datastore.Postgres.Services.Cache;
using cyvitix.services.billing.Services;
using cyvitix.services.call.Services;
using cyvitix.services.call.twilio.Models.Configuration;

namespace cyvitix.services.billing.Services
{
    public interface IBillingEngineService
    {
        /// <summary>
        /// Returns the charge for one call, given its length and the tenant's markup per minute.
        /// </summary>
        decimal GetCallCharge(int durationInSeconds, decimal clientMarkupInDollar);

        decimal GetServiceCharge(decimal price, decimal clientMarkupInDollar);
    }

    public class UnionStreetBillingEngine : IBillingEngineService
    {
        private readonly CostMarkupDetailsConfiguration _costMarkup;

        public UnionStreetBillingEngine(IOptions<CostMarkupDetailsConfiguration> costMarkup)
        {
            _costMarkup = costMarkup.Value;
        }

        /// <summary>
        /// The duration is rounded up to whole minutes before pricing. With a margin of 0.02, a
        /// client markup of 0.01 and a 61-second call, 61/60 = 1.0167 rounds up to 2, giving 2 ×
        /// 0.03 = 0.06. A zero-second call costs nothing.
        /// </summary>
        public decimal GetCallCharge(int durationInSeconds, decimal clientMarkupInDollar) =>
            (int)Math.Ceiling(durationInSeconds / 60m) * (_costMarkup.DrameRixMarginPriceInDollar + clientMarkupInDollar);

        /// <summary>
        /// The markup is added once per record, whatever the usage amount.
        /// </summary>
        public decimal GetServiceCharge(decimal price, decimal clientMarkupInDollar) => price + clientMarkupInDollar;
    }

    public static class BillingPeriod
    {
        /// <summary>
        /// Returns either the client or a ready-made failure of the caller's own response type,
        /// never both. Callers check Failure first and can then treat Client as set. Equal From and
        /// To values pass the range check.
        /// </summary>
        public static async Task<(Client? Client, TResponse? Failure)> ClientForAsync<TResponse>(IClientCacheService clientCacheService, string? tenantCode,
            DateTime from, DateTime to) where TResponse : Response, new()
        {
            if (from > to)
            {
                return (null, Response.Fail<TResponse>(ErrorCodes.Functional, "From must not be after To."));
            }

            var client = await clientCacheService.GetClientAsync(tenantCode).ConfigureAwait(false);
            // A tenant with no cached client yields a HASNotFound failure instead of an exception.
            return client == null ? (null, Response.Fail<TResponse>(ErrorCodes.HASNotFound, $"No client for tenant {tenantCode}.")) : (client, null);
        }
    }
}

namespace cyvitix.services.billing.GetCallRecordsFeature
{
    public class GetCallRecordsRequest
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }

    public class GetCallRecordsQuery : GetCallRecordsRequest, IRequest<GetCallRecordsResponse>
    {
    }

    public class CallDetailRecord
    {
        public string? Id { get; set; }
        public DateTime? StartTime { get; set; }
        public string? From { get; set; }
        public string? To { get; set; }
        public string? CallType { get; set; }
        public int DurationInSeconds { get; set; }
        public decimal Charge { get; set; }
    }

    public class GetCallRecordsResponse : Response<List<CallDetailRecord>>
    {
    }

    public class GetCallRecordsHandler : IRequestHandler<GetCallRecordsQuery, GetCallRecordsResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IClientCacheService _clientCacheService;
        private readonly IBillingEngineService _billingEngineService;
        private readonly IRequestContext _requestContext;

        public GetCallRecordsHandler(IEntityRepository<CallRecord> callRecordRepository, IClientCacheService clientCacheService,
            IBillingEngineService billingEngineService, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _clientCacheService = clientCacheService;
            _billingEngineService = billingEngineService;
            _requestContext = requestContext;
        }

        public async Task<GetCallRecordsResponse> Handle(GetCallRecordsQuery request, CancellationToken cancellationToken)
        {
            var tenantCode = _requestContext.TenantCode;
            var (client, failure) = await BillingPeriod.ClientForAsync<GetCallRecordsResponse>(_clientCacheService, tenantCode, request.From, request.To)
                .ConfigureAwait(false);
            if (failure != null)
            {
                return failure;
            }

            // SpecifyKind only relabels the values as UTC; no time-zone conversion takes place.
            var from = DateTime.SpecifyKind(request.From, DateTimeKind.Utc);
            // A To at exactly midnight is read as a whole day and stretched to that day's last
            // tick, 23:59:59.9999999. A To with any time of day is kept as it is. The range check
            // earlier ran on the unadjusted values.
            var to = DateTime.SpecifyKind(request.To.TimeOfDay == TimeSpan.Zero ? request.To.AddDays(1).AddTicks(-1) : request.To, DateTimeKind.Utc);
            var callRecords = await _callRecordRepository.GetAsync(c => c.TenantCode == tenantCode && c.IsDeleted == false
                && c.StartTime >= from && c.StartTime <= to).ConfigureAwait(false);
            return new GetCallRecordsResponse
            {
                Data = callRecords.OrderBy(c => c.StartTime).Select(c => new CallDetailRecord
                {
                    Id = c.Id,
                    StartTime = c.StartTime,
                    From = c.From,
                    To = c.To,
                    CallType = c.CallType.ToString(),
                    DurationInSeconds = c.DurationInSeconds,
                    Charge = _billingEngineService.GetCallCharge(c.DurationInSeconds, client!.CostMarkupInDollar)
                }).ToList()
            };
        }
    }
}

namespace cyvitix.services.billing.GetServiceDetailRecordsFeature
{
    public class GetServiceDetailRecordsRequest
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }

    public class GetServiceDetailRecordsQuery : GetServiceDetailRecordsRequest, IRequest<GetServiceDetailRecordsResponse>
    {
    }

    public class ServiceDetailRecord
    {
        public string? Category { get; set; }
        public string? Description { get; set; }
        public string? Usage { get; set; }
        public string? UsageUnit { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public decimal Price { get; set; }
        public string? PriceUnit { get; set; }
        public decimal Charge { get; set; }
    }

    public class GetServiceDetailRecordsResponse : Response<List<ServiceDetailRecord>>
    {
    }

    public class GetServiceDetailRecordsHandler : IRequestHandler<GetServiceDetailRecordsQuery, GetServiceDetailRecordsResponse>
    {
        private readonly IUsageRecordsTwilioService _usageRecordsTwilioService;
        private readonly IClientCacheService _clientCacheService;
        private readonly IBillingEngineService _billingEngineService;
        private readonly IRequestContext _requestContext;

        public GetServiceDetailRecordsHandler(IUsageRecordsTwilioService usageRecordsTwilioService, IClientCacheService clientCacheService,
            IBillingEngineService billingEngineService, IRequestContext requestContext)
        {
            _usageRecordsTwilioService = usageRecordsTwilioService;
            _clientCacheService = clientCacheService;
            _billingEngineService = billingEngineService;
            _requestContext = requestContext;
        }

        public async Task<GetServiceDetailRecordsResponse> Handle(GetServiceDetailRecordsQuery request, CancellationToken cancellationToken)
        {
            var tenantCode = _requestContext.TenantCode;
            var (client, failure) = await BillingPeriod.ClientForAsync<GetServiceDetailRecordsResponse>(_clientCacheService, tenantCode, request.From, request.To)
                .ConfigureAwait(false);
            if (failure != null)
            {
                return failure;
            }

            try
            {
                // The raw From and To go to the usage API, without the midnight stretch applied to
                // call records.
                var usageRecords = await _usageRecordsTwilioService.GetUsageRecordsAsync(tenantCode, request.From, request.To).ConfigureAwait(false);
                return new GetServiceDetailRecordsResponse
                {
                    Data = usageRecords.Select(u => new ServiceDetailRecord
                    {
                        Category = u.Category?.ToString(),
                        Description = u.Description,
                        Usage = u.Usage,
                        UsageUnit = u.UsageUnit,
                        StartDate = u.StartDate,
                        EndDate = u.EndDate,
                        Price = u.Price ?? 0,
                        PriceUnit = u.PriceUnit,
                        Charge = _billingEngineService.GetServiceCharge(u.Price ?? 0, client!.CostMarkupInDollar)
                    }).ToList()
                };
            }
            catch (Twilio.Exceptions.TwilioException exception)
            {
                // Only Twilio exceptions become a Technical failure carrying the exception
                // message; any other exception propagates.
                return Response.Fail<GetServiceDetailRecordsResponse>(ErrorCodes.Technical, exception.Message);
            }
        }
    }
}
