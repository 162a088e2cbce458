/*
 * Answers a queue wait callback with hold-music output. The handler finds the team by id within
 * the tenant, skipping deleted teams. It returns the string the Twilio voice service builds from
 * the caller's queue position and the team's WaitMusicUrl.
 */
using cyvitix.services.call.CallWaitMusic.Models;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.CallWaitMusic.Models
{
    /// <summary>
    /// Queue values arrive as strings and are passed on unparsed. The handler reads only
    /// QueuePosition.
    /// </summary>
    public class CallWaitMusicRequest
    {
        public string? AvgQueueTime { get; set; }
        public string? QueuePosition { get; set; }
        public string? QueueSid { get; set; }
        public string? QueueTime { get; set; }
    }
}

namespace cyvitix.services.call.CallWaitMusic
{
    public class CallWaitMusicQuery : CallWaitMusicRequest, IRequest<CallWaitMusicResponse>
    {
        public string? TenantCode { get; set; }
        public string? TeamId { get; set; }
        public string? CorrelationToken { get; set; }
        public string? CallRecordId { get; set; }
    }

    public class CallWaitMusicResponse : Response<string>
    {
    }

    public class CallWaitMusicHandler : IRequestHandler<CallWaitMusicQuery, CallWaitMusicResponse>
    {
        private readonly IEntityRepository<Team> _teamRepository;
        private readonly ICallVoiceTwilioService _callVoiceTwilioService;

        public CallWaitMusicHandler(IEntityRepository<Team> teamRepository, ICallVoiceTwilioService callVoiceTwilioService)
        {
            _teamRepository = teamRepository;
            _callVoiceTwilioService = callVoiceTwilioService;
        }

        public async Task<CallWaitMusicResponse> Handle(CallWaitMusicQuery request, CancellationToken cancellationToken)
        {
            var team = await _teamRepository.GetFirstOrDefaultAsync(t =>
                t.Id == request.TeamId && t.TenantCode == request.TenantCode && t.IsDeleted == false).ConfigureAwait(false);
            // A team that is unknown, deleted or in another tenant fails with DataNotFound, naming
            // the requested id. No music is produced in that case.
            return team == null
                ? Response.Fail<CallWaitMusicResponse>(ErrorCodes.DataNotFound, $"Team {request.TeamId} was not found.")
                : new CallWaitMusicResponse { Data = _callVoiceTwilioService.PlayWaitMusic(request.QueuePosition, team.WaitMusicUrl) };
        }
    }
}
