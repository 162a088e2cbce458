/*
 * Picks the route for a dialled number and describes it as CallRouteMetadata. The router is asked
 * for the route by tenant and the To number. A route with a team is reported as "Team", together
 * with that team's hunt-group flag, auto-attendant message, audio URL and id. A route with only a
 * user id is reported as "User", and no route at all as "None".
 */
using cyvitix.services.call.CallRouteCalledPhoneNumberFeature.Models;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.CallRouteSelectionFeature
{
    public class CallRouteSelectionQuery : IRequest<CallRouteSelectionResponse>
    {
        public string? TenantCode { get; set; }
        public string? From { get; set; }
        public string? To { get; set; }
    }

    public class CallRouteSelectionResponse : Response<CallRouteMetadata>
    {
    }

    public class CallRouteSelectionHandler : IRequestHandler<CallRouteSelectionQuery, CallRouteSelectionResponse>
    {
        private readonly ICallRouter _callRouter;

        public CallRouteSelectionHandler(ICallRouter callRouter)
        {
            _callRouter = callRouter;
        }

        public async Task<CallRouteSelectionResponse> Handle(CallRouteSelectionQuery request, CancellationToken cancellationToken)
        {
            var route = await _callRouter.GetRouteAsync(request.TenantCode, request.To).ConfigureAwait(false);
            var team = route?.Team;
            // A team takes precedence over a user id when a route has both. For "User" and "None"
            // the team fields stay null and the hunt-group flag stays false.
            return new CallRouteSelectionResponse
            {
                Data = new CallRouteMetadata
                {
                    CallRouteType = team != null ? "Team" : route?.UserId != null ? "User" : "None",
                    IsTeamHuntGroupEnabled = team?.IsHuntGroupEnabled ?? false,
                    TeamAutoAttendantMessage = team?.AutoAttendantMessage,
                    TeamAutoAttendantAudioUrl = team?.AutoAttendantAudioUrl,
                    TeamId = team?.Id
                }
            };
        }
    }
}
