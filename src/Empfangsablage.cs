/*
 * Streams data into a user-chosen target file. SpeichereAsync wraps a picked storage file into a
 * Dokument, and SpeichereDokumentAsync opens it, copies the source, flushes and returns the
 * target's name. A null choice returns null without writing. Any failure, including cancellation,
 * deletes the partly written target and rethrows.
 */
using Avalonia.Platform.Storage;

namespace ElvaVik.Probe.Avalonia;

/// <summary>Speichert eine gestreamte Datei direkt in die vom Benutzer gewählte Zieldatei.</summary>
internal static class Empfangsablage
{
    internal sealed record Dokument(string Name, Func<Task<Stream>> Oeffnen, Func<Task> Loeschen, Action Freigeben) : IDisposable
    {
        public void Dispose() => Freigeben();
    }

    internal static Func<string, Task<Dokument?>>? Systemauswahl { get; set; }

    internal static async Task<string?> SpeichereAsync(Stream quelle, Func<Task<IStorageFile?>> auswahl, CancellationToken abbruch)
        => await SpeichereDokumentAsync(quelle, async () =>
        {
            var ziel = await auswahl(); return ziel is null ? null : new Dokument(ziel.Name, ziel.OpenWriteAsync, ziel.DeleteAsync, ziel.Dispose);
        }, abbruch);

    internal static async Task<string?> SpeichereDokumentAsync(Stream quelle, Func<Task<Dokument?>> auswahl, CancellationToken abbruch)
    {
        abbruch.ThrowIfCancellationRequested();
        // The using calls Freigeben on every path, after any deletion.
        using var ziel = await auswahl();
        if (ziel is null) return null;
        try
        {
            abbruch.ThrowIfCancellationRequested();
            await using var z = await ziel.Oeffnen();
            abbruch.ThrowIfCancellationRequested();
            await quelle.CopyToAsync(z, abbruch);
            await z.FlushAsync(abbruch);
            return ziel.Name;
        }
        catch
        {
            // Errors while deleting are ignored so the original exception is the one rethrown.
            try { await ziel.Loeschen(); } catch { }
            throw;
        }
    }
}
