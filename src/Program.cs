/*
 * Builds and runs the web host. Services are registered first. A startup scope then creates the
 * database schema and runs the Redis settings setup before any request is served. After that the
 * middleware pipeline is wired in order. Unhandled exceptions become a bare 401 for
 * UnauthorizedException and 500 for anything else, and three health endpoints each run only the
 * checks carrying their own tag.
 */
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Mvc;
using CYVITIX.Service.Datastore.Postgres;
using cyvitix.services.core.Exceptions;
using cyvitix.services.host.Configuration;

var builder = WebApplication.CreateBuilder(args);

ServiceConfigs.ConfigureServices(builder.Services, builder.Configuration);
// Stops MVC from treating non-nullable reference properties as implicitly required, so missing
// fields are not rejected by model validation.
builder.Services.Configure<MvcOptions>(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);

var app = builder.Build();

// A created scope lets scoped services be resolved outside a request; it is disposed as soon as
// setup finishes.
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated creates the database and schema only when absent and does not apply
    // migrations.
    scope.ServiceProvider.GetRequiredService<CyvitixDbContext>().Database.EnsureCreated();
    ResourceConfigs.SetupSettingsInRedisCache(scope.ServiceProvider);
}

// Registered first so it catches exceptions thrown by every later middleware; it sets only the
// status code and writes no body.
app.UseExceptionHandler(errorApp => errorApp.Run(context =>
{
    var exception = context.Features.Get<IExceptionHandlerFeature>()?.Error;
    context.Response.StatusCode = exception is UnauthorizedException
        ? StatusCodes.Status401Unauthorized
        : StatusCodes.Status500InternalServerError;
    return Task.CompletedTask;
}));

app.UseSwagger();
app.UseSwaggerUI();
app.UseCors("CorsPolicy");
// Authentication must run before authorization so the user identity exists when policies are
// checked.
app.UseAuthentication();
app.UseAuthorization();

app.UseHealthChecks("/liveness", new HealthCheckOptions { Predicate = check => check.Tags.Contains("liveness") });
app.UseHealthChecks("/readiness", new HealthCheckOptions { Predicate = check => check.Tags.Contains("readiness") });
app.UseHealthChecks("/startup", new HealthCheckOptions { Predicate = check => check.Tags.Contains("startup") });

app.UseMvc();

app.Run();

public partial class Program
{
}
