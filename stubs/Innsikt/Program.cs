// Stand-in for the Innsikt API (the company's server, not reachable here). Serves the routes that
// RenreTia.Projects.V2.InnsiktClient calls from an in-memory list of projects and offers, seeded
// from seed.json, and answers 401 to a request without the key in INNSIKT_API_KEY.
// Start: dotnet run --project stubs/Innsikt -- --urls http://127.0.0.1:5199
using System.Text.Json;
using System.Text.Json.Nodes;

var app = InnsiktStub.Build(args, Environment.GetEnvironmentVariable("INNSIKT_API_KEY"), InnsiktStub.LoadSeed());
app.Run();

/// <summary>The stand-in's data: projects and offers as Innsikt sends them, and the workspace checks received.</summary>
public sealed class InnsiktStub
{
    // Small, so that a small list spans several pages.
    private const int PageSize = 2;

    public Dictionary<string, List<JsonObject>> Items { get; } = new() { ["projects"] = [], ["offers"] = [] };

    public List<JsonObject> Checks { get; } = [];

    public static InnsiktStub LoadSeed()
    {
        var stub = new InnsiktStub();
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();
        foreach (var (kind, list) in stub.Items)
            list.AddRange(seed[kind]!.AsArray().Select(n => n!.AsObject()));
        return stub;
    }

    public static WebApplication Build(string[] args, string? apiKey, InnsiktStub stub)
    {
        var app = WebApplication.CreateBuilder(args).Build();

        app.Use(async (context, next) =>
        {
            if (string.IsNullOrEmpty(apiKey) || context.Request.Headers["X-Api-Key"] != apiKey)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapGet("/{kind}", (string kind, int? page, DateTimeOffset? changed_since) =>
        {
            if (!stub.Items.TryGetValue(kind, out var list)) return Results.NotFound();
            JsonObject[] changed;
            lock (stub) changed = list.Where(i => changed_since is null || i["updated_at"]!.GetValue<DateTimeOffset>() >= changed_since).ToArray();
            int current = Math.Max(page ?? 1, 1);
            var items = changed.Skip((current - 1) * PageSize).Take(PageSize).Select(i => i.DeepClone());
            return Results.Json(new JsonObject
            {
                ["items"] = new JsonArray([.. items]),
                ["next_page"] = current * PageSize < changed.Length ? current + 1 : null,
            });
        });

        app.MapGet("/{kind}/{id}/workspace", (string kind, string id) =>
        {
            lock (stub)
            {
                var workspace = Find(stub, kind, id)?["workspace"];
                return workspace is null ? Results.NotFound() : Results.Json(workspace.DeepClone());
            }
        });

        app.MapPost("/{kind}/{id}/workspace/check", (string kind, string id, JsonObject check) =>
        {
            if (Find(stub, kind, id) is null) return Results.NotFound();
            check["kind"] = kind;
            check["id"] = id;
            lock (stub) stub.Checks.Add(check);
            return Results.NoContent();
        });

        return app;
    }

    private static JsonObject? Find(InnsiktStub stub, string kind, string id)
    {
        lock (stub) return stub.Items.GetValueOrDefault(kind)?.FirstOrDefault(i => (string?)i["id"] == id);
    }
}
