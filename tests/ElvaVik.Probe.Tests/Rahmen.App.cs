/*
 * Checks the start and shell of the App under the headless UI: the tray keeps a closed window in
 * the background, desktop notices go through notify-send, and the action bar moves overflow into a
 * menu. It also covers the account menu opening every settings section, the phone pages, the
 * colour scheme reaching session tabs and the saved picture of the window. Most tests start from
 * Angemeldet, which seeds private fields of a new App through the reflection helpers in Bedienung.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using ElvaVik.Probe.Avalonia;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;

namespace ElvaVik.Probe.Tests;

/// <summary>The start and shell jobs on the App: tray, notifications, action bar, account menu and settings,
/// phone pages, colour scheme and the picture of the window.</summary>
[Collection("Sprache")]
public sealed class RahmenApp
{
    /// <summary>A new App signed in with an empty device list, as preview allows it without a broker.</summary>
    private static App Angemeldet(string konto = "")
    {
        // Setting _geraete to an empty list and _konto directly stands in for a sign-in, so no
        // broker is needed.
        var (app, _) = Bedienung.NeueApp();
        Bedienung.Setze(app, "_geraete", new List<Geraetezeile>());
        Bedienung.Setze(app, "_konto", konto);
        return app;
    }

    [Fact]
    public Task Schliessen_versteckt_das_Fenster_im_Hintergrund_und_das_Traymenue_holt_es_zurueck() => Oberflaeche.Laufe(() =>
    {
        // ImHintergrundWeiterlaufen set to true is what makes closing the window hide it instead
        // of ending the program.
        var start = new DesktopStartEinstellungen(Directory.CreateTempSubdirectory("elvavik-tray").FullName, "", false, ["x"], true)
            { ImHintergrundWeiterlaufen = true };
        var fenster = new Window();
        fenster.Show();
        using (var hintergrund = new DesktopHintergrund(fenster, new ClassicDesktopStyleApplicationLifetime(), start, () => { }, false))
        {
            fenster.Close();
            Assert.False(fenster.IsVisible);
            // Separators are dropped so that only the two command items are compared with the
            // expected headers.
            var menue = TrayIcon.GetIcons(Application.Current!)!.Last().Menu!.Items.Where(m => m is not NativeMenuItemSeparator).Cast<NativeMenuItem>().ToList();
            Assert.Equal([Sprache.T("elvavik öffnen"), Sprache.T("Beenden")], menue.Select(m => m.Header));
            // Running the first item's command must show the hidden window again.
            menue[0].Command!.Execute(null);
            Assert.True(fenster.IsVisible);
        }
        fenster.Close();
    });

    [Fact]
    public async Task Systemmeldung_geht_an_notify_send_und_ihr_Klick_oeffnet_das_Programm()
    {
        var ordner = Directory.CreateTempSubdirectory("elvavik-melder").FullName;
        // Stands in for the desktop's notify-send: notes its arguments and answers as if the notice was clicked.
        var werkzeug = Path.Combine(ordner, "notify-send");
        File.WriteAllText(werkzeug, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.argumente\"\necho default\n");
        // The script must be executable for the user, or it could not be started as a program.
        File.SetUnixFileMode(werkzeug, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var geoeffnet = new TaskCompletionSource();
        await Oberflaeche.Laufe(async () =>
        {
            using var meldungen = new DesktopMeldungen(() => geoeffnet.TrySetResult());
            var pfad = Environment.GetEnvironmentVariable("PATH");
            // The PATH change is undone right after Vorbereiten, so the tool must be found there,
            // since Zeige runs after PATH is restored.
            Environment.SetEnvironmentVariable("PATH", ordner + Path.PathSeparator + pfad);
            try { meldungen.Vorbereiten(); }
            finally { Environment.SetEnvironmentVariable("PATH", pfad); }
            meldungen.Zeige("Schutzengel", "Alarm · vm");
            // The "default" answer from the script counts as a click, which completes geoeffnet;
            // the wait gives up after ten seconds.
            await geoeffnet.Task.WaitAsync(TimeSpan.FromSeconds(10));
        });
        // The arguments are checked in order: app name, wait, the default action, then title and
        // text.
        Assert.Equal(["--app-name=elvavik", "--wait", "--action=default=elvavik", "Schutzengel", "Alarm · vm"],
            File.ReadAllLines(werkzeug + ".argumente"));
    }

    [Fact]
    public Task Was_nicht_in_die_Aktionsleiste_passt_steht_im_Dreipunktmenue() => Oberflaeche.Laufe(() =>
    {
        var app = Angemeldet();
        Bedienung.Rufe(app, "Zeige", 0);
        var leiste = (DesktopAktionsleiste)((Border)Bedienung.Feld(app, "_desktopAktionen")!).Child!;
        // Measuring at 400 by 60 leaves too little room, so some actions must move behind the
        // three-dot button.
        leiste.Measure(new Size(400, 60));
        Assert.True(leiste.Mehr.IsVisible);
        var menue = ((MenuFlyout)Bedienung.Rufe(app, "DesktopAktionsmenue", leiste)!).Items.OfType<MenuItem>().ToList();
        // The menu holds exactly the hidden actions, with Verlauf last; clicking it selects tab 2.
        Assert.Equal(leiste.Verborgen.Count, menue.Count);
        Assert.Equal(Sprache.T("Verlauf"), menue[^1].Header);
        menue[^1].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal(2, Bedienung.Feld(app, "_reiter"));
    });

    [Fact]
    public Task Kontomenue_oeffnet_die_Einstellungen_beim_Konto_und_jeder_Abschnitt_baut_sich_auf() => Oberflaeche.Laufe(() =>
    {
        var app = Angemeldet("lena@example.invalid");
        var haupt = new Window { Content = Bedienung.Feld(app, "_rahmen") };
        haupt.Show();
        var menue = (MenuFlyout)Bedienung.Rufe(app, "DesktopKontomenue")!;
        // The account menu opens with the account address as its first item.
        Assert.Equal("lena@example.invalid", ((MenuItem)menue.Items[0]!).Header);
        menue.Items.OfType<MenuItem>().Single(m => m.Header as string == Sprache.T("Konto")).Command!.Execute(null);
        var fenster = (Window)Bedienung.Feld(app, "_desktopEinstellungsfenster")!;
        var namen = (string[])Bedienung.Feld(app, "DesktopAbschnittNamen")!;
        // Section 0 is already open from the menu command, so only the other sections are opened,
        // each checked for its name as a heading larger than 20.
        foreach (var (abschnitt, i) in ((int[])Bedienung.Feld(app, "DesktopAbschnitte")!).Select((a, i) => (a, i)))
        {
            if (abschnitt != 0) Bedienung.Rufe(app, "DesktopEinstellungenOeffnen", abschnitt);
            Assert.Contains(Bedienung.Alle<TextBlock>((Control)fenster.Content!), t => t.Text == Sprache.T(namen[i]) && t.FontSize > 20);
        }
        fenster.Close();
        haupt.Close();
    });

    [Fact]
    public Task Auf_dem_Telefon_zeigt_jede_Nummer_ihre_Seite_unter_der_unteren_Leiste() => Oberflaeche.Laufe(() =>
    {
        var app = Angemeldet();
        App.Desktop = false;
        Bedienung.Setze(app, "_geraete", Uebersicht.Beispiel);
        // Each page is chosen as a tab, and the bottom bar must still be there above it.
        Control Seite(int n)
        {
            Bedienung.Rufe(app, "ReiterGewaehlt", n);
            Assert.NotNull(((Border)Bedienung.Feld(app, "_leiste")!).Child);
            return Bedienung.Seite(app)!;
        }
        var einstellungen = Seite(3).GetType();
        // Without the shell's share hook page 4 is the settings, as is the desktop-only log page 6.
        Assert.Equal(einstellungen, Seite(4).GetType());
        Assert.Equal(einstellungen, Seite(6).GetType());
        Assert.Contains(Bedienung.Alle<TextBlock>(Seite(0)), t => t.Text == Uebersicht.Beispiel[0].Name);
        // The settings overview shows the version beside its title.
        var uebersicht = (Control)Bedienung.Rufe(app, "Uebersichtsseite", new Size(400, 2000))!;
        // The version number has to appear as a visible text in the settings overview.
        Assert.Contains(Bedienung.Alle<TextBlock>(uebersicht), t => t.Text == (string)Bedienung.Rufe(app, "Fassungsnummer")! && t.IsVisible);
        Assert.Equal(5, new[] { 0, 1, 2, 5, 7 }.Select(Seite).Distinct().Count());
    });

    [Fact]
    public Task Farbschema_aus_dem_Kopf_gilt_auch_in_den_Sitzungsreitern() => Oberflaeche.Laufe(() =>
    {
        var app = Angemeldet();
        var sitzung = new App();
        ((List<(App, TabItem, string)>)Bedienung.Feld(app, "_desktopSitzungen")!).Add((sitzung, new TabItem(), "1"));
        var kopf = (Control)Bedienung.Rufe(app, "DesktopKopf", [null])!;
        foreach (var (text, schema) in new[] { ("Türkis", Skin.Schema.Tuerkis), ("Hell", Skin.Schema.Hell), ("Dunkel", Skin.Schema.Dunkel) })
        {
            // Each click in the header must set both the global scheme and the session's _schema
            // field.
            Bedienung.Klick(kopf, Sprache.T(text));
            Assert.Equal(schema, Skin.Aktuell);
            Assert.Equal(schema, Bedienung.Feld(sitzung, "_schema"));
        }
    });

    [Fact]
    public async Task Selbstbild_speichert_ein_Bild_des_Fensters()
    {
        var datei = Path.Combine(Directory.CreateTempSubdirectory("elvavik-bild").FullName, "fenster.png");
        // The variable is process-wide, so it is cleared in finally to keep it out of other tests.
        Environment.SetEnvironmentVariable("ELVAVIK_SELBSTBILD", datei);
        try
        {
            await Oberflaeche.Laufe(async () =>
            {
                var fenster = new Window { Width = 200, Height = 120, Content = new TextBlock { Text = "elvavik" } };
                Bedienung.Rufe(new App(), "Selbstbild", fenster);
                fenster.Show();
                // The headless session draws nothing, so the picture only has to be there.
                await Bedienung.Bis(() => File.Exists(datei));
                fenster.Close();
            });
        }
        finally { Environment.SetEnvironmentVariable("ELVAVIK_SELBSTBILD", null); }
    }
}
