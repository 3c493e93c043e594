using Microsoft.AspNetCore.Builder;

namespace RenreTia.Projects.V2.Tests;

/// <summary>The Innsikt stand-in, started in-process on a free loopback port with its seed.</summary>
internal sealed class StubServer : IAsyncDisposable
{
    /// <summary>
    /// The stub accepts only this key, so catalogs built with the default key pass.
    /// </summary>
    public const string Key = "test-key";

    private WebApplication app = null!;

    /// <summary>
    /// Each server has its own seeded stub, so a test can change items without affecting another.
    /// </summary>
    public InnsiktStub Stub { get; } = InnsiktStub.LoadSeed();

    public string Url { get; private set; } = "";

    public static async Task<StubServer> StartAsync()
    {
        var server = new StubServer();
        // Port 0 lets the OS choose a free port, and a log level of Warning keeps test output
        // short.
        server.app = InnsiktStub.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"], Key, server.Stub);
        await server.app.StartAsync();
        // After StartAsync, Urls holds the port that was actually bound.
        server.Url = server.app.Urls.First();
        return server;
    }

    /// <summary>The catalog as the app joins it: InnsiktClient from InnsiktOptions, with a cache file of its own.</summary>
    public ProjectCatalog Catalog(ProjectLocator locator, string cachePath, string? key = Key)
        => new(new InnsiktClient(new InnsiktOptions { BaseUrl = Url, ApiKey = key, UserAgent = "tests" }), locator, cachePath);

    /// <summary>
    /// A new file name on every call, so caches never collide. The files are not deleted.
    /// </summary>
    public static string TempFile() => Path.Combine(Path.GetTempPath(), "op-tests-" + Guid.NewGuid() + ".json");

    public ValueTask DisposeAsync() => app.DisposeAsync();
}
