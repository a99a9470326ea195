/*
 * Builds the desktop device list: a filtered column of rows, a details pane for the selected
 * device, and handlers for search text, resizing, taps, keys and context requests. Anzeigen
 * rebuilds every row from app._geraete and records each device with its row border in zeilen.
 * Auswaehlen and DetailsAnzeigen read zeilen together with app._desktopAuswahl to highlight the
 * chosen row and fill the pane. Small helper classes hold the device and the list view so their
 * methods can be attached as event handlers, and width thresholds switch the action area and each
 * row between wide and narrow layouts. HostAnsicht keeps the controls and state of a host view,
 * and its FreigabeUmschalten starts hosting and records any error.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElvaVik.Probe;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    private sealed partial class Geraetelistenanzeige
    {
        internal void DetailsAnzeigen()
        {
            // When no row matches, FirstOrDefault returns the default tuple, whose Item1 is null;
            // so g is null when the selected id is not among the rows currently shown, for example
            // after a search filtered it out.
            var g = zeilen.FirstOrDefault(x => x.Item1.Kennung == app._desktopAuswahl).Item1;
            // The pane is visible only while the details toggle is on and the selection is still
            // in the list.
            details.IsVisible = app._desktopDetailsAn && g != null;
            // Dropping the child here removes content left over from a previously selected device.
            if (g == null) { details.Child = null; return; }
            var detail = new Detailgeraet { g = g, anzeige = this };
            // Closing turns the toggle off and re-runs this method, which then hides the pane.
            var schliessen = DesktopKnopf(Sprache.T("Schließen"), "Schliessen", () =>
            {
                app._desktopDetailsAn = false;
                DetailsAnzeigen();
            }, true, null, 20, 44);
            var kopf = new DockPanel();
            // Dock is set before the button is added, so it sits on the right and the title added
            // last fills the remaining width.
            DockPanel.SetDock(schliessen, Dock.Right);
            kopf.Children.Add(schliessen);
            kopf.Children.Add(Titel(Sprache.T("Details")));
            var panel = new StackPanel
            {
                Spacing = 14,
                Margin = new Thickness(0, 0, 16, 0),
                Children =
                {
                    kopf,
                    Werkzeugtext(g.Name),
                    Uebersicht.Geraetevorschau(g, double.NaN, 120, Stretch.Uniform),
                },
            };
            var verbinden = Knopf(Sprache.T("Verbinden"));
            // Connecting is offered only for online devices.
            verbinden.IsEnabled = g.Online;
            verbinden.Click += detail.VerbindenGeklickt;
            panel.Children.Add(verbinden);
            // Label and value pairs; the state entry joins the online text and g.Zustand with " ·
            // " and skips empty parts, so an empty Zustand leaves just "Online" or "Offline".
            var felder = new[]
            {
                (DesktopText("T.Flotte.Kennung"), Uebersicht.Gruppiert(g.Kennung)), (DesktopText("T.Flotte.Geraet"), g.Rechnername),
                (DesktopText("T.Flotte.Fassung"), g.Fassung), (Sprache.T("Zustand"), string.Join(" · ",
                    new[] { g.Online ? Sprache.T("Online") : Sprache.T("Offline"), g.Zustand }.Where(t => t.Length > 0))),
                (DesktopText("T.Details.Qualitaet"), g.Qualitaet), (Sprache.T("Info"), g.Info),
                (Sprache.T("Gruppe"), g.Gruppe.Length == 0 ? Sprache.T("Keine Gruppe") : g.Gruppe),
            };
            // Fields whose value is null, empty or whitespace get no block at all.
            foreach (var (name, wert) in felder)
                if (!string.IsNullOrWhiteSpace(wert))
                {
                    panel.Children.Add(new StackPanel
                    {
                        Spacing = 3,
                        Children =
                        {
                            new TextBlock { Text = name, Foreground = Skin.Subtle, FontSize = 12, TextWrapping = TextWrapping.Wrap },
                            Werkzeugtext(wert),
                        },
                    });
                }

            // The favourite label gets a check mark when the device is a favourite.
            panel.Children.Add(DesktopKnopf(Sprache.T("Favorit") + (g.Favorit ? " ✓" : ""), "Stern", detail.Bearbeiten, false, null, 20, 44));
            // Each call replaces the previous pane content with a fresh scrollable panel.
            details.Child = new ScrollViewer { Content = panel };
        }

        /// <summary>
        /// Selection only repaints the existing row backgrounds and refreshes the pane; no rows are
        /// rebuilt.
        /// </summary>
        internal void Auswaehlen(Geraetezeile g)
        {
            app._desktopAuswahl = g.Kennung;
            foreach (var (x, feld) in zeilen)
                feld.Background = x.Kennung == g.Kennung ? Skin.Selected : Skin.Panel;
            DetailsAnzeigen();
        }

        internal void Anzeigen()
        {
            // Both collections are cleared together, so zeilen only ever holds rows that are on
            // screen.
            liste.Children.Clear();
            zeilen.Clear();
            // A null device list is treated as empty.
            foreach (var gefunden in DesktopGefiltert(app._geraete ?? Array.Empty<Geraetezeile>(), app._desktopFilter, app._desktopSuche))
            {
                // Per-row objects keep the device and the row's controls, so the handlers attached
                // below can reach them.
                var geraet = new Listengeraet { anzeige = this, g = gefunden };
                var zeile = new Listenzeile { geraet = geraet };
                var g = geraet.g;
                var name = new StackPanel
                {
                    Spacing = 4,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = g.Name, Foreground = Skin.Ink, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = Uebersicht.Gruppiert(g.Kennung) + " · " + (g.Online ? Sprache.T("Online") : Sprache.T("Offline")),
                            Foreground = g.Online ? Skin.Success : Skin.Subtle, FontSize = 13, TextWrapping = TextWrapping.Wrap },
                    },
                };
                zeile.name = name;
                var verbinden = DesktopKnopf(Sprache.T("Verbinden"), "Verbinden",
                    geraet.Verbinden, false, Skin.OnAction, 20, 44);
                zeile.verbinden = verbinden;
                verbinden.Background = Skin.Action;
                verbinden.Name = "verbindenKnopf";
                verbinden.IsEnabled = g.Online;
                verbinden.HorizontalContentAlignment = HorizontalAlignment.Center;
                // The lambda does nothing; clicks are handled by MehrGeklickt, attached two lines
                // further down.
                var mehr = DesktopKnopf(DesktopText("T.Allgemein.Weitere"), "Mehr", () => { }, true, null, 20, 44);
                zeile.mehr = mehr;
                mehr.Click += zeile.MehrGeklickt;
                var vorschau = Uebersicht.Geraetevorschau(g, 80, 50, Stretch.UniformToFill);
                vorschau.VerticalAlignment = VerticalAlignment.Center;
                // Columns hold preview, name, connect and more; the second row is only used by the
                // narrow layout in GroesseGeaendert. Compact rows use a vertical margin of 4
                // instead of 10.
                var inhalt = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                    ColumnSpacing = 8,
                    RowSpacing = 4,
                    Margin = new Thickness(12, KompakteZeilen ? 4 : 10),
                };
                zeile.inhalt = inhalt;
                // The row re-lays itself out whenever its content grid changes size.
                inhalt.SizeChanged += zeile.GroesseGeaendert;
                inhalt.Children.Add(vorschau);
                Grid.SetColumn(name, 1);
                inhalt.Children.Add(name);
                Grid.SetColumn(verbinden, 2);
                inhalt.Children.Add(verbinden);
                Grid.SetColumn(mehr, 3);
                inhalt.Children.Add(mehr);
                // Choosing the background from the stored selection keeps the highlight after a
                // rebuild.
                var rahmen = new Aktionsflaeche
                {
                    Background = app._desktopAuswahl == g.Kennung ? Skin.Selected : Skin.Panel,
                    BorderBrush = Skin.BorderSoft,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = inhalt,
                    Ausfuehren = geraet.Auswaehlen,
                };
                zeile.rahmen = rahmen;
                // Screen readers get the name together with the id.
                AutomationProperties.SetName(rahmen, g.Name + " · " + g.Kennung);
                // Empty lines are left out of the tooltip, but the group line is always present,
                // falling back to "Keine Gruppe".
                ToolTip.SetTip(rahmen, string.Join("\n", new[]
                {
                    g.Name, g.Rechnername, Uebersicht.Gruppiert(g.Kennung), g.Fassung, g.Zustand,
                    g.Qualitaet, g.Info, Sprache.T("Gruppe") + ": " + (g.Gruppe.Length > 0 ? g.Gruppe : Sprache.T("Keine Gruppe")),
                }.Where(t => t.Length > 0)));
                rahmen.Tapped += geraet.Angetippt;
                rahmen.DoubleTapped += geraet.Doppelgetippt;
                rahmen.KeyDown += geraet.TasteGedrueckt;
                rahmen.ContextRequested += zeile.KontextGefordert;
                liste.Children.Add(rahmen);
                zeilen.Add((g, rahmen));
            }
            // Shows a placeholder when nothing matched; zeilen stays empty.
            if (zeilen.Count == 0)
                liste.Children.Add(Werkzeugtext(Sprache.T("Keine Geräte gefunden.")));
            // Refreshing the pane after the rebuild hides it when the selected device is no longer
            // listed.
            DetailsAnzeigen();
        }

        internal void SucheGeaendert(object? sender, TextChangedEventArgs e)
        {
            // A null text counts as an empty search; the trimmed text is stored before the list is
            // rebuilt.
            app._desktopSuche = suche.Text?.Trim() ?? "";
            Anzeigen();
        }

        internal void AktionAnordnen(double breite)
        {
            // Below 560 the action moves to column 0, row 1, left-aligned; otherwise it sits in
            // column 1, row 0, right-aligned with a 52 right margin.
            var schmal = breite < 560;
            Grid.SetColumn(aktion, schmal ? 0 : 1);
            Grid.SetRow(aktion, schmal ? 1 : 0);
            aktion.HorizontalAlignment = schmal ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            aktion.Margin = new Thickness(0, 0, schmal ? 0 : 52, 0);
        }

        internal void ListengroesseGeaendert(object? sender, SizeChangedEventArgs e)
        {
            var wechsel = new Breitenwechsel { anzeige = this, e = e };
            // The stored wide/narrow state means only a crossing of the 560 threshold does
            // anything; repeated resizes on the same side return early.
            var schmal = wechsel.e.NewSize.Width < 560;
            if (warSchmal == schmal) return;
            warSchmal = schmal;
            // Post queues the rearrangement to run later on the UI thread, using the width
            // captured in this event.
            Dispatcher.UIThread.Post(wechsel.Anwenden);
        }

        internal void RastergroesseGeaendert(object? sender, SizeChangedEventArgs e)
        {
            // The pane takes 36% of the grid width, clamped to 220..340: 800 gives 288, 500 gives
            // 180 and is raised to 220, 1200 gives 432 and is cut to 340.
            details.Width = Math.Clamp(raster.Bounds.Width * 0.36, 220, 340);
        }
    }

    private sealed class Detailgeraet
    {
        public Geraetezeile g;
        public App.Geraetelistenanzeige anzeige;
        public Detailgeraet()
        {
        }

        internal void VerbindenGeklickt(object? sender, RoutedEventArgs e)
        {
            anzeige.app.Verbinde(g);
        }

        internal void Bearbeiten()
        {
            // The details border is passed along with the device.
            anzeige.app.GeraetBearbeiten(g, anzeige.details);
        }
    }

    private sealed class Listengeraet
    {
        public Geraetezeile g;
        public App.Geraetelistenanzeige anzeige;
        public Listengeraet()
        {
        }

        internal void Verbinden()
        {
            anzeige.app.Verbinde(g);
        }

        internal void Auswaehlen()
        {
            anzeige.Auswaehlen(g);
        }

        internal void Angetippt(object? sender, TappedEventArgs e)
        {
            // A tap selects the row unless IstKnopf accepts the source control, so clicks on the
            // row's buttons do not also select it.
            if ((e.Source is Control q && !IstKnopf(q))) { anzeige.Auswaehlen(g); }
        }

        internal void Doppelgetippt(object? sender, TappedEventArgs e)
        {
            // A double tap connects only online devices and is marked handled.
            if ((e.Source is Control q && !IstKnopf(q)) && g.Online)
            {
                e.Handled = true;
                anzeige.app.Verbinde(g);
            }
        }

        internal void TasteGedrueckt(object? sender, KeyEventArgs e)
        {
            // Enter connects only online devices, with the same source check as a tap.
            if (e.Key == Key.Enter && g.Online)
                if (e.Source is Control q && !IstKnopf(q))
                {
                    e.Handled = true;
                    anzeige.app.Verbinde(g);
                }
        }
    }

    private sealed class Listenzeile
    {
        public Button mehr;
        public Button verbinden;
        public Grid inhalt;
        public StackPanel name;
        public Aktionsflaeche rahmen;
        public App.Listengeraet geraet;
        public Listenzeile()
        {
        }

        internal void MehrGeklickt(object? sender, RoutedEventArgs e)
        {
            // The menu is anchored at the more button and receives app.Verbinde as its connect
            // action.
            e.Handled = true;
            geraet.anzeige.app.GeraeteMenue(geraet.g, mehr, geraet.anzeige.app.Verbinde);
        }

        internal void GroesseGeaendert(object? sender, SizeChangedEventArgs e)
        {
            // Expects the button content to be a Panel with exactly one TextBlock; Single throws
            // otherwise.
            var beschriftung = ((Panel)verbinden.Content!).Children.OfType<TextBlock>().Single();
            // The label shows from 430 times the text factor upward, the factor being at least 1:
            // a factor of 1.5 needs 645, and any factor below 1 counts as 1.
            beschriftung.IsVisible = inhalt.Bounds.Width
                >= 430 * Math.Max(1, Barrierefreiheit.Textfaktor);
            // With its label the button has a fixed width; icon-only it sizes automatically (NaN).
            verbinden.Width = beschriftung.IsVisible ? DesktopVerbindenBreite : double.NaN;
            // Below 360 times the factor, the name spans three columns in row 0, connect moves to
            // row 1 across columns 1 and 2, right-aligned, and more moves to row 1 in column 3.
            var schmal = inhalt.Bounds.Width < 360 * Math.Max(1, Barrierefreiheit.Textfaktor);
            Grid.SetColumnSpan(name, schmal ? 3 : 1);
            Grid.SetRow(verbinden, schmal ? 1 : 0);
            Grid.SetColumn(verbinden, schmal ? 1 : 2);
            Grid.SetColumnSpan(verbinden, schmal ? 2 : 1);
            verbinden.HorizontalAlignment = schmal ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            Grid.SetRow(mehr, schmal ? 1 : 0);
        }

        internal void KontextGefordert(object? sender, ContextRequestedEventArgs e)
        {
            // The menu is anchored at the whole row and the request is marked handled.
            geraet.anzeige.app.GeraeteMenue(geraet.g, rahmen, geraet.anzeige.app.Verbinde);
            e.Handled = true;
        }
    }

    private sealed class Breitenwechsel
    {
        public SizeChangedEventArgs e;
        public App.Geraetelistenanzeige anzeige;
        public Breitenwechsel()
        {
        }

        internal void Anwenden()
        {
            anzeige.AktionAnordnen(e.NewSize.Width);
        }
    }

    private sealed partial class HostAnsicht
    {
        public Border offenlegung;
        public TextBox kennungFeld;
        public TextBox codeFeld;
        public Button beides;
        public Action<bool> setzeDauer;
        /// <summary>
        /// True only while HostStarten is awaited; the finally block resets it.
        /// </summary>
        public bool startet;
        /// <summary>
        /// Holds the last start error text and is cleared before each start attempt.
        /// </summary>
        public string? fehler;
        public Action<bool> setzeFremde;
        public StackPanel aufnahmebereich;
        public TextBlock aufgenommen;
        public string meldestand;
        public StackPanel meldebereich;
        public StackPanel anzeige;
        public string qrLink;
        public Border qrRahmen;
        public App app;
        public TextBlock zustand;
        public Button starten;
        public Control androidBild;
        public TextBlock bildStatus;
        public TextBlock steuerStatus;
        public Button steuerung;
        public Button stoppen;
        public StackPanel qrBlock;
        public bool holt;
        public DispatcherTimer takt;
        public DispatcherTimer codeTakt;
        public HostAnsicht()
        {
        }

        internal void OffenlegungZeigen(object? sender, RoutedEventArgs e)
        {
            offenlegung.IsVisible = true;
        }

        internal async void BeidesUebernehmen(object? sender, RoutedEventArgs e)
        {
            // Copies one formatted text holding both field values, with null texts taken as empty.
            await KopierenAsync(Sprache.T("elvavik – Kennung: {0} · Code: {1}",
                (kennungFeld.Text ?? ""), (codeFeld.Text ?? "")), beides, null);
        }

        internal async void FreigabeUmschalten(bool an)
        {
            // The duration setting is applied first, whether the start below runs or not.
            setzeDauer(an);
            // Hosting starts only when switching on, when HostStand is missing or reports
            // inactive, and when HostStarten is set.
            if (an && !(HostStand?.Invoke()?.Aktiv ?? false) && HostStarten != null)
            {
                try
                {
                    startet = true;
                    fehler = null;
                    await HostStarten!();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Hostfreigabefehler e)
                {
                    fehler = e.Message;
                }
                catch (Exception e)
                {
                    // Other exceptions show only their type name, not their message.
                    fehler = Sprache.T("Fehler: ") + e.GetType().Name;
                }
                finally
                {
                    startet = false;
                }
            }
        }

        internal void FremdeSetzen(bool an)
        {
            // Forwards the switch state unchanged to the setzeFremde callback.
            setzeFremde(an);
        }
    }
}
