/*
 * Lists the users and teams a call can be forwarded to, each with available and busy flags. Both
 * handlers load the tenant's non-deleted rows and filter them in memory by a case-insensitive
 * search term. They ask ICalleeService for each person's state, then drop unavailable or busy
 * entries unless the query asks to include them, and sort by name. The option models live in a
 * shared namespace that the handler namespaces reach through the using directive at the top.
 */
using cyvitix.services.call.Models.Response;
using cyvitix.services.call.Services;

namespace cyvitix.services.call.Models.Response
{
    /// <summary>
    /// IsAvailable and IsBusy come from separate ICalleeService checks, so an entry can carry both
    /// flags at once.
    /// </summary>
    public class CallForwardUserOption
    {
        public string? UserId { get; set; }
        public string? Name { get; set; }
        public bool IsAvailable { get; set; }
        public bool IsBusy { get; set; }
    }

    /// <summary>
    /// For a team, both flags summarise its eligible members as the team handler computes them.
    /// </summary>
    public class CallForwardTeamOption
    {
        public string? TeamId { get; set; }
        public string? Name { get; set; }
        public bool IsAvailable { get; set; }
        public bool IsBusy { get; set; }
    }

    public class CallForwardOptions
    {
        public List<CallForwardUserOption> Users { get; set; } = new();
        public List<CallForwardTeamOption> Teams { get; set; } = new();
    }

    public class CallForwardOptionsResponse : Response<CallForwardOptions>
    {
    }
}

namespace cyvitix.services.call.CallForwardUserOptionsFeature
{
    public class CallForwardUserOptionsQuery : IRequest<CallForwardUserOptionsResponse>
    {
        public string? TenantCode { get; set; }
        public string? SearchTerm { get; set; }
        public bool IncludeBusyUsers { get; set; }
        public bool IncludeUnavailableUsers { get; set; }
    }

    public class CallForwardUserOptionsResponse : Response<List<CallForwardUserOption>>
    {
    }

    public class CallForwardUserOptionsHandler : IRequestHandler<CallForwardUserOptionsQuery, CallForwardUserOptionsResponse>
    {
        private readonly IEntityRepository<User> _userRepository;
        private readonly ICalleeService _calleeService;

        public CallForwardUserOptionsHandler(IEntityRepository<User> userRepository, ICalleeService calleeService)
        {
            _userRepository = userRepository;
            _calleeService = calleeService;
        }

        public async Task<CallForwardUserOptionsResponse> Handle(CallForwardUserOptionsQuery request, CancellationToken cancellationToken)
        {
            var users = await _userRepository.GetAsync(u => u.TenantCode == request.TenantCode && u.IsDeleted == false).ConfigureAwait(false);
            // A null term becomes empty, and every string contains the empty string, so an omitted
            // term keeps all users.
            var searchTerm = request.SearchTerm ?? string.Empty;
            // The search text joins first name, last name and email with spaces, so a full-name
            // term can span the first and last name, and null parts add nothing. Trim drops the
            // joining space when one of the names is missing. With both include flags false, only
            // available, non-busy users remain, and each flag lets its own group back in.
            return new CallForwardUserOptionsResponse
            {
                Data = users
                    .Where(u => $"{u.FirstName} {u.LastName} {u.Email}".Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
                    .Select(u => new CallForwardUserOption
                    {
                        UserId = u.Id, Name = $"{u.FirstName} {u.LastName}".Trim(), IsAvailable = _calleeService.IsAvailable(u), IsBusy = _calleeService.IsBusy(u)
                    })
                    .Where(o => (o.IsAvailable || request.IncludeUnavailableUsers) && (!o.IsBusy || request.IncludeBusyUsers))
                    .OrderBy(o => o.Name)
                    .ToList()
            };
        }
    }
}

namespace cyvitix.services.call.CallForwardTeamOptionsFeature
{
    public class CallForwardTeamOptionsQuery : IRequest<CallForwardTeamOptionsResponse>
    {
        public string? CurrentUserId { get; set; }
        public string? TenantCode { get; set; }
        public string? SearchTerm { get; set; }
        public bool IncludeBusyTeams { get; set; }
        public bool IncludeUnavailableTeams { get; set; }
    }

    public class CallForwardTeamOptionsResponse : Response<List<CallForwardTeamOption>>
    {
    }

    public class CallForwardTeamOptionsHandler : IRequestHandler<CallForwardTeamOptionsQuery, CallForwardTeamOptionsResponse>
    {
        private readonly IEntityRepository<Team> _teamRepository;
        private readonly IEntityRepository<User> _userRepository;
        private readonly ICalleeService _calleeService;

        public CallForwardTeamOptionsHandler(IEntityRepository<Team> teamRepository, IEntityRepository<User> userRepository, ICalleeService calleeService)
        {
            _teamRepository = teamRepository;
            _userRepository = userRepository;
            _calleeService = calleeService;
        }

        public async Task<CallForwardTeamOptionsResponse> Handle(CallForwardTeamOptionsQuery request, CancellationToken cancellationToken)
        {
            // Teams are filtered by name in memory. A team with a null name matches only an empty
            // term.
            var searchTerm = request.SearchTerm ?? string.Empty;
            var teams = (await _teamRepository.GetAsync(t => t.TenantCode == request.TenantCode && t.IsDeleted == false).ConfigureAwait(false))
                .Where(t => (t.Name ?? string.Empty).Contains(searchTerm, StringComparison.OrdinalIgnoreCase)).ToList();
            // The current user is left out of the member pool, so a team whose only available
            // member is that user is reported as unavailable.
            var users = await _userRepository.GetAsync(u => u.TenantCode == request.TenantCode && u.IsDeleted == false && u.Id != request.CurrentUserId)
                .ConfigureAwait(false);
            return new CallForwardTeamOptionsResponse
            {
                Data = teams
                    .Select(t =>
                    {
                        // Members are found by matching the team's UserIds against the loaded
                        // users, so ids of deleted or other-tenant users count for nothing.
                        var available = users.Where(u => t.UserIds.Contains(u.Id) && _calleeService.IsAvailable(u)).ToList();
                        // A team is available when at least one eligible member is available, and
                        // busy only when all of those members are busy. For example, with three
                        // available members of whom two are busy, the team is available and not
                        // busy. The Count check matters because All is true on an empty list.
                        return new CallForwardTeamOption
                        {
                            TeamId = t.Id, Name = t.Name, IsAvailable = available.Count > 0, IsBusy = available.Count > 0 && available.All(_calleeService.IsBusy)
                        };
                    })
                    .Where(o => (o.IsAvailable || request.IncludeUnavailableTeams) && (!o.IsBusy || request.IncludeBusyTeams))
                    .OrderBy(o => o.Name)
                    .ToList()
            };
        }
    }
}
