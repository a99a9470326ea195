/*
 * Builds the desktop workspace as tabs and manages one remote session per tab. The first tab is
 * the overview and holds the owner's own frame. Each further tab holds a separate App instance
 * that shares the owner's account, catalog, device list and schema, and connects to one device.
 * Shared state lives in the _desktopSitzungen list of (session, tab, host id) tuples and in
 * _desktopReiter. Those must be set up by DesktopArbeitsplatz before DesktopVerbinde can open
 * tabs; without them it falls back to a plain connect. The file also builds the panel that checks
 * all hosts for updates and maps update replies to short labels.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Fonts.Inter;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using ElvaVik.Codec;
using ElvaVik.Codec.Abstractions;
using ElvaVik.DeviceDirectory.Client;
using Microsoft.Extensions.Logging;
using Point = Avalonia.Point;
using QRCoder;
using Color = global::Avalonia.Media.Color;
using Pen = global::Avalonia.Media.Pen;
using Rectangle = global::Avalonia.Controls.Shapes.Rectangle;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : global::Avalonia.Application
{
    /// <summary>
    /// The session whose tab is selected. It is null while the overview tab is selected, because
    /// Find on the tuple list then returns the default tuple.
    /// </summary>
    internal App? DesktopAktiveSitzung
    {
        get
        {
            return _desktopSitzungen.Find(s => s.Reiter == _desktopReiter?.SelectedItem).Sitzung;
        }
    }

    /// <summary>
    /// Builds the TabControl, stores it in _desktopReiter and returns it. The overview tab always
    /// sits at index 0, with the owner's _rahmen as its content.
    /// </summary>
    private global::Avalonia.Controls.Control DesktopArbeitsplatz()
    {
        var reiter = new global::Avalonia.Controls.TabControl
        {
            Name = "DesktopArbeitsplatz",
            Background = Skin.Paper,
            FontSize = 14,
            Padding = new global::Avalonia.Thickness(0),
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch,
            ItemsPanel = new global::Avalonia.Controls.Templates.FuncTemplate<global::Avalonia.Controls.Panel>(() => new DesktopReiterfeld()),
        };
        // Stored before the template is assigned, so the template's DesktopKopf call and later
        // DesktopVerbinde calls can reach it.
        _desktopReiter = reiter;
        // The custom template puts the items presenter, wrapped by DesktopKopf, in an Auto row
        // above a clipped content panel. The names registered here are the template part names
        // that TabControl looks up.
        _desktopReiter.Template = new global::Avalonia.Controls.Templates.FuncControlTemplate<global::Avalonia.Controls.TabControl>((tab, namen) =>
        {
            var kopfhost = new global::Avalonia.Controls.Presenters.ItemsPresenter { Name = "PART_ItemsPresenter", ItemsPanel = tab.ItemsPanel };
            namen.Register(kopfhost.Name!, kopfhost);
            var auswahl = new global::Avalonia.Controls.Presenters.ContentPresenter
            {
                Name = "PART_SelectedContentHost",
                HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch,
            };
            // A second content host, kept hidden, registered under PART_SelectedContentHost2
            // alongside the main one.
            var vorversion = new global::Avalonia.Controls.Presenters.ContentPresenter
            {
                Name = "PART_SelectedContentHost2",
                IsVisible = false,
                HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch,
            };
            namen.Register(auswahl.Name!, auswahl);
            namen.Register(vorversion.Name!, vorversion);
            var inhalt = new global::Avalonia.Controls.Panel { ClipToBounds = true };
            inhalt.Children.Add(auswahl);
            inhalt.Children.Add(vorversion);
            // Row 0 (Auto) is the tab strip and row 1 (*) takes the remaining height for the
            // selected session's frame.
            var aufbau = new global::Avalonia.Controls.Grid { RowDefinitions = new("Auto,*") };
            aufbau.Children.Add(DesktopKopf(kopfhost));
            global::Avalonia.Controls.Grid.SetRow(inhalt, 1);
            aufbau.Children.Add(inhalt);
            return aufbau;
        });
        _desktopUebersicht = DesktopReiter(DesktopUebersichtsreiter());
        _desktopUebersicht.Content = _rahmen;
        _desktopReiter.Items.Add(_desktopUebersicht);
        // Switching tabs releases held keys in every session, so a key pressed before the switch
        // doesn't stay down on a device that no longer gets the key-up.
        _desktopReiter.SelectionChanged += (_, _) =>
        {
            foreach (var sitzung in _desktopSitzungen) sitzung.Sitzung.LasseTastenLos();
        };
        // Selects the overview first; session tabs are added after it and selected as they
        // connect.
        _desktopReiter.SelectedIndex = 0;
        return _desktopReiter;
    }

    /// <summary>
    /// Header of the overview tab: a screen icon, the translated title, and a plus button in the
    /// last column.
    /// </summary>
    private global::Avalonia.Controls.Control DesktopUebersichtsreiter()
    {
        // Der Verbinden-Reiter ist ein Reiter wie die Sitzungen dahinter.
        var neu = DesktopKnopf(Sprache.T("Verbinden"), "Plus",
            () =>
            {
                // The plus button first returns to the overview tab, then calls ReiterGewaehlt(1)
                // on the owner, which is shown inside that tab.
                if (_desktopReiter != null) _desktopReiter.SelectedIndex = 0;
                ReiterGewaehlt(1);
            }, true,
            DesktopKopfTinte, 16, 28, new Thickness(3), null);
        neu.Name = "DesktopNeueVerbindung";
        var inhalt = new global::Avalonia.Controls.Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 4 };
        var titel = new global::Avalonia.Controls.TextBlock
        {
            Text = DesktopText("T.Reiter.Uebersicht"),
            TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
            Foreground = DesktopKopfTinte,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
        };
        inhalt.Children.Add(Symbol.Zeichne("M2.5,5 H15 V13 H2.5 Z M6,17 H11.5 M8.7,13 V17 M17.5,8 H21.5 V18.5 H17.5 Z", DesktopKopfTinte, 16, 1.7));
        global::Avalonia.Controls.Grid.SetColumn(titel, 1);
        inhalt.Children.Add(titel);
        global::Avalonia.Controls.Grid.SetColumn(neu, 2);
        inhalt.Children.Add(neu);
        return inhalt;
    }

    /// <summary>
    /// Shared tab shell for the overview and each session. Its border is open at the bottom, so the
    /// tab joins the content below it.
    /// </summary>
    private static global::Avalonia.Controls.TabItem DesktopReiter(global::Avalonia.Controls.Control header)
    {
        return new global::Avalonia.Controls.TabItem
        {
            Header = header,
            FontSize = 13,
            Padding = new global::Avalonia.Thickness(6, 4),
            Foreground = DesktopKopfTinte,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Template = new global::Avalonia.Controls.Templates.FuncControlTemplate<global::Avalonia.Controls.TabItem>((tab, namen) =>
            {
                var rand = new global::Avalonia.Controls.Border
                {
                    Background = Skin.Paper,
                    BorderBrush = Skin.Border,
                    BorderThickness = new global::Avalonia.Thickness(1, 1, 1, 0),
                    ClipToBounds = true,
                };
                // The header presenter is bound to the tab's Header rather than copied once.
                var kopfhost = new global::Avalonia.Controls.Presenters.ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    // Bound, so a header set anew (the overview's after a language change) shows.
                    [!global::Avalonia.Controls.Presenters.ContentPresenter.ContentProperty] = tab[!global::Avalonia.Controls.TabItem.HeaderProperty],
                    ContentTemplate = tab.HeaderTemplate,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                namen.Register(kopfhost.Name!, kopfhost);
                rand.Child = kopfhost;
                return rand;
            }),
        };
    }

    /// <summary>
    /// Opens a device in its own tab, or selects the tab already open for it.
    /// </summary>
    private void DesktopVerbinde(Geraetezeile g)
    {
        // Without a tab workspace, connects directly in this instance; _desktopStart is true only
        // for the length of that call and is reset even if Verbinde throws.
        if (_desktopReiter == null)
        {
            _desktopStart = true;
            try { Verbinde(g); }
            finally { _desktopStart = false; }
            return;
        }
        DesktopKopf(null);
        // Sessions are keyed by HostId, or by Kennung when HostId is empty, so a second connect to
        // the same host only switches tabs.
        var host = g.HostId.Length > 0 ? g.HostId : g.Kennung;
        var vorhandene = _desktopSitzungen.Find(s => s.HostId == host);
        if (vorhandene.Sitzung != null)
        {
            _desktopReiter.SelectedItem = vorhandene.Reiter;
            return;
        }
        // Caps open sessions at eight; the tab numbering below relies on this limit.
        if (_desktopSitzungen.Count >= 8)
        {
            ZeigeAusgabe(_rahmen, Sprache.T("Verbindungen"), Sprache.T("Bis zu acht Sitzungen gleichzeitig. Bitte zuerst eine Sitzung schließen."), null);
            return;
        }
        var sitzung = new App
        {
            _desktopBesitzer = this,
            _konto = _konto,
            _katalog = _katalog,
            _geraete = _geraete,
            _schema = _schema,
        };
        // Gives the lowest tab number from 1 to 8 not yet in use. For example, with sessions
        // numbered 1 and 3 open, the new one gets 2. Because fewer than eight sessions exist here,
        // First always finds a number.
        sitzung._desktopReiternummer = Enumerable.Range(1, 8).First(n => _desktopSitzungen.All(s => s.Sitzung._desktopReiternummer != n));
        sitzung.BedienungAnschliessen();
        // Jeder Bildschirm ist ein eigener Rahmen mit eigenem Rendering.
        sitzung._rahmen.SetValue(global::Avalonia.Controls.Documents.TextElement.FontFamilyProperty, new FontFamily(Schrift));
        sitzung._rahmen.SetValue(global::Avalonia.Controls.Documents.TextElement.FontSizeProperty, 14d);
        // Keyboard handling is attached only once the session frame enters the visual tree, which
        // happens when its tab is first shown.
        sitzung._rahmen.AttachedToVisualTree += (_, _) => sitzung.TastaturAnschliessen(sitzung._rahmen);
        sitzung._avatarText.Text = _avatarText.Text;
        // Ein Kreuz ist das übliche Symbol des Schließens.
        var schliessen = new global::Avalonia.Controls.Button
        {
            Content = "×",
            FontSize = 24,
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Width = 28,
            Height = 28,
            MinWidth = 28,
            MinHeight = 28,
            Padding = new global::Avalonia.Thickness(0),
            Background = global::Avalonia.Media.Brushes.Transparent,
            Foreground = DesktopKopfTinte,
            BorderThickness = new global::Avalonia.Thickness(0),
        };
        global::Avalonia.Automation.AutomationProperties.SetName(schliessen, Sprache.T("Trennen"));
        var titel = new global::Avalonia.Controls.TextBlock
        {
            Text = g.Name,
            TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
            Foreground = DesktopKopfTinte,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
        };
        // When the title is narrower than 55 pixels, it shows the tab number instead of the device
        // name; the tooltip keeps the full name.
        titel.SizeChanged += (_, _) => titel.Text = titel.Bounds.Width < 55 ? sitzung._desktopReiternummer.ToString() : g.Name;
        global::Avalonia.Controls.ToolTip.SetTip(titel, g.Name);
        var zeichen = Symbol.Zeichne(g.Laptop
            ? "M5,5.5 H19 V15 H5 Z M2.5,18.5 H21.5"
            : "M3,4.5 H21 V16 H3 Z M8.5,20 H15.5 M12,16 V20", DesktopKopfTinte, 16, 1.7);
        var kopf = new global::Avalonia.Controls.Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 2 };
        kopf.Children.Add(zeichen);
        // Shrinks the device icon from 16 to 12 when the whole header is narrower than 80 pixels.
        kopf.SizeChanged += (_, _) => zeichen.Height = zeichen.Width = kopf.Bounds.Width < 80 ? 12 : 16;
        global::Avalonia.Controls.Grid.SetColumn(titel, 1);
        kopf.Children.Add(titel);
        global::Avalonia.Controls.Grid.SetColumn(schliessen, 2);
        kopf.Children.Add(schliessen);
        var reiter = DesktopReiter(kopf);
        reiter.Content = sitzung._rahmen;
        // Screenreader und Tooltip nennen den Gerätenamen, nicht die Reiternummer.
        global::Avalonia.Automation.AutomationProperties.SetName(reiter, g.Name);
        global::Avalonia.Controls.ToolTip.SetTip(reiter, g.Name);
        // The session is registered and its tab selected before Verbinde runs, so a second click
        // on the same device during connection finds it.
        _desktopSitzungen.Add((sitzung, reiter, host));
        _desktopReiter.Items.Add(reiter);
        _desktopReiter.SelectedItem = reiter;
        // Marks the click handled, so the tab itself isn't selected by it, and disables the
        // button, so a second click can't start another close while the disconnect is awaited.
        schliessen.Click += async (_, e) =>
        {
            e.Handled = true;
            schliessen.IsEnabled = false;
            await DesktopSitzungSchliessen(sitzung);
        };
        // A pending one-time host id goes only to the session for that host, and the owner clears
        // it so no later session receives it.
        sitzung._desktopEinmalBeimStart = _einmalHostId == g.HostId ? _einmalHostId : null;
        if (sitzung._desktopEinmalBeimStart != null) _einmalHostId = null;
        sitzung.Verbinde(g);
    }

    /// <summary>
    /// Closes a session tab: it stops reconnects, releases keys and awaits the disconnect, then
    /// removes the tab.
    /// </summary>
    private async Task DesktopSitzungSchliessen(App app)
    {
        var eintrag = _desktopSitzungen.Find(s => s.Sitzung == app);
        // An unknown or already removed session is ignored, so repeated close calls do nothing.
        if (eintrag.Sitzung == null) return;
        app.WiederverbindenAbbrechen();
        app.LasseTastenLos();
        try
        {
            await app.TrenneAsync();
        }
        finally
        {
            // Runs even if TrenneAsync throws, so the tab, the list entry and the session's bitmap
            // never outlive a failed disconnect.
            _desktopSitzungen.Remove(eintrag);
            _desktopReiter?.Items.Remove(eintrag.Reiter);
            app._bitmap?.Dispose();
            app._bitmap = null;
            // If removing the tab left nothing selected, falls back to the overview tab.
            if (_desktopReiter?.SelectedIndex == -1) _desktopReiter.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Builds the "update all" button with a results list under it; the Hostupdatelauf object holds
    /// the state of each run.
    /// </summary>
    private global::Avalonia.Controls.Control Hostaktualisierungen(Func<string, Hostupdatezeile>? zeileFuer = null)
    {
        var wurzel = new global::Avalonia.Controls.StackPanel { Spacing = 8 };
        var los = Knopf(Sprache.T("Alle aktualisieren"));
        var ergebnisse = new global::Avalonia.Controls.StackPanel { Spacing = 6 };
        wurzel.Children.Add(los);
        wurzel.Children.Add(ergebnisse);
        // One run at a time: the run asks every online device with an update service over the hub
        // and fills its row, those zeileFuer supplies or its own under the button.
        var lauf = new Hostupdatelauf { app = this, los = los, ergebnisse = ergebnisse, zeileFuer = zeileFuer };
        // Without a catalog there are no devices to ask, so the button stays disabled.
        los.IsEnabled = _katalog is not null;
        // On detach, the results are cleared and the run is told, so a reopened panel starts
        // empty.
        wurzel.DetachedFromVisualTree += (_, _) => ergebnisse.Children.Clear();
        wurzel.DetachedFromVisualTree += lauf.Abgehaengt;
        los.Click += lauf.LosGeklickt;
        return wurzel;
    }

    /// <summary>
    /// Maps the exact full update replies to short labels. Matching is on the whole string, so any
    /// other text, including null or a reworded reply, yields "Nicht bestätigt".
    /// </summary>
    internal static string HostupdateKurztext(string text) => text switch
    {
        "Alles aktuell — es liegt nichts Neueres für dieses Gerät bereit." => "Aktuell",
        "Eine neue Fassung ist geladen. Sie wird eingespielt, sobald keine Verbindung läuft." => "Bereit nach Sitzungsende",
        "Auf dem Gerät läuft gerade eine Verbindung. Es fragt später noch einmal." => "Wartet auf Sitzungsende",
        "Es läuft bereits eine Suche." => "Wird geprüft …",
        "Dieses Gerät kennt keine Aktualisierung." => "Eigener Aktualisierungsweg",
        _ => "Nicht bestätigt",
    };
}
