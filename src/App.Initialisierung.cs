/*
 * Sets up the Avalonia application: the Fluent theme with an accent taken from the skin, styles
 * for chat flyouts and disabled toolbar buttons, and callbacks that tie the overview list to
 * preferences stored as small files in the local application data folder, or in a test root in
 * preview mode. The colour scheme is read once at startup, applied through WendeSchemaAn, and
 * applied again when the user picks a new one or when system colours change while System is
 * chosen. Device pictures are fetched per device from the Vermittlung address with ETag
 * revalidation, written to a hashed path and loaded lazily into the Vorschauen cache. Recording a
 * connection stamps Zuletzt, saves it as JSON and re-sorts the held device list so the most recent
 * come first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using System.IO;
using ElvaVik.DeviceDirectory.Client;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : global::Avalonia.Application
{
    public override void Initialize()
    {
        Name = Desktop ? "elvavik Support" : "elvavik";
        BedienungAnschliessen();

        // _fluent is kept so WendeSchemaAn can later re-accent both palettes; light and dark get
        // the same accent, so the accent does not change with the theme variant.
        _fluent = new FluentTheme();
        _fluent.Palettes[ThemeVariant.Light] = new ColorPaletteResources { Accent = Skin.Action.Color };
        _fluent.Palettes[ThemeVariant.Dark] = new ColorPaletteResources { Accent = Skin.Action.Color };
        Styles.Add(_fluent);

        // Targets only flyout presenters carrying the class "chat"; the infinite MaxWidth and
        // MaxHeight stop any theme limit from capping the chat flyout, so its content decides its
        // size.
        var chat = new Style(x => x.OfType<FlyoutPresenter>().Class("chat"));
        chat.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Skin.Panel));
        chat.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Skin.BorderSoft));
        chat.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        chat.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(18)));
        chat.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 10, 14, 14)));
        chat.Setters.Add(new Setter(Layoutable.MaxWidthProperty, double.PositiveInfinity));
        chat.Setters.Add(new Setter(Layoutable.MaxHeightProperty, double.PositiveInfinity));
        Styles.Add(chat);

        Resources["TextControlBackgroundFocused"] = Skin.Paper;
        Resources["TextControlBackgroundPointerOver"] = Skin.Paper;

        // Matches the ContentPresenter inside the template of a disabled Button with class
        // "leiste"; a transparent background and border, plus a foreground bound to the button's
        // own Foreground, replace the theme's disabled look for toolbar buttons.
        var leisteGesperrt = new Style(x => x.OfType<Button>().Class("leiste").Class(":disabled")
            .Template().OfType<ContentPresenter>());
        leisteGesperrt.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));
        leisteGesperrt.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent));
        leisteGesperrt.Setters.Add(new Setter(ContentPresenter.ForegroundProperty,
            new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) }));
        Styles.Add(leisteGesperrt);

        Barrierefreiheit.Anschliessen(this);
        Barrierefreiheit.Aktualisieren(null);
        Barrierefreiheit.SystemAktualisieren?.Invoke();

        // _schema must be set before WendeSchemaAn, which reads it; a missing or unparsable file
        // yields System.
        _schema = LiesSchema();
        WendeSchemaAn();

        Uebersicht.Schlank = true;
        Uebersicht.Vorschau = LadeVorschau;
        // Returns null for devices that have never been connected.
        Uebersicht.ZuletztVerbunden = id => Zuletzt.TryGetValue(id, out var zeitpunkt) ? zeitpunkt : (DateTime?)null;

        // Outside preview, the saved sort order is restored only if it names one of
        // Uebersicht.Sortierungen; a missing or unreadable file leaves the default. In preview,
        // the ELVAVIK_SORTIERUNG variable is used instead, with the same check.
        if (!Vorschau)
        {
            try
            {
                var gespeichert = File.ReadAllText(Einstellungsdatei("elvavik-sortierung")).Trim();
                if (Uebersicht.Sortierungen.Contains(gespeichert))
                    Uebersicht.Sortierung = gespeichert;
            }
            catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException)
            {
            }
        }
        else
        {
            var vorgabe = Environment.GetEnvironmentVariable("ELVAVIK_SORTIERUNG");
            if (vorgabe is not null && Uebersicht.Sortierungen.Contains(vorgabe))
                Uebersicht.Sortierung = vorgabe;
        }

        if (Vorschau && Environment.GetEnvironmentVariable("ELVAVIK_OFFENLEGUNGSBILD") == "1")
        {
            // ??= fills in no-op handlers only where none was set, so real handlers already
            // assigned stay in place.
            HostStarten ??= () => Task.CompletedTask;
            SteuerhilfeOeffnen ??= () => { };
        }

        // Preview runs never write the sort choice; a failed write is logged with the exception
        // type name only.
        Uebersicht.SortierungMerken = wahl =>
        {
            if (Vorschau)
                return;
            try
            {
                File.WriteAllText(Einstellungsdatei("elvavik-sortierung"), wahl);
            }
            catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException)
            {
                Protokoll?.Invoke("Sortierung: " + fehler.GetType().Name);
            }
        };
        Uebersicht.ReihenfolgeSpeichern = SpeichereReihenfolgeAsync;

        // The handler posts to the UI thread and re-applies only while the scheme is System, so an
        // explicit Hell or Dunkel choice ignores system colour changes.
        if (PlatformSettings is { } einstellungen)
            einstellungen.ColorValuesChanged += (_, _) =>
                Dispatcher.UIThread.Post(() =>
                {
                    if (_schema == Skin.Schema.System)
                        WendeSchemaAn();
                });
    }

    /// <summary>
    /// Read only when Vorschau is set; otherwise settings always go to local application data.
    /// </summary>
    internal static string? Pruefdatenwurzel { get; set; }

    static string Einstellungsdatei(string name)
    {
        // Example: name "elvavik-schema" gives <LocalApplicationData>/elvavik-schema. DoNotVerify
        // returns the path even if the folder does not exist yet, which is why writers create it
        // first.
        var basis = Vorschau && Pruefdatenwurzel is { } wurzel
            ? wurzel
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        return Path.Combine(basis, name);
    }

    static Skin.Schema LiesSchema()
    {
        try
        {
            return Enum.TryParse<Skin.Schema>(File.ReadAllText(Einstellungsdatei("elvavik-schema")).Trim(),
                out var wahl) ? wahl : Skin.Schema.System;
        }
        catch (Exception)
        {
            // Any failure to read or parse falls back to following the system.
            return Skin.Schema.System;
        }
    }

    /// <summary>Übernimmt und speichert die Wahl des Zeichenschemas ohne Neustart.</summary>
    void SetzeSchema(Skin.Schema schema)
    {
        // The choice takes effect for this session even if saving it fails, because WendeSchemaAn
        // runs after the write attempt.
        _schema = schema;
        try
        {
            // Einstellungsdatei("x") serves only to find the settings folder, which is created
            // before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(Einstellungsdatei("x"))!);
            File.WriteAllText(Einstellungsdatei("elvavik-schema"), schema.ToString());
        }
        catch (IOException fehler)
        {
            Protokoll?.Invoke("Darstellung nicht gespeichert: " + fehler.Message);
        }
        WendeSchemaAn();
    }

    /// <summary>Setzt das Farbschema der Oberfläche und den Akzent.</summary>
    void WendeSchemaAn()
    {
        // With System, the platform's current variant decides: Light maps to Hell; Dark, or no
        // platform settings at all (the comparison with null is false), maps to Dunkel.
        var gilt = _schema == Skin.Schema.System
            ? PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Light
                ? Skin.Schema.Hell
                : Skin.Schema.Dunkel
            : _schema;
        Skin.Setze(gilt, _desktopSkinwechsel);
        // Skin.Action may have changed with the scheme, so both palettes are re-accented; before
        // Initialize has built the theme, _fluent is null and this is skipped.
        if (_fluent is not null)
            foreach (var palette in _fluent.Palettes.Values)
                palette.Accent = Skin.Action.Color;
        RequestedThemeVariant = Skin.IstDunkel ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    /// <summary>Wie angemeldet wurde.</summary>
    static string? Anmeldeart
    {
        get
        {
            // Null when the file is missing or unreadable.
            try { return File.ReadAllText(Einstellungsdatei("elvavik-anmeldeart")).Trim(); }
            catch (Exception) { return null; }
        }
        set
        {
            try
            {
                // Null deletes the stored value; any other value creates the folder and overwrites
                // the file. I/O failures are swallowed.
                if (value is null) File.Delete(Einstellungsdatei("elvavik-anmeldeart"));
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Einstellungsdatei("x"))!);
                    File.WriteAllText(Einstellungsdatei("elvavik-anmeldeart"), value);
                }
            }
            catch (IOException) { }
        }
    }

    static Dictionary<string, DateTime> Zuletzt
    {
        get
        {
            // Loaded once and cached in _zuletzt; later reads never touch the file.
            if (_zuletzt is not null) return _zuletzt;
            try
            {
                _zuletzt = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(
                    File.ReadAllText(Einstellungsdatei("elvavik-zuletzt.json")));
            }
            catch (Exception) { }
            // A missing or corrupt file, or one holding JSON null, leaves _zuletzt null, and an
            // empty dictionary takes its place.
            return _zuletzt ??= new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Ort eines zwischengespeicherten Gerätebilds.</summary>
    static string GeraetebildPfad(string hostId) =>
        Path.Combine(Einstellungsdatei("geraetebilder"),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hostId)))[..20] + ".bild");

    /// <summary>Bildschirmfotos, die früher die Geräteliste selbst gezogen hat, bleiben aufgeräumt.</summary>
    static void LoescheAlteBildschirmfotos()
    {
        // Removes the whole "vorschau" folder under the settings root, never in preview; any
        // failure is only logged.
        if (Vorschau)
            return;
        try
        {
            var alt = Einstellungsdatei("vorschau");
            if (Directory.Exists(alt))
            {
                Directory.Delete(alt, recursive: true);
                Protokoll?.Invoke("Alte Bildschirmfotos der Geräteliste gelöscht");
            }
        }
        catch (Exception fehler)
        {
            Protokoll?.Invoke("Alte Bildschirmfotos nicht gelöscht: " + fehler.Message);
        }
    }

    /// <summary>Das zwischengespeicherte Bild des Geräts, das ElvaVik Desk zuletzt zur Verfügung stellte.</summary>
    static IImage? LadeVorschau(string hostId)
    {
        // An empty id yields null and is not cached.
        if (hostId.Length == 0)
            return null;
        // A cached null also counts as a hit, so a device without a picture is not checked on disk
        // again until its entry is removed.
        if (Vorschauen.TryGetValue(hostId, out var bereits))
            return bereits;
        try
        {
            var pfad = GeraetebildPfad(hostId);
            if (File.Exists(pfad))
            {
                using var quelle = File.OpenRead(pfad);
                bereits = new Bitmap(quelle);
            }
        }
        catch (Exception fehler)
        {
            Protokoll?.Invoke("Gerätebild nicht lesbar: " + fehler.Message);
            bereits = null;
        }
        // The result, null included, is cached under the id.
        return Vorschauen[hostId] = bereits;
    }

    /// <summary>
    /// Holt je Gerät das Bild, das ElvaVik Desk zuletzt zur Verfügung stellte.
    /// </summary>
    async Task GeraetebilderHolenAsync(DirectoryCatalog katalog, IReadOnlyList<Geraetezeile> geraete)
    {
        // Runs only for the current catalog, and not while a run for the same catalog is already
        // going; _bilderKatalogLauf marks that run and is cleared in finally only if no later run
        // replaced it.
        if (!ReferenceEquals(katalog, _katalog) || ReferenceEquals(katalog, _bilderKatalogLauf))
            return;
        _bilderKatalogLauf = katalog;
        var konto = _konto;
        // Noch checks that the catalog and the account captured at the start are still current; it
        // is checked after every await so results from a replaced session are dropped.
        bool Noch() => ReferenceEquals(katalog, _katalog) && ReferenceEquals(konto, _konto);
        try
        {
            var token = await katalog.HoleTokenAsync();
            if (token is null || token.Length == 0 || !Noch())
                return;
            // The trailing "/" makes the relative "api/geraetebild/…" path append to the
            // Vermittlung address; each request may take up to 15 seconds.
            using var http = new System.Net.Http.HttpClient
                { BaseAddress = new Uri(Vermittlung + "/"), Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Mit dem ETag im `If-None-Match` kommt bei unverändertem Bild `304` ohne Körper.
            bool geaendert = false;
            foreach (var g in geraete.Where(g => g.HostId.Length > 0))
            {
                if (!Noch())
                    return;
                using var anfrage = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Get, "api/geraetebild/" + Uri.EscapeDataString(g.HostId));
                // If-None-Match is sent only when an ETag is known and the cached file still
                // exists, so a deleted file is downloaded in full again.
                if (Geraetebildetiketten.TryGetValue(g.HostId, out var bekannt)
                    && File.Exists(GeraetebildPfad(g.HostId)))
                    anfrage.Headers.TryAddWithoutValidation("If-None-Match", bekannt);
                using var antwort = await http.SendAsync(anfrage);
                if (!Noch())
                    return;
                var pfad = GeraetebildPfad(g.HostId);
                if (antwort.StatusCode == System.Net.HttpStatusCode.NotModified)
                    continue; // das vorhandene Bild gilt noch
                if (antwort.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Unauthorized)
                {
                    // Nicht mehr eigenes Konto: ein altes Bild nie anzeigen.
                    if (File.Exists(pfad))
                    {
                        File.Delete(pfad);
                        geaendert = true;
                    }
                    // geaendert also turns true when only the memory cache held the picture, so
                    // the list is redrawn without it.
                    geaendert |= Vorschauen.Remove(g.HostId);
                    Geraetebildetiketten.Remove(g.HostId);
                    continue;
                }
                // Other failures keep the existing picture and ETag.
                if (!antwort.IsSuccessStatusCode)
                    continue;
                var bytes = await antwort.Content.ReadAsByteArrayAsync();
                if (!Noch())
                    return;
                // Empty bodies and bodies over 65536 bytes are skipped, leaving the old picture
                // and ETag untouched.
                if (bytes.Length > 65536 || bytes.Length == 0)
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
                File.WriteAllBytes(pfad, bytes);
                // Dropping the Vorschauen entry makes the next LadeVorschau decode the new file.
                if (antwort.Headers.ETag?.Tag is { } etikett)
                    Geraetebildetiketten[g.HostId] = etikett;
                Vorschauen.Remove(g.HostId);
                geaendert = true;
            }
            // At most one redraw is posted per run, at background priority, carrying the catalog
            // and account the run started with.
            if (geaendert)
                Dispatcher.UIThread.Post(new Geraetebildauffrischung { katalog = katalog, app = this, konto = konto }.ListeNeuZeigen, DispatcherPriority.Background);
        }
        catch (Exception fehler)
        {
            // Any exception ends the run for all remaining devices.
            Protokoll?.Invoke("Gerätebilder nicht geholt: " + fehler.Message);
        }
        finally
        {
            if (ReferenceEquals(_bilderKatalogLauf, katalog))
                _bilderKatalogLauf = null;
        }
    }

    /// <summary>Merkt den Verbindungsstart — vorne in der Liste.</summary>
    void MerkeVerbunden(Geraetezeile gewaehlt)
    {
        VerlaufBeginnen(gewaehlt);
        // Times are stored in UTC, and the whole dictionary is rewritten on each connection.
        Zuletzt[gewaehlt.HostId] = DateTime.UtcNow;
        try
        {
            File.WriteAllText(Einstellungsdatei("elvavik-zuletzt.json"),
                JsonSerializer.Serialize(Zuletzt));
        }
        catch (IOException fehler)
        {
            Protokoll?.Invoke("Verlauf nicht gespeichert: " + fehler.Message);
        }
        // Re-sorts the held list so the device just chosen moves to the front. A session tab's
        // list is the one its owner shows.
        var halter = _desktopBesitzer ?? this;
        if (halter._geraete is { } geordnet)
            halter._geraete = SortiereNachZuletzt(geordnet);
        // The owner redraws its current tab; when this app holds the list itself, no redraw
        // happens here.
        if (halter != this) halter.Zeige(halter._reiter);
    }

    /// <summary>
    /// Devices are sorted by last connection, newest first; those without an entry get
    /// DateTime.MinValue and go last. Ties keep their input order through the index: A (never), B
    /// (yesterday), C (today) becomes C, B, A.
    /// </summary>
    static List<Geraetezeile> SortiereNachZuletzt(IEnumerable<Geraetezeile> liste) =>
        liste.Select((g, i) => (g, i))
             .OrderByDescending(x => Zuletzt.TryGetValue(x.g.HostId, out var z) ? z : DateTime.MinValue)
             .ThenBy(x => x.i)
             .Select(x => x.g)
             .ToList();

    /// <summary>Darf den Abschluss des Desktopstarts übernehmen; liefert true, wenn er verschoben wurde.</summary>
    public static Func<System.Action, bool>? DesktopStartVerschieben { get; set; }

    public override void OnFrameworkInitializationCompleted()
    {
        // On desktop the hook may take FrameworkFertigstellen to run later and return true; if it
        // is unset or returns false, startup finishes at once.
        if (Desktop && DesktopStartVerschieben?.Invoke(FrameworkFertigstellen) == true)
            return;
        FrameworkFertigstellen();
    }
}
