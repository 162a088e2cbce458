/*
 * Adds a typed topic to a call record's list of topics. The request, command and response types
 * sit in one namespace, and the handler sits in another that imports them through the using
 * directive above. The handler builds a new Topic inside the repository's UpdateAsync delegate,
 * scoped to the request's tenant.
 */
using CYVITIX.Service.Datastore.Postgres.Enums;
using cyvitix.services.call.CallFeedbackFeature.AddCallTopic;

namespace cyvitix.services.call.CallFeedbackFeature.AddCallTopic
{
    public class AddCallTopicRequest
    {
        public string? Id { get; set; }
        public string? Type { get; set; }
        public string? Description { get; set; }
    }

    public class AddCallTopicCommand : AddCallTopicRequest, IRequest<AddCallTopicResponse>
    {
        public string? CallRecordId { get; set; }
    }

    public class AddCallTopicResponse : Response<CallRecord>
    {
        /// <summary>
        /// Declaring the Error constructor removes C#'s implicit default constructor, so this empty
        /// one is written out to keep parameterless creation possible.
        /// </summary>
        public AddCallTopicResponse()
        {
        }

        public AddCallTopicResponse(Error error) : base(error)
        {
        }
    }
}

namespace cyvitix.services.call.CallFeedbackFeature.AddCallFeedback
{
    public class AddCallFeedbackHandler : IRequestHandler<AddCallTopicCommand, AddCallTopicResponse>
    {
        private readonly IEntityRepository<CallRecord> _callRecordRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRequestContext _requestContext;

        public AddCallFeedbackHandler(IEntityRepository<CallRecord> callRecordRepository, IUnitOfWork unitOfWork, IRequestContext requestContext)
        {
            _callRecordRepository = callRecordRepository;
            _unitOfWork = unitOfWork;
            _requestContext = requestContext;
        }

        public Task<AddCallTopicResponse> Handle(AddCallTopicCommand request, CancellationToken cancellationToken) =>
            _callRecordRepository.UpdateAsync<AddCallTopicResponse>(_unitOfWork, _requestContext.TenantCode, request.CallRecordId,
                ErrorCodes.CallRecordNotFound, callRecord =>
                {
                    // Only a null Id gets a fresh GUID; an empty Id is kept as sent. Type is
                    // parsed against TopicType without regard to case, and a null or unknown name
                    // makes Enum.Parse throw instead of returning a failure response.
                    callRecord.Topics.Add(new Topic
                    {
                        Id = request.Id ?? Guid.NewGuid().ToString(),
                        Type = Enum.Parse<TopicType>(request.Type!, true),
                        Description = request.Description
                    });
                    return null;
                });
    }
}
