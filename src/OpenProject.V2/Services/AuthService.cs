using System.IO;

using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Identity.Client.Extensions.Msal;

using RenreTia.Projects.V2;

namespace OpenProject.V2.Services;

/// <summary>
/// Innlogging mot Innsikt ved Windows-kontoen via Microsoft Entra.
///
/// Gyldigheten til passordet styres ved Conditional Access for Innsikt-integrasjonen
/// (f.eks. daglig, slik at appen logger inn på ny hver morgen). Etter at passordet er
/// skrevet inn, henter Windows-brokeren nye tegn tilbake til første innloggingen av dagen.
///
/// Uten registrert app faller vi tilbake til INNSIKT_API_KEY satt som miljøvariabel.
/// </summary>
public sealed class AuthService
{
    private readonly DeploymentSettings.EntraSection entra;
    private readonly Func<nint> parentWindow;
    /// <summary>
    /// Null when Entra is not configured. In that case the API key from the environment is used
    /// instead.
    /// </summary>
    private IPublicClientApplication? app;
    private Task? cacheReady;

    public AuthService(DeploymentSettings.EntraSection entra, Func<nint> parentWindow)
    {
        this.entra = entra;
        this.parentWindow = parentWindow;
        this.DevApiKey = Environment.GetEnvironmentVariable("INNSIKT_API_KEY");

        // Without a complete Entra section there is no MSAL client, and GetTokenAsync returns
        // null.
        if (!entra.IsConfigured)
        {
            return;
        }

        this.app = PublicClientApplicationBuilder.Create(entra.ClientId)
            .WithAuthority(AzureCloudInstance.AzurePublic, entra.TenantId)
            .WithDefaultRedirectUri()
            .WithParentActivityOrWindow(parentWindow)
            // Windows-brokeren: Windows Hello/passord, ende-til-ende-kryptert refresh token med TPM-nøkkel.
            .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows) { Title = "VA Visjon Oppdragsmappe" })
            .Build();

        // Cache setup is started here and awaited on the first token call, so the constructor does
        // not block.
        this.cacheReady = RegisterCacheAsync(this.app);
    }

    public string? DevApiKey { get; }

    /// <summary>Er appen registrert i Entra, eller har vi en API-nøkkel å bruke?</summary>
    public bool IsConfigured => this.app is not null || !string.IsNullOrEmpty(this.DevApiKey);

    /// <summary>E-posten til den innloggede brukeren, når det er kjent.</summary>
    public string? UserName { get; private set; }

    public Task<string?> GetTokenSilentAsync(CancellationToken ct) => this.GetTokenAsync(allowInteractive: false, ct);

    /// <summary>
    /// Henter et gyldig token. Brokeren fornyer det stille i bakgrunnen; er det
    /// utløpt ved Conditional Access (f.eks. nattens regel), vises passordfeltet.
    /// </summary>
    public async Task<string?> GetTokenAsync(bool allowInteractive, CancellationToken ct)
    {
        if (this.app is null)
        {
            return null;
        }

        // cacheReady is set together with app, so it is non-null here.
        await this.cacheReady!;
        var scopes = new[] { this.entra.InnsiktScope };
        // With no cached account, OperatingSystemAccount lets the broker use the Windows sign-in.
        var account = (await this.app.GetAccountsAsync()).FirstOrDefault() ?? PublicClientApplication.OperatingSystemAccount;

        try
        {
            // Silent first. The password prompt only appears when MSAL requires UI and the caller
            // allows it.
            var result = await this.app.AcquireTokenSilent(scopes, account).ExecuteAsync(ct);
            this.UserName = result.Account?.Username;
            return result.AccessToken;
        }
        catch (MsalUiRequiredException) when (allowInteractive)
        {
            // The parent handle is fetched now, when the prompt is shown.
            var result = await this.app.AcquireTokenInteractive(scopes).WithParentActivityOrWindow(this.parentWindow()).ExecuteAsync(ct);
            this.UserName = result.Account?.Username;
            return result.AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            // Silent-only callers get null instead of a prompt.
            return null;
        }
    }

    public async Task SignOutAsync()
    {
        if (this.app is null)
        {
            return;
        }

        // Removes every cached account, not only the first one.
        foreach (var account in await this.app.GetAccountsAsync())
        {
            await this.app.RemoveAsync(account);
        }

        this.UserName = null;
    }

    /// <summary>
    /// Exactly one of ApiKey and AccessTokenProvider is set, depending on whether the MSAL client
    /// exists.
    /// </summary>
    public InnsiktOptions CreateInnsiktOptions(string baseUrl) => new()
    {
        BaseUrl = baseUrl,
        ApiKey = this.app is null ? this.DevApiKey : null,
        AccessTokenProvider = this.app is null ? null : this.GetTokenSilentAsync,
        UserAgent = "OpenProject.V2/" + typeof(AuthService).Assembly.GetName().Version
    };

    private static async Task RegisterCacheAsync(IPublicClientApplication app)
    {
        var storageProps = new StorageCreationPropertiesBuilder("openproject.msalcache.bin", AppDataPaths.Root)
            .Build();

        // The folder must exist before the cache helper opens its file in it.
        Directory.CreateDirectory(AppDataPaths.Root);
        var helper = await MsalCacheHelper.CreateAsync(storageProps);
        helper.RegisterCache(app.UserTokenCache);
    }
}
