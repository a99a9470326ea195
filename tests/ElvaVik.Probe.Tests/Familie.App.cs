/*
 * Drives the family and sharing features through the real Avalonia pages in headless windows,
 * while the account and device calls underneath go to the broker on loopback. Each test sets App's
 * static hooks first (Vorschau, Desktop, HostStand, HostStarten, HostSchutzstand, KontoMelden,
 * Vermittlung) and then shows a named page with Zeige. It finds buttons by their visible text or
 * automation name with Knopf, clicks them, and uses Bis to wait until the backend reflects the
 * click. UI work runs inside Oberflaeche.Laufe. Hooks are set back to null in finally blocks,
 * because they are static and the later tests in the Sprache collection would otherwise see them.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Avalonia;
using ElvaVik.Probe.Kern;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;
using static ElvaVik.Probe.Tests.Bedienung;

namespace ElvaVik.Probe.Tests;

/// <summary>The family and sharing jobs (F1–F7) through the App's own pages, against the stand-ins on loopback.</summary>
[Collection("Sprache")]
public sealed class FamilieApp(KontoVermittlung v) : IClassFixture<KontoVermittlung>
{
    /// <summary>
    /// No backend call here is ever cancelled; time limits come only from Bis and from WaitAsync.
    /// </summary>
    static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// Labels are looked up in the active language, so the tests find buttons under whichever
    /// language the Sprache collection has set.
    /// </summary>
    static string F(string key) => Familientexte.Text(Sprache.Kuerzel, key);

    /// <summary>A page of an App signed in with the catalog, in a window, with the theme the controls need to attach.</summary>
    internal static Control Zeige(DirectoryCatalog? katalog, string seite, params object[] werte)
    {
        // Set before the App is constructed, so the new instance sees it from the start.
        App.Vorschau = false;
        var app = new App();
        Setze(app, "_katalog", katalog);
        var inhalt = (Control)Rufe(app, seite, werte)!;
        // Showing the window attaches the page to a top level, which TopLevel.GetTopLevel and the
        // mouse input in the tests rely on. The large height gives long pages room to lay out.
        new Window { Width = 800, Height = 4000, Content = inhalt }.Show();
        return inhalt;
    }

    /// <summary>
    /// Returns the first effectively visible button whose string content or automation name equals
    /// the text, and null if there is none. Icon-only buttons are matched through their automation
    /// name. Disabled buttons are returned too, so callers that need to click wait through
    /// KnopfAsync.
    /// </summary>
    internal static Button? Knopf(Control wo, string text) => wo.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible
        && (b.Content as string == text || AutomationProperties.GetName(b) == text));

    internal static async Task Bis(Func<Task<bool>> erfuellt)
    {
        // Polls up to 150 times with 100 ms pauses, about 15 seconds, and stops at the first true
        // result. The assert then evaluates the condition once more, so a timeout fails the test,
        // and a condition with side effects runs them one extra time after it first holds.
        for (var i = 0; i < 150 && !await erfuellt(); i++) await Task.Delay(100);
        Assert.True(await erfuellt());
    }

    static async Task<Button> KnopfAsync(Control wo, string text)
    {
        // Waits until the button exists and is enabled, then looks it up again to return it.
        await Bis(() => Task.FromResult(Knopf(wo, text) is { IsEnabled: true }));
        return Knopf(wo, text)!;
    }

    [Fact]
    public async Task Schutzengel_auf_der_Seite_einladen_und_annehmen()
    {
        // The device is disposed when the test ends through the await using below.
        var (besitzer, _, geraet) = await v.KontoMitGeraetAsync("Laptop Oma");
        await using var _ = geraet;
        var (engel, engelMail) = await v.NeuesKontoAsync();
        await Oberflaeche.Laufe(async () =>
        {
            var seite = Zeige(besitzer, "Bereich");
            // The guardian's page is taken out (as a tab switch does) before the invitation and put back after it.
            var engelSeite = Zeige(engel, "Bereich");
            // An enabled add button shows that the guardian's page has finished loading before it
            // is detached.
            await KnopfAsync(engelSeite, F("hinzufuegen"));
            var engelFenster = (Window)TopLevel.GetTopLevel(engelSeite)!;
            engelFenster.Content = null;
            Klick(await KnopfAsync(seite, F("hinzufuegen")));
            seite.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Name == "Familie_nameSchutzengel").Text = "Sam";
            seite.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Name == "Familie_email").Text = engelMail;
            Klick(await KnopfAsync(seite, F("sendenEinladung")));
            // The invitation must exist on the backend before the page is put back, so the
            // reattached page can list it.
            await Bis(async () => (await engel.FamilieAsync(Ct)).Kontakte.Any(k => k.Eingehend));
            engelFenster.Content = engelSeite;
            // The guardian's overview shows the open invitation; accepting it there confirms it.
            Klick(await KnopfAsync(engelSeite, F("annehmen")));
            // The pattern requires exactly one contact for the owner, confirmed and named Sam.
            await Bis(async () => (await besitzer.FamilieAsync(Ct)).Kontakte is [{ Bestaetigt: true, Name: "Sam" }]);
        });
    }

    [Fact]
    public async Task Alarm_auf_der_Seite_trennt_die_Sitzung_und_Seite_5_ist_der_Familienbereich()
    {
        var (besitzer, _, geraet) = await v.KontoMitGeraetAsync("Laptop Oma");
        await using var _ = geraet;
        var (engel, engelMail) = await v.NeuesKontoAsync();
        // Invitation and acceptance go straight through the API, so only the alarm handling is
        // done through the page.
        await besitzer.FamilieEinladenAsync([geraet.Kennung], engelMail, "Sam", "de", Ct);
        await engel.FamilieAnnehmenAsync(Assert.Single((await engel.FamilieAsync(Ct)).Kontakte).Id, "de", Ct);
        await using var sitzung = await v.OeffneAsync((await besitzer.HoleTokenAsync())!, geraet, "oma@example.invalid");
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises Beendet.
        var ende = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        sitzung.Beendet += grund => ende.TrySetResult(grund);
        await geraet.MeldeSchutzAsync("bankfenster");
        // The page is opened only once exactly one alarm exists, so its disconnect button is there
        // to click.
        await Bis(async () => (await engel.FamilieAsync(Ct)).Alarme.Count == 1);
        await Oberflaeche.Laufe(async () =>
        {
            var seite = Zeige(engel, "Bereich");
            // Trennen is followed by weiter; the effect is checked at the end through the reason
            // the session gives for ending.
            Klick(await KnopfAsync(seite, F("trennen")));
            Klick(await KnopfAsync(seite, F("weiter")));
            // The desktop alarm window: page 5 is the family page.
            App.Desktop = false;
            var app = new App();
            Setze(app, "_katalog", engel);
            // The device list is set to empty before the alarm window opens.
            Setze(app, "_geraete", Array.Empty<Geraetezeile>());
            app.DesktopAlarmOeffnen();
            var inhalt = Seite(app)!;
            // The guardian-name field's placeholder identifies the family page among the App's
            // pages.
            Assert.Contains(inhalt.GetLogicalDescendants().OfType<TextBox>(), t => t.PlaceholderText == F("nameSchutzengel"));
        });
        // Awaited after the UI run with a 10 second limit; the text is the reason the session
        // reports when it ends.
        Assert.Equal("Vom Schutzengel getrennt.", await ende.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Vertrauensperson_einladen_und_Hilfeanfrage_am_geteilten_Geraet()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        // The check starts with a "bankfenster" report flagged true, which the page treats as a
        // hidden picture.
        var stand = new Schutzpruefstand("123456789", new Schutzmeldung("bankfenster", true, DateTime.UtcNow), true);
        await Oberflaeche.Laufe(async () =>
        {
            var seite = Zeige(katalog, "Familienbereich");
            var felder = seite.GetLogicalDescendants().OfType<TextBox>().ToList();
            // A click while the page loads is ignored, as the page does; so it is repeated until the invitation is there.
            await Bis(async () =>
            {
                felder.Single(t => t.PlaceholderText == F("nameSchutzengel")).Text = "Resi";
                felder.Single(t => t.PlaceholderText == F("email")).Text = "resi@example.invalid";
                Klick(Knopf(seite, F("sendenEinladung"))!);
                await Task.Delay(300);
                // An empty HostId marks a trusted contact that is bound to no device, unlike a
                // guardian invited for a device.
                return (await katalog.FamilieAsync(Ct)).Kontakte is [{ HostId: "", Schutzengel: "resi@example.invalid", Name: "Resi" }];
            });

            // The hook is set before the sharing page is built and reads the variable stand on
            // each call.
            App.HostSchutzstand = () => stand;
            try
            {
                var freigabe = Zeige(katalog, "Hostfreigabebereich");
                var eingabe = freigabe.GetLogicalDescendants().OfType<TextBox>().Single(t => !t.IsReadOnly);
                eingabe.Text = "Bitte helfen";
                // While the picture is hidden, sending only counts as an attempt to type.
                Klick(Knopf(freigabe, ElvaVik.Console.Wpf.Sprachmanager.Text("T.Chat.Senden"))!);
                Assert.Equal(1, stand.Eingabeversuche);
                // The variable is replaced rather than changed; because the hook closes over it,
                // the page sees the "frei" report flagged false on its next check.
                stand = new Schutzpruefstand("123456789", new Schutzmeldung("frei", false, DateTime.UtcNow), true);
                Klick(Knopf(freigabe, ElvaVik.Console.Wpf.Sprachmanager.Text("T.Chat.Senden"))!);
                // The text arrives in the help-request history as a message from the user, and the
                // input box is emptied after sending.
                await Bis(() => Task.FromResult(katalog.HelpRequest.History().Nachrichten is [{ Sender: HelpRequestActor.User, Text: "Bitte helfen" }]));
                Assert.Equal("", eingabe.Text);
            }
            finally
            {
                // Reset in finally so a failed assert does not leave the hook set for other tests.
                App.HostSchutzstand = null;
            }
        });
    }

    [Fact]
    public async Task Familienlink_oeffnet_nach_der_Anmeldung_den_Familienbereich()
    {
        var (katalog, _) = await v.NeuesKontoAsync();
        await Oberflaeche.Laufe(() =>
        {
            App.Vorschau = App.Desktop = false;
            var app = new App();
            // The link is accepted before any catalog is set, that is, before sign-in, and the
            // call returns true.
            Assert.True((bool)Rufe(app, "NimmLinkAn", "ELVAVIK://Familie/")!);
            Setze(app, "_katalog", katalog);
            Setze(app, "_geraete", Array.Empty<Geraetezeile>());
            // Showing the first page after sign-in must apply the stored link: main tab 3 and
            // settings tab 3 are expected.
            Rufe(app, "Zeige", 0);
            Assert.Equal((3, 3), (Feld<int>(app, "_reiter"), Feld<int>(app, "_einstellungenReiter")));
        });
    }

    [Fact]
    public Task Freigabeseite_zeigt_Kennung_und_Code_und_startet_die_Freigabe() => Oberflaeche.Laufe(async () =>
    {
        var gestartet = false;
        // The lambda captures gestartet, so every call reports the current started state.
        App.HostStand = () => new App.Hostfreigabe("123456789", "PNE22Y24", gestartet);
        App.HostStarten = () => { gestartet = true; return Task.CompletedTask; };
        try
        {
            var seite = Zeige(null, "Hostfreigabebereich");
            var werte = seite.GetLogicalDescendants().OfType<TextBox>().Where(t => t.IsReadOnly).Select(t => t.Text).ToList();
            // The read-only boxes show the ID in groups of three ("123456789" becomes "123 456
            // 789") and the code unchanged.
            Assert.Equal(["123 456 789", "PNE22Y24"], werte);
            // The start button's label is left blank in the code; it is the one empty button.
            Klick(seite.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "" && b.IsEffectivelyVisible));
            // Passes once the start hook has run and the stop button has appeared.
            await Bis(() => Task.FromResult(gestartet && Knopf(seite, Sprache.T("Freigabe beenden")) is not null));
        }
        finally
        {
            (App.HostStand, App.HostStarten) = (null, null);
        }
    });

    [Fact]
    public async Task Konto_melden_und_Bild_mit_dem_Halteknopf_freigeben()
    {
        var (katalog, _, geraet) = await v.KontoMitGeraetAsync("Laptop Oma");
        await using var _ = geraet;
        // The device's hub lists exactly one access, the one created when the owner claimed it.
        var zugang = Assert.Single(await geraet.Hub.KontenAsync());
        var beendet = false;
        var stand = new Schutzpruefstand(geraet.Kennung, new Schutzmeldung("bankfenster", true, DateTime.UtcNow), true);
        App.Vermittlung = v.Adresse;
        // The hook hands the page the device's account and access list, and the page draws one
        // report button for each access.
        App.HostStand = () => new App.Hostfreigabe(geraet.Kennung, geraet.Identitaet.Kopplungscode, true, null, false, zugang.Konto, [zugang]);
        // The report runs KontoMeldenAsync for the device's folder; the callback sets beendet when
        // it finishes.
        App.KontoMelden = id => App.KontoMeldenAsync(geraet.Ordner, "Laptop Oma", id, () => beendet = true);
        App.HostSchutzstand = () => stand;
        try
        {
            await Oberflaeche.Laufe(async () =>
            {
                var seite = Zeige(null, "Hostfreigabebereich");
                // Reporting takes two clicks: the first asks, the second reports.
                var melden = await KnopfAsync(seite, zugang.Konto + ": " + F("melden"));
                Klick(melden);
                Klick(melden);
                await Bis(() => Task.FromResult(beendet));

                var halten = Knopf(seite, Schutztexte.Text(Sprache.Kuerzel, "freigabe"))!;
                var fenster = (Window)TopLevel.GetTopLevel(seite)!;
                // The centre of the hold button in window coordinates, where the press and release
                // are sent.
                var mitte = halten.TranslatePoint(new Point(halten.Bounds.Width / 2, halten.Bounds.Height / 2), fenster)!.Value;
                fenster.MouseDown(mitte, MouseButton.Left);
                // The press is held 200 ms longer than Oberflaechenschutz.Haltezeit, so it counts
                // as a full hold.
                await Task.Delay(Oberflaechenschutz.Haltezeit + TimeSpan.FromMilliseconds(200));
                fenster.MouseUp(mitte, MouseButton.Left);
                Assert.False(stand.Blockiert());
            });
        }
        finally
        {
            (App.HostStand, App.KontoMelden, App.HostSchutzstand) = (null, null, null);
        }
        // After the report the owner's catalog lists no devices, so the report took the device
        // from the account.
        Assert.Empty(await katalog.FetchAsync());
    }
}
