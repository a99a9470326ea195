using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Threading;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Systemmeldungen des Desktops: notify-send unter Linux, osascript unter macOS, sonst keine.
/// Ein Klick auf die Meldung unter Linux öffnet das Programm.
/// </summary>
public sealed class DesktopMeldungen : IDisposable
{
    private readonly Action _oeffnen;
    private readonly List<Process> _offen = [];
    private string? _werkzeug;
    private bool _entsorgt;

    /// <param name="oeffnen">Runs on the UI thread when the notification is clicked.</param>
    public DesktopMeldungen(Action oeffnen) => _oeffnen = oeffnen;

    /// <summary>Finds the notification tool on PATH; without one, Zeige does nothing.</summary>
    public void Vorbereiten()
    {
        var name = OperatingSystem.IsLinux() ? "notify-send" : OperatingSystem.IsMacOS() ? "osascript" : null;
        _werkzeug = name is null ? null : (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator).Select(o => Path.Combine(o, name)).FirstOrDefault(File.Exists);
    }

    /// <summary>Shows a notification; callable from any thread and never throws.</summary>
    public void Zeige(string titel, string text)
    {
        if (_werkzeug is null || _entsorgt) return;
        // notify-send waits for the click and then prints the action name; the texts go in as
        // arguments, so nothing in them is interpreted.
        string[] argumente = OperatingSystem.IsMacOS()
            ? ["-e", "on run argv", "-e", "display notification (item 2 of argv) with title (item 1 of argv)",
               "-e", "end run", titel, text]
            : ["--app-name=elvavik", "--wait", "--action=default=elvavik", titel, text];
        Process prozess;
        try
        {
            prozess = Process.Start(new ProcessStartInfo(_werkzeug, argumente) { RedirectStandardOutput = true })!;
        }
        catch (Win32Exception) { return; }
        lock (_offen) _offen.Add(prozess);
        _ = Task.Run(async () =>
        {
            var antwort = await prozess.StandardOutput.ReadToEndAsync();
            await prozess.WaitForExitAsync();
            lock (_offen) _offen.Remove(prozess);
            prozess.Dispose();
            if (antwort.Trim() == "default" && !_entsorgt) Dispatcher.UIThread.Post(_oeffnen);
        });
    }

    /// <summary>Ends the notify-send processes still waiting for a click.</summary>
    public void Dispose()
    {
        _entsorgt = true;
        lock (_offen)
            foreach (var prozess in _offen)
            {
                try { prozess.Kill(); }
                catch (InvalidOperationException) { }
            }
    }
}
