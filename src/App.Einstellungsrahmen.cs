/*
 * Builds the settings screens: a header with an optional round back button, sub-pages with that
 * header fixed above scrolling content, a two-column layout with a selectable group list, and a
 * license viewer. Navigation works by writing _einstellungenReiter and then calling Zeige(3). The
 * back button and the rightward swipe both set it to -1. The sidebar stores the chosen entry
 * number instead. Sub-pages wrap their page so that a swipe starting in the left padding strip is
 * also detected.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using QRCoder;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>
    /// Without a back button, the title is bold and sized to the rounded value of schrift*1.3 (24
    /// gives 31). With one, a 44,*,44 grid is used; the empty right column balances the button so
    /// the title stays centered, and its size is capped at 20.
    /// </summary>
    internal Control Einstellungskopf(string titel, bool zurueck, double schrift = 24)
    {
        if (!zurueck)
        {
            var text = new TextBlock { Name = "EinstellungenTitel", Text = titel, FontSize = Math.Round(schrift*1.3), FontWeight = FontWeight.Bold, Foreground = Skin.Ink, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4,0,0,0) };
            return new Grid { Name = "Einstellungskopf", MinHeight = 48, Children = { text } };
        }
        var zurueckKnopf = new Button
        {
            Name = "EinstellungenZurueck", Width = 44, Height = 44, Padding = new Thickness(0), CornerRadius = new CornerRadius(22), Background = Skin.Panel, BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Content = Symbol.Zeichne("M14,5.5 L7.5,12 L14,18.5", Skin.Ink, 20, 2.2)
        };
        AutomationProperties.SetName(zurueckKnopf, Sprache.T("Zurück") + " – " + Sprache.T("Einstellungen"));
        zurueckKnopf.Click += delegate { _einstellungenReiter = -1; Zeige(3); };
        var titelText = new TextBlock { Text = titel, FontSize = Math.Min(schrift, 20), FontWeight = FontWeight.SemiBold, Foreground = Skin.Ink, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis };
        var titelleiste = new Grid { Name = "Einstellungskopf", ColumnDefinitions = new ColumnDefinitions("44,*,44"), ColumnSpacing = 8, MinHeight = 48 };
        Grid.SetColumn(titelText, 1);
        titelleiste.Children.Add(zurueckKnopf);
        titelleiste.Children.Add(titelText);
        return titelleiste;
    }


    Control EinstellungenUnterseite(int nummer)
    {
        var kopf = Einstellungskopf(Einstellungstitel(nummer), true);
        var inhaltsspalte = new StackPanel { Spacing = 14 };
        inhaltsspalte.Children.Add(Einstellungsinhalt(nummer));
        return FesterEinstellungskopf(inhaltsspalte, kopf);
    }

    /// <summary>
    /// Triggers zurueck at most once per press, when the pointer has moved more than 70 to the
    /// right while staying within 45 vertically. For example, (80, 30) triggers, but (80, 50) and
    /// any leftward move do not. Handlers tunnel and include handled events, so child controls that
    /// consume pointer input do not block the gesture.
    /// </summary>
    internal static void ZurueckWischen(Control seite, Action zurueck)
    {
        Point? start = null;
        var ausgeloest = false;
        seite.AddHandler(InputElement.PointerPressedEvent, (_, e) => { start = e.GetPosition(seite); ausgeloest = false; }, RoutingStrategies.Tunnel, true);
        seite.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            // ausgeloest stops further calls during the rest of the same drag; a new press resets
            // it.
            if (!start.HasValue || ausgeloest) return;
            var weg = e.GetPosition(seite) - start.Value;
            if (weg.X > 70 && Math.Abs(weg.Y) < 45) { ausgeloest = true; zurueck(); }
        }, RoutingStrategies.Tunnel, true);
        // Clearing start on release means movement without a press is ignored.
        seite.AddHandler(InputElement.PointerReleasedEvent, (_, _) => start = null, RoutingStrategies.Tunnel, true);
    }

    /// <summary>
    /// When no header is passed, ZurueckZuEinstellungen supplies one. Content scrolls only
    /// vertically below the header.
    /// </summary>
    Control FesterEinstellungskopf(Control inhalt, Control kopf = null)
    {
        var seite = new Grid { Name = "EinstellungsUnterseite", RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 8, MaxWidth = 720 };
        seite.Children.Add(kopf ?? ZurueckZuEinstellungen());
        var seitenlauf = new ScrollViewer { Name = "EinstellungsInhalt", Content = inhalt, HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var wisch = Wischschutz.Schuetze(seitenlauf);
        Grid.SetRow(wisch, 1);
        seite.Children.Add(wisch);
        // The negative left margin stretches the border over the outer page padding, and the
        // matching padding puts the content back in place. The transparent background makes that
        // strip hit-testable so swipes starting there still reach the handlers.
        var wischflaeche = _seite.Padding.Left;
        var rand = new Border
        {
            Background = Brushes.Transparent,
            Margin = new Thickness(-wischflaeche, 0, 0, 0),
            Padding = new Thickness(wischflaeche, 0, 0, 0),
            Child = seite
        };
        ZurueckWischen(rand, () => { _einstellungenReiter = -1; Zeige(3); });
        return rand;
    }

    Control EinstellungenSeitenleiste()
    {
        // Any value outside 0..9, including the -1 written by back navigation, falls back to entry
        // 1.
        var ausgewaehlt = _einstellungenReiter is >= 0 and <= 9 ? _einstellungenReiter : 1;
        var spalte = new StackPanel { Spacing = 14, Width = 280 };
        spalte.Children.Add(Kontokarte(54, 16, 17, 13));
        foreach (var gruppe in Einstellungsgruppen())
            spalte.Children.Add(Listengruppe(gruppe, nummer => { _einstellungenReiter = nummer; Zeige(3); }, ausgewaehlt, null, 30, 16));
        spalte.Children.Add(Fusszeile());
        var inhalt = new StackPanel { Spacing = 14, Margin = new Thickness(24, 0, 0, 0) };
        inhalt.Children.Add(Titel(Einstellungstitel(ausgewaehlt)));
        inhalt.Children.Add(Einstellungsinhalt(ausgewaehlt));
        var seite = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(inhalt, 1);
        seite.Children.Add(spalte);
        seite.Children.Add(inhalt);
        return seite;
    }

    /// <summary>
    /// The two asset files are read only while the box is still empty, then joined with a blank
    /// line between them. Later clicks only toggle visibility. If the joined text is empty, the
    /// files are read again on the next click.
    /// </summary>
    static Control Lizenzbereich()
    {
        var text = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 320, IsVisible = false };
        var knopf = Knopf(F("lizenzen"));
        knopf.Click += delegate
        {
            if (string.IsNullOrEmpty(text.Text))
            {
                var teile = new System.Collections.Generic.List<string>();
                foreach (var datei in new[] { "lizenz.txt", "lizenzen.txt" })
                    using (var stream = AssetLoader.Open(new Uri("avares://" + typeof(App).Assembly.GetName().Name + "/Assets/" + datei)))
                    using (var leser = new StreamReader(stream))
                        teile.Add(leser.ReadToEnd());
                text.Text = string.Join("\n\n", teile);
            }
            text.IsVisible = !text.IsVisible;
        };
        var bereich = new StackPanel { Spacing = 10 };
        bereich.Children.Add(knopf);
        bereich.Children.Add(text);
        return bereich;
    }
}
