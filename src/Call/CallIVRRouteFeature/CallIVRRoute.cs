/*
 * Sends an IVR route request on as a general call routing query. It copies the caller, callee,
 * call sid, tenant, correlation token and route code into a CallRouteQuery. The query goes through
 * the mediator with the same cancellation token, and the result of that query's handler is
 * returned unchanged.
 */
using cyvitix.services.call.CallRouteFeature;

namespace cyvitix.services.call.CallIVRRouteFeature
{
    public class CallIVRRouteRequest
    {
        public string? From { get; set; }
        public string? To { get; set; }
        public string? CallSid { get; set; }
        public string? RouteCode { get; set; }
    }

    public class CallIVRRouteCommand : CallIVRRouteRequest, IRequest<CallRouteResponse>
    {
        public string? TenantCode { get; set; }
        public string? CorrelationToken { get; set; }
    }

    public class CallIVRRouteHandler : IRequestHandler<CallIVRRouteCommand, CallRouteResponse>
    {
        private readonly IMediator _mediator;

        public CallIVRRouteHandler(IMediator mediator)
        {
            _mediator = mediator;
        }

        public Task<CallRouteResponse> Handle(CallIVRRouteCommand request, CancellationToken cancellationToken) =>
            _mediator.Send(new CallRouteQuery
            {
                From = request.From,
                To = request.To,
                CallSid = request.CallSid,
                TenantCode = request.TenantCode,
                CorrelationToken = request.CorrelationToken,
                RouteCode = request.RouteCode
            }, cancellationToken);
    }
}
