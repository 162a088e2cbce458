/*
 * Declares the call service contracts, the RouteTarget record and implementations of the router,
 * callee and contact-lookup services. DefaultCallRouter turns a dialled number into a RouteTarget:
 * the number's user id and its active team, if any. The incoming call handlers act on that target.
 * CalleeService judges whether a user can take a call and filters a team's members by that rule.
 * ContactResolveService finds a contact by phone number. The router and the contact lookup both
 * format numbers with "GB" as the default region, and both fall back to the raw input when
 * formatting fails.
 */
using CYVITIX.Services.Calls.Services.PhoneNumber;
using cyvitix.services.call.CallRouteFeature;

namespace cyvitix.services.call.Services
{
    /// <summary>
    /// Each method returns call-control markup as a string, for a handler to send back as the
    /// webhook answer.
    /// </summary>
    public interface ICallVoiceTwilioService
    {
        Task<string> GetHangUpTwimlAsync();

        Task<string> GetTwimlForCallRouting(CallRoute data);

        string CallbackUrl(string path, IDictionary<string, string?> query);

        /// <summary>
        /// sipHeaders is optional. OutgoingSipCall sets it only when the request carries a SIP
        /// header.
        /// </summary>
        string DialNumber(string? number, string? callerId, string? statusCallbackUrl, string? sipHeaders = null);

        string DialClient(string? userId, string? callerId, string? actionUrl, string? statusCallbackUrl);

        string DialSip(string sipUri, string? callerId);

        string JoinConference(string conferenceName, string statusCallbackUrl);

        string Redirect(string url, Twilio.Http.HttpMethod method);

        string RecordVoicemail(string? greeting, string recordingStatusCallbackUrl);

        string PlayHoldMusic(string? musicUrl);

        string PlayWaitMusic(string? queuePosition, string? musicUrl);
    }

    public interface ICallTokenTwilioService
    {
        Task<string> CreateVoiceTokenAsync(string? tenantCode, string identity);
    }

    public interface ICallRecordingTwilioService
    {
        Task<string> StartRecordingAsync(string? tenantCode, string callSid, string statusCallbackUrl);

        Task<string> SetRecordingPausedAsync(string? tenantCode, string callSid, string recordingSid, bool paused);
    }

    public interface ICallerIdTwilioService
    {
        Task<string> CreateValidationRequestAsync(string? tenantCode, string phoneNumber);
    }

    public interface ICallQueueTwilioService
    {
        Task DequeueToAgentAsync(string? tenantCode, string callSid, string url);
    }

    public interface IUsageRecordsTwilioService
    {
        Task<List<Twilio.Rest.Api.V2010.Account.Usage.RecordResource>> GetUsageRecordsAsync(string? tenantCode, DateTime from, DateTime to);
    }

    public interface ICallTransferService
    {
        Task<string> CreateCallAsync(string? tenantCode, string from, string to, string url, string statusCallbackUrl);

        Task RedirectAsync(string? tenantCode, string callSid, string url);

        Task HangUpAsync(string? tenantCode, string callSid);

        Task<string> AddParticipantAsync(string? tenantCode, string conferenceSid, string from, string to);

        Task SetParticipantHoldAsync(string? tenantCode, string conferenceSid, string callSid, bool hold);
    }

    public interface ITopicGenerator
    {
    }

    public interface IScheduledCallVisibility
    {
    }

    public interface IContactInteractionService
    {
    }

    public interface IActivityLogGenerator
    {
    }

    /// <summary>
    /// Either part may be null. IncomingCall rejects a target whose two parts are both null.
    /// </summary>
    public record RouteTarget(string? UserId, Team? Team);

    public interface ICallRouter
    {
        /// <summary>
        /// Returns null when the tenant has no active number matching the dialled number.
        /// </summary>
        Task<RouteTarget?> GetRouteAsync(string? tenantCode, string? dialledNumber);
    }

    public interface ICalleeService
    {
        bool IsAvailable(User user);

        bool IsBusy(User user);

        Task<List<User>> GetAvailableMembersAsync(Team team);
    }

    public interface IContactResolveService
    {
        Task<Contact?> FindByPhoneNumberAsync(string? tenantCode, string? phoneNumber);
    }
}

namespace cyvitix.services.call.Services.Impl
{
    public class TopicGenerator : ITopicGenerator
    {
    }

