/*
 * Bedienung drives an App through reflection on its fields and methods and through raised click
 * events, and builds ready Apps: a signed-in work window, or a fresh preview App whose sign-in
 * store sits in a new config folder. KontoApp runs each account flow with it against the
 * KontoVermittlung fixture, reads one-time mail and phone codes back from the fixture, and checks
 * what the App writes to its IAusweisablage, which stores the email, a newline, then the token.
 * Static App settings are set per test, and the shared "Sprache" collection keeps such tests from
 * running in parallel.
 */
using System.Reflection;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Geraet;
using ElvaVik.Probe.Avalonia;
using ElvaVik.Probe.Kern;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;

namespace ElvaVik.Probe.Tests;

/// <summary>Uses an App the way a person does: reads its fields, fills its masks, clicks its buttons.</summary>
internal static class Bedienung
{
    /// <summary>
    /// Unlike the non-public-only flags in GeraetelaufApp, this also reaches public members.
    /// </summary>
    private const BindingFlags Jede = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// Looks at the runtime type only; an unknown name fails on the null-forgiving operator.
    /// </summary>
    public static object? Feld(object o, string name) => o.GetType().GetField(name, Jede)!.GetValue(o);

    public static T Feld<T>(object o, string name) => (T)Feld(o, name)!;

    public static void Setze(object o, string name, object? wert) => o.GetType().GetField(name, Jede)!.SetValue(o, wert);

    /// <summary>
    /// Looks up by name alone, so an overloaded method name throws AmbiguousMatchException;
    /// arguments are passed as given.
    /// </summary>
    public static object? Rufe(object o, string name, params object?[] a) => o.GetType().GetMethod(name, Jede)!.Invoke(o, a);

    /// <summary>
    /// The page the App currently shows is the child of its _seite border.
    /// </summary>
    public static Control? Seite(App app) => ((Border)Feld(app, "_seite")!).Child;

    public static IEnumerable<T> Alle<T>(Control wurzel) => wurzel.GetLogicalDescendants().OfType<T>();

    /// <summary>
    /// Takes the first text box with this placeholder, and throws if there is none.
    /// </summary>
    public static TextBox Eingabe(Control wurzel, string hinweis) => Alle<TextBox>(wurzel).First(t => t.PlaceholderText == hinweis);

    /// <summary>Clicks the button with this text or accessible name.</summary>
    public static void Klick(Control wurzel, string text) =>
        Klick(Alle<Button>(wurzel).First(b => b.Content as string == text || AutomationProperties.GetName(b) == text));

    /// <summary>
    /// Raises the click event directly, with no pointer input.
    /// </summary>
    public static void Klick(Button knopf) => knopf.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Fails the test if the condition does not hold within 10 seconds.
    /// </summary>
    public static async Task Bis(Func<bool> gilt) => Assert.True(await Erreicht(gilt, 10));

    /// <summary>Lets the UI thread run until <paramref name="gilt"/> holds or the seconds pass; says whether it held.</summary>
    public static async Task<bool> Erreicht(Func<bool> gilt, int sekunden)
    {
        // The condition is checked before the first delay, so one that already holds returns at
        // once; the clock is only read while it is false, every 20 ms.
        for (var uhr = System.Diagnostics.Stopwatch.StartNew(); !gilt(); await Task.Delay(20))
            if (uhr.Elapsed > TimeSpan.FromSeconds(sekunden)) return false;
        return true;
    }

    /// <summary>The work window of a new account, signed in, in a headless window.</summary>
    public static async Task<(App Besitzer, Window Fenster)> ArbeitsfensterAsync(KontoVermittlung v)
    {
        App.Desktop = true;
        App.Vermittlung = v.Adresse;
        // The ??= keeps a decoder set by an earlier test.
        App.LiveDekoder ??= bild => new DesktopDekoder(bild);
        var (katalog, konto) = await v.NeuesKontoAsync();
        var besitzer = new App();
        Setze(besitzer, "_katalog", katalog);
        Setze(besitzer, "_konto", konto);
        // The work place is built by the signed-in owner and placed in a 900 by 700 window.
        var fenster = new Window { Width = 900, Height = 700, Content = Rufe(besitzer, "DesktopArbeitsplatz") };
        // Shown so that the content is attached and runs what it does when attached.
        fenster.Show();
        return (besitzer, fenster);
    }

