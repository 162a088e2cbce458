/*
 * Handles tenant clients: listing them, reading one with a signed logo URL and its active
 * licences, creating one, replacing its purchased licences, onboarding a client with licences and
 * a first user, and updating its settings and logo. Every predicate query written here filters on
 * IsDeleted == false. The create, licence and update handlers change entities, call
 * SaveChangesAsync and only then push the client, and any new licences, into the cache service.
 * Onboarding reuses the create step through the mediator and the licence step through a shared
 * static method.
 */
using CYVITIX.Service.Datastore.Postgres.Enums;
using CYVITIX.Service.Datastore.Postgres.Services.Cache;
using CYVITIX.Services.Files.BlobStorage.Services;
using cyvitix.services.management.ClientManagementFeature.CreateClient;
using cyvitix.services.management.ClientManagementFeature.GetTenantDetailsByTenantCode;
using cyvitix.services.management.ClientManagementFeature.SetPurchasedLicenseInfoFeature;

namespace cyvitix.services.management.ClientManagementFeature.GetClients
{
    /// <summary>
    /// Carries no filters, so every client that is not soft-deleted is returned.
    /// </summary>
    public class GetClientsQuery : IRequest<GetClientsResponse>
    {
    }

    public class GetClientsResponse : Response<List<Client>>
    {
    }

    public class GetClientsHandler : IRequestHandler<GetClientsQuery, GetClientsResponse>
    {
        private readonly IEntityRepository<Client> _clientRepository;

        public GetClientsHandler(IEntityRepository<Client> clientRepository)
        {
            _clientRepository = clientRepository;
        }

        /// <summary>
        /// Sorting by Name runs in memory on the fetched list, after the repository has applied the
        /// IsDeleted filter.
        /// </summary>
        public async Task<GetClientsResponse> Handle(GetClientsQuery request, CancellationToken cancellationToken) =>
            new() { Data = (await _clientRepository.GetAsync(c => c.IsDeleted == false).ConfigureAwait(false)).OrderBy(c => c.Name).ToList() };
    }
}

namespace cyvitix.services.management.ClientManagementFeature.GetTenantDetailsByTenantCode
{
    public class GetTenantDetailsByTenantCodeQuery : IRequest<GetTenantDetailsByTenantCodeResponse>
    {
        public string? TenantCode { get; set; }
    }

    public class TenantDetails
    {
        public Client? Client { get; set; }
        /// <summary>
        /// Comes from the signing service given the client's LogoUrl, which holds the blob name
        /// returned at upload; with SignedUrlManagementService, an empty name gives null.
        /// </summary>
        public string? LogoSignedUrl { get; set; }
        public List<License> Licenses { get; set; } = new();
    }

    public class GetTenantDetailsByTenantCodeResponse : Response<TenantDetails>
    {
    }

    /// <summary>
    /// Shared base for the two tenant-detail handlers, which differ in the predicate they pass to
    /// ReadAsync and the error they report.
    /// </summary>
    public class TenantDetailsReader
    {
        private readonly IEntityRepository<Client> _clientRepository;
        private readonly IEntityRepository<License> _licenseRepository;
        private readonly ISasTokenManagementService _sasTokenManagementService;

        public TenantDetailsReader(IEntityRepository<Client> clientRepository, IEntityRepository<License> licenseRepository,
            ISasTokenManagementService sasTokenManagementService)
        {
            _clientRepository = clientRepository;
            _licenseRepository = licenseRepository;
            _sasTokenManagementService = sasTokenManagementService;
        }

