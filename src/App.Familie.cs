using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.Avalonia;

/// <summary>Der Familienbereich (Schutzengel) und der Schutz am geteilten Gerät: Aufbau und Regeln.</summary>
public sealed partial class App
{
    // Set when the family link is asked for before the app runs; LinkAnschliessen takes it at start.
    private static bool _familienStart;
    // Alarms up to this time count as seen for the family count.
    private DateTime _familienAlarmeGesehen;

    /// <summary>Holds the time of the newest alarm already notified.</summary>
    private static string AlarmStandDatei => Einstellungsdatei("elvavik-alarmstand");

    private static bool HatAlarme(Familienstand stand) => stand.Alarme.Any(a => !a.Beendet);

    private static Schutzpruefstand? AktuellenSchutzstand() => HostSchutzstand?.Invoke();

    /// <summary>
    /// The family page's content (Familienbereich, page 5 and the family tab of the settings): the guardian assistant
    /// with alarms, open invitations, cared-for devices and the guardians of the own devices.
    /// </summary>
    private Control Bereich()
    {
        var a = new Familienassistent
        {
            app = this, katalog = _katalog!, ende = new(), stand = new(false, [], []), geraete = [], email = "", nameEingabe = "",
            wurzel = new StackPanel { Spacing = 16 }, meldung = Werkzeugtext(""), seite = new ContentControl(),
            gefahr = new SolidColorBrush(Color.Parse(Skin.IstDunkel ? "#FB7185" : "#C64B5D")),
            takt = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) },
        };
        a.meldung.IsVisible = false;
        a.wurzel.Children.Add(a.meldung);
        a.wurzel.Children.Add(a.seite);
        a.takt.Tick += a.TaktTick;
        a.wurzel.AttachedToVisualTree += a.Angehaengt;
        a.wurzel.DetachedFromVisualTree += a.Abgehaengt;
        return a.wurzel;
    }

    /// <summary>The local protection on the shared device: the hold button that releases the hidden picture and the
    /// chat with the helper, through the hooks the shell hands in.</summary>
    private Control Hostschutz()
    {
        var s = new Schutzansicht
        {
            panel = new StackPanel { Spacing = 12, IsVisible = false }, info = Werkzeugtext(""), chat = Werkzeugtext(""),
            halten = Knopf(Schutztexte.Text(Sprache.Kuerzel, "freigabe")),
            eingabe = new TextBox { MaxLength = 4000, MinHeight = 52, PlaceholderText = W("T.Chat.Titel") },
            takt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) },
        };
        var senden = Knopf(W("T.Chat.Senden"));
        s.halten.MinHeight = 52;
        // Tunnel routing: the Button takes the press itself otherwise.
        s.halten.AddHandler(InputElement.PointerPressedEvent, s.HaltenGedrueckt, RoutingStrategies.Tunnel);
        s.halten.AddHandler(InputElement.PointerReleasedEvent, s.HaltenLosgelassen, RoutingStrategies.Tunnel);
        s.halten.PointerCaptureLost += s.HaltenVerloren;
        s.halten.PointerExited += s.ZeigerVerlassen;
        s.halten.LostFocus += s.FokusVerloren;
        senden.Click += s.ChatSenden;
        s.takt.Tick += s.TaktTick;
        s.panel.AttachedToVisualTree += s.Angehaengt;
        s.panel.DetachedFromVisualTree += s.Abgehaengt;
        s.panel.Children.Add(s.info);
        s.panel.Children.Add(s.halten);
        s.panel.Children.Add(new ScrollViewer { Content = s.chat, MaxHeight = 220 });
        s.panel.Children.Add(s.eingabe);
        s.panel.Children.Add(senden);
        return s.panel;
    }

    /// <summary>Reports an account that took this device, for the shell's <see cref="KontoMelden"/>: through the device's
    /// registration kept in <paramref name="ordner"/>; <paramref name="beenden"/> runs when the broker locks the account out.</summary>
    internal static Task<Missbrauchsantwort> KontoMeldenAsync(string ordner, string name, long kontoId, Action beenden) =>
        new KontoMeldung { ordner = ordner, name = name, kontoId = kontoId, beenden = beenden }.MeldenAsync();

    private sealed partial class Familienassistent
    {
        void Annehmen(Vertrauenskontakt k) => new Kontaktaktion { k = k, assistent = this }.Annehmen();

        void ErneutEinladen(Vertrauenskontakt k) => new Kontaktaktion { k = k, assistent = this }.ErneutEinladen();

        void Entfernen(Vertrauenskontakt k) => new Kontaktaktion { k = k, assistent = this }.Entfernen();

        void Trennen(Familienmeldung a) => new Alarmtrennung { a = a, bezug = new Familienseitenbezug { assistent = this } }.Trennen();

        /// <summary>Whether the guardian can choose how this contact's alarms reach them.</summary>
        static bool ZustellungMoeglich(Vertrauenskontakt k) => k.Bestaetigt && !k.VomGegenueberBeendet;
    }

    /// <summary>The lists and rules of the guardian page.</summary>
    private static class Schutzengelliste
    {
        /// <summary>The delivery choices in the order of the page's combo box.</summary>
        internal static (string Wert, string Name)[] Zustellungen =>
            [("beides", Sprache.T("E-Mail") + " + " + Sprache.T("Benachrichtigungen")), ("email", Sprache.T("E-Mail"))];

        internal static int ZustellungsIndex(string wert) => Math.Max(0, Array.FindIndex(Zustellungen, z => z.Wert == wert));

        internal static string AktuelleZustellung(Familienstand stand) => Betreut(stand).FirstOrDefault()?.Zustellung ?? "beides";

        internal static Vertrauenskontakt[] OffeneEinladungen(Familienstand stand) => [.. stand.Kontakte.Where(k => k.Eingehend && !k.Bestaetigt)];

        internal static Vertrauenskontakt[] Betreut(Familienstand stand) => [.. stand.Kontakte.Where(k => k.Eingehend && k.Bestaetigt)];

        /// <summary>The other side: the owner for a guardian, else the guardian's name or address.</summary>
        internal static string Anzeigename(Vertrauenskontakt k) => k.Eingehend ? k.Besitzer : k.Name.Length > 0 ? k.Name : k.Schutzengel;

        internal static bool IstEmail(string text) => Regex.IsMatch(text, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        /// <summary>The family text for a broker's refusal.</summary>
        internal static string Fehlerschluessel(string grund) => grund switch { "voll" or "limit" => grund, "email" => "emailUngueltig", _ => "fehler" };

        /// <summary>The refused devices among the targets, with the text key of the reason.</summary>
        internal static Dictionary<string, string> Einladungsfehler(Familieneinladungsantwort? antwort, string[] ziele) =>
            (antwort?.Abgelehnt ?? new Dictionary<string, string>()).Where(e => ziele.Contains(e.Key)).ToDictionary();

        /// <summary>The targets without an own contact to the invited address.</summary>
        internal static IEnumerable<string> FehlendeEinladungen(Familienstand stand, string[] ziele, string email) => ziele.Where(h =>
            !stand.Kontakte.Any(k => !k.Eingehend && k.HostId == h && string.Equals(k.Schutzengel, email, StringComparison.OrdinalIgnoreCase)));

        /// <summary>A notice on this machine only where the guardian chose notices besides mail for that device.</summary>
        internal static bool DarfLokalMelden(Familienstand stand, Familienmeldung alarm) =>
            Betreut(stand).Any(k => (k.HostId == alarm.HostId || k.HostId == "") && k.Zustellung == "beides");
    }

    private static class Familienaktionen
    {
        /// <summary>An alarm's session can be ended while the alarm is open, not yet asked, and from the last day.</summary>
        internal static bool DarfTrennen(Familienmeldung alarm, DateTime jetzt) =>
            !alarm.Beendet && !alarm.TrennenAngefordert && jetzt - alarm.ZeitpunktUtc < TimeSpan.FromDays(1);
    }

    /// <summary>The guardian mark, Assets/schutzengel.png.</summary>
    private static class SchutzengelZeichen
    {
        private static readonly Lazy<Bitmap> Bild =
            new(() => new Bitmap(AssetLoader.Open(new Uri($"avares://{typeof(App).Assembly.GetName().Name}/Assets/schutzengel.png"))));

        internal static Control Erzeuge(double groesse) => new Image { Width = groesse, Height = groesse, Source = Bild.Value };
    }

    private static class FamilienSchlupf
    {
        /// <summary>True when the account has a family key but no contact in force on both sides.</summary>
        internal static bool Pruefe(string kennung, bool inKonstellation) => kennung.Length > 0 && !inKonstellation;
    }

    /// <summary>The stored sign-in of this machine, for the family badge before the sign-in is restored.</summary>
    private sealed record KatalogVerbindung(string Zugangstoken)
    {
        internal static Task<KatalogVerbindung?> VerbindeAsync() =>
            Task.FromResult(Ausweisablage?.Lies()?.Split('\n') is [_, { Length: > 0 } token] ? new KatalogVerbindung(token) : null);
    }

    /// <summary>Drives the family badge on the desktop while the program runs, also hidden in the tray: a load every 30
    /// seconds and, right after start, a check whether an alarm waits.</summary>
    private sealed class DesktopAlarmtakt
    {
        public DesktopAlarmtakt(IControlledApplicationLifetime leben, Func<Task> laden, Func<Task> pruefen)
        {
            var takt = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            takt.Tick += async (_, _) => await laden();
            leben.Exit += (_, _) => takt.Stop();
            takt.Start();
            Dispatcher.UIThread.Post(async () =>
            {
                await laden();
                try { await pruefen(); }
                catch (Exception) { }
            });
        }
    }
}