    /// <summary>The device stand-in's row as the device list shows it, online.</summary>
    public static Geraetezeile Zeile(Geraetedienst geraet, string name) =>
        new(name, "", geraet.Kennung, "", "", true, false, "", false, false, geraet.Kennung);

    /// <summary>A new desktop App in preview, so its settings files go to a test folder; its sign-in store lies in a
    /// config folder that does not exist yet, as for a new user.</summary>
    public static (App App, IAusweisablage Ablage) NeueApp(string? vermittlung = null)
    {
        App.Desktop = App.Vorschau = true;
        App.Pruefdatenwurzel = Directory.CreateTempSubdirectory("elvavik-app").FullName;
        // A null vermittlung leaves the value a previous test set.
        if (vermittlung is not null) App.Vermittlung = vermittlung;
        var vorher = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The variable is redirected only while the store is built and restored in finally even if
        // construction throws, so the store must take its path at construction, as the check on
        // the anmeldung file under config shows.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(App.Pruefdatenwurzel, "config"));
        try { App.Ausweisablage = new DesktopAusweisablage(); }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", vorher); }
        // The store is static on App, and returning it lets tests read what the App writes.
        return (new App(), App.Ausweisablage);
    }
}

[Collection("Sprache")]
public sealed class KontoApp(KontoVermittlung v) : IClassFixture<KontoVermittlung>
{
    /// <summary>
    /// The password used after a change or reset.
    /// </summary>
    private const string Neues = "Zweites-Kennwort-2!";

    /// <summary>A new account, signed in on a new App through the App's own end of every sign-in.</summary>
    private async Task<(App App, IAusweisablage Ablage, string Email)> AngemeldetAsync()
    {
        var (katalog, email) = await v.NeuesKontoAsync();
        var (app, ablage) = Bedienung.NeueApp(v.Adresse);
        await (Task)Bedienung.Rufe(app, "AnmeldungAbschliessenAsync", katalog, email, "kennwort")!;
        return (app, ablage, email);
    }

    [Fact]
    public async Task Anmeldemaske_meldet_mit_Kennwort_an_merkt_es_und_zeigt_die_Geraeteliste()
    {
        var (katalog, email) = await v.NeuesKontoAsync();
        // The catalog is disposed, so only the mask signs this account in.
        katalog.Dispose();
        await Oberflaeche.Laufe(async () =>
        {
            var (app, ablage) = Bedienung.NeueApp(v.Adresse);
            var maske = (Control)Bedienung.Rufe(app, "Anmeldemaske")!;
            Bedienung.Eingabe(maske, Sprache.T("E-Mail")).Text = email;
            var kennwort = Bedienung.Eingabe(maske, Sprache.T("Kennwort"));
            kennwort.Text = "Falsches-Kennwort-1";
            Bedienung.Klick(maske, Sprache.T("Anmelden"));
            // A wrong password is answered by clearing the field, which is what the test waits
            // for, and nothing is stored.
            await Bedienung.Bis(() => kennwort.Text == "");
            Assert.Null(ablage.Lies());
            kennwort.Text = KontoVermittlung.Kennwort;
            Bedienung.Klick(maske, Sprache.T("Anmelden"));
            // _geraete is set only once sign-in has finished and the list has loaded.
            await Bedienung.Bis(() => Bedienung.Feld(app, "_geraete") is not null);
            Assert.StartsWith(email + "\n", ablage.Lies());
            // The page shown after sign-in holds the control named Geraetedetails.
            Assert.Contains(Bedienung.Alle<Control>(Bedienung.Seite(app)!), c => c.Name == "Geraetedetails");
        });
    }

    [Fact]
    public Task Konto_anlegen_verlangt_den_Menschhaken_und_meldet_dann_an() => Oberflaeche.Laufe(async () =>
    {
        var (app, ablage) = Bedienung.NeueApp(v.Adresse);
        // The callback is a no-op; it is cast to Action so the reflection call gets a delegate.
        var maske = (Control)Bedienung.Rufe(app, "Registrierungsmaske", (Action)(() => { }))!;
        var email = $"neu-{Guid.NewGuid():N}@example.invalid";
        Bedienung.Eingabe(maske, Sprache.T("E-Mail")).Text = email;
        Bedienung.Eingabe(maske, Sprache.T("Kennwort")).Text = KontoVermittlung.Kennwort;
        Bedienung.Eingabe(maske, Sprache.T("Kennwort wiederholen")).Text = KontoVermittlung.Kennwort;
        Bedienung.Klick(maske, Sprache.T("Konto anlegen"));
        // Checked without waiting, so the missing tick is reported at once on the click.
        Assert.Contains(Bedienung.Alle<TextBlock>(maske), t => t.Text == Sprache.T("Bitte „Ich bin ein Mensch“ anhaken."));
        var haken = Bedienung.Alle<CheckBox>(maske).Single();
        haken.IsChecked = true;
        // The second click waits until the box is enabled.
        await Bedienung.Bis(() => haken.IsEnabled);
        Bedienung.Klick(maske, Sprache.T("Konto anlegen"));
        // A written sign-in means the new account was created and signed in.
        await Bedienung.Bis(() => ablage.Lies() is not null);
        Assert.StartsWith(email + "\n", ablage.Lies());
    });

