/*
 * Static helpers for the partial App class. They cover case-insensitive JSON and profile-key
 * lookups, mapping pointer updates to button numbers, trimmed text comparisons, factories for
 * styled text blocks, buttons, menu entries and badges, radial background brushes, an easing curve
 * and vertical offsets derived from RadMass, and clipboard copying with timed feedback on the
 * button. Anpassflaeche rebuilds its child whenever the nearest ScrollViewer changes size.
 * Uebersichtsmass.Waehle scans 21 interpolated size steps from largest to smallest. For each step
 * it shrinks the font until the entry titles fit the width, then returns the first step whose
 * estimated height fits.
 */
using Av = Avalonia;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.Text.Json.Nodes;
using System.Reflection;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using System.Text.Json;
using System.Runtime.InteropServices;
using ElvaVik.DeviceDirectory.Client;
namespace ElvaVik.Probe.Avalonia
{
    public sealed partial class App : Application
    {
        internal static JsonElement? JsonEigenschaft(JsonElement e, string name)
        {
            // Arrays, strings and other non-object values have no properties, so they yield null
            // instead of throwing.
            if (e.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            foreach (JsonProperty p in e.EnumerateObject())
            {
                // A match whose value is JSON null is skipped and the scan continues, so a later
                // key differing only in case can still be returned; the first non-null match in
                // document order wins.
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind != JsonValueKind.Null)
                {
                    return p.Value;
                }
            }
            return null;
        }

        internal static int Maustastennummer(Av.Input.PointerUpdateKind art)
        {
            // Only right (1) and middle (2) are distinguished; left, the extra buttons and every
            // other update kind fall to the default 0.
            switch (art)
            {
                case Av.Input.PointerUpdateKind.RightButtonPressed:
                case Av.Input.PointerUpdateKind.RightButtonReleased:
                    return 1;
                case Av.Input.PointerUpdateKind.MiddleButtonPressed:
                case Av.Input.PointerUpdateKind.MiddleButtonReleased:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Both sides are trimmed; null equals only null, so null and "" differ. Compares by
        /// current culture, unlike TextGleich.
        /// </summary>
        internal static bool TextGleichKultur(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.CurrentCultureIgnoreCase);

        /// <summary>
        /// Returns the stored spelling of a key matching ignoring case, else name unchanged.
        /// </summary>
        /// <summary>The profile root <see cref="ProfilSchluessel"/> looks keys up in.</summary>
        private struct Profilwurzel { public System.Text.Json.Nodes.JsonObject wurzel; }

        /// <summary>
        /// This is a linear scan over the root's keys in their stored order. If two keys differ
        /// only by case, the first one wins.
        /// </summary>
        private static string ProfilSchluessel(string name, ref Profilwurzel a) => a.wurzel.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase))
            ?? name;

        /// <summary>
        /// Like TextGleichKultur, but with a culture-independent ordinal comparison.
        /// </summary>
        internal static bool TextGleich(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// When farbe is null the text uses Skin.Ink; fett switches only the weight to SemiBold.
        /// </summary>
        internal static TextBlock Listentext(string text, bool fett = false, IBrush? farbe = null) => new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = fett ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = farbe ?? Skin.Ink,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };

