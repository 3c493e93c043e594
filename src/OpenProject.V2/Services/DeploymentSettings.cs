using System.IO;

using RenreTia.Projects.V2;

namespace OpenProject.V2.Services;

/// <summary>Oppsettet for installasjonen, fra appsettings.json ved siden av exe-filen.</summary>
public sealed class DeploymentSettings
{
    public EntraSection Entra { get; set; } = new();

    /// <summary>Adressen til Innsikt-API-et.</summary>
    public string InnsiktApiUrl { get; set; } = "";

    /// <summary>Nettadressen til Innsikt, som lenkene til oppdrag og tilbud bygger på.</summary>
    public string InnsiktWebUrl { get; set; } = "";

    /// <summary>Velopack-kilden for oppdateringer; tom = ingen oppdateringer.</summary>
    public string UpdateFeedUrl { get; set; } = "";

    /// <summary>
    /// A null from Read gives all-empty defaults: no Entra sign-in, no API or web URL, and no
    /// update feed.
    /// </summary>
    public static DeploymentSettings Load()
        => AppDataPaths.Read<DeploymentSettings>(Path.Combine(AppContext.BaseDirectory, "appsettings.json")) ?? new();

    /// <summary>Appregistreringen i Microsoft Entra.</summary>
    public sealed class EntraSection
    {
        public string ClientId { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string InnsiktScope { get; set; } = "";

        /// <summary>
        /// All three values must be non-blank. Any single blank one turns Entra sign-in off.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(this.ClientId) && !string.IsNullOrWhiteSpace(this.TenantId)
            && !string.IsNullOrWhiteSpace(this.InnsiktScope);
    }
}