        /// <summary>
        /// Returns null when no client matches, so each caller chooses its own error. Licences are
        /// then loaded by the found client's tenant code, not by the predicate, and soft-deleted
        /// licences are excluded.
        /// </summary>
        public async Task<TenantDetails?> ReadAsync(System.Linq.Expressions.Expression<Func<Client, bool>> predicate)
        {
            // Takes the first match, so a predicate that matches several clients yields just one
            // of them.
            var client = await _clientRepository.GetFirstOrDefaultAsync(predicate).ConfigureAwait(false);
            if (client == null)
            {
                return null;
            }

            return new TenantDetails
            {
                Client = client,
                LogoSignedUrl = _sasTokenManagementService.GetSignedUrl(client.LogoUrl),
                Licenses = await _licenseRepository.GetAsync(l => l.TenantCode == client.TenantCode && l.IsDeleted == false).ConfigureAwait(false)
            };
        }
    }

    public class GetTenantDetailsByTenantCodeHandler : TenantDetailsReader,
        IRequestHandler<GetTenantDetailsByTenantCodeQuery, GetTenantDetailsByTenantCodeResponse>
    {
        public GetTenantDetailsByTenantCodeHandler(IEntityRepository<Client> clientRepository, IEntityRepository<License> licenseRepository,
            ISasTokenManagementService sasTokenManagementService) : base(clientRepository, licenseRepository, sasTokenManagementService)
        {
        }

        public async Task<GetTenantDetailsByTenantCodeResponse> Handle(GetTenantDetailsByTenantCodeQuery request, CancellationToken cancellationToken)
        {
            // Soft-deleted clients do not match, so a deleted tenant is reported as not found.
            var details = await ReadAsync(c => c.TenantCode == request.TenantCode && c.IsDeleted == false).ConfigureAwait(false);
            // This lookup fails with DataNotFoundError, whereas the organisation lookup fails with
            // NotFound.
            return details == null
                ? Response.Fail<GetTenantDetailsByTenantCodeResponse>(ErrorCodes.DataNotFoundError, $"Tenant {request.TenantCode} was not found.")
                : new GetTenantDetailsByTenantCodeResponse { Data = details };
        }
    }
}

namespace cyvitix.services.management.ClientManagementFeature.GetTenantDetailsByOrgId
{
    public class GetTenantDetailsByOrgIdQuery : IRequest<GetTenantDetailsByOrgIdResponse>
    {
        public string? OrganisationId { get; set; }
    }

    public class GetTenantDetailsByOrgIdResponse : Response<TenantDetails>
    {
    }

    public class GetTenantDetailsByOrgIdHandler : TenantDetailsReader, IRequestHandler<GetTenantDetailsByOrgIdQuery, GetTenantDetailsByOrgIdResponse>
    {
        public GetTenantDetailsByOrgIdHandler(IEntityRepository<Client> clientRepository, IEntityRepository<License> licenseRepository,
            ISasTokenManagementService sasTokenManagementService) : base(clientRepository, licenseRepository, sasTokenManagementService)
        {
        }

        public async Task<GetTenantDetailsByOrgIdResponse> Handle(GetTenantDetailsByOrgIdQuery request, CancellationToken cancellationToken)
        {
            // Same read as the tenant-code handler, with the client selected by organisation id
            // instead.
            var details = await ReadAsync(c => c.OrganisationId == request.OrganisationId && c.IsDeleted == false).ConfigureAwait(false);
            return details == null
                ? Response.Fail<GetTenantDetailsByOrgIdResponse>(ErrorCodes.NotFound, $"Organisation {request.OrganisationId} was not found.")
                : new GetTenantDetailsByOrgIdResponse { Data = details };
        }
    }
}

namespace cyvitix.services.management.ClientManagementFeature.CreateClient
{
    /// <summary>
    /// These sub-account values are copied one-to-one onto the client's Voip fields at creation.
    /// </summary>
    public class VoipDetails
    {
        public string? RegionId { get; set; }
        public string? SubAccountId { get; set; }
        public string? SubAccountToken { get; set; }
        public string? SubAccountAppId { get; set; }
    }

    public class CreateClientRequest
    {
        public string? TenantCode { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? ApplicationUrl { get; set; }
        public CRMDetails? CRMDetails { get; set; }
        public VoipDetails? VoipDetails { get; set; }
    }