        internal static Button Dialogknopf(string text, IBrush? grund, IBrush? schrift, IBrush? rand)
        {
            // The border is drawn 1 unit thick only when rand is given, otherwise 0. The button
            // stretches horizontally, and its wrapped, centred label keeps at least 48 units of
            // height.
            return new Button
            {
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
                Background = grund,
                Foreground = schrift,
                BorderBrush = rand,
                BorderThickness = new Thickness(rand is null ? 0 : 1),
                CornerRadius = new CornerRadius(10),
                MinHeight = 48,
                Padding = new Thickness(14, 6),
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        internal static Av.Controls.MenuItem Symboleintrag(string text, string symbol, Action tun, bool an = true, bool gefahr = false)
        {
            // Menüeintrag mit Zeichen und je nach Lage freischaltbar
            Av.Controls.MenuItem eintrag = new Av.Controls.MenuItem
            {
                Header = text,
                IsEnabled = an,
                Foreground = gefahr ? Skin.Danger : Skin.Ink,
                Icon = Symbol.Zeichne(symbol, gefahr ? Skin.Danger : Skin.Ink, 16d, 1.5)
            };
            // The handler ignores sender and event args and just calls tun; text and icon share
            // one brush chosen by gefahr.
            eintrag.Click += (_, _) => tun();
            return eintrag;
        }

        // Hintergrundgrafik
        internal static IBrush Kachelgrund(bool mitte)
        {
            // Both variants keep an opaque dark centre that stays nearly opaque (alpha 245) up to
            // 70 % of the radius. They differ only in the ring at 86 %: blau at alpha 72 when
            // mitte, dunkel at alpha 80 otherwise. Both fade to fully transparent at the edge.
            Color dunkel = Color.Parse("#0B1220");
            Color blau = Color.Parse("#22D3EE");
            return new RadialGradientBrush
            {
                GradientStops = mitte
                    ? new GradientStops { new GradientStop(MitAlpha(dunkel, 255), 0), new GradientStop(MitAlpha(dunkel, 245), 0.70), new GradientStop(MitAlpha(blau, 72), 0.86), new GradientStop(MitAlpha(blau, 0), 1.00) }
                    : new GradientStops { new GradientStop(MitAlpha(dunkel, 255), 0), new GradientStop(MitAlpha(dunkel, 245), 0.70), new GradientStop(MitAlpha(dunkel, 80), 0.86), new GradientStop(MitAlpha(dunkel, 0), 1.00) }
            };
        }

        /// <summary>
        /// The red, green and blue channels are kept and only alpha is replaced; 255 is opaque and
        /// 0 is transparent.
        /// </summary>
        internal static Color MitAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

        internal static double Federkurve(double t)
        {
            // With x = t − 1 the curve is 1 + 2.4x³ + 1.4x², which overshoots 1 before settling.
            // At t = 0.5 it gives 1 − 0.3 + 0.35 = 1.05, and the peak is about 1.07 near t ≈ 0.61.
            double x = t - 1;
            // At t = 1 this gives 1 with zero slope; at t = 0 it gives 1 - 2.4 + 1.4 = 0.
            return 1 + 2.4 * x * x * x + 1.4 * x * x;
        }

        /// <summary>
        /// The offset falls with d squared: d = 0 gives 30·RadMass and d = 1 gives 24·RadMass.
        /// </summary>
        internal static double RingY(double d) => (30 - 6 * d * d) * RadMass;

        /// <summary>
        /// This is the average of RingY(d) and (118 − 8d²)·RadMass − RadHoehe. At d = 0 it is
        /// (148·RadMass − RadHoehe) / 2.
        /// </summary>
        internal static double TrennerY(double d) => ((26 - 8 * d * d + 92) * RadMass - RadHoehe + RingY(d)) / 2;

        // Wert aus den Assembly-Metadaten; null, wenn der Schlüssel fehlt
        internal static string? Metadatenwert(string n) => typeof(App).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false).OfType<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == n)?.Value;

