/*
 * Builds the host's dependency-injection graph at startup. ConfigureServices calls a chain of
 * private helpers that bind configuration to options and register logging, Redis, PostgreSQL, file
 * storage, health checks and application services, then sets up CORS, JWT bearer authentication
 * and MVC formatters. Logging is configured first because later helpers write through the static
 * Serilog logger it installs. Two factories run per request rather than at startup:
 * BuildEmailService picks an email implementation from the tenant's client record, and
 * BuildRequestContext derives tenant, user, correlation id and bearer token from the current HTTP
 * request, with ValidateRequestTenantCode reconciling the tenant from claims, header and query
 * string.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json.Serialization;
using MediatR;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Scrutor;
using Serilog;
using Serilog.Exceptions;
using StackExchange.Redis.Extensions.Core.Configuration;
using StackExchange.Redis.Extensions.System.Text.Json;
using CYVITIX.Guardian;
using CYVITIX.Service.Base.Extensions.HealthChecks;
using CYVITIX.Service.Datastore.Postgres;
using CYVITIX.Service.Datastore.Postgres.DomainModels;
using CYVITIX.Service.Datastore.Postgres.Enums;
using CYVITIX.Service.Datastore.Postgres.Repositories;
using CYVITIX.Service.Datastore.Postgres.Services.Cache;
using CYVITIX.Services.Calls.Services.PhoneNumber;
using CYVITIX.Services.Files.BlobStorage.Models;
using CYVITIX.Services.Files.BlobStorage.Services;
using CYVITIX.Services.Messaging.Services;
using cyvitix.beacon;
using cyvitix.services.billing.Services;
using cyvitix.services.call.Services;
using cyvitix.services.call.Services.Impl;
using cyvitix.services.call.twilio;
using cyvitix.services.call.twilio.Services;
using cyvitix.services.core.Behaviors;
using cyvitix.services.core.Exceptions;
using cyvitix.services.core.Models.Configuration;
using cyvitix.services.core.Models.Context;
using cyvitix.services.core.Services;
using cyvitix.services.core.Services.Impl;
using cyvitix.services.email.Models.Configuration;
using cyvitix.services.email.Services;
using cyvitix.services.host.Helpers;
using cyvitix.services.sms.aws.Models.Configuration;
using cyvitix.services.sms.aws.Services;

namespace cyvitix.services.host.Configuration;

/// <summary>
/// Holds only static members, so no instance state is shared between calls; ConfigureServices is
/// the one public entry point.
/// </summary>
public class ServiceConfigs
{
    /// <summary>
    /// Configure all service dependencies here.
    /// </summary>
    /// <exception cref="Exception"></exception>
    public static void ConfigureServices(IServiceCollection services, IConfiguration rootConfiguration)
    {
        // Every helper below runs inside this block, so any failure during registration is logged
        // and then surfaced as a single wrapped exception that carries the original as
        // InnerException.
        try
        {
            // Must stay first: it installs Log.Logger, which the database-context helper and the
            // completion message write through; called later, those earlier messages would go to
            // Serilog's default silent logger.
            ConfigureLogging(services: services, Configuration: rootConfiguration);

            ConfigureRedis(services, rootConfiguration);

            ConfigureStorageServices(services, rootConfiguration);

            ConfigureCyvitixDbContext(services: services, Configuration: rootConfiguration);

            services.AddApplicationInsightsTelemetry();

            ConfigureAppConfiguration(services: services, rootConfiguration: rootConfiguration);

            ConfigureSwagger(services);

            // Registers the request handlers that the two pipeline behaviors added in
            // ConfigureTransientServices wrap.
            ConfigureMediatR(services);

            ConfigureSingletonServices(services);

            ConfigureScopedServices(services);

            ConfigureTransientServices(services);

            ConfigureHttpClientFactory(services);

            ConfigureHealthChecks(services: services, configuration: rootConfiguration);

            #region Twilio Configurations

            // Like the other Configure calls, this binds the TwilioConfig section when the options
            // are first read, not at this point.
            services.Configure<TwilioConfiguration>(rootConfiguration.GetSection("TwilioConfig"));

            #endregion Twilio Configuration

            #region Web Servers

            services.AddCors(options =>
            {
                // Origins come from one pipe-separated setting, so "a|b" yields two allowed
                // origins. The setting must be present when the CORS options are first built,
                // because Split on a null value throws there. An explicit origin list is needed
                // because ASP.NET Core rejects AllowCredentials combined with any-origin.
                options.AddPolicy("CorsPolicy",
                    builder => builder.AllowAnyMethod()
                        .AllowAnyHeader()
                        .WithOrigins(rootConfiguration["AppSettings:CORSUrls"].Split("|"))
                        .AllowCredentials()
                );
            });

            #endregion Web Servers

            #region API validations

            services.AddAuthorization();

            var identityServerUrl = rootConfiguration["AppSettings:IdentityIssuer"];

            // Makes "Bearer" the default scheme, so [Authorize] without a scheme name uses this
            // JWT handler. The options delegate runs when the handler's options are first built
            // and reads issuer, gateway URL and audience from AppSettings.
            services.AddAuthentication("Bearer").AddJwtBearer(options =>
            {
                var guardianConfig = new GuardianOptions
                {
                    Issuer = rootConfiguration["AppSettings:IdentityIssuer"],
                    ApiGatewayUri = rootConfiguration["AppSettings:IdentityServerUrl"],
                    Audience = rootConfiguration["AppSettings:IdentityAudience"]
                };

                options.RequireHttpsMetadata = false;
                options.AddGuardianAuthentication(guardianConfig);
            });

            #endregion API validations

            #region JSON and XML formatter
            services.AddMvc()
                .AddNewtonsoftJson(options =>
                {
                    // These settings govern the Newtonsoft input formatter that AddNewtonsoftJson
                    // installs. Responses use the separate settings object built below, so a
                    // change to one block has to be mirrored in the other to keep request and
                    // response JSON consistent.
                    options.SerializerSettings.Formatting = Formatting.Indented;
                    options.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
                    // Populate fills members absent from incoming JSON with their DefaultValue
                    // attribute value. Include writes null properties instead of omitting them.
                    // Ignore skips a reference that would loop back to an object already being
                    // written.
                    options.SerializerSettings.DefaultValueHandling = DefaultValueHandling.Populate;
                    options.SerializerSettings.NullValueHandling = NullValueHandling.Include;
                    options.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
                })
                .AddMvcOptions(options =>
                {
                    // Turns off endpoint routing for MVC, which is what allows UseMvc-style
                    // routing in the request pipeline.
                    options.EnableEndpointRouting = false;

                    //Need to clear the output formatters for some reason to insure our custom JSON serializer gets used!
                    options.OutputFormatters.Clear();

                    var jsonSerializerSettings = new JsonSerializerSettings
                    {
                        Formatting = Formatting.Indented,
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        DefaultValueHandling = DefaultValueHandling.Populate,
                        NullValueHandling = NullValueHandling.Include,
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    };

                    // Order matters for content negotiation. JSON is added first, so a request
                    // with no Accept header, or with one that JSON satisfies, gets JSON; XML is
                    // used only when the Accept header asks for it.
                    options.OutputFormatters.Add(
                        new Microsoft.AspNetCore.Mvc.Formatters.NewtonsoftJsonOutputFormatter(
                            jsonSerializerSettings,
                            System.Buffers.ArrayPool<char>.Shared,
                            options));

                    options.OutputFormatters.Add(new XmlOutputFormatter());
                })
                .AddJsonOptions(options =>
                {
                    options.JsonSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles;
                    options.JsonSerializerOptions.WriteIndented = true;
                });
            #endregion JSON and XML formatter

            services.AddMemoryCache();

            #region HttpContext
            services.AddHttpContextAccessor();
            #endregion HttpContext

            Log.Information("DI Service registration completed.");
        }
        catch (Exception ex)
        {
            Log.Error(exception: ex, messageTemplate: "There was an exception thrown during the ConfigureService execution.");
            throw new Exception(message: "There was an exception thrown during the ConfigureService execution.", ex);
        }
    }

    /// <summary>
    /// Builds the process-wide Serilog logger and plugs it into Microsoft.Extensions.Logging, so an
    /// ILogger&lt;T&gt; injected anywhere writes through the same pipeline.
    /// </summary>
    private static void ConfigureLogging(IServiceCollection services, IConfiguration Configuration)
    {
        // The filters drop events whose RequestPath starts with the liveness, readiness or startup
        // probe paths, and events from the hosting diagnostics and endpoint middleware sources.
        // Health probes and per-request framework chatter therefore never reach the console.
        var loggerConfiguration = new LoggerConfiguration();
        // SourceContextName keeps the text after the last dot. For "A.B.Foo" the last dot is at
        // index 3, so Substring from 4 gives "Foo"; with no dot, LastIndexOf is -1 and the whole
        // name is kept.
        loggerConfiguration
            .Enrich.WithComputed("SourceContextName", "Substring(SourceContext, LastIndexOf(SourceContext, '.') + 1)")
            .Enrich.FromLogContext()
            .Enrich.WithClientIp()
            .Enrich.WithRequestHeader("x-tenant-code")
            .Enrich.WithExceptionDetails()
            .Filter.ByExcluding(Serilog.Filters.Matching.WithProperty<string>("RequestPath",
                path => path.StartsWith("/liveness") || path.StartsWith("/readiness") || path.StartsWith("/startup")))
            .Filter.ByExcluding(Serilog.Filters.Matching.FromSource("Microsoft.AspNetCore.Hosting.Diagnostics"))
            .Filter.ByExcluding(Serilog.Filters.Matching.FromSource("Microsoft.AspNetCore.Routing.EndpointMiddleware"))
            .WriteTo.Console(new Serilog.Formatting.Compact.RenderedCompactJsonFormatter());

        // ReadFrom.Configuration is applied on top of the enrichers, filters and console sink
        // declared in code. Configuration can add sinks and set levels, but it cannot remove what
        // the code declares.
        Log.Logger = loggerConfiguration
            .ReadFrom.Configuration(Configuration)
            .CreateLogger();

        // dispose: true hands the static logger to the logging provider, which disposes it and
        // flushes its sinks when the service provider is disposed.
        services.AddLogging(loggingBuilder => loggingBuilder.AddSerilog(dispose: true));
    }

    private static void ConfigureCyvitixDbContext(IServiceCollection services, IConfiguration Configuration)
    {
        Log.Information("Configuring {context}", nameof(CyvitixDbContext));

        // The context is scoped, one per request, while its options are a singleton, so the
        // provider, migrations assembly and naming convention are built once. Snake-case naming
        // maps a property such as CallRecordId to call_record_id. Migrations live in the assembly
        // named here, so migration commands must target it.
        services.AddDbContext<CyvitixDbContext>(
            options => options.UseNpgsql(
                connectionString: Configuration.GetConnectionString("DatabaseConnection"),
                sqlOptions =>
                {
                    sqlOptions.MigrationsAssembly("cyvitix.services.datastore.postgres");
                }
            )
            .EnableServiceProviderCaching()
            .UseSnakeCaseNamingConvention(),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Singleton);

        // Resolves to the same scoped context instance. Within one scope, IUnitOfWork and any
        // consumer of the DbContext share change tracking, and a save through either persists
        // changes made through both.
        services.AddScoped<IUnitOfWork>(serviceProvider => serviceProvider.GetRequiredService<CyvitixDbContext>());
        // Open generic registration: IEntityRepository<Client>, as requested in GetClient, closes
        // to EntityRepository<Client>, one instance per scope.
        services.AddScoped(typeof(IEntityRepository<>), typeof(EntityRepository<>));
        services.AddScoped(typeof(IRedisCacheService), typeof(RedisCacheService));
        services.AddScoped(typeof(IClientCacheService), typeof(ClientCacheService));
        services.AddScoped(typeof(ITenantCacheService), typeof(TenantCacheService));
        services.AddScoped(typeof(IUserCacheService), typeof(UserCacheService));
    }

    private static void ConfigureAppConfiguration(IServiceCollection services, IConfiguration rootConfiguration)
    {
        // Each Configure<T>(Action) delegate runs when IOptions<T>.Value is first read, not during
        // registration. A key missing from configuration therefore shows up only then, as a null
        // property.
        services.Configure<AwsCredentialsConfiguration>(configuration =>
        {
            configuration.AccessKey = rootConfiguration["AppSettings:AwsAccessKey"];
            configuration.SecretKey = rootConfiguration["AppSettings:AwsSecretKey"];
        });

        services.Configure<AwsServiceConfiguration>(configuration =>
        {
            configuration.Region = rootConfiguration["AppSettings:AwsRegion"];
            configuration.ServiceUrl = rootConfiguration["AppSettings:AwsServiceUrl"];
        });

        services.Configure<cyvitix.services.email.Models.Configuration.EmailCredentialsConfiguration>(configuration =>
        {
            configuration.SendGridApiKey = rootConfiguration["AppSettings:EmailConfig:SendGridApiKey"];
            configuration.VoicemailNotification = rootConfiguration["AppSettings:EmailConfig:VoicemailNotification"];
            configuration.SendGridHost = rootConfiguration["AppSettings:EmailConfig:SendGridHost"];
        });

        services.Configure<AuthenticationConfiguration>(configuration =>
            {
               configuration.IdentityServerUrl = rootConfiguration["AppSettings:IdentityServerUrl"];
            });

        services.Configure<MLServiceConfiguration>(configuration=>
        { 
            configuration.URL= rootConfiguration["AppSettings:CyvitixAIEndpoint"];
        });

        services.Configure<cyvitix.services.call.twilio.Models.Configuration.CostMarkupDetailsConfiguration>(configuration =>
        {
            // decimal.Parse runs at first options access and throws if the key is missing or not a
            // number. It uses the current culture, so a value like "0.25" reads as a quarter only
            // where "." is the decimal separator.
            configuration.DrameRixMarginPriceInDollar = decimal.Parse(rootConfiguration["AppSettings:DrameRixMarginPriceInDollar"]);
        });

        services.Configure<ApigwConfiguration>(configuration =>
        {
            configuration.ApigwUrl = rootConfiguration["AppSettings:ApigwUrl"];
            configuration.ClientId = rootConfiguration["AppSettings:ClientId"];
            configuration.ClientSecret = rootConfiguration["AppSettings:ClientSecret"];
        });
    }

    private static void ConfigureSwagger(IServiceCollection services)
    {
        services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new OpenApiInfo { Title = "DrameRix's Platform Documentation", Version = "v1" });
            c.DescribeAllParametersInCamelCase();
            // Using full type names as schema ids keeps two models with the same short name in
            // different namespaces from colliding in the generated document.
            c.CustomSchemaIds(x => x.FullName);
            // With the ApiKey type, the UI sends the header value exactly as typed, so a user has
            // to enter "Bearer " followed by the token.
            c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
            {
                Name = "Authorization",
                Type = SecuritySchemeType.ApiKey,
                Scheme = "Bearer",
                BearerFormat = "JWT",
                In = ParameterLocation.Header,
                Description = "JWT Authorization header using the Bearer scheme."
            });
        });
        // Lets the schema generator follow the Newtonsoft settings MVC uses, such as camelCase
        // property names.
        services.AddSwaggerGenNewtonsoftSupport();
    }

    private static void ConfigureRedis(IServiceCollection services, IConfiguration Configuration)
    {
        // Get<RedisConfiguration>() binds the Redis section immediately, at registration, for the
        // connection setup. The Configure call below binds the same section again, lazily, for
        // code that reads IOptions<RedisConfiguration>.
        services.AddStackExchangeRedisExtensions<SystemTextJsonSerializer>(
            redisConfiguration: Configuration.GetSection("Redis").Get<RedisConfiguration>()
        );

        services.Configure<RedisConfiguration>(Configuration.GetSection("Redis"));
        services.Configure<RedisTimeToLiveConfiguration>(durations =>
        {
            // Bind copies matching keys from RedisTimeToLive onto the options object when it is
            // first requested; a key absent from the section leaves that property at its default.
            Configuration.GetSection("RedisTimeToLive").Bind(durations);
        });
        // Scoped, so each request gets its own message client.
        services.AddScoped<IRedisMessageClient, RedisMessageClient>();
    }

    /// <summary>
    /// Singletons live as long as the container, so these types must not take the scoped services
    /// registered in this class as constructor dependencies; with scope validation on, the
    /// container rejects such a graph.
    /// </summary>
    private static void ConfigureSingletonServices(IServiceCollection services)
    {
        services.AddSingleton<IBillingEngineService, UnionStreetBillingEngine>();
        services.AddSingleton<ITimeProvider, DefaultTimeProvider>();
        services.AddSingleton<IPhoneNumberFormatter, PhoneNumberFormatter>();
        services.AddSingleton<ISMSMessagingAwsService, SMSMessagingAwsService>();
        services.AddSingleton<IInMemoryCacheService, InMemoryCacheService>();
    }

    private static void ConfigureStorageServices(IServiceCollection services, IConfiguration rootConfiguration)
    {
        services.Configure<AzureStorageConfiguration>(rootConfiguration.GetSection("AzureStorage"));
        services.Configure<GcpStorageConfiguration>(rootConfiguration.GetSection("GcpStorageConfiguration"));

        // Any value other than the exact, case-sensitive "GCP", including a missing key, selects
        // the Azure implementations. Both storage sections are bound regardless of the choice.
        var cloudProvider = rootConfiguration.GetValue<string>("CloudProvider");

        if (cloudProvider == "GCP")
        {
            services.AddSingleton<ISharedFileAccessTokenGenerator, GcpSignedUrlGenerator>();
            services.AddSingleton<IFileStorageService, GcpFileStorageService>();
        }
        else
        {
            services.AddSingleton<ISharedFileAccessTokenGenerator, AzureBlobSignedUrlGenerator>();
            services.AddSingleton<IFileStorageService, AzureFileStorageService>();
        }

        // Registered outside the branch, so it exists for either provider.
        services.AddSingleton<ISasTokenManagementService, SignedUrlManagementService>();
    }

    private static void ConfigureScopedServices(IServiceCollection services)
    {
        services.AddScoped<ICallTokenTwilioService, CallTokenTwilioService>();
        services.AddScoped<ICallRecordingTwilioService, CallRecordingTwilioService>();
        services.AddScoped<ICallVoiceTwilioService, CallVoiceTwilioService>();
        services.AddScoped<ICallQueueTwilioService, CallQueueTwilioService>();
        services.AddScoped<ICallerIdTwilioService, CallerIdTwilioService>();
        services.AddScoped<IUsageRecordsTwilioService, UsageRecordsTwilioService>();
        services.AddScoped<ITopicGenerator, TopicGenerator>();
        services.AddScoped<IScheduledCallVisibility, ScheduledCallVisibility>();
        services.AddScoped<IContactInteractionService, ContactInteractionService>();
        services.AddScoped<IActivityLogGenerator, ActivityLogGenerator>();
        services.AddScoped<ICallRouter, DefaultCallRouter>();
        services.AddScoped<ICalleeService, CalleeService>();
        services.AddScoped<IContactResolveService, ContactResolveService>();
        services.AddScoped<ICallTransferService, CallTransferTwilioService>();
        // Registered through a factory rather than a type, so BuildEmailService runs once per
        // scope; for web requests that means one tenant lookup and one provider choice per
        // request.
        services.AddScoped(BuildEmailService);
    }

    private static void ConfigureHttpClientFactory(IServiceCollection services)
    {
        // Only registers the name with IHttpClientFactory; no base address or default headers are
        // set here.
        services.AddHttpClient(RPHttpClient.BeaconClientName);
    }

    private static void ConfigureTransientServices(IServiceCollection services)
    {
        // MediatR runs pipeline behaviors in registration order, with the first registered
        // outermost. Logging therefore wraps the concurrency-retry behavior, and any retries
        // happen inside a single logged call.
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(CyvitixLoggingBehavior<,>));
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(CyvitixConcurrencyRetryBehavior<,>));
        services.AddTransient<IRPHttpClient, RPHttpClient>();
        // Transient factory: BuildRequestContext runs on every resolution, so two services in the
        // same request each get a separately built context from the same request data.
        services.AddTransient(BuildRequestContext);
    }

    /// <summary>
    /// Chooses the email implementation from the client record of the current request's tenant.
    /// </summary>
    private static IEmailService BuildEmailService(IServiceProvider serviceProvider)
    {
        Log.Information("Building IEmailService");
        var httpContextAccessor = serviceProvider.GetService<IHttpContextAccessor>();
        // The header wins; the TenantCode query parameter is read only when the header is absent
        // or empty. For example, no header plus "?TenantCode=abc" gives "abc".
        var tenantCode = httpContextAccessor?.HttpContext?.Request?.Headers["X-TENANT-CODE"];
        if (string.IsNullOrEmpty(tenantCode))
        {
            var queryParams = httpContextAccessor?.HttpContext?.Request.Query;
            if (queryParams != null && queryParams.ContainsKey("TenantCode"))
            {
                tenantCode = queryParams["TenantCode"];
            }
        }

        // With no HTTP context, as when resolved outside a request, no tenant code is found and
        // the lookup runs without one.
        var client = GetClient(serviceProvider, tenantCode);

        // A null client, or a provider value other than SendGrid or Gmail, falls to the default
        // arm and yields SendGridService. Only Gmail changes the implementation, and it is built
        // without the email credentials options.
        return client?.EmailProvider switch
        {
            CYVITIX.Service.Datastore.Postgres.Enums.EmailProvider.SendGrid =>
                new SendGridService(
                    logger: serviceProvider.GetService<ILogger<SendGridService>>(),
                    configuration: serviceProvider.GetService<IOptions<EmailCredentialsConfiguration>>()),
            CYVITIX.Service.Datastore.Postgres.Enums.EmailProvider.Gmail =>
                new GmailMailService(logger: serviceProvider.GetService<ILogger<GmailMailService>>()),
            _ =>
                new SendGridService(
                    logger: serviceProvider.GetService<ILogger<SendGridService>>(),
                    configuration: serviceProvider.GetService<IOptions<EmailCredentialsConfiguration>>())
        };
    }

    /// <summary>
    /// Derives tenant, user, client, correlation id and bearer token from the current request,
    /// rejecting requests whose tenant sources disagree or are missing.
    /// </summary>
    private static IRequestContext BuildRequestContext(IServiceProvider serviceProvider)
    {
        try
        {
            var httpContextAccessor = serviceProvider.GetService<IHttpContextAccessor>();
            // The header value is kept apart from the claim. It becomes the tenant only for the
            // client_id checked below; otherwise it serves only to cross-check the claim in
            // ValidateRequestTenantCode.
            var xTenantCodeSource = Convert.ToString(httpContextAccessor?.HttpContext?.Request?.Headers["X-TENANT-CODE"]);
            var tenantCode = httpContextAccessor?.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == CYVITIX.Service.Base.Constants.JwtClaims.LoginUserTenantCode)?.Value;
            // A missing sub claim becomes an empty string, while tenant and client_id stay null
            // when their claims are absent.
            var userId = httpContextAccessor?.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "sub")?.Value ?? string.Empty;
            var clientId = httpContextAccessor?.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "client_id")?.Value;

            // For this one client_id, the tenant comes from the X-TENANT-CODE header instead of
            // the token claim. The comparison is exact and case-sensitive.
            if (clientId == "viqconfig")
            {
                tenantCode = xTenantCodeSource;
            }

            var endPath = httpContextAccessor?.HttpContext?.Request?.Path.Value;
            var correlationToken = httpContextAccessor?.HttpContext?.Request?.Headers["X-Correlation-Token"];
            // The first X-Correlation-Token value becomes the correlation id. Without the header a
            // new GUID is generated, so each context built for the same request then gets a
            // different id.
            var requestId = !string.IsNullOrEmpty(correlationToken)
                ? correlationToken.Value[0]
                : Guid.NewGuid().ToString();

            // Paths containing either fragment return an empty context before any tenant check, so
            // these requests need neither a tenant nor a token. Contains matches anywhere in the
            // path, not just at the start.
            if (endPath != null)
            {
                //Service level Urls
                var urlList = new List<string>
                    {
                        "twilio/voice",
                        "rocketcell"
                    };
                if (urlList.Any(url => endPath.Contains(url)))
                {
                    return new RequestContext();
                }
            }

            var queryParams = httpContextAccessor?.HttpContext?.Request.Query;
            // Worked cases: claim "t1" with header "t2" throws. Claim null, header "t2" and no
            // query gives null, which is rejected further down unless the path is a login path,
            // because the header alone never supplies the tenant here.
            tenantCode = ValidateRequestTenantCode(xTenantCodeSource, tenantCode, queryParams);

            var callRecordId = string.Empty;
            if (queryParams != null && queryParams.ContainsKey("CallRecordId"))
            {
                callRecordId = queryParams["CallRecordId"];
            }
            var callWasForwarded = string.Empty;
            if (queryParams != null && queryParams.ContainsKey("CallWasForwarded"))
            {
                callWasForwarded = queryParams["CallWasForwarded"];
            }

            // Login paths return before the empty-tenant check. A login call therefore succeeds
            // with a null tenant and carries no token, even when an Authorization header is sent.
            if (endPath != null)
            {
                //Service level Urls
                var urlList = new List<string>
                    {
                        "authentication/login",
                        "authentication/login/initiate"
                    };
                if (urlList.Any(url => endPath.Contains(url)))
                {
                    return new RequestContext(tenantCode: tenantCode, token: null, correlationId: requestId, userId: userId, clientId: clientId);
                }
            }

            if (string.IsNullOrEmpty(tenantCode))
            {
                throw new UnauthorizedException(tenantCode);
            }

            // An absent or unparseable Authorization header does not fail; the context is returned
            // with a null token.
            if (!AuthenticationHeaderValue.TryParse(httpContextAccessor?.HttpContext?.Request?.Headers["Authorization"], out var auth))
            {
                return new RequestContext(tenantCode: tenantCode, token: null, correlationId: requestId, userId: userId, clientId: clientId);
            }

            // A header that parses but has no parameter, such as "Bearer" alone, throws instead.
            if (string.IsNullOrEmpty(auth.Parameter))
            {
                string message = $"Token empty for tenant: {tenantCode}";
                Log.Error(message);
                throw new UnauthorizedException(message);
            }

            // Only the parameter is stored, so "Bearer abc" yields the token "abc" and the scheme
            // name is dropped.
            return new RequestContext(tenantCode: tenantCode, token: auth.Parameter, correlationId: requestId, userId: userId, clientId: clientId);
        }
        catch (Exception ex)
        {
            // Every failure in this method, including the UnauthorizedExceptions thrown above,
            // ends up as a new UnauthorizedException whose message is the full text of the caught
            // exception.
            throw new UnauthorizedException(ex.ToString());
        }
    }

    /// <summary>
    /// Reconciles the tenant from the token claim with the header and query string, and returns the
    /// tenant to use.
    /// </summary>
    private static string? ValidateRequestTenantCode(string tenantHeaderCode, string? tenantCode, Microsoft.AspNetCore.Http.IQueryCollection requestQuery)
    {
        // Header and claim are compared only when both are non-empty; a missing value on either
        // side skips this check.
        if (!string.IsNullOrEmpty(tenantCode) &&
            !string.IsNullOrEmpty(tenantHeaderCode) &&
            tenantCode != tenantHeaderCode)
        {
            string message = $"Tenant code did not matched for : {tenantCode} with request tenantHeaderCode : {tenantHeaderCode}";
            throw new UnauthorizedException(message);
        }

        if (requestQuery != null)
        {
            // Either query key triggers the override, with X-TENANT-CODE taking precedence and
            // TenantCode used only when it is empty. Claim "t1" with "?TenantCode=t1" returns
            // "t1"; claim "t1" with "?TenantCode=t2" throws; no claim with "?TenantCode=t2"
            // returns "t2".
            if (requestQuery.ContainsKey("X-TENANT-CODE") || requestQuery.ContainsKey("TenantCode"))
            {
                var tenantCodeSource = Convert.ToString(requestQuery["X-TENANT-CODE"]);
                var tenantCodeParamSource = Convert.ToString(requestQuery["TenantCode"]);
                var requestTenantCode = string.IsNullOrEmpty(tenantCodeSource) ? tenantCodeParamSource : tenantCodeSource;
                if (!string.IsNullOrEmpty(tenantCode) && tenantCode != requestTenantCode)
                {
                    string message = $"Tenant code did not matched for : {tenantCode} with request parameter : {requestTenantCode}";
                    throw new UnauthorizedException(message);
                }
                // With no claim, a query key present but empty yields an empty tenant, which the
                // caller then rejects unless the path is a login path.
                tenantCode = requestTenantCode;
            }
        }

        return tenantCode;
    }

    /// <summary>
    /// Looks up the tenant's client record, blocking on the repository's async call because DI
    /// factory delegates are synchronous.
    /// </summary>
    private static Client? GetClient(IServiceProvider serviceProvider, string? tenantCode)
    {
        var service = serviceProvider.GetRequiredService<IEntityRepository<Client>>();
        var client =
            service.GetFirstOrDefaultByTenantCodeAsync(tenantCode: tenantCode,
                CancellationToken.None)
            .GetAwaiter()
            .GetResult();
        // A missing client is logged but not thrown; BuildEmailService then falls back to
        // SendGridService.
        if (client == null)
        {
            Serilog.Log.Logger.Error(
                messageTemplate:
                "Failed to fetch client from db during service config. TenantCode: '{tenantCode}'",
                tenantCode);
        }

        return client;
    }

    private static void ConfigureHealthChecks(IServiceCollection services, IConfiguration configuration)
    {
        services.AddStartupHealthChecks();
        services.AddSelfCheck();
        // Checks the same DatabaseConnection string the DbContext uses, read here through the full
        // ConnectionStrings section path.
        services.AddPostgreSqlHealthChecks(configuration["ConnectionStrings:DatabaseConnection"], "Postgresql");
        // Registered as a singleton first and then exposed as a hosted service through a factory.
        // The host therefore runs the same instance that other services can inject, rather than
        // creating a second one.
        services.AddSingleton<HostApplicationLifetimeEventsHostedService>();
        services.AddHostedService(provider => provider.GetRequiredService<HostApplicationLifetimeEventsHostedService>());
    }

    private static void ConfigureMediatR(IServiceCollection services)
    {
        // Registers the handlers found in the host assembly itself; the feature assemblies follow
        // below.
        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssemblies(Assembly.GetExecutingAssembly())
        );
        //Special Scrutor cases
        services.Scan(scan =>
            scan.FromTypes(typeof(IRequestHandler<>))
                .AsSelf()
                .WithScopedLifetime()
        );
        // Together with the scoped scan above, these scans register the type given to FromTypes as
        // its own service type under singleton and then transient lifetime. For a single
        // resolution, the default container takes the last registration.
        services.Scan(scan =>
            scan.FromTypes(typeof(IRequestHandler<>))
                .AsSelf()
                .WithSingletonLifetime()
        );
        services.Scan(scan =>
            scan.FromTypes(typeof(IRequestHandler<>))
                .AsSelf()
                .WithTransientLifetime()
        );

        #region CYVITIX FEATURES

        // Each call scans the whole assembly containing the named handler type. The type only
        // locates the assembly, so every handler in that assembly is registered, not just the one
        // named.
        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.activities.GetActivitiesFeature.GetActivitiesHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallFeedbackFeature.AddCallFeedback.AddCallFeedbackHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallDetailsFeature.CallDetailsHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallTokenTwilioFeature.CallTokenTwilioHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallVoiceFeature.CallVoiceCommandHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallForwardFeature.CallForwardHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.HoldCallFeature.Resume.CallReconnectHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallTranscriptionFeature.CallTranscriptionHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallerIdTwilioVerificationFeature.CallerIdTwilioVerificationHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallerIdVerificationStatusFeature.CallerIdVerificationStatusHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallRecordingFeature.CallRecordingToggleFeature.CallRecordingToggleHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallContactFeature.AddCallContactHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.GetOrCreateCallingContactFeature.GetOrCreateCallingContactHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.IncomingCallFeature.IncomingCallHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallRecordingFeature.InitializeCallRecordingFeature.InitializeCallRecordingHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallForwardUserOptionsFeature.CallForwardUserOptionsHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallFinalizeFeature.CallFinalizeHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallRouteFeature.CallRouteHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallRouteMeta.CallRouteMetaHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallWaitingDequeueFeature.CallWaitingDequeueHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.CallRouteSelectionFeature.CallRouteSelectionHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.TenantAnalytics.TenantCallAnalyticsHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.RocketCellFeatures.RocketCellIncomingCallFeature.RocketCellIncomingCallHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.RocketCellFeatures.RocketCellOutgoingCallFeature.RocketCellOutgoingCallHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.call.RocketCellFeatures.RocketCellCallStatusFeature.RocketCellCallStatusHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.email.EmailContextSwitchFeature.EmailContextSwitchHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.email.GetEmail.GetEmailHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.email.SendEmail.SendEmailHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.email.TemplateFeature.Create.CreateEmailTemplateHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.email.TemplateFeature.Delete.DeleteEmailTemplateHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.email.TemplateFeature.GetAll.GetEmailTemplatesHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.email.TemplateFeature.Update.UpdateEmailTemplateHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.management.ClientManagementFeature.CreateClient.CreateClientCommandHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.management.ClientManagementFeature.GetTenantDetailsByOrgId.GetTenantDetailsByOrgIdHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.sms.aws.GetMessageById.GetMessageByIdHandler).Assembly)
        );

        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(typeof(cyvitix.services.sms.aws.SendSmsToContactFeature.SendSmsToContactHandler).Assembly)
        );
        #endregion CYVITIX FEATURES
    }
}