    public class CreateClientCommand : CreateClientRequest, IRequest<CreateClientResponse>
    {
    }

    public class CreateClientResponse : Response<Client>
    {
        public CreateClientResponse()
        {
        }

        public CreateClientResponse(Error error) : base(error)
        {
        }
    }

    public class CreateClientCommandHandler : IRequestHandler<CreateClientCommand, CreateClientResponse>
    {
        private readonly IEntityRepository<Client> _clientRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRedisCacheService _redisCacheService;

        public CreateClientCommandHandler(IEntityRepository<Client> clientRepository, IUnitOfWork unitOfWork, IRedisCacheService redisCacheService)
        {
            _clientRepository = clientRepository;
            _unitOfWork = unitOfWork;
            _redisCacheService = redisCacheService;
        }

        public async Task<CreateClientResponse> Handle(CreateClientCommand request, CancellationToken cancellationToken)
        {
            // Tenant code and name must each contain non-whitespace text, while every other field
            // may be null.
            if (string.IsNullOrWhiteSpace(request.TenantCode) || string.IsNullOrWhiteSpace(request.Name))
            {
                return Response.Fail<CreateClientResponse>(ErrorCodes.ArgumentException, "A tenant code and a name are required.");
            }

            // A tenant code that GetFirstOrDefaultByTenantCodeAsync already finds is rejected
            // before anything is added.
            if (await _clientRepository.GetFirstOrDefaultByTenantCodeAsync(request.TenantCode, cancellationToken).ConfigureAwait(false) != null)
            {
                return Response.Fail<CreateClientResponse>(ErrorCodes.ArgumentException, $"Tenant code {request.TenantCode} is already in use.");
            }

            // A null VoipDetails leaves all four Voip fields null.
            var client = await _clientRepository.AddAsync(new Client
            {
                TenantCode = request.TenantCode,
                Name = request.Name,
                Description = request.Description,
                ApplicationUrl = request.ApplicationUrl,
                CRMDetails = request.CRMDetails,
                VoipRegionId = request.VoipDetails?.RegionId,
                VoipSubAccountId = request.VoipDetails?.SubAccountId,
                VoipSubAccountToken = request.VoipDetails?.SubAccountToken,
                VoipSubAccountAppId = request.VoipDetails?.SubAccountAppId
            }).ConfigureAwait(false);
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // Caching happens after SaveChangesAsync, so a save that throws leaves the cache
            // untouched.
            await _redisCacheService.CacheAsync(new[] { client }).ConfigureAwait(false);
            return new CreateClientResponse { Data = client };
        }
    }
}

namespace cyvitix.services.management.ClientManagementFeature.SetPurchasedLicenseInfoFeature
{
    /// <summary>
    /// Name must match a LicenseType member, ignoring case, and Quantity is stored as given.
    /// </summary>
    public class PurchasedLicense
    {
        public string? Name { get; set; }
        public int Quantity { get; set; }
    }

    public class SetPurchasedLicenseInfoRequest
    {
        public List<PurchasedLicense>? PurchasedLicenses { get; set; }
    }

    public class SetPurchasedLicenseInfoCommand : SetPurchasedLicenseInfoRequest, IRequest<SetPurchasedLicenseInfoResponse>
    {
        /// <summary>
        /// This is the client id, not the tenant code; the tenant code is read from the client that
        /// is found.
        /// </summary>
        public string? Id { get; set; }
    }

    public class SetPurchasedLicenseInfoResponse : Response<List<License>>
    {
    }

    public class SetPurchasedLicenseInfoHandler : IRequestHandler<SetPurchasedLicenseInfoCommand, SetPurchasedLicenseInfoResponse>
    {
        private readonly IEntityRepository<Client> _clientRepository;
        private readonly IEntityRepository<License> _licenseRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRedisCacheService _redisCacheService;

