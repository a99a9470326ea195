/*
 * Fetches a file from a remote session and handles the account's devices and the end of a session.
 * A received file is first streamed into a uniquely named ".teil" file next to its target; on
 * success it is moved into Ablageordner, or on Android copied out through a save picker, and on
 * failure or cancellation it is removed. Device loading overlays the directory's host list with
 * names, order, favourites and groups from the account profile, and also fills the group fields of
 * Uebersicht. AbbrechenAsync clears the session fields before disposing the old session, and frees
 * the decoder afterwards.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;
using System.Linq;
using System.Net.Http.Json;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QRCoder;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
/// <summary>Eine empfangene Datei holen: in eine Teildatei streamen, dann im Ablageordner oder (Android) am gewählten Ort ablegen und melden.</summary>
private async Task DateiEmpfangenAsync(Fernsitzung s, Dateiweg.Eintrag e, Action<string> melde)
    {
        CancellationTokenSource? lauf = null;
        string? tempZiel = null;
        try
        {
            // Regel + Verbindung erneut pruefen (Richtlinie kann und Leitung abgerissen sein).
            PruefeDateisitzung(s);
            Directory.CreateDirectory(Ablageordner);
            // Backslashes become '/' so that GetFileName keeps only the last segment, and the file
            // lands directly in Ablageordner.
            var name = Path.GetFileName(e.Name.Replace('\\', '/'));
            if (string.IsNullOrWhiteSpace(name) || name is "." or "..")
                throw new IOException(Sprache.T("Die empfangene Datei hat keinen gültigen Namen."));
            var ziel = Path.Combine(Ablageordner, name);
            // Avoids overwriting an existing file: if "bild.png" exists, the target becomes "bild
            // (2).png", then "bild (3).png", and so on.
            for (var i = 2; File.Exists(ziel); i++) ziel = Path.Combine(Ablageordner, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
            // The GUID suffix makes the part file unique, so a second download of the same name
            // cannot collide with it.
            tempZiel = ziel + "." + Guid.NewGuid().ToString("N") + ".teil";
            lauf = BeginneUebertragung(Sprache.T("Hole {0} …", name), s);
            var fortschritt = Fortschritt(Sprache.T("Hole {0}", name), e.Groesse, lauf);
            bool ok; string meldung;
            // The stream is closed before the part file is moved or reopened. Task.Run keeps the
            // receive off the UI thread.
            await using (var strom = File.Create(tempZiel))
                (ok, meldung) = await Task.Run(() => s.PrimaerpfadFuer(Verbindung.Dateien).ErhalteAsync(e.Name, strom, fortschritt, lauf!.Token));
            if (ok)
            {
                // On Android the part file is copied to a place the user picks. The part file
                // itself is deleted in the finally block.
                if (OperatingSystem.IsAndroid())
                {
                    var dateiauswahl = TopLevel.GetTopLevel(_rahmen)?.StorageProvider;
                    if (dateiauswahl is null || !dateiauswahl.CanSave)
                        throw new IOException(Sprache.T("Dateiauswahl ist hier nicht verfügbar"));
                    await using var quelle = File.OpenRead(tempZiel);
                    var systemauswahl = Empfangsablage.Systemauswahl;
                    // A registered Systemauswahl is preferred over the Avalonia picker. A null
                    // result means the user cancelled, so nothing was stored.
                    var gespeichert = systemauswahl is not null
                        ? await Empfangsablage.SpeichereDokumentAsync(quelle, () => systemauswahl(name), lauf.Token)
                        : await Empfangsablage.SpeichereAsync(quelle, () => dateiauswahl.SaveFilePickerAsync(new FilePickerSaveOptions
                        {
                            Title = Sprache.T("Speichern"),
                            SuggestedFileName = name,
                            DefaultExtension = Path.GetExtension(name).TrimStart('.')
                        }), lauf.Token);
                    BeendeUebertragung(gespeichert is null
                        ? Sprache.T("Speichern abgebrochen. Die Datei wurde nicht abgelegt.")
                        : "✓ " + Sprache.T("Gespeichert: {0} — am ausgewählten Speicherort", gespeichert), melde, lauf);
                }
                else { File.Move(tempZiel, ziel); BeendeUebertragung("✓ " + (OperatingSystem.IsIOS() ? Sprache.T("Gespeichert: {0} — Dateien › Auf meinem iPhone › elvavik › Empfangen", Path.GetFileName(ziel)) : Sprache.T("Gespeichert: {0}", ziel)), melde, lauf); }
            }
            else { File.Delete(tempZiel); BeendeUebertragung(Sprache.T("Nicht geholt: {0}", Sprache.T(meldung)), melde, lauf); }
        }
        catch (OperationCanceledException) { MeldeDateifehler(s, lauf, Sprache.T("Die Sitzung oder Übertragung wurde beendet. Bitte die Datei erneut auswählen."), melde); }
        catch (Exception ex) { MeldeDateifehler(s, lauf, Sprache.T("Holen fehlgeschlagen: ") + ex.Message, melde); }
        finally
        {
            // Always runs. After a successful move the part file no longer exists, and an
            // IOException here is swallowed so cleanup cannot replace the reported outcome.
            lauf?.Dispose();
            if (tempZiel is not null)
                try { File.Delete(tempZiel); } catch (IOException) { }
        }
    }

    // ---- Geraete des ElvaVik-Kontos aus dem Verzeichnisdienst.

    /// <summary>Die Geraete des Kontos als fertige Listenzeilen: Namen, Reihenfolge, Favoriten und Gruppen kommen
    /// aus dem Kontoprofil; ist es nicht lesbar, bleiben die Namen des Verzeichnisses.</summary>
private static async Task<List<Geraetezeile>> LadeGeraeteAsync(DirectoryCatalog katalog, IReadOnlyList<DirectoryHost> liste)
    {
        // The groups are reset first, so an empty or unreadable profile leaves none from an
        // earlier load.
        Uebersicht.LeereGruppen = Array.Empty<string>();
        Uebersicht.AngehefteteGruppen = Array.Empty<string>();
        // Per directory ID, compared case-insensitively: custom name, order, favourite flag and
        // group.
        var namen = new Dictionary<string, (string?, int, bool, string)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var ergebnis = await katalog.GetProfileAsync();
            // An empty or missing profile skips all overrides, and the directory names are used.
            if (ergebnis.Item1 is { Length: > 0 } profil)
            {
                using var dok = JsonDocument.Parse(profil);
                Uebersicht.LeereGruppen = Profiltexte(Profilfeld(dok.RootElement, "Gruppen"));
                    // Only the first three pinned groups are kept.
                    Uebersicht.AngehefteteGruppen = Profiltexte(Profilfeld(dok.RootElement, "AppAngehefteteGruppen")).Take(3).ToArray();
                // Gruppen-Symbole: Gruppenname → Dateiname eines bekannten Desktop-Symbols.
                var symbole = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                // A group symbol is accepted only when its value is a string naming a known
                // DesktopSymbole entry. Group names are trimmed.
                if (Profilfeld(dok.RootElement, "Gruppensymbole") is JsonElement gs && gs.ValueKind == JsonValueKind.Object)
                    foreach (var eintrag in gs.EnumerateObject())
                        if (eintrag.Value.ValueKind == JsonValueKind.String && eintrag.Value.GetString() is { } dateiname
                            && DesktopSymbole.Pfade.ContainsKey(dateiname)) symbole[eintrag.Name.Trim()] = dateiname;
                Uebersicht.Gruppensymbole = symbole;
                if (Profilfeld(dok.RootElement, "Hosts") is JsonElement hosts && hosts.ValueKind == JsonValueKind.Array)
                    foreach (var ho in hosts.EnumerateArray())
                    {
                        var id = Profilfeld(ho, "DirectoryId")?.GetString();
                        if (string.IsNullOrEmpty(id)) continue;
                        var eigenerName = Profilfeld(ho, "CustomName") is { ValueKind: JsonValueKind.String } cn ? cn.GetString() : null;
                        // A missing or non-integer Order becomes int.MaxValue, so such hosts sort
                        // after hosts with an explicit order.
                        var order = Profilfeld(ho, "Order") is { ValueKind: JsonValueKind.Number } o && o.TryGetInt32(out var oi) ? oi : int.MaxValue;
                        // A blank custom name is stored as null, so the directory name is shown
                        // instead.
                        namen[id] = (string.IsNullOrWhiteSpace(eigenerName) ? null : eigenerName.Trim(), order,
                            Profilfeld(ho, "Favorit") is { ValueKind: JsonValueKind.True }, Profilfeld(ho, "Gruppe") is { ValueKind: JsonValueKind.String } gr ? gr.GetString()?.Trim() ?? "" : "");
                    }
            }
        }
        catch (Exception ex) { Protokoll?.Invoke("Kontoprofil nicht lesbar: " + ex.Message); }
        // Online hosts come first, then those with a lower Order, then by display name. For
        // example, an online host with Order 1 precedes an online host without an order.
        // Rechnername holds the directory name only when a custom name replaces it.
        return SortiereNachZuletzt(liste.Select(d => (d, namen.TryGetValue(d.Id, out var n) ? n : ((string?)null, int.MaxValue, false, "")))
            .OrderByDescending(x => x.Item1.IsOnline).ThenBy(x => x.Item2.Item2).ThenBy(x => x.Item2.Item1 ?? x.Item1.Name)
            .Select(x => Aus(x.Item1)
            with { Name = x.Item2.Item1 ?? x.Item1.Name, Rechnername = x.Item2.Item1 is null ? "" : x.Item1.Name, Favorit = x.Item2.Item3, Gruppe = x.Item2.Item4, Reihe = x.Item2.Item2 }));
    }

    /// <summary>Die laufende Sitzung beenden: Fenster schliessen, Sitzung und Dekoder freigeben; auf Wunsch danach ganz beenden.</summary>
    private async Task AbbrechenAsync(bool einmalBeenden = false)
    {
        _verbindungsGeneration++;
        // Iterates over a copy, so the collection may change while the windows close.
        if (_desktopBesitzer is null)
            foreach (var (fenster, _, _) in _desktopSitzungen.ToArray())
                await DesktopSitzungSchliessen(fenster);
        // The field is cleared before the asynchronous dispose, so _sitzung is already null during
        // teardown.
        var s = _sitzung;
        _sitzung = null;
        // Interlocked.Exchange takes and clears the field in one step, so each object is disposed
        // or cancelled at most once.
        Interlocked.Exchange(ref _sitzungsbegleitung, null)?.Dispose();
        Interlocked.Exchange(ref _uebertragungsabbruch, null)?.Cancel();
        _bildwacheTakt?.Dispose(); _bildwacheTakt = null;
        VerlaufBeenden();
        BildschirmWach?.Invoke(false);
        _chatFenster?.Close();
        _chatFenster = null;
        _desktopVerbindungsfenster?.Close();
        foreach (var fenster in _ausgabefenster.ToArray()) fenster.Close();
        try
        {
            if (s is not null) await s.DisposeAsync();
        }
        finally
        {
            // Runs in finally, so the decoder is freed and the optional quit still happens if
            // disposing the session throws.
            _dekoder?.Dispose(); _dekoder = null;
            if (einmalBeenden) await EinmalBeendenAsync();
        }
    }
}
