/*
 * Builds the contents of a ten-tab settings view and the account-security forms that sit in it.
 * Einstellungsinhalt creates one panel per tab index, fills the requested one from shared app
 * state such as `_katalog`, `Vorschau`, `_schema` and host callbacks, and returns it. Geraeteinfo
 * turns a DirectoryHost into one short status line. Kontosicherheitsbereich hands its button
 * clicks to a Kontobereich helper. Kennwortwechsel checks its input locally, calls the catalog,
 * and on success stores the new session through Ausweisablage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Threading;
using ElvaVik.DeviceDirectory.Client;
using QRCoder;
using System.Net.WebSockets;
using Avalonia.Interactivity;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    #region Einstellungen

    private Control Einstellungsinhalt(int reiter)
    {
        // One panel per tab index 0 to 9; a `reiter` outside that range makes the final
        // `inhalte[reiter]` throw IndexOutOfRangeException.
        var inhalte = Enumerable.Range(0, 10).Select(_ => new StackPanel { Spacing = 16 }).ToArray();

        var konto = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    // Any sign-in kind other than the three listed, including an empty one, falls
                    // back to the plain "Konto" label.
                    Text = Anmeldeart switch
                    {
                        "google" => Sprache.T("Angemeldet mit Google"),
                        "microsoft" => Sprache.T("Angemeldet mit Microsoft"),
                        "kennwort" => Sprache.T("Angemeldet mit E-Mail und Kennwort"),
                        _ => Sprache.T("Konto")
                    },
                    Foreground = Skin.Subtle, FontSize = 13
                },
                new TextBlock { Text = _konto.Length > 0 ? _konto : Sprache.T("nicht angemeldet"), Foreground = Skin.Ink, FontSize = 16 }
            }
        };
        // The account card is built for every tab, but only panel 0 ever reaches the caller when
        // `reiter` is 0.
        inhalte[0].Children.Add(Einstellungskarte(konto));
        // The mail-confirmation area needs a signed-in catalog, except in preview mode, which
        // shows it anyway.
        if (reiter == 0 && (_katalog is not null || Vorschau))
            inhalte[0].Children.Add(Mailbestaetigungsbereich(false));

        if (reiter == 1)
        {
            var schema = new StackPanel
            {
                Spacing = 6,
                Children = { new TextBlock { Text = Sprache.T("Darstellung"), Foreground = Skin.Subtle, FontSize = 13 } }
            };
            // Each tuple pairs a scheme value with its translated label, and one radio button is
            // made per pair.
            foreach (var (wert, beschriftung) in new (Skin.Schema, string)[]
            {
                (Skin.Schema.System, Sprache.T("Wie das System")), (Skin.Schema.Dunkel, Sprache.T("Dunkel")),
                (Skin.Schema.Hell, Sprache.T("Hell")), (Skin.Schema.Tuerkis, Sprache.T("Türkis"))
            })
            {
                var wahl = new RadioButton
                {
                    Content = beschriftung,
                    GroupName = Sprache.T("Darstellung"),
                    IsChecked = _schema == wert,
                    Foreground = Skin.Ink,
                    FontSize = 16
                };
                wahl.IsCheckedChanged += (_, _) =>
                {
                    // The event also fires when a button is set unchecked, and when the current
                    // choice is checked at startup; both guards keep SetzeSchema to one call per
                    // real user change.
                    if (wahl.IsChecked == true && _schema != wert) SetzeSchema(wert);
                };
                schema.Children.Add(wahl);
            }
            var zeile = new StackPanel
            {
                Spacing = 8,
                Children = { new TextBlock { Text = Sprache.T("Zeilendichte"), Foreground = Skin.Subtle, FontSize = 13 } }
            };
            foreach (var kompakt in new[] { false, true })
            {
                var wahl = new RadioButton
                {
                    Content = kompakt ? Sprache.T("Kompakt") : Sprache.T("Normal"),
                    GroupName = "zeilendichte",
                    IsChecked = KompakteZeilen == kompakt,
                    FontSize = 16,
                    Foreground = Skin.Ink
                };
                wahl.IsCheckedChanged += (_, _) =>
                {
                    // The same guard as for the scheme: SetzeZeilendichte runs only when the newly
                    // checked option differs from KompakteZeilen.
                    if (wahl.IsChecked == true && KompakteZeilen != kompakt) SetzeZeilendichte(kompakt);
                };
                zeile.Children.Add(wahl);
            }
            // The density card is added before the scheme card, so it appears above it even though
            // it is built second.
            inhalte[1].Children.Add(Einstellungskarte(zeile));
            inhalte[1].Children.Add(Einstellungskarte(schema));
        }

        // Tab 5 stays empty unless the host supplied an AppSymbolSetzen callback.
        if (reiter == 5 && AppSymbolSetzen is { } setzen)
        {
            var art = new StackPanel
            {
                Spacing = 6,
                Children = { new TextBlock { Text = Sprache.T("App-Symbol"), Foreground = Skin.Subtle, FontSize = 13 } }
            };
            inhalte[5].Children.Add(Einstellungskarte(art));
            // `aktuell` is read once for the initial check marks, and a null result marks the
            // "like the system" entry.
            var aktuell = AppSymbolAktuell?.Invoke();
            foreach (var (name, text) in new (string?, string)[]
                     {
                         (null, Sprache.T("Wie das System")), ("AppIconDunkel", Sprache.T("Dunkel")),
                         ("AppIconHell", Sprache.T("Hell")), ("AppIconTuerkis", Sprache.T("Türkis"))
                     }.Where(e => e.Item1 is not null || AppSymbolFolgtSystem))
            {
                var wahl = new RadioButton
                {
                    Content = text,
                    GroupName = "AppSymbol",
                    IsChecked = aktuell == name,
                    Foreground = Skin.Ink,
                    FontSize = 16
                };
                // The current icon is read again at click time instead of using `aktuell`, so a
                // change made since the panel was built is taken into account.
                wahl.IsCheckedChanged += (_, _) => { if (wahl.IsChecked == true && AppSymbolAktuell?.Invoke() != name) setzen(name); };
                art.Children.Add(wahl);
            }
        }

        // With a catalog the family area is shown; without one, the check further down shows a
        // preview or a "not signed in" card.
        if (reiter == 3 && _katalog is not null)
            inhalte[3].Children.Add(Familienbereich());

        if (reiter == 2)
        {
            // The device-lock switch appears only when a Geraetesperre check was provided.
            if (Geraetesperre is { } pruefe)
            {
                var (schalterbeschriftung, hinweis) = Geraetesperrtexte(OperatingSystem.IsAndroid());

                var schalter = new CheckBox
                {
                    Content = new TextBlock { Text = schalterbeschriftung, TextWrapping = TextWrapping.Wrap, Foreground = Skin.Ink },
                    IsChecked = SperreAn,
                    Foreground = Skin.Ink,
                    FontSize = 16
                };
                schalter.IsCheckedChanged += async (_, _) =>
                {
                    var an = schalter.IsChecked == true;
                    // Setting IsChecked back to true after a failed unlock fires this handler
                    // again; since SperreAn is still true, that second call returns here.
                    if (an == SperreAn) return;
                    // The switch stays disabled while the await runs, so a second toggle cannot
                    // start another check in parallel.
                    schalter.IsEnabled = false;
                    var fehlgeschlagen = false;
                    try
                    {
                        // Only turning the lock off needs the check. A false result or any
                        // exception keeps the lock on and the box ticked.
                        if (!an && !await pruefe())
                        {
                            fehlgeschlagen = true;
                            schalter.IsChecked = true;
                            return;
                        }
                        SperreAn = an;
                    }
                    catch (Exception)
                    {
                        fehlgeschlagen = true;
                        schalter.IsChecked = true;
                    }
                    finally
                    {
                        schalter.IsEnabled = true;
                        // The normal hint is refreshed first, and on failure its text is then
                        // replaced with the retry message and made visible.
                        AktualisiereGeraetesperrhinweis();
                        if (fehlgeschlagen && _geraetesperrhinweis is not null)
                        {
                            _geraetesperrhinweis.Text = Sprache.T("Nicht entsperrt. Bitte erneut versuchen oder den Gerätecode verwenden.");
                            _geraetesperrhinweis.IsVisible = true;
                        }
                    }
                };

                // The hint block is assigned to `_geraetesperrhinweis` inline, so the
                // AktualisiereGeraetesperrhinweis call below and the toggle handler can reach it.
                inhalte[2].Children.Add(Einstellungskarte(new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        SicherheitsSchalter(schalter),
                        new TextBlock { Text = hinweis, Foreground = Skin.Subtle, FontSize = 13, TextWrapping = TextWrapping.Wrap },
                        (_geraetesperrhinweis = new TextBlock { Name = "Geraetesperrhinweis", Foreground = Skin.Ink, FontSize = 14, TextWrapping = TextWrapping.Wrap })
                    }
                }));
                AktualisiereGeraetesperrhinweis();
            }
        }

        // Inserted at index 0, so the security info text sits above the lock card; like the
        // account card, it is built for every tab.
        inhalte[2].Children.Insert(0, Einstellungskarte(Werkzeugtext(F("sicherheitsinfo"))));

        // Account security is offered when signed in, or when EinstellungenVoll asks for the full
        // settings anyway.
        if (reiter == 2 && (_katalog is not null || EinstellungenVoll))
            inhalte[2].Children.Add(Kontosicherheitsbereich());

        if (reiter == 3 && _katalog is null)
            inhalte[3].Children.Add(Vorschau ? Familienbereich() : Einstellungskarte(Werkzeugtext(Sprache.T("nicht angemeldet"))));

        if (reiter == 4)
            inhalte[4].Children.Add(Infobereich());

        if (reiter == 6) inhalte[6].Children.Add(Benachrichtigungsbereich());
        if (reiter == 7) inhalte[7].Children.Add(Sprachbereich());
        if (reiter == 8) inhalte[8].Children.Add(Hilfebereich());
        if (reiter == 9) inhalte[9].Children.Add(Datenschutzbereich());

        return inhalte[reiter];
    }

    /// <summary>
    /// Parts are added only when present, then joined with " · ". Sleep time takes priority over
    /// last-seen time, and load figures appear only while the host is online.
    /// </summary>
    private static string Geraeteinfo(DirectoryHost g)
    {
        var kultur = System.Globalization.CultureInfo.CurrentCulture;
        var zeilen = new System.Collections.Generic.List<string>();
        if (g.HostFassung.Length > 0) zeilen.Add(string.Format(Sprache.T("Fassung {0}"), g.HostFassung));
        if (g.DienstFassung.Length > 0) zeilen.Add(string.Format(Sprache.T("Dienst {0}"), g.DienstFassung));
        if (g.SchlaeftSeit is { } schlaeftSeit)
            zeilen.Add(string.Format(Sprache.T("Schläft seit {0}"), FormatDate(schlaeftSeit, kultur)));
        else if (!g.IsOnline && g.LastHeartbeat > DateTime.MinValue.AddDays(1))
            zeilen.Add(string.Format(Sprache.T("Zuletzt gesehen {0}"), FormatDate(g.LastHeartbeat, kultur)));
        if (g.IsOnline && g.Zustand is { } z)
        {
            // Percentages are formatted with the precision argument 0 and uptime with 1, so for
            // example 3.5 hours becomes "Läuft seit 3,5 h" in a German culture.
            if (z.Cpu is { } cpu) zeilen.Add(string.Format(Sprache.T("CPU {0} %"), FormatDouble(cpu, kultur, 0)));
            if (z.RamProzent is { } ram) zeilen.Add(string.Format(Sprache.T("Speicher {0} %"), FormatDouble(ram, kultur, 0)));
            if (z.Akku is { } akku) zeilen.Add(string.Format(Sprache.T("Akku {0} %"), FormatDouble(akku, kultur, 0)) + (z.AmNetz == true ? " ⚡" : ""));
            if (z.LaufzeitStunden is { } laufzeit) zeilen.Add(string.Format(Sprache.T("Läuft seit {0} h"), FormatDouble(laufzeit, kultur, 1)));
        }
        // The pattern joins the space only before "%", "год", or an "h" or "u" at the very end, so
        // "Fassung 1.2" keeps its ordinary space.
        return string.Join(" · ", zeilen.Select(t =>
            // A non-breaking space keeps the unit with its number.
            System.Text.RegularExpressions.Regex.Replace(t, @" (%|год|h$|u$)", "\u00A0$1")));
    }

    #endregion
    #region Kontosicherheit

    private Control Kontosicherheitsbereich()
    {
        var inhalt = new StackPanel
        {
            Spacing = 10,
            Children = { new TextBlock { Text = Sprache.T("Konto"), Foreground = Skin.Ink, FontSize = 16, FontWeight = FontWeight.SemiBold } }
        };
        inhalt.Children.Add(Hinweis(Sprache.T("Ein neues Kennwort meldet alle anderen Geräte ab. „Überall abmelden“ beendet jede Anmeldung, auch diese.")));
        // The empty Border is added after the three buttons, so whichever form Kontobereich opens
        // appears below them.
        var offen = new Border();
        var kennwort = Zweitknopf(Sprache.T("Kennwort ändern"), Skin.Ink);
        var ueberall = Zweitknopf(Sprache.T("Überall abmelden"), Skin.Ink);
        // Account deletion uses the same red as the error lines so that it stands out from the
        // other two actions.
        var loeschen = Zweitknopf(Sprache.T("Konto löschen"), new SolidColorBrush(Color.Parse("#EF4444")));
        // Kontobereich builds each sub-form once, so text typed into one survives switching to
        // another. The Border shows one form at a time; a second click on its button closes it.
        var bereich = new Kontobereich { app = this, offen = offen };
        kennwort.Click += bereich.KennwortGeklickt;
        ueberall.Click += bereich.UeberallGeklickt;
        loeschen.Click += bereich.LoeschenGeklickt;
        inhalt.Children.Add(kennwort);
        inhalt.Children.Add(ueberall);
        inhalt.Children.Add(loeschen);
        inhalt.Children.Add(offen);
        return Einstellungskarte(inhalt);
    }

    /// <summary>
    /// Outline button that fills the width, with the given brush used only for its text.
    /// </summary>
    private static Button Zweitknopf(string text, IBrush farbe) => new()
    {
        Content = text,
        FontSize = 16,
        FontWeight = FontWeight.SemiBold,
        Foreground = farbe,
        Background = Skin.Paper,
        BorderBrush = Skin.BorderSoft,
        BorderThickness = new Thickness(1),
        HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
        HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
        Padding = new Thickness(12),
        CornerRadius = new global::Avalonia.CornerRadius(8)
    };

    /// <summary>
    /// Starts hidden and is shown or hidden only through Melde.
    /// </summary>
    private static TextBlock Fehlerzeile() => new()
    {
        Foreground = new SolidColorBrush(Color.Parse("#EF4444")), FontSize = 14, TextWrapping = TextWrapping.Wrap, IsVisible = false
    };

    private static void Melde(TextBlock zeile, string? text)
    {
        zeile.Text = text ?? "";
        // A null or empty text hides the line, so `Melde(zeile, null)` clears an earlier error.
        zeile.IsVisible = !string.IsNullOrEmpty(text);
    }

    private Control Kennwortwechsel()
    {
        var hinweis = Hinweis(Sprache.T("Bisheriges Kennwort (leer, wenn nur Google oder Microsoft)"));
        // The current-password field has no watermark of its own; the hint above explains that it
        // may stay empty for accounts that sign in only through Google or Microsoft.
        var bisher = Feld("", '•'); var neu = Feld(Sprache.T("Neues Kennwort"), '•'); var wieder = Feld(Sprache.T("Neues Kennwort wiederholen"), '•');
        var zeile = Fehlerzeile();
        var fertig = Hinweis("");
        fertig.IsVisible = false;
        var los = Knopf(Sprache.T("Kennwort ändern"));
        los.Click += async (_, _) =>
        {
            Melde(zeile, null);
            // A null field counts as empty, and a mismatch is reported before any network call.
            if ((neu.Text ?? "") != (wieder.Text ?? ""))
            {
                Melde(zeile, Sprache.T("Die beiden neuen Kennwörter sind nicht gleich.")); return;
            }
            // The catalog is copied to a local, so a sign-out during the await cannot switch it to
            // null in the middle of the call.
            var katalog = _katalog;
            if (katalog is null) { Melde(zeile, Sprache.T("nicht angemeldet")); return; }
            // Disabled until `finally`, so a double click cannot send two change requests.
            los.IsEnabled = false;
            try
            {
                var sitzung = await katalog.AendereKennwortAsync(bisher.Text, neu.Text ?? "");
                // The returned session replaces the stored one, saved as the account and the
                // session separated by a newline.
                Ausweisablage?.Schreibe(_konto + "\n" + sitzung);
                // The fields are cleared only on success; after an error the typed text stays for
                // a retry.
                bisher.Text = neu.Text = wieder.Text = "";
                fertig.Text = Sprache.T("Kennwort geändert. Alle anderen Geräte sind abgemeldet.");
                fertig.IsVisible = true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
            {
                // The exception message is passed through Sprache.T, so it is shown translated if
                // a translation with that key exists.
                Melde(zeile, Sprache.T(ex.Message));
            }
            finally { los.IsEnabled = true; }
        };
        var inhalt = new StackPanel { Spacing = 10, Margin = new Thickness(0, 6, 0, 0) };
        inhalt.Children.Add(hinweis);
        inhalt.Children.Add(bisher);
        inhalt.Children.Add(neu);
        inhalt.Children.Add(wieder);
        inhalt.Children.Add(zeile);
        inhalt.Children.Add(los);
        inhalt.Children.Add(fertig);
        return inhalt;
    }
    #endregion
}