        internal static TextBlock Fliesstext(string text, double groesse, IBrush farbe, FontWeight gewicht = FontWeight.Normal)
        {
            return new TextBlock { Text = text, FontSize = groesse, Foreground = farbe, FontWeight = gewicht, TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>
        /// Unlike Kartentext, the text goes through Sprache.T first.
        /// </summary>
        internal static TextBlock UebersetzterText(string t, double groesse = 14.5)
        {
            // Size defaults to 14.5 and the colour is fixed to Skin.Ink.
            return new TextBlock { Text = Sprache.T(t), Foreground = Skin.Ink, FontSize = groesse, TextWrapping = TextWrapping.Wrap };
        }

        internal static async Task KopierenAsync(string text, Button knopf, TextBlock? hinweis)
        {
            // If the button has no TopLevel, for example when it is not attached, nothing is
            // copied, but the vibration and visual feedback below still run.
            IClipboard? zwischenablage = TopLevel.GetTopLevel(knopf)?.Clipboard;
            if (zwischenablage is not null)
            {
                await zwischenablage.SetTextAsync(text);
            }
            Vibrieren?.Invoke(Spuerbar.Bestaetigung); // Bestätigung fühlbar
            // The previous content is captured so the timer can put it back after the feedback.
            object? alt = knopf.Content;
            if (hinweis is null)
            {
                // Without a hint block, the button itself shows the word with a tick. With one,
                // the button shows a check glyph and the hint is made visible instead.
                knopf.Content = Sprache.T("Kopiert") + " ✓";
            }
            else
            {
                knopf.Content = Symbol.Zeichne("M5,12.5 L10,17.5 L19,7", Skin.Success, 22d, 2.2); // Haken statt Wort
                hinweis.IsVisible = true;
            }
            // This restores the button and hides the hint once, two seconds later, on the UI
            // dispatcher.
            DispatcherTimer.RunOnce(() =>
            {
                knopf.Content = alt;
                if (hinweis is not null)
                {
                    hinweis.IsVisible = false;
                }
            }, TimeSpan.FromSeconds(2));
        }

        internal static TextBlock Kartentext(string text, bool titel = false)
        {
            // Titles use 21 SemiBold and body text 15 Normal, both wrapping.
            return new TextBlock { Text = text, Foreground = Skin.Ink, FontSize = titel ? 21 : 15, FontWeight = titel ? FontWeight.SemiBold : FontWeight.Normal, TextWrapping = TextWrapping.Wrap };
        }

        internal static Control Statusmarke(string text, IBrush farbe)
        {
            // The outline and the text share the one brush, giving a rounded, left-aligned pill
            // that only takes the width its text needs.
            return new Border { BorderBrush = farbe, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 6), HorizontalAlignment = HorizontalAlignment.Left, Child = new TextBlock { Text = text, Foreground = farbe, FontSize = 13, TextWrapping = TextWrapping.Wrap } };
        }

        internal static StackPanel Kartenspalte(string titel)
        {
            // The title is always the first child; callers append the card's content below it.
            StackPanel p = new StackPanel { Spacing = 12 };
            p.Children.Add(Kartentext(titel, titel: true));
            return p;
        }

        // Hängt die Fläche unter einer Rolle, baut sie sich nach deren Größe neu
        private sealed class Anpassflaeche : Decorator
        {
            /// <summary>
            /// Margin subtracted from the scroll viewer's bounds before the size is handed to
            /// _baue.
            /// </summary>
            private readonly Thickness _rand;
            private readonly Func<Av.Size, Control> _baue;
            /// <summary>
            /// Nearest ScrollViewer ancestor, set while attached and cleared on detach.
            /// </summary>
            private ScrollViewer? _rolle;
            /// <summary>
            /// Size the current child was built for. It starts at −1×−1, so no real size counts as
            /// already built.
            /// </summary>
            private Av.Size _gebaut;

            public Anpassflaeche(Thickness rand, Func<Av.Size, Control> baue)
            {
                _rand = rand;
                _baue = baue;
                _gebaut = new Av.Size(-1, -1);
            }

            protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
            {
                base.OnAttachedToVisualTree(e);
                // GetVisualAncestors walks upward from the parent, so FirstOrDefault picks the
                // closest ScrollViewer.
                _rolle = this.GetVisualAncestors().OfType<ScrollViewer>().FirstOrDefault();
                if (_rolle is not null)
                {
                    _rolle.SizeChanged += RolleGeaendert;
                }
                // A child is built right away on attach, using the fallback size if no
                // ScrollViewer exists or it has no size yet.
                Neu();
            }

            protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
            {
                if (_rolle is not null)
                {
                    // Unsubscribing on detach stops a ScrollViewer that outlives this control from
                    // rebuilding it later.
                    _rolle.SizeChanged -= RolleGeaendert;
                }
                _rolle = null;
                base.OnDetachedFromVisualTree(e);
            }

            private void RolleGeaendert(object? sender, SizeChangedEventArgs e)
            {
                Neu();
            }

            private void Neu()
            {
                ScrollViewer? rolle = _rolle;
                // With bounds of 800×600 and a margin of 16 on every side, the area is 768×568;
                // negative results clamp to 0. Before layout, or with no ScrollViewer, 400×2000 is
                // used.
                Av.Rect grenzen = rolle?.Bounds ?? default;
                var fuellt = rolle is not null && grenzen.Width > 0 && grenzen.Height > 0;
                Av.Size flaeche = fuellt
                    ? new Av.Size(Math.Max(0, grenzen.Width - _rand.Left - _rand.Right), Math.Max(0, grenzen.Height - _rand.Top - _rand.Bottom))
                    : new Av.Size(400, 2000);
                // A rebuild is skipped while both dimensions differ from the built size by less
                // than one unit, so sub-unit size jitter does not recreate the child.
                if (Child is not null && Math.Abs(flaeche.Width - _gebaut.Width) < 1 && Math.Abs(flaeche.Height - _gebaut.Height) < 1)
                {
                    return;
                }
                _gebaut = flaeche;
                Child = _baue(flaeche);
            }
        }

        private record Einstellungspunkt(int Nummer, string Titel, string Zeichen, string Farbe);

        // Maße für die Übersichtstafel.
        // Waehle nimmt die größte Stufe, mit der die Gruppen in die Fläche passen, die kleinste als Rückfall.
        private sealed partial record Uebersichtsmass(
            bool Nebeneinander,
            double Zeile, double Symbol, double Schrift, double Abstand,
            double TitelSchrift, double Konto, double KontoRand,
            double NameSchrift, double ArtSchrift,
            double Abmelden, double AbmeldenSchrift)
        {
            /// <summary>
            /// Per-group widths for side-by-side layout, filled in only during the width check in
            /// Passend; empty by default.
            /// </summary>
            public double[] Anteile { get; init; } = Array.Empty<double>();

            /// <summary>
            /// Linear interpolation: u = 0 gives klein, u = 1 gives gross, and u = 0.5 between 44
            /// and 108 gives 76.
            /// </summary>
            private static double Zwischenwert(double klein, double gross, double u) => klein + (gross - klein) * u;

            /// <summary>
            /// Sizes grow with u. Schrift is 0.4 × Zeile clamped to 17..28, and Symbol is 1.6 ×
            /// that, rounded. At u = 0: Zeile 44, Schrift 17.6, Symbol 28, Abstand 4. At u = 1:
            /// Zeile 108, Schrift 28, Symbol 45, Abstand 16.
            /// </summary>
            private static Uebersichtsmass Liste(double u, bool nebeneinander = false) => new Uebersichtsmass(
                nebeneinander,
                Math.Round(Zwischenwert(44, 108, u)),
                Math.Round(Math.Clamp(Zwischenwert(44, 108, u) * 0.4, 17, 28) * 1.6),
                Math.Clamp(Zwischenwert(44, 108, u) * 0.4, 17, 28),
                Math.Round(Zwischenwert(4, 16, u)),
                Zwischenwert(20, 28, u),
                Math.Round(Zwischenwert(34, 66, u)),
                Math.Round(Zwischenwert(6, 16, u)),
                Zwischenwert(15, 21, u),
                Zwischenwert(12, 15, u),
                Math.Round(Zwischenwert(48, 66, u)),
                Zwischenwert(16, 21, u));

            private double Hoehe(Einstellungspunkt[][] gruppen, bool abmelden)
            {
                // Side by side, the header row is as tall as the larger of the logout button and
                // the title line plus 22. Below it come one gap and the tallest group.
                if (Nebeneinander)
                {
                    return Math.Max(0, Math.Max(Abmelden, Math.Ceiling(1.3 * TitelSchrift) + 22))
                        + Abstand
                        + gruppen.Max(g => Gruppenzeilenhoehe(g));
                }
                // Stacked, the title line is followed by a gap before each group, plus a gap and
                // the logout button when abmelden.
                return Math.Ceiling(1.3 * TitelSchrift)
                    + gruppen.Sum(g => Abstand + Gruppenzeilenhoehe(g))
                    + (abmelden ? Abstand + Abmelden : 0);
            }

            public static Uebersichtsmass Waehle(Av.Size flaeche, Einstellungspunkt[][] gruppen, bool abmelden)
            {
                // s runs from 20 down to 0, so u steps from 1 to 0 in 0.05 increments and the
                // first fitting step is the largest.
                for (int s = 20; s >= 0; s--)
                {
                    Uebersichtsmass? m = Liste(s / 20d);
                    // When abmelden is set, Hoehe adds Abstand + Abmelden while this subtracts
                    // 1.1·Abmelden + Abstand, so the logout row does not count against
                    // flaeche.Height.
                    double fussRaum = abmelden ? m.Abmelden * 1.1 + m.Abstand : 0;
                    m = Passend(m, gruppen, flaeche.Width);
                    if (m.Hoehe(gruppen, abmelden) - fussRaum <= flaeche.Height)
                    {
                        return m;
                    }
                }
                // If no step fits, the smallest step is returned, width-fitted, even though its
                // height exceeds the area.
                return Passend(Liste(0), gruppen, flaeche.Width);
            }

            // Schrift kleiner, bis der längste Eintrag in die ihm zugeteilte Breite passt
            private static Uebersichtsmass Passend(Uebersichtsmass liste, Einstellungspunkt[][] gruppen, double breite)
            {
                double schrift = liste.Schrift;
                bool passt(double s)
                {
                    Uebersichtsmass? m = liste with { Schrift = s };
                    // Character width is estimated as 0.62 × font size. With ArtSchrift 12 and
                    // Schrift 17.6, each title character costs 8 + 11 = 19 units, so a
                    // 10-character title needs 190.
                    double konto = Math.Ceiling(m.NameSchrift * 2.4);
                    double namenBreite = breite - m.KontoRand - konto - m.Konto;
                    if (m.Nebeneinander)
                    {
                        double[] anteile = new double[gruppen.Length];
                        for (int g = 0; g < gruppen.Length; g++)
                        {
                            anteile[g] = gruppen[g].Max(p => Math.Ceiling(m.ArtSchrift * 0.62) * Sprache.T(p.Titel).Length + Math.Ceiling(m.Schrift * 0.62) * Sprache.T(p.Titel).Length + m.TitelSchrift + m.Symbol);
                        }
                        // If the groups' widest-entry widths add up to more than breite, every
                        // share is scaled by the same factor so that together they fill breite
                        // exactly.
                        double ganz = anteile.Sum();
                        if (ganz > breite)
                        {
                            for (int g = 0; g < gruppen.Length; g++)
                            {
                                anteile[g] = anteile[g] * breite / ganz;
                            }
                        }
                        Uebersichtsmass? raum = m with { Anteile = anteile };
                        return gruppen.SelectMany((g, i) => g.Select(p => (p, i))).All(k =>
                            Math.Ceiling(raum.ArtSchrift * 0.62) * Sprache.T(k.p.Titel).Length
                                + Math.Ceiling(raum.Schrift * 0.62) * Sprache.T(k.p.Titel).Length
                                + raum.TitelSchrift
                                + raum.Symbol
                                <= raum.Anteile[k.i]);
                    }
                    // Stacked, the name column must keep at least 180 units. Each entry's
                    // estimated title width must also fit what remains after the account margins
                    // and Zeichen.Length × ceil(0.42 × Schrift).
                    return namenBreite >= 180
                        && gruppen.SelectMany(g => g).All(p =>
                            breite - m.KontoRand - konto - m.Konto - p.Zeichen.Length * Math.Ceiling(m.Schrift * 0.42)
                            >= Math.Ceiling(m.ArtSchrift * 0.62) * Sprache.T(p.Titel).Length + Math.Ceiling(m.Schrift * 0.62) * Sprache.T(p.Titel).Length);
                }
                // The test runs before each 0.5 decrement. From 28 the font stops at 12 at the
                // latest, while from 17.6 the last step lands at 11.6.
                while (schrift > 12 && !passt(schrift))
                {
                    schrift -= 0.5;
                }
                // The unchanged instance is returned when no shrinking happened. The Anteile
                // computed inside passt serve only the check, and the returned record keeps
                // liste's Anteile.
                return schrift == liste.Schrift ? liste : liste with { Schrift = schrift };
            }
        }
    }
}