        public SetPurchasedLicenseInfoHandler(IEntityRepository<Client> clientRepository, IEntityRepository<License> licenseRepository,
            IUnitOfWork unitOfWork, IRedisCacheService redisCacheService)
        {
            _clientRepository = clientRepository;
            _licenseRepository = licenseRepository;
            _unitOfWork = unitOfWork;
            _redisCacheService = redisCacheService;
        }

        public async Task<SetPurchasedLicenseInfoResponse> Handle(SetPurchasedLicenseInfoCommand request, CancellationToken cancellationToken)
        {
            // Only clients that are not soft-deleted can have their licences set.
            var client = await _clientRepository.GetFirstOrDefaultAsync(c => c.Id == request.Id && c.IsDeleted == false).ConfigureAwait(false);
            if (client == null)
            {
                return Response.Fail<SetPurchasedLicenseInfoResponse>(ErrorCodes.DataNotFoundError, $"Client {request.Id} was not found.");
            }

            // PurchasedLicenses must not be null, because the ! only silences the compiler and a
            // null list would throw when ReplaceLicensesAsync enumerates it.
            var licenses = await ReplaceLicensesAsync(_licenseRepository, client.TenantCode, request.PurchasedLicenses!).ConfigureAwait(false);
            // Saved once, after ReplaceLicensesAsync has flagged the old licences and added the
            // new ones.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            foreach (var license in licenses)
            {
                // Each licence is cached under its tenant code, the type name License and its
                // licence type; for tenant T1 and type X the key is T1.License:X. Two purchased
                // entries of the same type write the same key, and the later one stays.
                await _redisCacheService.CacheWithKeyAsync($"{license.TenantCode}.{nameof(License)}:{license.LicenseType}", license).ConfigureAwait(false);
            }

            // The client is cached again after its licences.
            await _redisCacheService.CacheAsync(new[] { client }).ConfigureAwait(false);
            return new SetPurchasedLicenseInfoResponse { Data = licenses };
        }

        /// <summary>
        /// Soft-replaces a tenant's licences: every active licence is flagged deleted, and one new
        /// licence is added per purchased entry, in order. Nothing is saved here; both callers call
        /// SaveChangesAsync afterwards.
        /// </summary>
        public static async Task<List<License>> ReplaceLicensesAsync(IEntityRepository<License> licenseRepository, string? tenantCode,
            List<PurchasedLicense> purchasedLicenses)
        {
            var existing = await licenseRepository.GetAsync(l => l.TenantCode == tenantCode && l.IsDeleted == false).ConfigureAwait(false);
            // Flags are set on the loaded entities, and no rows are removed.
            existing.ForEach(l => l.IsDeleted = true);
            var licenses = new List<License>();
            foreach (var purchased in purchasedLicenses)
            {
                // Enum.Parse ignores case but throws for a null name or one that matches no
                // LicenseType, so OnboardHandler checks names first. Entries are not merged, so
                // two entries of one type give two licence rows.
                licenses.Add(await licenseRepository.AddAsync(new License
                {
                    TenantCode = tenantCode, LicenseType = Enum.Parse<LicenseType>(purchased.Name!, true), Quantity = purchased.Quantity
                }).ConfigureAwait(false));
            }

            return licenses;
        }
    }
}

namespace cyvitix.services.management.ClientManagementFeature.OnboardNewClient
{
    /// <summary>
    /// Extends the client-creation fields with the licences to buy and the first user's details.
    /// </summary>
    public class OnboardRequest : CreateClientRequest
    {
        public List<PurchasedLicense>? PurchasedLicenses { get; set; }
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
    }

    public class OnboardCommand : OnboardRequest, IRequest<OnboardResponse>
    {
    }

    /// <summary>
    /// Result of onboarding: the created client, the first user and the new licences.
    /// </summary>
    public class Onboarding
    {
        public Client? Client { get; set; }
        public User? User { get; set; }
        public List<License> Licenses { get; set; } = new();
    }

    public class OnboardResponse : Response<Onboarding>
    {
    }

