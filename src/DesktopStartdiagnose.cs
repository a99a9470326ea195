using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Schreibt den Programmstart ins Supportprotokoll: jede Phase mit der Zeit seit dem Start,
/// einen Fehler mit seinem Stapel und das Ende.
/// </summary>
public sealed class DesktopStartdiagnose : IDisposable
{
    private readonly Action<string> _protokoll;
    private readonly Stopwatch _uhr = Stopwatch.StartNew();

    public DesktopStartdiagnose(Action<string> protokoll)
    {
        _protokoll = protokoll;
        _protokoll("Start (" + RuntimeInformation.OSDescription + ")");
    }

    /// <summary>Returns a writer that appends each text as a timestamped line to the file.</summary>
    public static Action<string> Dateischreiber(string pfad)
    {
        var sperre = new object();
        return text =>
        {
            lock (sperre)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
                    File.AppendAllText(pfad, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
                }
                // A log that cannot be written must not stop the program.
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        };
    }

    public void Phase(string name) => _protokoll("Phase " + name + " (" + _uhr.ElapsedMilliseconds + " ms)");

    public void Fehler(string wo, Exception fehler) => _protokoll("Fehler in " + wo + ": " + fehler);

    public void Dispose() => _protokoll("Ende (" + _uhr.ElapsedMilliseconds + " ms)");
}
