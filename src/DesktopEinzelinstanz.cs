namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Hält das Programm auf eine laufende Kopie je Ordner. Der Start einer zweiten Kopie,
/// etwa aus dem Startmenü, zeigt die bereits laufende statt eine zweite aufzunehmen.
/// </summary>
/// <remarks>
/// Der zweite Start reicht zusätzlich einen gemeinsamen Auftrag weiter: der Wunsch liegt als
/// Datei im Ordner und wird beim Zeigen gelesen.
/// </remarks>
public sealed class DesktopEinzelinstanz : IDisposable
{
    private readonly FileStream _sperre;
    private readonly string _zeigen;
    private FileSystemWatcher? _wache;
    private bool _entsorgt;

    private DesktopEinzelinstanz(FileStream sperre, string zeigen)
    {
        _sperre = sperre;
        _zeigen = zeigen;
    }

    public static DesktopEinzelinstanz? Oeffne(string ordner, string? wunsch)
    {
        Directory.CreateDirectory(ordner);
        string zeigenDatei = Path.Combine(ordner, "support.zeigen");
        // Eine Kopie dieser App kann genau zwischen den beiden Schritten gestartet werden: sie ist
        // dann gewollt die einzige. Nur eine Marke von früher gilt als verwaist.
        DateTime vorher = DateTime.UtcNow;
        FileStream sperre;
        try
        {
            // FileShare.None makes a second holder fail with IOException. The lock lasts until
            // Dispose.
            sperre = new FileStream(
                Path.Combine(ordner, "support.sperre"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // The request is written to a temporary file and then moved over the marker, so a
            // reader never sees a half-written file. The delete in finally only matters if the
            // move failed.
            if (wunsch is not null)
            {
                string entwurf = zeigenDatei + "." + Guid.NewGuid().ToString("N");
                try
                {
                    File.WriteAllText(entwurf, wunsch);
                    File.Move(entwurf, zeigenDatei, overwrite: true);
                }
                finally { File.Delete(entwurf); }
            }
            // Null means another copy already runs.
            return null;
        }
        try { if (File.GetLastWriteTimeUtc(zeigenDatei) < vorher) File.Delete(zeigenDatei); }
        catch (IOException) { }
        return new DesktopEinzelinstanz(sperre, zeigenDatei);
    }

    public void Beobachte(Action<Action> zustellen, Action<string?> empfangen)
    {
        // Only one watcher per instance.
        if (_wache is not null) throw new InvalidOperationException("Zeigewache läuft bereits.");

        _wache = new FileSystemWatcher(Path.GetDirectoryName(_zeigen)!, Path.GetFileName(_zeigen));
        _wache.Created += (_, _) => Lies();
        _wache.Changed += (_, _) => Lies();
        _wache.Renamed += (_, _) => Lies();
        _wache.EnableRaisingEvents = true;
        // Picks up a marker written before the watcher started.
        Lies();
        void Lies()
        {
            // The reading runs wherever the caller delivers it, e.g. on the UI thread.
            zustellen(() =>
            {
                // Watcher können auch nach dem Entsorgen noch melden.
                if (_entsorgt) return;
                string lesen = _zeigen + ".lesen";
                try
                {
                    // Moving the marker first claims it, so duplicate watcher events deliver it
                    // once. A missing marker throws and is ignored.
                    File.Move(_zeigen, lesen, overwrite: true);
                    // Contents over 128 bytes are discarded unread.
                    if (new FileInfo(lesen).Length <= 128) empfangen(File.ReadAllText(lesen));
                }
                catch (IOException) { }
                finally { try { File.Delete(lesen); } catch (IOException) { } }
            });
        }
    }

    public void Dispose()
    {
        if (_entsorgt) return;
        _entsorgt = true;
        _wache?.Dispose();
        _sperre.Dispose();
    }
}