    public class OnboardHandler : IRequestHandler<OnboardCommand, OnboardResponse>
    {
        private readonly IMediator _mediator;
        private readonly IEntityRepository<License> _licenseRepository;
        private readonly IEntityRepository<User> _userRepository;
        private readonly IUnitOfWork _unitOfWork;

        public OnboardHandler(IMediator mediator, IEntityRepository<License> licenseRepository, IEntityRepository<User> userRepository, IUnitOfWork unitOfWork)
        {
            _mediator = mediator;
            _licenseRepository = licenseRepository;
            _userRepository = userRepository;
            _unitOfWork = unitOfWork;
        }

        public async Task<OnboardResponse> Handle(OnboardCommand request, CancellationToken cancellationToken)
        {
            // A missing licence list is treated as empty, which passes validation and leaves the
            // tenant with no licences.
            var purchasedLicenses = request.PurchasedLicenses ?? new List<PurchasedLicense>();
            // These checks run before any write. An empty e-mail, or any licence name that
            // TryParse rejects (such as a misspelt type or null), fails the whole request.
            // ReplaceLicensesAsync therefore later sees only names that parse the same way.
            if (string.IsNullOrWhiteSpace(request.Email) || purchasedLicenses.Any(p => !Enum.TryParse<LicenseType>(p.Name, true, out _)))
            {
                return Response.Fail<OnboardResponse>(ErrorCodes.ArgumentException, "The first user's e-mail and valid licence types are required.");
            }

            // Creation goes through the mediator, so the client-creation rules apply here too,
            // including the duplicate tenant-code check and the save and caching that follow.
            var created = await _mediator.Send(new CreateClientCommand
            {
                TenantCode = request.TenantCode,
                Name = request.Name,
                Description = request.Description,
                ApplicationUrl = request.ApplicationUrl,
                CRMDetails = request.CRMDetails,
                VoipDetails = request.VoipDetails
            }, cancellationToken).ConfigureAwait(false);
            // Creation errors are copied into a fresh onboarding response, and no licences or user
            // are added.
            if (created.IsError)
            {
                var failure = new OnboardResponse { IsError = true };
                failure.Errors.AddRange(created.Errors);
                return failure;
            }

            // By now the create step has already saved the client, so an exception from here on
            // leaves that client saved without licences or a user.
            var licenses = await SetPurchasedLicenseInfoHandler.ReplaceLicensesAsync(_licenseRepository, request.TenantCode, purchasedLicenses)
                .ConfigureAwait(false);
            var user = await _userRepository.AddAsync(new User
            {
                TenantCode = request.TenantCode, Email = request.Email, FirstName = request.FirstName, LastName = request.LastName
            }).ConfigureAwait(false);
            // A single save follows both the licence replacement and the user insert.
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return new OnboardResponse { Data = new Onboarding { Client = created.Data, User = user, Licenses = licenses } };
        }
    }
}

namespace cyvitix.services.management.ClientManagementFeature.UpdateClient
{
    /// <summary>
    /// Settings an update may change; every property is optional, and null means keep the stored
    /// value.
    /// </summary>
    public class ClientSettings
    {
        public string? VoipRegionId { get; set; }
        public string? VoipSubAccountId { get; set; }
        public string? VoipSubAccountToken { get; set; }
        public string? VoipSubAccountAppId { get; set; }
        public decimal? CostMarkupInDollar { get; set; }
        public string? DefaultCurrencyCode { get; set; }
        public string? SipEndpoint { get; set; }
        public string? SipProvider { get; set; }
        public string? SipRealm { get; set; }
        public string? ApplicationUrl { get; set; }
        public List<string>? AuthorizedDomains { get; set; }
    }

    public class UpdateClientRequest : ClientSettings
    {
        public IFormFile? ClientLogo { get; set; }
    }

