using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Die Anmeldemaske und die kleinen Glieder der Kontojobs (Telefonpflicht, Widerruf).
/// </summary>
public sealed partial class App : global::Avalonia.Application
{
    // Shown once by the next sign-in mask, e.g. after a forced sign-out.
    private string? _anmeldehinweis;
    // Set while PruefeWiderrufAsync asks the broker, so a second revocation event waits its turn.
    private bool _widerrufInPruefung;
    // Set once the broker has named a Microsoft client id; later masks show the button at once.
    private static bool _microsoftBereit;

    // Eye icons of the password reveal buttons (stroked path data); the closed one is crossed out.
    private const string AugeOffen = "M2,12 C5,6.5 8.5,4.5 12,4.5 C15.5,4.5 19,6.5 22,12 C19,17.5 15.5,19.5 12,19.5 C8.5,19.5 5,17.5 2,12 Z M12,9 A3,3 0 1 0 12,15 A3,3 0 1 0 12,9 Z";
    private const string AugeZu = AugeOffen + " M4,4 L20,20";

    /// <summary>
    /// Anmelden mit E-Mail und Kennwort, mit Google oder Microsoft; Verweise auf „Kennwort
    /// vergessen“ und „Konto anlegen“, die in derselben Hülle erscheinen.
    /// </summary>
    private Control Anmeldemaske()
    {
        var m = new Anmeldeformular { app = this, huelle = new ContentControl(), zustand = Hinweis(_anmeldehinweis ?? "") };
        _anmeldehinweis = null;
        m.email = Feld(Sprache.T("E-Mail"));
        m.kennwort = Feld(Sprache.T("Kennwort"));
        m.kennwort.PasswordChar = '•';
        var auge = new Kennwortsicht { feld = m.kennwort, zeichen = new global::Avalonia.Controls.Shapes.Path { StrokeThickness = 1.7, Width = 19, Stretch = Stretch.Uniform } };
        var taste = new Button { Content = auge.zeichen, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Focusable = false, Padding = new Thickness(10, 6), Cursor = new Cursor(StandardCursorType.Hand) };
        ToolTip.SetTip(taste, Sprache.T("Kennwort anzeigen"));
        AutomationProperties.SetName(taste, Sprache.T("Kennwort anzeigen"));
        taste.Click += auge.AugeGeklickt;
        m.kennwort.TextChanged += auge.TextGeaendert;
        // Each time the mask appears the password starts hidden.
        m.kennwort.AttachedToVisualTree += auge.Angehaengt;
        m.kennwort.InnerRightContent = taste;
        m.knopf = Knopf(Sprache.T("Anmelden"));
        m.knopf.Click += m.AnmeldenGeklickt;
        var n = new Anbieteranmeldung
        {
            formular = m,
            google = Anbieterknopf("google", Sprache.T("Mit Google anmelden")),
            microsoft = Anbieterknopf("microsoft", Sprache.T("Mit Microsoft anmelden")),
        };
        // Google needs the platform's browser sign-in; Microsoft appears once the broker offers it.
        n.google.IsVisible = GoogleDesktop is not null;
        n.microsoft.IsVisible = _microsoftBereit;
        n.google.Click += n.AnbieterGeklickt;
        n.microsoft.Click += n.AnbieterGeklickt;
        if (!_microsoftBereit) _ = n.MicrosoftAbwartenAsync();
        var vergessen = Verweis(Sprache.T("Kennwort vergessen"));
        vergessen.Click += m.VergessenGeklickt;
        var anlegen = Verweis(Sprache.T("Konto anlegen"));
        anlegen.Click += m.AnlegenGeklickt;
        m.anmelden = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                Titel(Sprache.T("Anmelden")),
                Karte(new StackPanel { Spacing = 12, Children = { m.zustand, m.email, m.kennwort, m.knopf, n.google, n.microsoft } }),
                vergessen, anlegen,
            }
        };
        m.ZurAnmeldung();
        return m.huelle;
    }

    private sealed partial class Anbieteranmeldung
    {
        /// <summary>Signs in with the clicked provider and finishes like every other sign-in.</summary>
        internal async void AnbieterGeklickt(object? sender, RoutedEventArgs e)
        {
            var art = sender == google ? "google" : "microsoft";
            google.IsEnabled = microsoft.IsEnabled = formular.knopf.IsEnabled = false;
            try
            {
                formular.zustand.Text = Sprache.T("Melde an …");
                var ergebnis = art == "google" ? await GoogleDesktop!(Vermittlung, default) : await MicrosoftHandy.SignInAsync(Vermittlung, default);
                await formular.app.AnmeldungAbschliessenAsync(new DirectoryCatalog(Vermittlung, ergebnis.Token), ergebnis.Username, art);
            }
            catch (Exception ex)
            {
                formular.zustand.Text = Sprache.T("Anmeldung fehlgeschlagen: ") + ex.Message;
            }
            google.IsEnabled = microsoft.IsEnabled = formular.knopf.IsEnabled = true;
        }
    }

    /// <summary>The text for a step of the phone check the broker turned down.</summary>
    private static string TelefonpruefungMeldung(TelefonpruefungProtokollException ex) => ex.Fehlercode switch
    {
        "cooldown" => Sprache.T("Bitte warte kurz, bevor du einen neuen Code anforderst."),
        "abgelaufen" => Sprache.T("Der Code ist abgelaufen. Bitte fordere einen neuen an."),
        "gesperrt" => Sprache.T("Zu viele falsche Codes. Bitte fordere einen neuen an."),
        "nummer" => Sprache.T("Das ist keine gültige Telefonnummer. Bitte mit Ländervorwahl eingeben."),
        _ => ex.Message,
    };

    /// <summary>After the phone check: the app opens on the device list.</summary>
    private Task KatalogOeffnenAsync()
    {
        Zeige(0);
        return Task.CompletedTask;
    }

    /// <summary>"Abmelden" on the phone mask: signs out on this device.</summary>
    private void TelefonmaskeAbmelden()
    {
        _telefonFehlt = false;
        _ = MeldeLokalAbAsync();
    }
}
