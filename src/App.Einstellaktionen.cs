/*
 * Handles settings-side actions: writing host update answers into their rows, building the
 * start-setting switch rows, switching the language, saving a device's name, group and favorite to
 * the profile, and the view menu. Profile changes go through AendereProfilAsync, after which the
 * host list is fetched from the catalog, the device list is rebuilt and the current tab is shown
 * again with Zeige(_reiter). Some async paths capture _katalog first and compare it with the field
 * afterwards, so results that arrive after the catalog changed are dropped. The async handlers
 * catch their own exceptions and show the message in the dialog or in the output view.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    // --- Hostupdate ---

    // Die Zeile wird nur gesetzt, solange der Abruf läuft und der Katalog noch derselbe ist.
    private void HostupdateZeileSetzen(CancellationToken ct, DirectoryCatalog katalog, IReadOnlyDictionary<string, Hostupdatezeile> zeilen, DirectoryHost host, string text)
    {
        // Both checks drop late results: a cancelled fetch, or a catalog swapped since the fetch
        // began, must not write into rows built for the old one.
        if (!ct.IsCancellationRequested && ReferenceEquals(katalog, _katalog))
        {
            // The row must already exist for host.HostId, because the indexer throws
            // KeyNotFoundException for a missing key. It receives the shortened text from
            // HostupdateKurztext and the full text.
            zeilen[host.HostId].Setze(HostupdateKurztext(text), text);
        }
    }

    private static void HostupdateAntwortLesen(TaskCompletionSource<string> antwort, string art, string roh)
    {
        // Other message kinds are ignored, which leaves the completion source pending for a later
        // message.
        if (art != "update-ergebnis")
        {
            return;
        }
        try
        {
            using var dokument = JsonDocument.Parse(roh);
            // TrySetResult lets only the first answer complete the task, and later answers are
            // dropped without an exception. A JSON null "text" yields the "without details" text.
            antwort.TrySetResult(dokument.RootElement.GetProperty("text").GetString() ?? DesktopText("T.Hostupdate.OhneAngabe"));
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // Parse throws JsonException on bad JSON. GetProperty throws KeyNotFoundException when
            // "text" is missing, and GetString throws InvalidOperationException when it is not a
            // string. All three cases end in the "not understood" text.
            antwort.TrySetResult(DesktopText("T.Hostupdate.Unverstaendlich"));
        }
    }

    private static Hostupdatezeile Standzeile(Dictionary<string, Hostupdatezeile> standzeilen, string hostId)
    {
        // The first call for a host id stores a new empty row, so later calls return that same
        // instance.
        if (!standzeilen.TryGetValue(hostId, out var zeile))
        {
            return standzeilen[hostId] = new Hostupdatezeile();
        }
        return zeile;
    }

    /// <summary>
    /// Unlike Standzeile, this never creates a row and returns null for an unknown id.
    /// </summary>
    private static Hostupdatezeile? VorhandeneStandzeile(Dictionary<string, Hostupdatezeile> standzeilen, string id) =>
        standzeilen.GetValueOrDefault(id);

    // --- Starteinstellungen ---

    private static void StarteinstellungVersuchen(TextBlock meldung, Action aktion)
    {
        try
        {
            // An earlier error message is cleared and hidden only when the action succeeds.
            aktion();
            meldung.Text = "";
            meldung.IsVisible = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only the exception type name is logged, not its message. Exception types outside the
            // filter are not caught here and propagate to the caller.
            Protokoll?.Invoke("Starteinstellungen: " + e.GetType().Name);
            meldung.Text = Sprache.T("Die Starteinstellungen konnten nicht gelesen oder gespeichert werden. Bitte erneut versuchen.");
            meldung.IsVisible = true;
        }
    }

    private static Control StarteinstellungZeile(TextBlock meldung, string titel, string info, Func<bool> lies, Action<bool> setze)
    {
        // The switch starts at the stored value read through lies.
        var schalter = Schalter(lies());
        AutomationProperties.SetName(schalter, titel);
        // aendert guards against re-entry, because writing IsChecked below raises IsCheckedChanged
        // again and would otherwise call setze a second time. For example, the user turns the
        // switch on, setze fails and lies returns false; resetting IsChecked to false fires the
        // handler, which returns at once.
        var aendert = false;
        schalter.IsCheckedChanged += (_, _) =>
        {
            if (aendert)
            {
                return;
            }
            aendert = true;
            try
            {
                // A null IsChecked counts as off.
                StarteinstellungVersuchen(meldung, () => setze(schalter.IsChecked.GetValueOrDefault()));
                // Nach dem Speichern zeigt der Schalter, was wirklich gilt.
                schalter.IsChecked = lies();
            }
            finally
            {
                // The guard is reset in finally so it is cleared even when lies throws.
                aendert = false;
            }
        };

        // The texts take the remaining width in the star column, while the switch keeps its own
        // width in the Auto column.
        var zeile = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16,
            MinHeight = DesktopVerbindenRand,
        };
        var texte = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        texte.Children.Add(new TextBlock { Text = titel, Foreground = Skin.Ink, FontSize = 16, TextWrapping = TextWrapping.Wrap });
        texte.Children.Add(new TextBlock { Text = info, Foreground = Skin.Subtle, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        zeile.Children.Add(texte);
        Grid.SetColumn(schalter, 1);
        schalter.VerticalAlignment = VerticalAlignment.Center;
        zeile.Children.Add(schalter);
        return zeile;
    }

    /// <summary>
    /// Each of these two rows binds the shared row builder to one property of the start settings,
    /// reading through its getter and writing through its setter.
    /// </summary>
    private static Control BeimAnmeldenStartenZeile(IDesktopStartEinstellungen start, TextBlock meldung, string titel, string info) =>
        StarteinstellungZeile(meldung, titel, info, () => start.BeimAnmeldenStarten, an => start.BeimAnmeldenStarten = an);

    private static Control ImHintergrundWeiterlaufenZeile(IDesktopStartEinstellungen start, TextBlock meldung, string titel, string info) =>
        StarteinstellungZeile(meldung, titel, info, () => start.ImHintergrundWeiterlaufen, an => start.ImHintergrundWeiterlaufen = an);

    // --- Sprache ---

    private void SpracheWahlGeaendert(RadioButton wahl, string kuerzel)
    {
        // A RadioButton also raises its change when it becomes unchecked, so only the newly
        // checked button gets past this check. Picking the language already active does nothing.
        if (!wahl.IsChecked.GetValueOrDefault() || SpracheGewaehlt == kuerzel)
        {
            return;
        }
        // SpracheGewaehlt is updated first, so a repeated event for the same code stops at the
        // check above.
        SpracheGewaehlt = kuerzel;
        Sprache.Neu(kuerzel);
        Zeige(3);
    }

    // --- Geräte bearbeiten ---

    private void BearbeitungSchliessen()
    {
        // The edit window is closed only if a close callback is set, but the current tab is shown
        // either way.
        _bearbeitungsfensterZu?.Invoke();
        Zeige(_reiter);
    }

    private async void GeraetSpeichern(Geraetezeile g, Button speichern, TextBlock fehler, TextBox name, string[] gruppen, ComboBox gruppe, ToggleButton favorit)
    {
        // The button stays disabled while saving, so a second click cannot start a parallel save.
        // It is re-enabled only on failure, because success closes the dialog.
        speichern.IsEnabled = false;
        fehler.IsVisible = false;
        var neuerName = (name.Text ?? "").Trim();
        // Clamp maps a missing selection (-1) to the first group, so with SelectedIndex -1 and
        // three groups index 0 is used. gruppen must not be empty, since Clamp throws when its
        // maximum of -1 lies below the minimum.
        var neueGruppe = gruppen[Math.Clamp(gruppe.SelectedIndex, 0, gruppen.Length - 1)];
        var neuFavorit = favorit.IsChecked.GetValueOrDefault();
        try
        {
            await AendereProfilAsync(g.HostId, eintrag =>
            {
                // An empty name or group is stored as null instead of an empty string.
                eintrag["CustomName"] = neuerName.Length > 0 ? neuerName : null;
                eintrag["Gruppe"] = neueGruppe.Length > 0 ? neueGruppe : null;
                eintrag["Favorit"] = neuFavorit;
            });
            // After the profile write, the host list is fetched again and the device list rebuilt,
            // so the list shows the stored values before the dialog closes.
            var hosts = await _katalog.FetchAsync(default);
            _geraete = await GeraetelisteAsync(_katalog, hosts);
            BearbeitungSchliessen();
        }
        catch (Exception e)
        {
            // Any failure, including one during the reload, keeps the dialog open with the message
            // and lets the user retry.
            fehler.Text = Sprache.T("Nicht gespeichert: {0}", e.Message);
            fehler.IsVisible = true;
            speichern.IsEnabled = true;
        }
    }

    private async void FavoritUmschalten(Geraetezeile g)
    {
        try
        {
            // The new value negates the row's Favorit, which is the state when the row was built,
            // not a fresh profile read.
            await AendereProfilAsync(g.HostId, eintrag => eintrag["Favorit"] = !g.Favorit);
            var katalog = _katalog;
            var hosts = await _katalog.FetchAsync(default);
            _geraete = await GeraetelisteAsync(katalog, hosts);
            Zeige(_reiter);
        }
        catch (Exception e)
        {
            // Failures go to the output view, because this action has no dialog of its own.
            ZeigeAusgabe(_rahmen, Sprache.T("Favorit"), Sprache.T("Nicht gespeichert: {0}", e.Message), null);
        }
    }

    private void DesktopDetailsZeigen(Geraetezeile g)
    {
        // The selection and the details flag are set before Zeige(0), so the view shown next can
        // use them.
        _desktopAuswahl = g.Kennung;
        _desktopDetailsAn = true;
        Zeige(0);
    }

    private async void GruppeSetzen(MenuItem menue, Geraetezeile g, string name)
    {
        // The menu item is disabled during the change so it cannot start the change twice. The
        // outer finally re-enables it on every path, including the early return.
        menue.IsEnabled = false;
        try
        {
            try
            {
                var katalog = _katalog;
                if (Vorschau && katalog == null)
                {
                    // In der Vorschau gibt es keinen Katalog; die Liste wird nur im Speicher geändert.
                    _geraete = (_geraete ?? Uebersicht.Beispiel)
                        .Select(x => x.Kennung == g.Kennung ? x with { Gruppe = name } : x)
                        .ToArray();
                }
                else
                {
                    // An empty name clears the group by writing null.
                    await AendereProfilAsync(g.HostId, h => h["Gruppe"] = name.Length == 0 ? null : name);
                    // If the catalog was replaced while saving, the old catalog's list is not
                    // loaded into _geraete and the view is not redrawn.
                    if (!ReferenceEquals(katalog, _katalog) || katalog == null)
                    {
                        return;
                    }
                    var hosts = await katalog.FetchAsync(default);
                    _geraete = await GeraetelisteAsync(katalog, hosts);
                }
                Zeige(_reiter);
            }
            catch (Exception e)
            {
                ZeigeAusgabe(_rahmen, Sprache.T("Gruppe"), Sprache.T("Nicht gespeichert: {0}", e.Message), null);
            }
        }
        finally
        {
            menue.IsEnabled = true;
        }
    }

    // --- Ansicht ---

    private void AnsichtMenueZeigen(Button ansicht, Action<string> melde)
    {
        // The full-screen entry needs a Window and is left out for other top levels.
        var fenster = TopLevel.GetTopLevel(ansicht) as Window;
        var vollbild = fenster != null && fenster.WindowState == WindowState.FullScreen;
        var menue = new MenuFlyout();
        if (fenster != null)
        {
            // vollbild is captured when the menu opens, and both the entry label and the toggle
            // use that snapshot.
            menue.Items.Add(Eintrag(
                vollbild ? Sprache.T("Vollbild beenden") : Sprache.T("Vollbild"),
                () => VollbildUmschalten(fenster, vollbild),
                true));
        }
        menue.Items.Add(Eintrag(Sprache.T("Zoom zurücksetzen"), () => ZoomZuruecksetzen?.Invoke(), true));
        // The screenshot entry is enabled only while the image holds a Bitmap, the same condition
        // SpeichereBildschirmfoto checks.
        menue.Items.Add(Eintrag(Sprache.T(""), () => SpeichereBildschirmfoto(melde), _bild.Source is Bitmap));
        menue.ShowAt(ansicht);
    }

    private static void VollbildWechseln(Button voll)
    {
        if (TopLevel.GetTopLevel(voll) is Window fenster)
        {
            // Any state other than full screen, including maximized, switches to full screen.
            // Leaving full screen always returns to Normal.
            fenster.WindowState = fenster.WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
        }
    }
}