    public class ScheduledCallVisibility : IScheduledCallVisibility
    {
    }

    public class ContactInteractionService : IContactInteractionService
    {
    }

    public class ActivityLogGenerator : IActivityLogGenerator
    {
    }

    public class DefaultCallRouter : ICallRouter
    {
        private readonly IEntityRepository<PhoneNumber> _phoneNumberRepository;
        private readonly IEntityRepository<Team> _teamRepository;
        private readonly IPhoneNumberFormatter _phoneNumberFormatter;

        public DefaultCallRouter(IEntityRepository<PhoneNumber> phoneNumberRepository, IEntityRepository<Team> teamRepository,
            IPhoneNumberFormatter phoneNumberFormatter)
        {
            _phoneNumberRepository = phoneNumberRepository;
            _teamRepository = teamRepository;
            _phoneNumberFormatter = phoneNumberFormatter;
        }

        public async Task<RouteTarget?> GetRouteAsync(string? tenantCode, string? dialledNumber)
        {
            // Formatted with "GB" as the default region. If formatting returns null, the raw
            // dialled number is used, so an unformattable number can still match exactly.
            var number = _phoneNumberFormatter.FormatContactNumber(dialledNumber, "GB")?.Number ?? dialledNumber;
            // The match is on the exact stored Number, within the tenant, and skips deleted rows.
            var phoneNumber = await _phoneNumberRepository.GetFirstOrDefaultAsync(p =>
                p.TenantCode == tenantCode && p.IsDeleted == false && p.Number == number).ConfigureAwait(false);
            if (phoneNumber == null)
            {
                return null;
            }

            // The team must belong to the same tenant and not be deleted. Otherwise Team is null,
            // while the number's UserId is still returned.
            var team = phoneNumber.TeamId == null
                ? null
                : await _teamRepository.GetFirstOrDefaultAsync(t => t.Id == phoneNumber.TeamId && t.TenantCode == tenantCode && t.IsDeleted == false)
                    .ConfigureAwait(false);
            return new RouteTarget(phoneNumber.UserId, team);
        }
    }

    public class CalleeService : ICalleeService
    {
        private readonly IEntityRepository<User> _userRepository;

        public CalleeService(IEntityRepository<User> userRepository)
        {
            _userRepository = userRepository;
        }

        /// <summary>
        /// Available means the IsAvailable flag is set and the user is not away from their desk.
        /// </summary>
        public bool IsAvailable(User user) => user.IsAvailable && !user.AwayFromDesk;

        /// <summary>
        /// A user counts as busy whenever ConnectedCallId holds a value.
        /// </summary>
        public bool IsBusy(User user) => !string.IsNullOrEmpty(user.ConnectedCallId);

        /// <summary>
        /// Loads the team's active members within the team's tenant. Availability and busy status
        /// are then filtered in memory, so the result holds only members who could take a call now.
        /// </summary>
        public async Task<List<User>> GetAvailableMembersAsync(Team team)
        {
            var members = await _userRepository.GetAsync(u =>
                u.TenantCode == team.TenantCode && u.IsDeleted == false && team.UserIds.Contains(u.Id)).ConfigureAwait(false);
            return members.Where(u => IsAvailable(u) && !IsBusy(u)).ToList();
        }
    }

    public class ContactResolveService : IContactResolveService
    {
        private readonly IEntityRepository<Contact> _contactRepository;
        private readonly IPhoneNumberFormatter _phoneNumberFormatter;

        public ContactResolveService(IEntityRepository<Contact> contactRepository, IPhoneNumberFormatter phoneNumberFormatter)
        {
            _contactRepository = contactRepository;
            _phoneNumberFormatter = phoneNumberFormatter;
        }

        /// <summary>
        /// Formats the number like DefaultCallRouter does, falling back to the raw input. It
        /// returns the first active contact in the tenant whose PhoneNumber equals that value
        /// exactly.
        /// </summary>
        public Task<Contact?> FindByPhoneNumberAsync(string? tenantCode, string? phoneNumber)
        {
            var number = _phoneNumberFormatter.FormatContactNumber(phoneNumber, "GB")?.Number ?? phoneNumber;
            return _contactRepository.GetFirstOrDefaultAsync(c =>
                c.TenantCode == tenantCode && c.IsDeleted == false && c.PhoneNumber == number);
        }
    }
}
