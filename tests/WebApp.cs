using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using EventLogCentral.Web.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace EventLog.Tests;

/// <summary>The web server on a temporary content root and SQLite file.</summary>
public sealed class WebApp : WebApplicationFactory<Program>
{
    /// <summary>Set before the first client to start on another app's root.</summary>
    public string Root { get; init; } = Directory.CreateTempSubdirectory("elc").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(Root);
        builder.UseSetting("ConnectionStrings:DefaultConnection", "Data Source=data/test.db");
    }

    public T Db<T>(Func<AppDbContext, T> query)
    {
        using var scope = Services.CreateScope();
        return query(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    public async Task<(int Status, JsonElement Body)> PostJson(string path, object body, HttpClient client = null)
    {
        var response = await (client ?? CreateClient()).PostAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        return ((int)response.StatusCode, text.StartsWith('{') ? JsonDocument.Parse(text).RootElement : default);
    }

    /// <summary>A browser-like client, registered and signed in as a new user.</summary>
    public async Task<HttpClient> SignedInClient()
    {
        var client = CreateClient();
        await Submit(client, "/Identity/Account/Register", new()
        {
            ["Input.Email"] = $"{Guid.NewGuid():N}@test.local",
            ["Input.Password"] = "Passw0rd!",
            ["Input.ConfirmPassword"] = "Passw0rd!"
        });
        return client;
    }

    /// <summary>Posts a form with the antiforgery token of the page it is on; returns the page shown after.</summary>
    public static async Task<string> Submit(HttpClient client, string url, Dictionary<string, string> form, string page = null)
    {
        var html = await client.GetStringAsync(page ?? url);
        form["__RequestVerificationToken"] = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var response = await client.PostAsync(url, new FormUrlEncodedContent(form));
        response.EnsureSuccessStatusCode();
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }
}
