/*
 * Keeps one running instance per user. Velopack's hooks run first, then a named mutex decides
 * whether this process becomes the app or sends its arguments as JSON over a named pipe to the one
 * already running. The running instance hands those arguments to AppController.HandleArgs. The
 * first instance runs WPF with explicit shutdown, so it stays alive with no window open.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;

using OpenProject.V2.Services;

using Velopack;

namespace OpenProject.V2;

/// <summary>Oppstarten: Velopack, én instans, og WPF-appen med AppController.</summary>
public static class Program {
  /// <summary>
  /// Per-user name shared by the mutex and the pipe, so different users on one PC each get their
  /// own instance.
  /// </summary>
  private static readonly string InstanceName = "RenreTiaOppdragsmappe-" + Environment.UserName;

  [STAThread]
  public static void Main(string[] args) {
    VelopackApp.Build().OnBeforeUninstallFastCallback(_ => WindowsIntegration.RemoveAll()).Run();

    using Mutex single = new(true, @"Local\" + InstanceName, out bool first);
    if (!first) {
      // Appen kjører allerede: gi argumentene videre, og la den komme i forgrunnen.
      AllowSetForegroundWindow(-1);
      using NamedPipeClientStream pipe = new(".", InstanceName, PipeDirection.Out);
      // Waits up to five seconds for the running instance's listener; on timeout Connect throws
      // and this process ends.
      pipe.Connect(5000);
      JsonSerializer.Serialize(pipe, args);
      return;
    }

    Application app = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
    app.Startup += (_, _) => {
      AppController controller = new();
      controller.Start(args);
      _ = ListenAsync(controller);
    };
    app.Run();
  }

  // Tar imot argumentene fra senere oppstarter (Explorer-menyen, snarveien) på UI-tråden.
  private static async Task ListenAsync(AppController controller) {
    // A new single-instance server pipe is created for each connection, and the loop goes back to
    // waiting after each message.
    while (true) {
      using NamedPipeServerStream pipe = new(InstanceName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
      await pipe.WaitForConnectionAsync();
      try {
        // Malformed JSON is ignored; a JSON null becomes an empty array, which HandleArgs treats
        // as a plain start and shows the search window.
        controller.HandleArgs(await JsonSerializer.DeserializeAsync<string[]>(pipe) ?? []);
      }
      catch (JsonException) {
      }
    }
  }

  [DllImport("user32.dll")]
  private static extern bool AllowSetForegroundWindow(int dwProcessId);
}
