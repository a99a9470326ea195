/*
 * Reruns faults that earlier job runs left behind, driving the App through the reflection helpers
 * of Bedienung. One test completes the phone requirement in preview without a broker. One checks
 * that the family hint brings the overview tab to the front. The last signs in by restoring a
 * saved session and follows the help inbox while the header is detached and attached again.
 */
using Avalonia.Controls;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Avalonia;
using ElvaVik.Probe.Kern;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;

namespace ElvaVik.Probe.Tests;

/// <summary>Faults the job runs left behind, through the App as the program joins it.</summary>
[Collection("Sprache")]
public sealed class NachleseApp(KontoVermittlung v) : IClassFixture<KontoVermittlung>
{
    /// <summary>
    /// Seeding an empty device list and the phone flag puts the App in the state where page 0 shows
    /// the phone form.
    /// </summary>
    [Fact]
    public Task Telefonpflicht_der_Vorschau_geht_ohne_Vermittlung_bis_zur_Liste() => Oberflaeche.Laufe(async () =>
    {
        var (app, _) = Bedienung.NeueApp();
        Bedienung.Setze(app, "_geraete", new List<Geraetezeile>());
        Bedienung.Setze(app, "_telefonFehlt", true);
        Bedienung.Rufe(app, "Zeige", 0);
        var maske = Bedienung.Seite(app)!;
        Bedienung.Alle<TextBox>(maske).Single(t => t.Name == "TelefonNummer").Text = "+43 660 1234567";
        Bedienung.Klick(maske, App.DesktopText("T.Ein.Telefon.Senden"));
        var code = Bedienung.Alle<TextBox>(maske).Single(t => t.Name == "TelefonCode");
        // The code box only appears once the number was sent, so the test waits for it before
        // typing the code.
        await Bedienung.Bis(() => code.IsVisible);
        code.Text = "123456";
        Bedienung.Klick(maske, App.DesktopText("T.Ein.Telefon.Bestaetigen"));
        // Any six digits are accepted here without a broker; leaving the form and clearing
        // _telefonFehlt show that the flow reached the list.
        await Bedienung.Bis(() => Bedienung.Seite(app) != maske);
        Assert.False((bool)Bedienung.Feld(app, "_telefonFehlt")!);
    });

    [Fact]
    public Task Familienhinweis_holt_den_Uebersichtsreiter_vor_die_Sitzung() => Oberflaeche.Laufe(async () =>
    {
        var (app, _) = Bedienung.NeueApp();
        var reiter = (TabControl)Bedienung.Rufe(app, "DesktopArbeitsplatz")!;
        var kopf = (Control)Bedienung.Rufe(app, "DesktopKopf", [null])!;
        // A second tab is added so that index 1 exists to select, and the click has something to
        // move away from.
        reiter.Items.Add(new TabItem());
        reiter.SelectedIndex = 1;
        Bedienung.Klick(kopf, Familientexte.Text(Sprache.Kuerzel, "titel"));
        await Bedienung.Bis(() => reiter.SelectedIndex == 0);
    });

    [Fact]
    public async Task Hilfeeingang_laeuft_auf_dem_Katalog_der_wiederhergestellten_Anmeldung()
    {
        var (katalog, email) = await v.NeuesKontoAsync();
        // The message is sent before the App starts, so the restored catalog must find it in its
        // history.
        await katalog.HelpRequestSendAsync("Bitte hilf mir", CancellationToken.None);
        await Oberflaeche.Laufe(async () =>
        {
            var (app, ablage) = Bedienung.NeueApp(v.Adresse);
            App.Desktop = false;
            // The stored session is the address on the first line and the token on the second,
            // which AnmeldungWiederherstellenAsync reads back.
            ablage.Schreibe(email + "\n" + await katalog.HoleTokenAsync());
            await (Task)Bedienung.Rufe(app, "AnmeldungWiederherstellenAsync")!;
            App.Vorschau = false;
            Bedienung.Rufe(app, "Familienhinweis");
            // Hosting the header in a shown window attaches it, which lets the inbox start
            // running.
            new Window { Content = Bedienung.Feld(app, "_kopf") }.Show();
            var neu = (DirectoryCatalog)Bedienung.Feld(app, "_katalog")!;
            await Bedienung.Bis(() => neu.HelpRequest.History().Nachrichten.Count == 1);
            // The header is detached and attached again (the phone app paused and resumed): the inbox runs on.
            var kopf = (Control)Bedienung.Feld(app, "_kopf")!;
            var fenster = (Window)TopLevel.GetTopLevel(kopf)!;
            fenster.Content = null;
            // The test waits until the header really has no top level before sending, so the
            // second message arrives while it is detached.
            await Bedienung.Bis(() => TopLevel.GetTopLevel(kopf) is null);
            await katalog.HelpRequestSendAsync("Noch da?", CancellationToken.None);
            fenster.Content = kopf;
            await Bedienung.Bis(() => neu.HelpRequest.History().Nachrichten.Count == 2);
        });
    }
}