    /// <summary>
    /// Inherits the settings directly rather than UpdateClientRequest, and adds the target client
    /// id and the logo file.
    /// </summary>
    public class UpdateClientCommand : ClientSettings, IRequest<UpdateClientResponse>
    {
        public string? Id { get; set; }
        public IFormFile? LogoFile { get; set; }
    }

    public class UpdateClientResponse : Response<Client>
    {
    }

    public class UpdateClientHandler : IRequestHandler<UpdateClientCommand, UpdateClientResponse>
    {
        private readonly IEntityRepository<Client> _clientRepository;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IFileStorageService _fileStorageService;
        private readonly IRedisCacheService _redisCacheService;

        public UpdateClientHandler(IEntityRepository<Client> clientRepository, IUnitOfWork unitOfWork, IFileStorageService fileStorageService,
            IRedisCacheService redisCacheService)
        {
            _clientRepository = clientRepository;
            _unitOfWork = unitOfWork;
            _fileStorageService = fileStorageService;
            _redisCacheService = redisCacheService;
        }

        public async Task<UpdateClientResponse> Handle(UpdateClientCommand request, CancellationToken cancellationToken)
        {
            // Soft-deleted clients cannot be updated, and a miss returns DataNotFoundError before
            // any upload happens.
            var client = await _clientRepository.GetFirstOrDefaultAsync(c => c.Id == request.Id && c.IsDeleted == false).ConfigureAwait(false);
            if (client == null)
            {
                return Response.Fail<UpdateClientResponse>(ErrorCodes.DataNotFoundError, $"Client {request.Id} was not found.");
            }

            // The logo is uploaded before the settings are merged, so a failed upload returns with
            // nothing changed or saved.
            if (request.LogoFile != null)
            {
                try
                {
                    // The read stream is disposed when this block exits, after the upload has
                    // finished.
                    await using var logo = request.LogoFile.OpenReadStream();
                    // LogoUrl stores the blob name returned by the storage service, not a URL;
                    // TenantDetailsReader turns it into a signed URL when the client is read.
                    client.LogoUrl = await _fileStorageService.UploadFileAsync(logo, request.LogoFile.FileName, request.LogoFile.ContentType).ConfigureAwait(false);
                }
                catch (Azure.RequestFailedException exception)
                {
                    // Only Azure request failures become an error response; any other exception
                    // from the upload propagates.
                    return Response.Fail<UpdateClientResponse>(ErrorCodes.InternalServerError, exception.Message);
                }
            }

            // Each field is merged with ??: a null request value keeps the stored one and any
            // other value replaces it. For example, a null VoipRegionId keeps the old region while
            // an empty string overwrites it, so no field can be cleared to null this way.
            client.VoipRegionId = request.VoipRegionId ?? client.VoipRegionId;
            client.VoipSubAccountId = request.VoipSubAccountId ?? client.VoipSubAccountId;
            client.VoipSubAccountToken = request.VoipSubAccountToken ?? client.VoipSubAccountToken;
            client.VoipSubAccountAppId = request.VoipSubAccountAppId ?? client.VoipSubAccountAppId;
            client.CostMarkupInDollar = request.CostMarkupInDollar ?? client.CostMarkupInDollar;
            client.DefaultCurrencyCode = request.DefaultCurrencyCode ?? client.DefaultCurrencyCode;
            client.SipEndpoint = request.SipEndpoint ?? client.SipEndpoint;
            client.SipProvider = request.SipProvider ?? client.SipProvider;
            client.SipRealm = request.SipRealm ?? client.SipRealm;
            client.ApplicationUrl = request.ApplicationUrl ?? client.ApplicationUrl;
            // An empty domain list is not null, so it replaces the stored list and leaves the
            // client with no authorised domains.
            client.AuthorizedDomains = request.AuthorizedDomains ?? client.AuthorizedDomains;
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // The cache is refreshed only after SaveChangesAsync returns.
            await _redisCacheService.CacheAsync(new[] { client }).ConfigureAwait(false);
            return new UpdateClientResponse { Data = client };
        }
    }
}
