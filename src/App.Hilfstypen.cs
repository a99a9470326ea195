using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering;
using System.Net.Http.Headers;
using System.Text.Json;
using ElvaVik.Probe;
namespace ElvaVik.Probe.Avalonia;
/// <summary>Die Anwendung samt ihren Hilfstypen für Übersicht, Sitzungen, Neufassungen und Freigaben.</summary>
public sealed partial class App : Application
{
    /// <summary>Entscheidet aus dem verfügbaren Platz, ob Übersichtswerte nebeneinander oder gestapelt starten.</summary>
    private sealed partial record Uebersichtsmass
    {
        /// <summary>Rechnet den benötigten Raum einer Gruppe aus ihren Zeilen, je einem Pixel dazwischen und etwas Luft aus.</summary>
        private double Gruppenhoehe(Einstellungspunkt[] gruppe) => gruppe.Length * Zeile + (gruppe.Length - 1) + 5;
    }

    /// <summary>Meldet, dass der Scanner nicht verfügbar ist.</summary>
    internal sealed class ScannerNichtVerfuegbarException : System.InvalidOperationException
    {
        /// <summary>Eine Meldung, die im Fenster unverändert angezeigt werden kann.</summary>
        public ScannerNichtVerfuegbarException(string meldung) : base(meldung) { }
    }

    /// <summary>Eine zu Ende gegangene Sitzung für das Protokoll dieses Geräts.</summary>
    private sealed record Sitzungseintrag(string HostId, string Name, string Kennung, DateTime BeginnUtc, double Minuten);

    /// <summary>Eine Zeigerform samt Größe, Hotspot, Auflösung und Bild als PNG.</summary>
    private sealed record Zeigerformdaten(int Breite, int Hoehe, int HotX, int HotY, int Dpi, byte[] Png);

    /// <summary>Eine verfügbare neue Fassung mit Hinweis und dem Weg, sie mit Fortschrittsmeldung zu installieren.</summary>
    public sealed record Neufassung(string Fassung, string Hinweis, Func<IProgress<double>, System.Threading.Tasks.Task> Installieren);

    /// <summary>Eine Zeile, die den Aktualisierungsstand mit Symbol und Text zeigt.</summary>
    internal sealed class Hostupdatezeile
    {
        /// <summary>Die darstellbare Zeile.</summary>
        internal Control Ansicht { get; }

        /// <summary>Ob die Zeile eingebettet steht und deshalb die Textfarbe dem Stand folgt.</summary>
        internal bool Eingebettet { get; }

        private readonly TextBlock _stand = new()
        {
            FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Foreground = Skin.Subtle
        };

        /// <summary>
        /// Stays empty until the first call to Setze, which then replaces its child each time.
        /// </summary>
        private readonly Border _symbol = new();

        /// <summary>Baut die eingebettete, zunächst verborgene Zeile aus Symbol und Stand.</summary>
        internal Hostupdatezeile()
        {
            Eingebettet = true;
            // Field initialisers have already run, so this raises the font from 13 to 14 only in
            // the embedded layout.
            _stand.FontSize = 14;
            _stand.VerticalAlignment = VerticalAlignment.Center;
            Ansicht = new StackPanel
            {
                Name = "Aktualisierungsstand", Orientation = Orientation.Horizontal, Spacing = 8, IsVisible = false,
                Children = { _symbol, _stand }
            };
        }

        /// <summary>Baut die Zeile mit dem Namen als Titel und dem Stand rechts daneben.</summary>
        internal Hostupdatezeile(string name)
        {
            Grid zelle = new()
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                MinHeight = 48, ColumnSpacing = 8
            };
            zelle.Children.Add(_symbol);
            TextBlock titel = new()
            {
                Text = name, Foreground = Skin.Ink, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titel, 1);
            zelle.Children.Add(titel);
            Grid.SetColumn(_stand, 2);
            // With wrapping on, this cap makes a long state wrap instead of taking space from the
            // title, which trims with an ellipsis in the star column.
            _stand.MaxWidth = 140;
            zelle.Children.Add(_stand);
            Ansicht = zelle;
        }

        /// <summary>Trägt den Stand ein: Erfolgsfarbe bei "Aktuell", Warnfarbe bei "Nicht bestätigt", sonst gedämpft; das Symbol folgt dem Stand.</summary>
        internal void Setze(string zustand, string? details = null)
        {
            SolidColorBrush farbe = zustand == "Aktuell" ? Skin.Success
                : zustand == "Nicht bestätigt" ? Skin.Warning : Skin.Subtle;
            _stand.Text = Sprache.T(zustand);
            // When details are left out, null is set, which clears a tooltip from an earlier call.
            ToolTip.SetTip(Ansicht, details);
            // The embedded row is built hidden, so it first appears on the first call here.
            Ansicht.IsVisible = true; // immer sichtbar, auch beim Stand "Aktuell"
            // Only the embedded row recolours its text. The named row keeps the subdued text, and
            // only its icon takes the state colour.
            if (Eingebettet) _stand.Foreground = farbe;
            string pfad = zustand switch
            {
                "Aktuell" => "M12,3 L19,6 V11 C19,15.5 16,19 12,21 C8,19 5,15.5 5,11 V6 Z M9.5,12 L11.3,13.8 L14.8,10.2",
                "Offline" => "M12,3.5 V11.5 M7.2,6.6 A7.2,7.2 0 1 0 16.8,6.6",
                "Eigener Aktualisierungsweg" => "M5.6,4 H8.4 A1.6,1.6 0 0 1 10,5.6 V8.4 A1.6,1.6 0 0 1 8.4,10 H5.6 A1.6,1.6 0 0 1 4,8.4 V5.6 A1.6,1.6 0 0 1 5.6,4 Z M14,7 A3,3 0 1 0 20,7 A3,3 0 1 0 14,7 Z M5.6,14 H8.4 A1.6,1.6 0 0 1 10,15.6 V18.4 A1.6,1.6 0 0 1 8.4,20 H5.6 A1.6,1.6 0 0 1 4,18.4 V15.6 A1.6,1.6 0 0 1 5.6,14 Z M15.6,14 H18.4 A1.6,1.6 0 0 1 20,15.6 V18.4 A1.6,1.6 0 0 1 18.4,20 H15.6 A1.6,1.6 0 0 1 14,18.4 V15.6 A1.6,1.6 0 0 1 15.6,14 Z",
                "Nicht bestätigt" => ZeichenInfo,
                _ => "M12,3.5 A8.5,8.5 0 1 1 11.99,3.5 Z M12,7.5 V12 L15,14"
            };
            // The embedded row draws at size 16 with a thinner stroke; the named row draws
            // at 20 with stroke 2.
            _symbol.Child = Symbol.Zeichne(pfad, farbe, Eingebettet ? 16 : 20, Eingebettet ? 1.5 : 2);
        }
    }

    /// <summary>Eine Freigabe mit Kennung und Code; optional mit Helfer, Konto und den Kontozugängen.</summary>
    public sealed partial record Hostfreigabe(string Kennung, string Code, bool Aktiv, string? Helfer = null,
        bool StopMoeglich = false, string? Konto = null, IReadOnlyList<ElvaVik.DeviceDirectory.Client.Kontozugang>? Konten = null);
}
