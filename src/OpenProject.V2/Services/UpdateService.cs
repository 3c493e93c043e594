/*
 * Polls an update feed through Velopack and downloads any newer release at once, then holds it
 * until a restart installs it. It works only when a feed URL is given and the running copy is a
 * Velopack-installed app; otherwise the manager stays null and every check and apply call does
 * nothing. After a download finishes, UpdateReady fires and later checks return at once.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;

using Velopack;

namespace OpenProject.V2.Services;

/// <summary>Bakgrunnssjekk etter oppdateringer.</summary>
public sealed class UpdateService {
  private readonly UpdateManager manager;
  private UpdateInfo ready;
  public DateTime? LastCheck { get; private set; }

  [StructLayout(LayoutKind.Sequential)]
  private struct LastInputInfo {
    public uint cbSize, dwTime;
  }

  [DllImport("user32.dll")]
  private static extern bool GetLastInputInfo(ref LastInputInfo plii);

  public UpdateService(string feedUrl) {
    if (string.IsNullOrWhiteSpace(feedUrl)) {
      return;
    }
    UpdateManager mgr = new(feedUrl);
    this.manager = mgr.IsInstalled ? mgr : null;
  }

  public bool IsInstalled => this.manager != null;
  public string CurrentVersion => this.manager?.CurrentVersion?.ToString();
  public string ReadyVersion => this.ready?.TargetFullRelease.Version.ToString();

  /// <summary>En pakke klar til installering.</summary>
  public event EventHandler UpdateReady;

  /// <summary>Tid siden siste bruker-input (mus/tastatur).</summary>
  public static TimeSpan UserIdleTime() {
    LastInputInfo lii = new() { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
    // The subtraction is done in unsigned arithmetic, so it survives the tick counter wrapping.
    // For example, tick 5 minus dwTime 4294967290 gives 11 ms. If the call fails, the result is
    // zero idle time.
    return GetLastInputInfo(ref lii)
      ? TimeSpan.FromMilliseconds((uint)Environment.TickCount - lii.dwTime)
      : TimeSpan.Zero;
  }

  /// <summary>Sjekker bare hvis siste sjekk er eldre enn en time.</summary>
  public Task CheckIfDueAsync()
    => this.LastCheck is { } last && DateTime.Now - last < TimeSpan.FromHours(1)
      ? Task.CompletedTask
      : this.CheckAsync();

  public async Task CheckAsync() {
    if (this.manager == null || this.ready != null) {
      return;
    }
    // This is stamped before the network call, so a failed attempt also counts as a check for the
    // one-hour rule in CheckIfDueAsync.
    this.LastCheck = DateTime.Now;
    try {
      UpdateInfo info = await this.manager.CheckForUpdatesAsync();
      if (info == null) {
        return;
      }
      await this.manager.DownloadUpdatesAsync(info);
      this.ready = info;
      this.UpdateReady?.Invoke(this, EventArgs.Empty);
    }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException) {
      // nettfeil i bakgrunnen: neste sjekk prøver igjen
    }
  }

  /// <summary>Installerer den nedlastede oppdateringen og starter på nytt.</summary>
  public void RestartAndApply(bool silent = false) {
    if (this.manager != null && this.ready != null) {
      // The restart passes either --background or --show to the new process.
      this.manager.ApplyUpdatesAndRestart(this.ready.TargetFullRelease, silent ? new[] { "--background" } : new[] { "--show" });
    }
  }
}