    [Fact]
    public async Task Vergessenes_Kennwort_wird_mit_dem_Mailcode_neu_gesetzt()
    {
        var (katalog, email) = await v.NeuesKontoAsync();
        katalog.Dispose();
        await Oberflaeche.Laufe(async () =>
        {
            var (app, ablage) = Bedienung.NeueApp(v.Adresse);
            var maske = (Control)Bedienung.Rufe(app, "KennwortVergessenMaske", (Action)(() => { }))!;
            Bedienung.Eingabe(maske, Sprache.T("E-Mail")).Text = email;
            var haken = Bedienung.Alle<CheckBox>(maske).Single();
            haken.IsChecked = true;
            await Bedienung.Bis(() => haken.IsEnabled);
            Bedienung.Klick(maske, Sprache.T("Code anfordern"));
            // The fixture records the code it would have mailed, under "Kennwortcode" and the
            // address.
            await Bedienung.Bis(() => v.Code("Kennwortcode", email) is not null);
            Bedienung.Eingabe(maske, Sprache.T("Code aus der E-Mail")).Text = v.Code("Kennwortcode", email);
            Bedienung.Eingabe(maske, Sprache.T("Neues Kennwort")).Text = Neues;
            Bedienung.Eingabe(maske, Sprache.T("Kennwort wiederholen")).Text = Neues;
            Bedienung.Klick(maske, Sprache.T("Kennwort setzen und anmelden"));
            // The store is written once the new password is set and used to sign in.
            await Bedienung.Bis(() => ablage.Lies() is not null);
        });
        // Outside the UI, the account is reachable with the new password, and its list is empty.
        using var neu = new DirectoryCatalog(v.Adresse, email, Neues);
        Assert.Empty(await neu.FetchAsync());
    }

    [Fact]
    public Task Microsoft_Anmeldung_geht_ueber_die_Vermittlung() => Oberflaeche.Laufe(async () =>
    {
        var (app, ablage) = Bedienung.NeueApp(v.Adresse);
        var maske = (Control)Bedienung.Rufe(app, "Anmeldemaske")!;
        var microsoft = Bedienung.Alle<Button>(maske).Single(b => AutomationProperties.GetName(b) == Sprache.T("Mit Microsoft anmelden"));
        // The button is found by its accessible name and becomes visible asynchronously, so the
        // test waits before clicking.
        await Bedienung.Bis(() => microsoft.IsVisible);
        Bedienung.Klick(maske, Sprache.T("Mit Microsoft anmelden"));
        await Bedienung.Bis(() => ablage.Lies() is not null);
        // The store begins with the account the fixture signs in for this provider.
        Assert.StartsWith("microsoft-test@example.invalid\n", ablage.Lies());
        // Anmeldeart is a non-public static property that records how the App signed in.
        Assert.Equal("microsoft", typeof(App).GetProperty("Anmeldeart", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null));
    });

    [Fact]
    public async Task Gemerkte_Anmeldung_wird_beim_Start_erneuert_und_wiederhergestellt()
    {
        // Tokens of this stand-in hold a day, less than the week before expiry from which the program renews.
        var kurz = new KontoVermittlung(TimeSpan.FromDays(1));
        // Built here rather than as a class fixture, so it is started and disposed by hand.
        await kurz.InitializeAsync();
        try
        {
            var (katalog, email) = await kurz.NeuesKontoAsync();
            // The token the account was issued at creation.
            var alt = (await katalog.HoleTokenAsync())!;
            // Waits just over a second so that a token issued now can expire strictly later than
            // alt.
            await Task.Delay(1100);
            await Oberflaeche.Laufe(async () =>
            {
                var (app, ablage) = Bedienung.NeueApp(kurz.Adresse);
                // Written in the store's own email-newline-token form, as a remembered sign-in.
                ablage.Schreibe(email + "\n" + alt);
                // The store placed its file under the redirected config folder.
                Assert.True(File.Exists(Path.Combine(App.Pruefdatenwurzel!, "config", "elvavik", "anmeldung")));
                // Restoring on start sets _konto, loads the list and stores a renewed token.
                await (Task)Bedienung.Rufe(app, "AnmeldungWiederherstellenAsync")!;
                Assert.Equal(email, Bedienung.Feld(app, "_konto"));
                Assert.NotNull(Bedienung.Feld(app, "_geraete"));
                Assert.True(Anmeldungserneuerung.Ablauf(ablage.Lies()!.Split('\n')[1]) > Anmeldungserneuerung.Ablauf(alt));
            });
        }
        finally { await kurz.DisposeAsync(); }
    }

