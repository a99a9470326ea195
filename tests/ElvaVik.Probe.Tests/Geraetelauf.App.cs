/*
 * Runs the device jobs against a fresh account and registered devices from the KontoVermittlung
 * fixture, driving App through its non-public methods and fields rather than through a window.
 * AngemeldetAsync builds a signed-in App by setting _katalog and loading _geraete the way the
 * program does, and GeraetAsync registers a device whose Kennung and Kopplungscode the tests then
 * claim or type in. Session tabs are modelled as a second App whose _desktopBesitzer points at the
 * first, so effects on the owner's list can be checked. Static App settings such as Desktop,
 * Vorschau and Vermittlung are set per test, and the shared "Sprache" collection keeps these tests
 * from running in parallel with others that touch the same statics.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Platform;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Geraet;
using ElvaVik.Probe.Avalonia;
using ElvaVik.Probe.Kern;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;
using static ElvaVik.Probe.Tests.Bedienung;

namespace ElvaVik.Probe.Tests;

/// <summary>The device jobs (C1-C13) through the App as the program joins them, against the stand-ins on loopback.</summary>
[Collection("Sprache")]
public sealed class GeraetelaufApp(KontoVermittlung v) : IClassFixture<KontoVermittlung>
{
    /// <summary>
    /// Public is left out, so the typed Rufe below finds only non-public members, both instance and
    /// static.
    /// </summary>
    private const BindingFlags A = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Picks the overload whose parameters fit the runtime argument types, with a null argument
    /// matched as string; passing null for app calls a static method. This class's own Rufe takes
    /// precedence over the Bedienung.Rufe brought in by the using static, so calls in this class go
    /// through the typed lookup, and an unknown name fails on the null-forgiving operator.
    /// </summary>
    private static object? Rufe(App? app, string name, params object?[] werte) =>
        typeof(App).GetMethod(name, A, werte.Select(w => w?.GetType() ?? typeof(string)).ToArray())!.Invoke(app, werte);
    /// <summary>
    /// A null _geraete reads as an empty list, so Assert.Empty works both before loading and after
    /// the list is cleared.
    /// </summary>
    private static IReadOnlyList<Geraetezeile> Liste(App app) => (IReadOnlyList<Geraetezeile>?)Feld(app, "_geraete") ?? [];
    /// <summary>
    /// Takes object because reflection results arrive untyped; it walks the logical tree below c,
    /// not c itself.
    /// </summary>
    private static IEnumerable<T> In<T>(object c) => ((ILogical)c).GetLogicalDescendants().OfType<T>();
    /// <summary>
    /// Builds a row from a name alone, reusing the name in three positions and leaving the rest
    /// empty or false; only online state, group and favourite vary.
    /// </summary>
    private static Geraetezeile Zeile(string name, bool online, string gruppe = "", bool favorit = false) =>
        new(name, "", name, "", "", online, false, "", false, favorit, name, gruppe);

    /// <summary>A desktop App signed in with the catalog, its list loaded as the program loads it.</summary>
    private async Task<App> AngemeldetAsync(DirectoryCatalog katalog)
    {
        // These are static, so they hold for every App created afterwards, including the session
        // Apps some tests build.
        App.Vermittlung = v.Adresse;
        App.Desktop = true;
        var app = new App();
        Setze(app, "_katalog", katalog);
        // FetchAsync runs first, and its entries go to the static GeraetelisteAsync (called with a
        // null target) together with the catalog; the resulting rows are written straight into
        // _geraete without any sign-in UI.
        Setze(app, "_geraete", await (Task<List<Geraetezeile>>)Rufe(null, "GeraetelisteAsync", katalog, await katalog.FetchAsync())!);
        return app;
    }

    /// <summary>A device registered over HTTP only (offline), with a fresh ID and pairing code.</summary>
    private async Task<DirectoryRegistration> GeraetAsync(string name = "Keller")
    {
        // A new temporary folder each time gives every call its own device identity.
        var identitaet = DeviceIdentity.LoadOrCreate(Directory.CreateTempSubdirectory("geraet").FullName, null);
        var geraet = new DirectoryRegistration(v.Adresse, identitaet, name, Guid.NewGuid().ToString("N"), 0, null, 0, null, _ => false);
        // Awaited before returning, so callers can claim or type in geraet.Geraet.Kennung and
        // Kopplungscode right away.
        await geraet.AktualisiereKopplungAsync();
        return geraet;
    }

    private static void Vorschauordner()
    {
        // Preview mode with a fresh root sends the App's settings files to a throwaway folder
        // instead of the user's.
        App.Vorschau = true;
        App.Pruefdatenwurzel = Directory.CreateTempSubdirectory("geraetelauf").FullName;
    }

    [Fact]
    public Task C1_Liste_filtert_und_die_Leiste_zeigt_auch_leere_Gruppen_angeheftete_zuerst() => Oberflaeche.Laufe(() =>
    {
        App.Desktop = true;
        // One online favourite "Stube" in group "Büro" and one offline row with no group and a
        // nine-digit name.
        var liste = new[] { Zeile("Stube", true, "Büro", true), Zeile("832951194", false) };
        string Namen(string filter, string suche) => string.Join(",", App.DesktopGefiltert(liste, filter, suche).Select(g => g.Name));
        // Traced: online gives Stube, offline gives 832951194, favoriten gives Stube,
        // "gruppe:büro" in lower case still matches group "Büro", the search "832 951" matches
        // 832951194 despite the space, and "stu" matches Stube regardless of case.
        Assert.Equal(["Stube", "832951194", "Stube", "Stube", "832951194", "Stube"],
            new[] { Namen("online", ""), Namen("offline", ""), Namen("favoriten", ""), Namen("gruppe:büro", ""), Namen("alle", "832 951"), Namen("alle", "stu") });
        var app = new App();
        Setze(app, "_geraete", liste);
        // Uebersicht holds these lists statically, so they stay set for later tests in the
        // collection.
        Uebersicht.LeereGruppen = ["Leer", "Zuhause"];
        Uebersicht.AngehefteteGruppen = ["Zuhause"];
        var gruppen = In<Button>(Rufe(app, "DesktopNavigation")!).Select(AutomationProperties.GetName).Where(n => n is "Büro" or "Leer" or "Zuhause");
        // Zuhause has no devices yet comes first because it is pinned; Büro comes from a row and
        // Leer is shown although empty.
        Assert.Equal(["Zuhause", "Büro", "Leer"], gruppen);
    });

    [Fact]
    public async Task C2_Neu_laden_zeigt_ein_anderswo_aufgenommenes_Geraet()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        await using var geraet = await GeraetAsync();
        await Oberflaeche.Laufe(async () =>
        {
            var app = await AngemeldetAsync(katalog);
            // A new account has no devices.
            Assert.Empty(Liste(app));
            // Claimed through the catalog directly, not through the App, so the App's list stays
            // stale until the reload.
            await katalog.ClaimAsync(geraet.Geraet.Kennung, geraet.Geraet.Kopplungscode);
            await (Task)Rufe(app, "DesktopNeuLaden")!;
            // After the reload the one row's HostId is the claimed device's Kennung.
            Assert.Equal(geraet.Geraet.Kennung, Assert.Single(Liste(app)).HostId);
        });
    }

    [Fact]
    public async Task C3_Verbinden_mit_der_Kennung_findet_das_Geraet_des_Kontos_auch_mit_Leerzeichen()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        await using var geraet = await GeraetAsync();
        // The device is claimed before the page is built, so it is part of the account when the
        // Kennung is entered.
        await katalog.ClaimAsync(geraet.Geraet.Kennung, geraet.Geraet.Kopplungscode);
        await Oberflaeche.Laufe(async () =>
        {
            var seite = (Control)Rufe(await AngemeldetAsync(katalog), "Verbindenseite")!;
            var feld = In<TextBox>(seite).First();
            // Content is an object, hence Equals rather than a string comparison with the
            // translated label.
            var einmal = In<Button>(seite).First(b => Equals(b.Content, Sprache.T("Einmal verbinden")));
            // Only visible TextBlocks count, so message texts that exist but are hidden do not
            // pass.
            bool Meldet(string text) => In<TextBlock>(seite).Any(t => t.IsVisible && t.Text == text);
            // Eight digits are one short and must produce the nine-digit message.
            feld.Text = "12345678";
            Klick(einmal);
            Assert.True(Meldet(Sprache.T("Die Kennung hat neun Ziffern.")));
            var k = geraet.Geraet.Kennung;
            // A Kennung of 123456789 becomes "123 456 789"; the spaces must be ignored for the
            // account's device to be found.
            feld.Text = $"{k[..3]} {k[3..6]} {k[6..]}";
            Klick(einmal);
            // The device was registered only over HTTP, so it is found but reported unreachable
            // under its default name Keller.
            Assert.True(Meldet(Sprache.T("{0} ist gerade nicht erreichbar.", "Keller")));
        });
    }

    [Fact]
    public async Task C4_Nur_fuer_eine_Sitzung_aufgenommen_verlaesst_das_Geraet_mit_ihrem_Ende_Konto_und_Liste()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        await using var geraet = await GeraetAsync();
        await Oberflaeche.Laufe(async () =>
        {
            var app = await AngemeldetAsync(katalog);
            // The Kennung is not in the account yet, so the returned form holds a code area as its
            // second child: text box first, button third.
            var formular = (StackPanel)Rufe(app, "VerbindenMitKennung", new TextBox { Text = geraet.Geraet.Kennung })!;
            var codebereich = (StackPanel)formular.Children[1];
            ((TextBox)codebereich.Children[0]).Text = geraet.Geraet.Kopplungscode.ToLowerInvariant();
            Klick((Button)codebereich.Children[2]);
            // _einmalHostId is set once the one-time claim has gone through; only then does the
            // list hold the device.
            await Bis(() => Feld(app, "_einmalHostId") is not null);
            Assert.Equal(geraet.Geraet.Kennung, Assert.Single(Liste(app)).HostId);
            // The session tab gets the one-time device from its owner (DesktopVerbinde) and ends.
            var sitzung = new App();
            // The owner, catalog and one-time host id are the three fields the session tab needs
            // to clean up after itself.
            Setze(sitzung, "_desktopBesitzer", app);
            Setze(sitzung, "_katalog", katalog);
            Setze(sitzung, "_einmalHostId", Feld(app, "_einmalHostId"));
            // Ending the session removes the one-time device both from the account on the server
            // and from the owner's list.
            await (Task)Rufe(sitzung, "TrenneAsync")!;
            Assert.Empty(await katalog.FetchAsync());
            Assert.Empty(Liste(app));
        });
    }

    [Fact]
    public async Task C5_Link_zum_Hinzufuegen_nimmt_das_Geraet_mit_seinem_Kopplungscode_auf()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        await using var geraet = await GeraetAsync();
        await Oberflaeche.Laufe(async () =>
        {
            var app = await AngemeldetAsync(katalog);
            // NimmLinkAn answers true for a link built from the device's Kennung and code.
            Assert.True((bool)Rufe(app, "NimmLinkAn", Hinzufuegelink.Baue(geraet.Geraet.Kennung, geraet.Geraet.Kopplungscode))!);
            // The first button on the page the link opened confirms the addition.
            Klick(In<Button>(Seite(app)!).First());
            await Bis(() => Liste(app).Count == 1);
            // The claim is also stored on the server, not only in the App's list.
            Assert.Equal(geraet.Geraet.Kennung, Assert.Single(await katalog.FetchAsync()).HostId);
        });
    }

    [Fact]
    public async Task C6_Bearbeiten_speichert_Name_Gruppe_und_Favorit_auch_im_neuen_Konto()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        await using var geraet = await GeraetAsync();
        await katalog.ClaimAsync(geraet.Geraet.Kennung, geraet.Geraet.Kopplungscode);
        await Oberflaeche.Laufe(async () =>
        {
            var app = await AngemeldetAsync(katalog);
            // The empty entry comes first, so SelectedIndex 1 picks "Büro".
            string[] gruppen = ["", "Büro"];
            // Called through GetMethod directly, in the parameter order the method takes; the name
            // " Stube " carries spaces on both sides.
            typeof(App).GetMethod("GeraetSpeichern", A)!.Invoke(app, [Liste(app)[0], new Button(), new TextBlock(),
                new TextBox { Text = " Stube " }, gruppen, new ComboBox { ItemsSource = gruppen, SelectedIndex = 1 }, new ToggleButton { IsChecked = true }]);
            // Saving completes asynchronously, so the test waits until the trimmed name shows up.
            await Bis(() => Liste(app)[0].Name == "Stube");
            // Rechnername keeps the registered name Keller while the display name, group and
            // favourite change.
            Assert.Equal(("Keller", "Büro", true), (Liste(app)[0].Rechnername, Liste(app)[0].Gruppe, Liste(app)[0].Favorit));
        });
    }

    [Fact]
    public async Task C7_Geloeschte_Gruppe_gibt_ihren_angehefteten_Platz_frei()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        await Oberflaeche.Laufe(async () =>
        {
            var app = await AngemeldetAsync(katalog);
            // Wraps AendereProfilAsync, looked up with its exact Action<JsonObject> parameter, so
            // each profile change can be awaited.
            Task Aendere(Action<JsonObject> aendern) =>
                (Task)typeof(App).GetMethod("AendereProfilAsync", A, [typeof(Action<JsonObject>)])!.Invoke(app, [aendern])!;
            foreach (var name in new[] { "A", "B", "C" })
                await Aendere(w => App.GruppenprofilAendern(w, null, name, "Sym.Gruppe", true));
            // The null matches as string in Rufe, selecting the (string, string) overload for
            // group C.
            await (Task)Rufe(app, "GruppeAendernAsync", "C", null)!;
            // Deleting C also drops it from the static pinned list.
            Assert.Equal(["A", "B"], Uebersicht.AngehefteteGruppen);
            // There is no assertion after this: the test passes only if pinning a fourth group, D,
            // goes through now that C is gone.
            await Aendere(w => App.GruppenprofilAendern(w, null, "D", "Sym.Gruppe", true));
        });
    }

    [Fact]
    public Task C8_Die_Sitzung_stellt_ihr_Geraet_in_der_Liste_des_Hauptfensters_nach_vorn() => Oberflaeche.Laufe(() =>
    {
        Vorschauordner();
        var app = new App();
        // Guid names keep rows unique, and this row starts second and offline.
        var zuletzt = Zeile(Guid.NewGuid().ToString("N"), false);
        Setze(app, "_geraete", new List<Geraetezeile> { Zeile(Guid.NewGuid().ToString("N"), true), zuletzt });
        var sitzung = new App();
        Setze(sitzung, "_desktopBesitzer", app);
        // Called on the session App; through _desktopBesitzer it reorders the owner's list, not
        // its own.
        Rufe(sitzung, "MerkeVerbunden", zuletzt);
        // Assert.Same shows the same row instance was moved to the front, not a copy.
        Assert.Same(zuletzt, Liste(app)[0]);
    });

    [Fact]
    public async Task C9_Geraetebild_wird_geholt_und_als_Vorschau_geladen()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        await using var geraet = await GeraetAsync();
        await katalog.ClaimAsync(geraet.Geraet.Kennung, geraet.Geraet.Kopplungscode);
        await Oberflaeche.Laufe(async () =>
        {
            Vorschauordner();
            // Opens a picture bundled with the App assembly through Avalonia's asset loader.
            using var bild = AssetLoader.Open(new Uri("avares://ElvaVik.Probe.Avalonia/Assets/Geraete/pc-hell.png"));
            // Reads at most 65536 bytes of the asset and shares them as the device's picture.
            await geraet.BildFreigebenAsync(new BinaryReader(bild).ReadBytes(65536));
            var app = await AngemeldetAsync(katalog);
            // Fetches pictures for every row in the App's list from the account.
            await (Task)Rufe(app, "GeraetebilderHolenAsync", katalog, Liste(app))!;
            // LadeVorschau is static and finds the fetched picture by the device's Kennung.
            Assert.NotNull(Rufe(null, "LadeVorschau", geraet.Geraet.Kennung));
        });
    }

    [Fact]
    public async Task C10_C11_Geraeteverwaltung_zeigt_die_Geraete_und_fragt_die_erreichbaren_nach_Aktualisierungen()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        await using var aus = await GeraetAsync();
        // Unlike aus, this device is started and reachable, and its code comes from its identity
        // rather than from a registration.
        await using var an = await v.StarteGeraetAsync("Stube");
        await katalog.ClaimAsync(aus.Geraet.Kennung, aus.Geraet.Kopplungscode);
        await katalog.ClaimAsync(an.Kennung, an.Identitaet.Kopplungscode);
        await Oberflaeche.Laufe(async () =>
        {
            var seite = (Control)Rufe(await AngemeldetAsync(katalog), "Geraeteverwaltungsseite")!;
            bool Steht(string text) => In<TextBlock>(seite).Any(t => t.Text == text);
            // The reachable device is also listed by its Kennung in the grouped form
            // Uebersicht.Gruppiert gives.
            Assert.True(Steht("Stube") && Steht("Keller") && Steht(Uebersicht.Gruppiert(an.Kennung)));
            // The first button on the page asks the reachable devices for updates; the answer
            // "Aktuell" appears asynchronously.
            Klick(In<Button>(seite).First());
            await Bis(() => Steht(Sprache.T("Aktuell")));
            // The offline device's state and its update row.
            Assert.Equal(2, In<TextBlock>(seite).Count(t => t.Text == Sprache.T("Offline")));
        });
    }

    [Fact]
    public Task C12_Verlauf_zeigt_die_Sitzung_und_bietet_beim_erreichbaren_Geraet_Verbinden_an() => Oberflaeche.Laufe(() =>
    {
        Vorschauordner();
        var app = new App();
        var stube = Zeile("Stube", true);
        Setze(app, "_geraete", new List<Geraetezeile> { stube });
        // The owner's tab is set so that its _seite shows the page the card is read from below.
        Setze(app, "_reiter", 2);
        // The session ends in a tab owned by the overview (as DesktopVerbinde makes it); the overview's
        // History page shows it at once.
        var reiter = new App();
        Setze(reiter, "_desktopBesitzer", app);
        // The tab shares the owner's very list instance, as a tab opened by the overview does.
        Setze(reiter, "_geraete", Feld(app, "_geraete"));
        Rufe(reiter, "MerkeVerbunden", stube);
        Rufe(reiter, "VerlaufBeenden");
        // The owner's page must hold exactly one card, that of the ended session.
        var karte = ((Panel)Feld<Border>(app, "_seite").Child!).Children.OfType<Border>().Single();
        var verbinden = In<Button>(karte).Single();
        // The card names the device, and its connect button starts hidden.
        Assert.True(In<TextBlock>(karte).Any(t => t.Text == "Stube") && !verbinden.IsVisible);
        // A tap on the card reveals the connect button because the device is online; the pointer
        // data is irrelevant and passed as null.
        karte.RaiseEvent(new TappedEventArgs(InputElement.TappedEvent, null!));
        Assert.True(verbinden.IsVisible);
    });

    [Fact]
    public async Task C13_Protokollseite_zeigt_das_Ende_des_Protokolls_und_kopiert_es()
    {
        var datei = Path.Combine(Directory.CreateTempSubdirectory("protokoll").FullName, "support.log");
        // Writes lines "Zeile 1" to "Zeile 1500".
        await File.WriteAllLinesAsync(datei, Enumerable.Range(1, 1500).Select(i => "Zeile " + i));
        var ende = await App.LiesProtokollendeAsync(datei, default);
        // 1000 pieces beginning at "Zeile 502" are the 999 lines up to "Zeile 1500" plus the empty
        // piece after the final newline.
        Assert.Equal((1000, "Zeile 502"), (ende.Split('\n').Length, ende.Split('\n')[0]));
        await Oberflaeche.Laufe(async () =>
        {
            var vorher = App.Vorschau;
            // Preview off and the file path are both static and restored once the window is shown,
            // so the page must have taken the path by then.
            App.Vorschau = false;
            App.DesktopProtokolldatei = datei;
            var seite = (Control)Rufe(new App(), "DesktopProtokollseite")!;
            var fenster = new Window { Content = seite };
            // The window is shown so the page is attached, and so fenster.Clipboard exists for the
            // copy check.
            fenster.Show();
            App.Vorschau = vorher;
            App.DesktopProtokolldatei = null;
            var text = In<TextBox>(seite).Single();
            await Bis(() => text.Text == ende);
            // The copy button is found by its accessible name, not its content.
            Klick(In<Button>(seite).Single(b => AutomationProperties.GetName(b) == Sprache.T("Kopieren")));
            await Bis(() => In<TextBlock>(seite).Any(t => t.Text == Sprache.T("In die Zwischenablage kopiert.")));
            // The clipboard holds exactly the tail shown in the text box.
            Assert.Equal(ende, await fenster.Clipboard!.TryGetTextAsync());
            fenster.Close();
        });
    }
}
