using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using CYVITIX.Service.Datastore.Postgres;
using CYVITIX.Service.Datastore.Postgres.DomainModels;

namespace cyvitix.services.host.Tests;

public class AppFactory : WebApplicationFactory<Program>
{
    public const string StandIn = "http://127.0.0.1:5080";
    private static readonly HttpClient StandInClient = new() { BaseAddress = new Uri(StandIn) };

    public static string NewTenant() => "t" + Guid.NewGuid().ToString("N")[..12];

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
        (await StandInClient.GetFromJsonAsync<JsonArray>($"/stand-in/{what}"))!;

    public static Task PostToStandInAsync(string what, object item) => StandInClient.PostAsJsonAsync($"/stand-in/{what}", item);

    public static async Task<JsonNode> JsonAsync(HttpResponseMessage response) =>
        JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
}

[CollectionDefinition(nameof(AppCollection))]
public class AppCollection : ICollectionFixture<AppFactory>
{
}