    [Fact]
    public async Task Ohne_gepruefte_Telefonnummer_geht_es_erst_nach_dem_Code_weiter()
    {
        var (katalog, email) = await v.NeuesKontoAsync();
        await Oberflaeche.Laufe(async () =>
        {
            var (app, _) = Bedienung.NeueApp(v.Adresse);
            // NeueApp turned preview on; it is turned off here while Pruefdatenwurzel keeps
            // pointing at the test folder.
            App.Vorschau = false;
            Bedienung.Setze(app, "_katalog", katalog);
            Bedienung.Setze(app, "_konto", email);
            Bedienung.Setze(app, "_geraete", new List<Geraetezeile>());
            // Finds the phone number unchecked, so the next page shown is the phone mask.
            await (Task)Bedienung.Rufe(app, "TelefonpflichtPruefenAsync", katalog)!;
            Bedienung.Rufe(app, "Zeige", 0);
            var maske = Bedienung.Seite(app)!;
            Assert.Equal("Telefonpflicht", maske.Name);
            // Entered with spaces; the fixture records the code under "+436601234567", so the
            // spaces are removed before sending.
            Bedienung.Alle<TextBox>(maske).Single(t => t.Name == "TelefonNummer").Text = "+43 660 1234567";
            Bedienung.Klick(maske, App.DesktopText("T.Ein.Telefon.Senden"));
            var code = Bedienung.Alle<TextBox>(maske).Single(t => t.Name == "TelefonCode");
            // The code field appears only after the number has been sent.
            await Bedienung.Bis(() => code.IsVisible);
            code.Text = v.Code("Telefoncode", "+436601234567");
            Bedienung.Klick(maske, App.DesktopText("T.Ein.Telefon.Bestaetigen"));
            // Confirming leaves the phone mask, and _telefonFehlt is cleared.
            await Bedienung.Bis(() => Bedienung.Seite(app) != maske);
            Assert.False((bool)Bedienung.Feld(app, "_telefonFehlt")!);
        });
    }

    [Fact]
    public Task Mailadresse_wird_in_der_Schonfrist_mit_dem_Code_bestaetigt() => Oberflaeche.Laufe(async () =>
    {
        var (app, _, email) = await AngemeldetAsync();
        App.Vorschau = false;
        // The true argument is passed as given; the panel is shown in a window so it loads its
        // state when attached.
        var bereich = (Control)Bedienung.Rufe(app, "Mailbestaetigungsbereich", true)!;
        var fenster = new Window { Content = bereich };
        fenster.Show();
        // The fourth text block is the status line this test watches.
        var zustand = Bedienung.Alle<TextBlock>(bereich).ElementAt(3);
        await Bedienung.Bis(() => zustand.Text == App.DesktopText("T.Mailfrist.Zustand"));
        // Taken out and put back, as a tab switch does, the panel loads its state again.
        fenster.Content = null;
        // Cleared by hand, so only a reload can bring the status text back.
        zustand.Text = "";
        fenster.Content = bereich;
        await Bedienung.Bis(() => zustand.Text == App.DesktopText("T.Mailfrist.Zustand") && Bedienung.Alle<Button>(bereich).First().IsEnabled);
        Bedienung.Klick(bereich, App.DesktopText("T.Mailpflicht.Senden"));
        // The request has ended in the App too (the next click would be ignored while it runs).
        await Bedienung.Bis(() => v.Code("Mailcode", email) is not null && zustand.Text?.Contains(email) == true);
        // The panel's only text box takes the code the fixture recorded for this address.
        Bedienung.Alle<TextBox>(bereich).Single().Text = v.Code("Mailcode", email);
        // The confirm button shares its text key with the phone mask.
        Bedienung.Klick(bereich, App.DesktopText("T.Ein.Telefon.Bestaetigen"));
        // A confirmed address shows a status ending in ✓.
        await Bedienung.Bis(() => zustand.Text?.EndsWith('✓') == true);
        fenster.Close();
    });

