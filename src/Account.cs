/*
 * Signs in to the subtitle service's account API, reads the signed-in user's status (session
 * expiry, server time, quota and optional membership) with the returned bearer token, and signs
 * out. All calls share one static HttpClient with a 20 second timeout and web-style JSON.
 * SendAsync turns every non-success response into one of three fixed error codes, which the app's
 * login checks treat as a failed session.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Jalvavel.Subtitle;

public sealed record AccountUser(string Id, string Username, string Nickname);
public sealed record AccountSession(string Token, long ExpiresAt, AccountUser User);
public sealed record AccountQuota(double UsedSeconds, int LimitMinutes, int RemainingMinutes);
public sealed record AccountMembership(string Plan, long? ExpiresAt, string Status);
public sealed record AccountStatus(AccountUser User, long ExpiresAt, long ServerTime, AccountQuota Quota, AccountMembership? Membership = null);

public static class AccountClient
{
    /// <summary>
    /// JALVAVEL_SUBTITLE_API, read once at start, replaces this address, so the app can talk to the
    /// stand-in in stubs/SubtitleService.
    /// </summary>
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable("JALVAVEL_SUBTITLE_API") ?? "https://api.subtitle-service.example/jalvavel/api/subtitle/";
    /// <summary>
    /// BaseUrl ends with a slash, so relative paths such as "account/login" are appended to it
    /// rather than replacing its last segment.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Web defaults match JSON property names without regard to case, so a field like "expiresAt"
    /// fills ExpiresAt.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<AccountSession> LoginAsync(string username, string password)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "account/login")
        {
            Content = JsonContent.Create(new { username, password })
        };
        return await SendAsync<AccountSession>(request);
    }

    public static Task<AccountStatus> StatusAsync(string token) =>
        SendAsync<AccountStatus>(Request(HttpMethod.Get, "account/me", token));

    public static async Task LogoutAsync(string token)
    {
        using var request = Request(HttpMethod.Post, "account/logout", token);
        // The response status is never checked, so a rejected logout does not throw; only
        // transport errors or the timeout do.
        using var response = await Http.SendAsync(request);
    }

    private static HttpRequestMessage Request(HttpMethod method, string path, string token) => new(method, path)
    {
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
    };

    /// <summary>
    /// Takes ownership of the request and disposes it, so callers hand over a fresh message each
    /// time.
    /// </summary>
    private static async Task<T> SendAsync<T>(HttpRequestMessage request)
    {
        using (request)
        {
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // A 401 maps to "SESSION_EXPIRED", a 429 to "RATE_LIMIT", and anything else, such
                // as a 503, to "ACCOUNT_UNAVAILABLE".
                throw new InvalidOperationException(response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    ? "SESSION_EXPIRED"
                    : response.StatusCode == System.Net.HttpStatusCode.TooManyRequests ? "RATE_LIMIT" : "ACCOUNT_UNAVAILABLE");
            }
            // A body of JSON null also ends in "ACCOUNT_UNAVAILABLE" instead of returning null.
            return await response.Content.ReadFromJsonAsync<T>(Json) ?? throw new InvalidOperationException("ACCOUNT_UNAVAILABLE");
        }
    }
}
