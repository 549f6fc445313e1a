/*
 * Sends the user's name, email and machine string, plus a fixed release version, as JSON to an
 * activation endpoint. It returns a tuple in which exactly one of token or error is set.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalvaTo;

static class OnlineActivation
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static string Url => (Environment.GetEnvironmentVariable("CALVATO_API_BASE") is { Length: > 0 } b ? b.TrimEnd('/') : "https://activation.example/calvato/api") + "/activate";
    public static async Task<(string? token, string? error)> RequestAsync(string name, string email, string machine)
    {
        var body = JsonSerializer.Serialize(new { name, email, machine, releaseVersion = "8.6.2" });
        using var res = await Http.PostAsync(Url, new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
        // A response body that is not JSON makes Parse throw. That exception reaches the caller,
        // as do network failures and the 20-second timeout.
        using var json = System.Text.Json.JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        var root = json.RootElement;
        if (res.IsSuccessStatusCode && root.TryGetProperty("token", out var tok)) return (tok.GetString(), null);
        // Without a success status plus a token, the server's "error" string is used, for example
        // "Activation failed (403)." when none is given.
        return (null, root.TryGetProperty("error", out var err) ? err.GetString() : $"Activation failed ({(int)res.StatusCode}).");
    }
}