    [Fact]
    public Task Kennwort_aendern_merkt_die_neue_Anmeldung_Konto_loeschen_meldet_ab() => Oberflaeche.Laufe(async () =>
    {
        var (app, ablage, email) = await AngemeldetAsync();
        var wechsel = (Control)Bedienung.Rufe(app, "Kennwortwechsel")!;
        // The fields come in order: current password, then the new one twice.
        var felder = Bedienung.Alle<TextBox>(wechsel).ToList();
        felder[0].Text = KontoVermittlung.Kennwort;
        felder[1].Text = felder[2].Text = Neues;
        var vorher = ablage.Lies();
        Bedienung.Klick(wechsel, Sprache.T("Kennwort ändern"));
        // A changed store means the password change went through and a new sign-in was stored.
        await Bedienung.Bis(() => ablage.Lies() != vorher);
        // The second piece of the store is the token, and it alone is enough to open the catalog.
        using (var neu = new DirectoryCatalog(v.Adresse, ablage.Lies()!.Split('\n')[1]))
            Assert.Empty(await neu.FetchAsync());
        var loeschen = (Control)Bedienung.Rufe(app, "KontoLoeschen")!;
        Bedienung.Alle<TextBox>(loeschen).Single().Text = Neues;
        Bedienung.Klick(loeschen, Sprache.T("Endgültig löschen"));
        // Deleting signs out: _katalog is cleared and the store emptied.
        await Bedienung.Bis(() => Bedienung.Feld(app, "_katalog") is null);
        Assert.Null(ablage.Lies());
        using var weg = new DirectoryCatalog(v.Adresse, email, Neues);
        // Signing in with the last password now fails, since the account is gone.
        await Assert.ThrowsAnyAsync<Exception>(() => weg.FetchAsync());
    });

    [Fact]
    public Task Abmelden_im_Kontomenue_vergisst_die_Anmeldung() => Oberflaeche.Laufe(async () =>
    {
        var (app, ablage, email) = await AngemeldetAsync();
        var menue = (MenuFlyout)Bedienung.Rufe(app, "DesktopKontomenue")!;
        // The first menu item shows the signed-in address, and the last one signs out.
        Assert.Equal(email, ((MenuItem)menue.Items[0]!).Header);
        var abmelden = menue.Items.OfType<MenuItem>().Last();
        Assert.Equal(Sprache.T("Abmelden"), abmelden.Header);
        abmelden.Command!.Execute(null);
        // Signing out clears the list and the store, empties _konto and shows a plain
        // ContentControl page.
        await Bedienung.Bis(() => Bedienung.Feld(app, "_geraete") is null);
        Assert.Null(ablage.Lies());
        Assert.Equal("", Bedienung.Feld(app, "_konto"));
        Assert.IsType<ContentControl>(Bedienung.Seite(app));
    });

    [Fact]
    public Task Ueberall_abgemeldet_fuehrt_beim_naechsten_Aufruf_zur_Anmeldung_mit_Hinweis() => Oberflaeche.Laufe(async () =>
    {
        var (app, ablage, email) = await AngemeldetAsync();
        // Starts the App watching for its sign-in being withdrawn.
        Bedienung.Rufe(app, "BeobachteWiderruf");
        using (var anderswo = new DirectoryCatalog(v.Adresse, email, KontoVermittlung.Kennwort))
            await anderswo.AbmeldenUeberallAsync();
        // The App's catalog now fails, and the App is expected to sign out by itself.
        await Assert.ThrowsAnyAsync<Exception>(() => ((DirectoryCatalog)Bedienung.Feld(app, "_katalog")!).FetchAsync());
        await Bedienung.Bis(() => Bedienung.Feld(app, "_katalog") is null);
        Assert.Null(ablage.Lies());
        // The sign-in page shown afterwards names why the user was signed out.
        Assert.Contains(Bedienung.Alle<TextBlock>(Bedienung.Seite(app)!), t => t.Text == Sprache.T(
            "Du wurdest abgemeldet — das Kennwort wurde geändert oder das Konto überall abgemeldet. Bitte neu anmelden."));
    });
}
