/*
 * Builds the desktop window's fixed bars: the shared header with tabs, scheme buttons, badge and
 * account button; the session bar; the device filter sidebar; the action bar; and the status
 * footer. The header border, tab control, badge and page are long-lived controls that are moved
 * between rebuilds, so each builder first detaches them from their old parent.
 * DesktopRahmenAktualisieren places the current page, and DesktopNeuLaden reloads the device list
 * and redraws through Zeige. Action bar buttons that do not fit are reached through
 * DesktopAktionsmenue, which relays clicks to the hidden buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : global::Avalonia.Application
{
    /// <summary>
    /// Each call rebuilds the header's content but returns the same _kopf border. A passed tab
    /// control replaces the stored one, and a null keeps it.
    /// </summary>
    private Control DesktopKopf(Control? reiter = null)
    {
        if (reiter != null) _desktopKopfreiter = reiter;
        // An Avalonia control can have only one parent. The stored tab control, the avatar text
        // and the header grid are detached before being added again.
        if (_desktopKopfreiter?.Parent is Panel alte) alte.Children.Remove(_desktopKopfreiter);
        if (_avatarText.Parent is ContentControl alterKnopf) alterKnopf.Content = null;
        _kopf.Child = null;
        // The overview tab gets a fresh header, plus matching accessible name and tooltip, on
        // every rebuild.
        if (_desktopUebersicht != null)
        {
            _desktopUebersicht.Header = DesktopUebersichtsreiter();
            AutomationProperties.SetName(_desktopUebersicht, DesktopText("T.Reiter.Uebersicht"));
            ToolTip.SetTip(_desktopUebersicht, DesktopText("T.Reiter.Uebersicht"));
        }
        // The name is set only once.
        _kopf.Name ??= "DesktopGemeinsamerKopf"; _kopf.Padding = new Thickness(12, 4); _kopf.Background = Skin.Brand;
        var logo = DesktopMarke(); logo.Width = 160; logo.Height = 28; logo.Name = "DesktopKopfLogo";
        var kopfaktionen = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 2 };
        // Three buttons choose dark, turquoise or light through DesktopSchemaWaehlen, each
        // captured with its own scheme.
        foreach (var (schema, text, symbol) in new[] { (Skin.Schema.Dunkel, "Dunkel", "Mond"), (Skin.Schema.Tuerkis, "Türkis", "Tropfen"), (Skin.Schema.Hell, "Hell", "Sonne") })
            kopfaktionen.Children.Add(DesktopKnopf(Sprache.T(text), symbol, () => DesktopSchemaWaehlen(schema), true, DesktopKopfGedaempft, 18, 34, new(7, 5)));
        kopfaktionen.Children.Add(DesktopKnopf(DesktopText("T.Aktion.Hilfe"), "Hilfe", DesktopHilfe, true, DesktopKopfGedaempft, 18, 34, new(7, 5)));
        kopfaktionen.Children.Add(DesktopKnopf(Sprache.T("Einstellungen"), "Zahnrad", () => DesktopEinstellungenOeffnen(-1), true, DesktopKopfGedaempft, 18, 34, new(7, 5)));
        _avatarText.Foreground = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#22D3EE"));
        var avatar = new Button { Content = _avatarText, Width = 40, Height = 40, Padding = new Thickness(0), CornerRadius = new CornerRadius(20), Background = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#123C45")), Foreground = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#22D3EE")), BorderBrush = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#22D3EE")), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(avatar, Sprache.T("Konto"));
        _kontoknopf = avatar;
        // The account menu is built fresh on each click and anchored to the avatar.
        avatar.Click += (_, _) => DesktopKontomenue().ShowAt(avatar);
        // The header keeps its one family badge: each new one started another alarm timer and start check, which
        // opened the alarm page again on every connect.
        if (_familienhinweis != null) Aushaengen(_familienhinweis);
        kopfaktionen.Children.Add(_familienhinweis ??= Familienhinweis());
        ToolTip.SetTip(_familienhinweis, F("titel")); AutomationProperties.SetName(_familienhinweis, F("titel"));
        kopfaktionen.Children.Add(avatar);
        // The logo stays in the default column 0, the tabs take the stretching middle column, and
        // the actions sit in column 2.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        kopfaktionen.Name = "DesktopKopfAktionen";
        if (_desktopKopfreiter is Control r) { Grid.SetColumn(r, 1); grid.Children.Add(r); }
        Grid.SetColumn(kopfaktionen, 2); grid.Children.Add(logo); grid.Children.Add(kopfaktionen);
        _kopf.Child = grid;
        return _kopf;
    }

    /// <summary>
    /// Tools fill the star column, and the disconnect button sits in the auto-sized right column. A
    /// bottom border separates the bar from the content.
    /// </summary>
    private static Control DesktopSitzungskopf(Control werkzeuge, Button trennen)
    {
        var zeile = new Grid { Name = "DesktopSitzungsleiste", ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12, Margin = new Thickness(16, 2) };
        zeile.Children.Add(werkzeuge);
        Grid.SetColumn(trennen, 1); zeile.Children.Add(trennen);
        return new Border { Background = Skin.Paper, BorderBrush = Skin.BorderSoft, BorderThickness = new Thickness(0, 0, 0, 1), Child = zeile };
    }

    private Control DesktopNavigation()
    {
        // A device list that is not loaded yet counts as empty, so all counts show 0.
        var g = _geraete ?? Array.Empty<Geraetezeile>();
        var liste = new StackPanel { Spacing = 4, Margin = new Thickness(10, 12) };
        // The toggle flips between compact and wide and redraws the current tab, which rebuilds
        // this sidebar.
        var umschalten = DesktopKnopf(DesktopText(_desktopLeisteKlein ? "T.Navigation.Aufklappen" : "T.Navigation.Zuklappen"), "Geraeteuebersicht", () => { _desktopLeisteKlein = !_desktopLeisteKlein; Zeige(_reiter); }, true);
        umschalten.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right;
        liste.Children.Add(umschalten);
        // The iterator counts devices when the loop below runs, so the numbers always match the
        // list of that moment.
        IEnumerable<(string Schluessel, string Text, string Symbol, int Anzahl)> Filtereintraege()
        {
            yield return ("alle", DesktopText("T.Navigation.AlleGeraete"), "Geraeteuebersicht", g.Count);
            yield return ("online", Sprache.T("Online"), "Bildschirm", g.Count(x => x.Online));
            yield return ("offline", Sprache.T("Offline"), "Bildschirm", g.Count(x => !x.Online));
            yield return ("favoriten", Sprache.T("Favoriten"), "Stern", g.Count(x => x.Favorit));
            // The account's groups as on the phone: empty ones too, pinned ones first.
            foreach (var (gruppe, anzahl) in Uebersicht.Gruppen(g))
                yield return ("gruppe:" + gruppe, gruppe, Uebersicht.Gruppensymbole.GetValueOrDefault(gruppe, "Gruppe"), anzahl);
        }
        foreach (var (filter, text, symbol, anzahl) in Filtereintraege())
        {
            // Clicking sets the filter key and shows tab 0.
            var filterknopf = DesktopKnopf(text, symbol, () => { _desktopFilter = filter; ReiterGewaehlt(0); }, _desktopLeisteKlein);
            filterknopf.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
            filterknopf.HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
            // Only in the wide sidebar is the count shown on the right.
            if (!_desktopLeisteKlein && filterknopf.Content is StackPanel inhalt)
            {
                // Content is cleared first so that the StackPanel can be placed in the new
                // DockPanel.
                filterknopf.Content = null;
                var zahl = new TextBlock { Text = anzahl.ToString(), Foreground = Skin.Subtle, VerticalAlignment = VerticalAlignment.Center };
                var zeile = new DockPanel(); DockPanel.SetDock(zahl, Dock.Right); zeile.Children.Add(zahl); zeile.Children.Add(inhalt); filterknopf.Content = zeile;
            }
            // A filter is highlighted only while tab 0 is showing it.
            if (_reiter == 0 && _desktopFilter == filter) filterknopf.Background = Skin.Selected;
            if (filter.StartsWith("gruppe:", StringComparison.Ordinal))
            {
                var gruppe = text;
                // A right click on a group opens that group's menu, anchored to its button. The
                // group name is captured per button.
                filterknopf.ContextRequested += (_, e) => { e.Handled = true; GruppeMenueOeffnen(gruppe, filterknopf); };
            }
            liste.Children.Add(filterknopf);
        }
        var unten = new StackPanel { Spacing = 4, Margin = new Thickness(10) };
        unten.Children.Add(new Border { Background = Skin.BorderSoft, Height = 1, Margin = new Thickness(0, 8) });
        unten.Children.Add(DesktopKnopf(Sprache.T("Einstellungen"), "Zahnrad", () => DesktopEinstellungenOeffnen(-1), _desktopLeisteKlein));
        unten.Children.Add(DesktopKnopf(DesktopText("T.Aktion.Hilfe"), "Hilfe", DesktopHilfe, _desktopLeisteKlein));
        var dock = new DockPanel();
        DockPanel.SetDock(unten, Dock.Bottom); dock.Children.Add(unten);
        dock.Children.Add(new ScrollViewer { Content = liste });
        // The sidebar is 68 px wide when compact and 230 px when wide.
        return new Border
        {
            Width = _desktopLeisteKlein ? 68 : 230,
            Background = Skin.Panel, BorderBrush = Skin.BorderSoft, BorderThickness = new Thickness(0, 0, 1, 0),
            Child = dock
        };
    }
    private void DesktopRahmenAktualisieren()
    {
        var knoepfe = new List<Button>
        {
            DesktopKnopf(DesktopText("T.Navigation.AlleGeraete"), "Geraeteuebersicht", () => { _desktopFilter = "alle"; ReiterGewaehlt(0); }),
            DesktopKnopf(DesktopText("T.Aktion.NeueGruppe"), "Gruppe", DesktopNeueGruppe),
            DesktopKnopf(DesktopText("T.Aktion.NeuLaden"), "Aktualisieren", async () => await DesktopNeuLaden()),
            DesktopKnopf(DesktopText("T.Weitere.Geraeteuebersicht"), "Geraeteuebersicht", () => ReiterGewaehlt(7)),
            DesktopKnopf(DesktopText("T.Weitere.Protokoll"), "Protokoll", () => ReiterGewaehlt(6)),
            DesktopKnopf(Sprache.T("Verlauf"), "Verlauf", () => ReiterGewaehlt(2)),
        };
        // The button for tab 4 appears only when HostStarten is set.
        if (HostStarten != null) knoepfe.Add(DesktopKnopf(Sprache.T(""), "Bildschirm", () => ReiterGewaehlt(4)));
        foreach (var k in knoepfe) VerkleinereLeistenknopf(k);
        // The action bar takes the button list plus a "Mehr" button whose own action does nothing.
        // Its real click is wired on the next line.
        var aktionen = new DesktopAktionsleiste(knoepfe.ToArray(), DesktopKnopf(DesktopText("T.Allgemein.Weitere"), "Mehr", () => { }, true)) { Margin = new Thickness(14, 6) };
        aktionen.Mehr.Click += (_, _) => DesktopAktionsmenue(aktionen).ShowAt(aktionen.Mehr);
        _desktopAktionen.Child = aktionen;
        _desktopAktionen.Background = Skin.Panel; _desktopAktionen.BorderBrush = Skin.BorderSoft; _desktopAktionen.BorderThickness = new Thickness(0, 0, 0, 1);
        // While navigation is not allowed, the bar is disabled and dimmed to 0.6.
        _desktopAktionen.IsEnabled = NavigationFreigegeben; _desktopAktionen.Opacity = NavigationFreigegeben ? 1 : .6;
        _leiste.IsVisible = _reiter != 3;
        // Each rebuild resets the footer to "Getrennt".
        _desktopFuss.Child = DesktopStatusleiste(Sprache.T("Getrennt"));
        _desktopInhalt.Child = null;
        // The page is detached from whichever kind of host it had, so it can be placed again
        // below.
        if (_seite.Parent is Decorator d) d.Child = null;
        else if (_seite.Parent is ContentControl c) c.Content = null;
        // Tabs 0, 3 and 6 get the page directly. All others are wrapped in a padded ScrollViewer.
        _desktopInhalt.Child = _reiter is 0 or 3 or 6 ? _seite : new ScrollViewer { Content = _seite, Padding = new Thickness(20) };
    }
    /// <summary>
    /// A plain status text is wrapped by Werkzeugtext and then handled by the control overload.
    /// </summary>
    private static Control DesktopStatusleiste(string zustand)
        => DesktopStatusleiste(Werkzeugtext(zustand));
    private static Control DesktopStatusleiste(Control zustand)
    {
        // The version is docked right and added first. The status control is added last and so
        // fills the remaining width.
        var version = Werkzeugtext(Sprache.T("Fassung {0}", Fassungsnummer()));
        DockPanel.SetDock(version, Dock.Right);
        var leiste = new Border { Background = Skin.Panel, BorderBrush = Skin.BorderSoft, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(20, 10) };
        var zeile = new DockPanel(); zeile.Children.Add(version); zeile.Children.Add(zustand); leiste.Child = zeile; return leiste;
    }

    private async Task DesktopNeuLaden()
    {
        // Tabs 2 and 6 are only redrawn. No device list is fetched for them.
        if (_reiter is 2 or 6) { Zeige(_reiter); return; }
        var katalog = _katalog;
        // Without a catalog, only preview mode redraws. Otherwise nothing happens.
        if (katalog == null) { if (Vorschau) Zeige(_reiter); return; }
        // The action bar stays disabled while loading, so a second reload cannot start.
        _desktopAktionen.IsEnabled = false;
        try
        {
            var hosts = await katalog.FetchAsync();
            var geraete = await GeraetelisteAsync(katalog, hosts);
            // Baut der Anwender zwischen fertigem Abfrageauftrag und Rückgabe neu auf,
            // endet der alte Auftrag inaktiv: das neue Konto bleibt unangetastet.
            if (!ReferenceEquals(katalog, _katalog)) return;
            _geraete = geraete;
            Zeige(_reiter);
            // Device pictures load in the background after the list is shown. The task is not
            // awaited.
            _ = GeraetebilderHolenAsync(katalog, geraete);
        }
        catch (Exception ex) { _desktopFuss.Child = DesktopStatusleiste(Sprache.T("Nicht möglich") + ": " + ex.Message); }
        finally { _desktopAktionen.IsEnabled = NavigationFreigegeben; }
    }

    /// <summary>
    /// The menu mirrors the buttons the action bar currently hides. Each entry takes the button's
    /// accessible name as its label, or an empty label when it has none.
    /// </summary>
    internal MenuFlyout DesktopAktionsmenue(DesktopAktionsleiste leiste)
    {
        var menue = new MenuFlyout();
        foreach (var knopf in leiste.Verborgen)
        {
            var eintrag = Eintrag(AutomationProperties.GetName(knopf) ?? "", () =>
                knopf.RaiseEvent(new global::Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)), true);
            // An entry is enabled only when its button is enabled at the time the menu is built.
            eintrag.IsEnabled = knopf.IsEnabled;
            menue.Items.Add(eintrag);
        }
        return menue;
    }
}
