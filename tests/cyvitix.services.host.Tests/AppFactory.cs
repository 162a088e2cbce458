using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Mvc.Testing;
using CYVITIX.Service.Datastore.Postgres;

namespace cyvitix.services.host.Tests;

public class AppFactory : WebApplicationFactory<Program>
{
    public const string StandIn = "http://127.0.0.1:5080";
    private static readonly HttpClient StandInClient = new() { BaseAddress = new Uri(StandIn) };

    public static string NewTenant() => "t" + Guid.NewGuid().ToString("N")[..12];

    public static string NewNumber() => "+44113" + Random.Shared.Next(1000000, 9999999);

    public async Task<Tenant> SeedTenantAsync()
    {
        var code = NewTenant();
        var client = await SeedClientAsync(code);
        var ann = await SeedAsync(new User { TenantCode = code, FirstName = "Ann", LastName = "Lee", Email = "ann@acme.test", PhoneNumber = NewNumber(), IsAvailable = true });
        var bob = await SeedAsync(new User { TenantCode = code, FirstName = "Bob", LastName = "Ray", Email = "bob@acme.test", PhoneNumber = NewNumber(), DivertingNumber = "+447700900123" });
        var team = await SeedAsync(new Team
        {
            TenantCode = code, Name = "Sales", UserIds = { ann.Id, bob.Id }, RouteCode = "1", IsHuntGroupEnabled = true, WaitMusicUrl = "http://music.test/wait.mp3"
        });
        var settings = await SeedAsync(new TenantSettings
        {
            TenantCode = code, VoicemailGreeting = "Please leave a message.", HoldMusicUrl = "http://music.test/hold.mp3", BlockedNumbers = { "+447700900666" },
            SmtpHost = "127.0.0.1", SmtpPort = 1025
        });
        var tenant = new Tenant(code, client, ann, bob, team, settings, NewNumber(), NewNumber(), NewNumber());
        await SeedAsync(new PhoneNumber { TenantCode = code, Number = tenant.AnnNumber, UserId = ann.Id, PostalCode = "LS1 1AA" });
        await SeedAsync(new PhoneNumber { TenantCode = code, Number = tenant.BobNumber, UserId = bob.Id, PostalCode = "LS2 2BB" });
        await SeedAsync(new PhoneNumber { TenantCode = code, Number = tenant.TeamNumber, TeamId = team.Id });
        return tenant;
    }

    public Task<CallRecord> SeedCallAsync(Tenant tenant, Action<CallRecord>? shape = null)
    {
        var callRecord = new CallRecord { TenantCode = tenant.Code, RemoteId = "CA" + Guid.NewGuid().ToString("N"), From = "+447700900777", To = tenant.AnnNumber, UserId = tenant.Ann.Id };
        shape?.Invoke(callRecord);
        return SeedAsync(callRecord);
    }

    public static Task<HttpResponseMessage> PostFormAsync(HttpClient client, string url, params (string Key, string Value)[] fields) =>
        client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Key, f.Value))));

    public Task<HttpResponseMessage> PostTwilioFormAsync(Tenant tenant, string url, params (string Key, string Value)[] fields)
    {
        var signed = Services.GetRequiredService<IConfiguration>()["TwilioConfig:CallbackUrl"] + url
            + string.Concat(fields.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + f.Value));
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Key, f.Value))) };
        request.Headers.Add("X-Twilio-Signature", Convert.ToBase64String(
            HMACSHA1.HashData(Encoding.UTF8.GetBytes(tenant.Client.VoipSubAccountToken!), Encoding.UTF8.GetBytes(signed))));
        return CreateClient().SendAsync(request);
    }

    public async Task<HttpClient> ClientAsync(string tenantCode, string userId = "user-1", string clientId = "web")
    {
        var token = await TokenAsync(tenantCode, userId, clientId);
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public static async Task<string> TokenAsync(string tenantCode, string userId, string clientId = "web")
    {
        var response = await StandInClient.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["sub"] = userId, ["client_id"] = clientId, ["tenant_code"] = tenantCode
        }));
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!["access_token"]!.ToString();
    }

    public async Task<T> SeedAsync<T>(T entity) where T : BaseEntity
    {
        using var scope = Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CyvitixDbContext>();
        context.Add(entity);
        await context.SaveChangesAsync();
        return entity;
    }

    public async Task UpdateAsync<T>(string id, Action<T> update) where T : BaseEntity
    {
        using var scope = Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CyvitixDbContext>();
        update((await context.Set<T>().FindAsync(id))!);
        await context.SaveChangesAsync();
    }

    public async Task<T?> FindAsync<T>(string id) where T : BaseEntity
    {
        using var scope = Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<CyvitixDbContext>().Set<T>().FindAsync(id);
    }

    public async Task<Client> SeedClientAsync(string tenantCode) => await SeedAsync(new Client
    {
        TenantCode = tenantCode, Name = "Acme " + tenantCode, VoipSubAccountId = "AC" + tenantCode,
        VoipSubAccountToken = "token-" + tenantCode + "-0123456789abcdef", VoipSubAccountAppId = "AP" + tenantCode
    });

    public static async Task<JsonArray> StandInReceivedAsync(string what) =>
        JsonNode.Parse(await StandInClient.GetStringAsync($"/stand-in/{what}"))!.AsArray();

    public static Task PostToStandInAsync(string what, object item) => StandInClient.PostAsJsonAsync($"/stand-in/{what}", item);

    public static async Task<JsonNode> JsonAsync(HttpResponseMessage response) =>
        JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
}

public record Tenant(string Code, Client Client, User Ann, User Bob, Team Team, TenantSettings Settings, string AnnNumber, string BobNumber, string TeamNumber);

[CollectionDefinition(nameof(AppCollection))]
public class AppCollection : ICollectionFixture<AppFactory>
{
}
