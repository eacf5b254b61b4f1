/*
 * Keeps one capture instance per Windows account, logon session and data folder. A named mutex marks the owner,
 * and a pipe of the same name carries text commands to it. TryOwn takes the mutex and starts the
 * listener thread, other processes use OwnedElsewhere or Send, and Release ends ownership.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using GalleRex.Core;

namespace GalleRex.App.Capture;

/// <summary>
/// Capture-Instanz ist eine eigene, von der normalen GUI unabhängige Mini-Instanz. Kapselt Mutex
/// (Eigentum), Named-Pipe-Listener und Client-Senden — so kann die normale GUI einen Capture-Aufruf
/// (egal ob Strg+Druck, Textmarker, Sticky …) an die bereits laufende weiterreichen, ohne sie zu
/// beeinflussen, während CaptureService selbst nur noch die Capture-Instanz ist.
/// </summary>
internal static class CaptureInstance
{
    public const string Show = "show";          // anzeigen + Dialog öffnen (App gestartet)
    public const string ShowQuiet = "show-quiet"; // Autostart-Fall: Fenster anzeigen, kein Dialog

    public const string Tray = "tray";

    private static System.Threading.Mutex? _mutex;
    /// <summary>
    /// Lowercasing the folder before hashing maps paths that differ only in case to the same name.
    /// The first 8 hash bytes give 16 hex characters after the user name and the session, so the
    /// machine-wide pipe of one logon session is not reached from another.
    /// </summary>
    private static string Id // jeder Windows-Account und Datenordner hat eigene Instanz/Pipe
    {
        get
        {
            var h = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                           AppPaths.DataDirectory.ToLowerInvariant()));
            return "GalleRex.Capture." + Environment.UserName + "." + System.Diagnostics.Process.GetCurrentProcess().SessionId + "." + Convert.ToHexString(h, 0, 8);
        }
    }

    public static bool IsOwner => _mutex != null;

    /// <summary>Läuft bereits (anderswo) eine Capture-Instanz mit dieser Datenordner-ID? — Prüft als Local\.</summary>
    public static bool OwnedElsewhere()
    {
        if (_mutex != null) return false; // ist ja in diesem Prozess selbst schon Eigentümer
        // TryOpenExisting only probes; the handle is disposed at once, so this check never holds
        // the mutex.
        if (!System.Threading.Mutex.TryOpenExisting(@"Local\" + Id, out var probe)) return false;
        probe.Dispose();
        return true;
    }

    /// <summary>Capture-Eigentum in diesem Prozess holen (Mutex). False = eine andere Capture-Instanz läuft schon.</summary>
    public static bool TryOwn()
    {
        if (_mutex != null) return true;
        // Local\ scopes the mutex to the current logon session. If createdNew is false, another
        // process made it first, so the handle is dropped.
        var m = new System.Threading.Mutex(initiallyOwned: true, name: @"Local\" + Id, out var createdNew);
        if (!createdNew) { m.Dispose(); return false; }
        _mutex = m;
        // As a background thread, the listener does not keep the process alive, and it loops only
        // while _mutex is set.
        new System.Threading.Thread(Listen) { IsBackground = true, Name = "Sollavo capture pipe" }.Start();
        return true;
    }

    public static void Release()
    {
        // ReleaseMutex throws when the calling thread does not own the mutex, so that error is
        // ignored and the handle is still disposed.
        try { _mutex?.ReleaseMutex(); } catch { }
        _mutex?.Dispose();
        _mutex = null;
    }

    /// <summary>Sendet einen Befehl an die laufende Capture-Instanz. False, falls keine erreichbar.</summary>
    public static bool Send(string command)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Id, PipeDirection.Out);
            // Waits at most 1500 ms for a server; a timeout, a missing pipe or a write error all
            // yield false.
            pipe.Connect(1500);
            var bytes = Encoding.UTF8.GetBytes(command);
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            return true;
        }
        catch { return false; }
    }

    private static void Listen()
    {
        while (_mutex != null)
        {
            try
            {
                string cmd;
                using (var server = new NamedPipeServerStream(Id, PipeDirection.In, 1,
                                       PipeTransmissionMode.Byte, PipeOptions.None))
                {
                    server.WaitForConnection();
                    // ReadToEnd returns once the client closes its end, which Send does when its
                    // using block ends. Each iteration serves exactly one client.
                    using (var reader = new StreamReader(server, Encoding.UTF8))
                        cmd = reader.ReadToEnd().Trim();
                }
                // The command is marshaled from the listener thread to the UI thread, and only
                // Show and ShowQuiet cause an action.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    var capture = CaptureService.Instance;
                    if (capture == null) return;
                    if (cmd == Show) capture.ShowPanel(activate: true);
                    else if (cmd == ShowQuiet) capture.ShowPanel(activate: false);
                });
            }
            catch
            {
                // Pausing after a failure keeps the loop from spinning when the pipe cannot be
                // created or read.
                System.Threading.Thread.Sleep(500);
            }
        }
    }
}
