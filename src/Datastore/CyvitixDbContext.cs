/*
 * Provides the EF Core context that maps the domain entities, stores a client's CRM details and a
 * call record's analysis lists as JSON columns, and stamps creation times on save. The context
 * also serves as the unit of work: EntityRepository takes its sets from it, repository calls only
 * query or track changes, and nothing is written until SaveChangesAsync runs on that same context.
 * The extension methods add the tenant and soft-delete filters to the repository's plain predicate
 * queries, so callers get tenant-scoped, non-deleted results by going through them.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using CYVITIX.Service.Datastore.Postgres.DomainModels;
using CYVITIX.Service.Datastore.Postgres.Repositories;
using cyvitix.services.core.Services;

namespace CYVITIX.Service.Datastore.Postgres
{
    public class CyvitixDbContext : DbContext, IUnitOfWork
    {
        private readonly ITimeProvider _timeProvider;

        public CyvitixDbContext(DbContextOptions<CyvitixDbContext> options, ITimeProvider timeProvider) : base(options)
        {
            _timeProvider = timeProvider;
        }

        public DbSet<Client> Clients => Set<Client>();
        public DbSet<TenantSettings> TenantSettings => Set<TenantSettings>();
        public DbSet<License> Licenses => Set<License>();
        public DbSet<User> Users => Set<User>();
        public DbSet<Team> Teams => Set<Team>();
        public DbSet<Contact> Contacts => Set<Contact>();
        public DbSet<PhoneNumber> PhoneNumbers => Set<PhoneNumber>();
        public DbSet<CallRecord> CallRecords => Set<CallRecord>();
        public DbSet<CallList> CallLists => Set<CallList>();
        public DbSet<EmailRecord> EmailRecords => Set<EmailRecord>();
        public DbSet<EmailTemplate> EmailTemplates => Set<EmailTemplate>();
        public DbSet<SmsRecord> SmsRecords => Set<SmsRecord>();
        public DbSet<SmsTemplate> SmsTemplates => Set<SmsTemplate>();
        public DbSet<CallerId> CallerIds => Set<CallerId>();
        public DbSet<CallShare> CallShares => Set<CallShare>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // ToJson stores the owned CRMDetails inside the Client row as a JSON document instead
            // of in a separate table.
            modelBuilder.Entity<Client>().OwnsOne(c => c.CRMDetails, b => b.ToJson());
            modelBuilder.Entity<CallRecord>(callRecord =>
            {
                callRecord.OwnsMany(c => c.Recordings, b => b.ToJson());
                // CoachingTips are owned by each transcription, so they nest inside that
                // transcription's JSON instead of getting a table of their own.
                callRecord.OwnsMany(c => c.Transcriptions, b =>
                {
                    b.ToJson();
                    b.OwnsMany(t => t.CoachingTips);
                });
                callRecord.OwnsMany(c => c.Topics, b => b.ToJson());
                callRecord.OwnsMany(c => c.SentimentAnalyses, b => b.ToJson());
                callRecord.OwnsMany(c => c.TalkTimeAnalyses, b => b.ToJson());
                callRecord.OwnsMany(c => c.EmotionAnalyses, b => b.ToJson());
            });
        }

        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            // Only Added entries are stamped, so CreatedAt is set on insert and this override
            // leaves it alone on later saves. The injected ITimeProvider supplies the value, so a
            // substitute provider controls the stamp.
            foreach (var entry in ChangeTracker.Entries<BaseEntity>().Where(e => e.State == EntityState.Added))
            {
                entry.Entity.CreatedAt = _timeProvider.UtcNow;
            }

            return base.SaveChangesAsync(cancellationToken);
        }
    }
}

namespace CYVITIX.Service.Datastore.Postgres.Repositories
{
    public interface IUnitOfWork
    {
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    public interface IEntityRepository<T> where T : BaseEntity
    {
        /// <summary>
        /// Returns all rows matching the predicate exactly as given; it adds no tenant or IsDeleted
        /// filter itself.
        /// </summary>
        Task<List<T>> GetAsync(Expression<Func<T, bool>> predicate);

        Task<T?> GetFirstOrDefaultAsync(Expression<Func<T, bool>> predicate);

        Task<T?> GetFirstOrDefaultByTenantCodeAsync(string? tenantCode, CancellationToken cancellationToken);

        Task<T> AddAsync(T entity);
    }

    public class EntityRepository<T> : IEntityRepository<T> where T : BaseEntity
    {
        private readonly DbSet<T> _set;

        public EntityRepository(CyvitixDbContext context)
        {
            _set = context.Set<T>();
        }

        public Task<List<T>> GetAsync(Expression<Func<T, bool>> predicate) =>
            _set.Where(predicate).ToListAsync();

        public Task<T?> GetFirstOrDefaultAsync(Expression<Func<T, bool>> predicate) =>
            _set.FirstOrDefaultAsync(predicate);

        /// <summary>
        /// Returns the tenant's first non-deleted row with no ordering applied; a null tenant code
        /// matches rows whose TenantCode is null.
        /// </summary>
        public Task<T?> GetFirstOrDefaultByTenantCodeAsync(string? tenantCode, CancellationToken cancellationToken) =>
            _set.FirstOrDefaultAsync(e => e.TenantCode == tenantCode && e.IsDeleted == false, cancellationToken);

        /// <summary>
        /// Only starts tracking the entity as Added; the insert, and the CreatedAt stamp, happen on
        /// the context's next SaveChangesAsync.
        /// </summary>
        public async Task<T> AddAsync(T entity)
        {
            await _set.AddAsync(entity).ConfigureAwait(false);
            return entity;
        }
    }
}

namespace CYVITIX.Service.Datastore.Postgres.Repositories
{
    public static class EntityRepositoryExtensions
    {
        /// <summary>
        /// Matches on Id, tenant and IsDeleted together, so an id that belongs to another tenant or
        /// to a soft-deleted row returns null.
        /// </summary>
        public static Task<T?> FindByIdAsync<T>(this IEntityRepository<T> repository, string? tenantCode, string? id) where T : BaseEntity =>
            repository.GetFirstOrDefaultAsync(e => e.Id == id && e.TenantCode == tenantCode && e.IsDeleted == false);

        /// <summary>
        /// Loads all of the tenant's non-deleted rows, then orders them newest first and pages in
        /// memory: pageSize 20 with pageOffset 2 skips 40 rows and returns rows 41 to 60, and an
        /// offset past the end returns an empty list.
        /// </summary>
        public static async Task<List<T>> GetPageAsync<T>(this IEntityRepository<T> repository, string? tenantCode, int pageSize, int pageOffset)
            where T : BaseEntity =>
            (await repository.GetAsync(e => e.TenantCode == tenantCode && e.IsDeleted == false).ConfigureAwait(false))
            .OrderByDescending(e => e.CreatedAt).Skip(pageOffset * pageSize).Take(pageSize).ToList();

        /// <summary>
        /// Soft-deletes by setting IsDeleted on the tracked rows and saving through the unit of
        /// work, which must be the context the repository reads from for the flag to be persisted.
        /// Returns only the ids it changed: for ids [a, b, c] with b already deleted, it returns
        /// [a, c]; an empty id list still triggers a save and returns an empty list.
        /// </summary>
        public static async Task<List<string>> MarkDeletedAsync<T>(this IEntityRepository<T> repository, IUnitOfWork unitOfWork, string? tenantCode,
            List<string> ids) where T : BaseEntity
        {
            var entities = await repository.GetAsync(e => e.TenantCode == tenantCode && e.IsDeleted == false && ids.Contains(e.Id)).ConfigureAwait(false);
            entities.ForEach(e => e.IsDeleted = true);
            await unitOfWork.SaveChangesAsync().ConfigureAwait(false);
            return entities.Select(e => e.Id).ToList();
        }
    }
}
