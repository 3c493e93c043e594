/*
 * HTTP client for the Innsikt API. Every request goes through SendAsync, which adds a bearer token
 * when a token provider is set, otherwise an X-Api-Key header. SendAsync turns any non-success
 * status into InnsiktApiException unless the caller allows that status. ListAllAsync follows
 * next_page through the list, GetWorkspaceAsync reads 404 as "no workspace", and
 * CheckWorkspaceAsync posts whether a folder was found.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RenreTia.Projects.V2;

/// <summary>
/// Connection settings for InnsiktClient; AccessTokenProvider takes precedence over ApiKey when
/// both are set.
/// </summary>
public sealed class InnsiktOptions
{
    public string BaseUrl { get; set; } = "";
    public string? ApiKey { get; set; }
    /// <summary>
    /// Called once per request; a null token sends that request with no auth header, and ApiKey is
    /// not tried then.
    /// </summary>
    public Func<CancellationToken, Task<string?>>? AccessTokenProvider { get; set; }
    public string? UserAgent { get; set; }
}

/// <summary>Innsikt svarte med en feilkode.</summary>
public sealed class InnsiktApiException(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}

/// <summary>
/// Klient for Innsikt-API-et: prosjekt- og tilbudslister, workspace-metadata og tilbakemelding om
/// hvilken mappe som faktisk ble funnet. JSON-navnene er snake_case, som i <see cref="Workspace"/>.
/// </summary>
public sealed class InnsiktClient
{
    /// <summary>
    /// Web defaults make property matching case-insensitive, and the snake_case policy maps, for
    /// example, CustomerName to customer_name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly InnsiktOptions options;
    private readonly HttpClient http;

    public InnsiktClient(InnsiktOptions options)
    {
        this.options = options;
        // A trailing slash is forced so that relative routes such as "projects?page=1" are
        // appended to the base path instead of replacing its last segment.
        http = new HttpClient { BaseAddress = new Uri(options.BaseUrl.TrimEnd('/') + "/") };
    }

    private static string Route(ProjectKind kind) => kind == ProjectKind.Offer ? "offers" : "projects";

    /// <summary>Alle sider med prosjekter eller tilbud endret siden <paramref name="since"/> (alle når null).</summary>
    public async Task<List<ProjectSummary>> ListAllAsync(ProjectKind kind, DateTimeOffset? since, CancellationToken ct)
    {
        // since is sent as escaped round-trip ISO 8601 text; null sends no filter, so every item
        // is listed.
        var filter = since is { } s ? "&changed_since=" + Uri.EscapeDataString(s.ToString("O")) : "";
        var result = new List<ProjectSummary>();
        // Starts at page 1 and stops when a response has no numeric next_page.
        for (int? page = 1; page != null;)
        {
            using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, $"{Route(kind)}?page={page}{filter}"), ct);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            foreach (var item in doc.RootElement.GetProperty("items").EnumerateArray())
            {
                // Kind is taken from the request, not the JSON; WorkspaceIncluded is true whenever
                // the item has a workspace property, even one that is null.
                var project = item.Deserialize<ProjectSummary>(Json)!;
                project.Kind = kind;
                project.WorkspaceIncluded = item.TryGetProperty("workspace", out _);
                result.Add(project);
            }
            page = doc.RootElement.TryGetProperty("next_page", out var next) && next.ValueKind == JsonValueKind.Number
                ? next.GetInt32()
                : null;
        }
        return result;
    }

    /// <summary>Workspace-metadata for ett prosjekt eller tilbud; null når Innsikt ikke har noen.</summary>
    public async Task<Workspace?> GetWorkspaceAsync(ProjectKind kind, string id, CancellationToken ct)
    {
        // 404 is passed as allowed, so it returns instead of throwing and is read as "no
        // workspace"; a success body of JSON null also gives null.
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, $"{Route(kind)}/{Uri.EscapeDataString(id)}/workspace"), ct, HttpStatusCode.NotFound);
        return response.StatusCode == HttpStatusCode.NotFound ? null : await response.Content.ReadFromJsonAsync<Workspace?>(Json, ct);
    }

    /// <summary>Melder om mappen ble funnet, og hvilken «år/mappe» som ble brukt.</summary>
    public async Task CheckWorkspaceAsync(ProjectKind kind, string id, bool found, string? actualPath)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"{Route(kind)}/{Uri.EscapeDataString(id)}/workspace/check")
        {
            Content = JsonContent.Create(new { found, actual_path = actualPath }),
        };
        // Not cancellable, and the response is disposed unread, but a non-success status still
        // throws.
        using var response = await SendAsync(request, CancellationToken.None);
    }

    /// <summary>
    /// Disposes the request in every case; the returned response belongs to the caller, which
    /// disposes it with using.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct, HttpStatusCode? allowed = null)
    {
        using (request)
        {
            if (options.AccessTokenProvider != null)
            {
                if (await options.AccessTokenProvider(ct) is { } token)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            else if (!string.IsNullOrEmpty(options.ApiKey))
            {
                request.Headers.Add("X-Api-Key", options.ApiKey);
            }
            // TryAddWithoutValidation lets through a User-Agent value that the typed header parser
            // might reject.
            if (options.UserAgent != null) request.Headers.TryAddWithoutValidation("User-Agent", options.UserAgent);

            var response = await http.SendAsync(request, ct);
            // A null allowed never equals a real status, so by default only 2xx responses are
            // returned.
            if (response.IsSuccessStatusCode || response.StatusCode == allowed) return response;
            // The response is disposed before throwing, and only its status code and reason phrase
            // survive, in the exception.
            response.Dispose();
            throw new InnsiktApiException(response.StatusCode, $"Innsikt svarte {(int)response.StatusCode} {response.ReasonPhrase}");
        }
    }
}
