/*
 * Provides the device context menu, the removal confirmation, profile editing, order saving, and
 * the view toolbar with screenshots. Per-device profile changes find or create the device's entry
 * in the Hosts array through Profileintrag. AendereProfilWurzelAsync reads the profile, applies a
 * change to its whole root and writes it back together with the ETag it read. The in-memory
 * _geraete list is updated around each write, and the current tab is shown again through
 * Zeige(_reiter). In preview mode, removal and reordering change only memory.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Diagnostics.CodeAnalysis;
using ElvaVik.Codec.OpenH264;
using ElvaVik.DeviceDirectory.Client;
using QRCoder;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>Fragt nach, ob das Gerät aus dem Konto entfernt werden soll.</summary>
    private void GeraetEntfernenFragen(Geraetezeile g)
    {
        // Outside the preview, removal needs a catalog and a directory id, otherwise nothing
        // opens. In the preview, the dialog opens without them.
        if (!Vorschau && (_katalog is null || g.HostId.Length == 0)) return;
        string meldung = Sprache.T("Gerät {0} aus der Liste entfernen?", g.Name);
        var fehler = new TextBlock { Foreground = Skin.Warning, FontSize = 13, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var nein = Dialogknopf(Sprache.T("Abbrechen"), Skin.Panel, Skin.Ink, Skin.BorderSoft);
        var ja = Dialogknopf(Sprache.T("Ja, entfernen"), Skin.Danger, Skin.OnDanger, null);
        AutomationProperties.SetName(nein, Sprache.T("Abbrechen"));
        AutomationProperties.SetName(ja, Sprache.T("Ja, entfernen"));
        nein.Click += (_, _) => _bearbeitungsfensterZu?.Invoke();
        ja.Click += async (_, _) =>
        {
            // Both buttons are disabled during the request, so the dialog cannot be confirmed or
            // cancelled while it runs.
            ja.IsEnabled = nein.IsEnabled = false;
            fehler.IsVisible = false;
            try
            {
                if (!Vorschau)
                {
                    // The device is unclaimed first and the list reloaded after. If the reload
                    // fails, the error text is shown although the unclaim already went through.
                    await _katalog!.UnclaimAsync(g.HostId);
                    _geraete = await GeraetelisteAsync(_katalog, await _katalog.FetchAsync());
                }
                // In the preview nothing is sent and the dialog just closes.
                _bearbeitungsfensterZu?.Invoke();
                Zeige(_reiter);
            }
            catch (Exception ex)
            {
                fehler.Text = Sprache.T("Nicht entfernt: {0}", ex.Message);
                fehler.IsVisible = true;
                ja.IsEnabled = nein.IsEnabled = true;
            }
        };
        // ja goes into the second column of the grid below, and nein stays in column 0.
        Grid.SetColumn(ja, 1);
        var inhalt = new StackPanel
        {
            Spacing = 12,
            MaxWidth = 440,
            Children =
            {
                new Border { Width = 52, Height = 52, CornerRadius = new CornerRadius(26),
                    Background = Skin.Danger, HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new Viewbox { Width = 26, Height = 26,
                        Child = Symbol.Zeichne(DesktopSymbole.Pfade["Papierkorb"], Skin.OnDanger, 26, 1.8) } },
                new TextBlock { Text = meldung, Foreground = Skin.Action, FontSize = 20, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = Sprache.T("Die Zuordnung zu deinem Konto wird gelöscht. Du musst das Gerät danach mit einem neuen Kopplungscode wieder hinzufügen. Wirklich entfernen?"), Foreground = Skin.Subtle, FontSize = 14, TextWrapping = TextWrapping.Wrap },
                fehler,
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    ColumnSpacing = 10, Margin = new Thickness(0, 6, 0, 0),
                    Children = { nein, ja },
                },
            },
        };
        Bearbeitungsfenster(inhalt, Sprache.T("Entfernen"));
        // Focus starts on the cancel button, so the focused button is the harmless one.
        nein.Focus();
    }

    /// <summary>Das Geräte-Menü – von der Listenzeile und von der Kachel aus
    /// derselbe, am angegebenen Anker.</summary>
    private void GeraeteMenue(Geraetezeile g, Control anker, Action<Geraetezeile>? verbinden)
    {
        var menue = new MenuFlyout();
        // Connect is enabled only for an online device and only when a connect callback was given.
        menue.Items.Add(Symboleintrag(Sprache.T("Verbinden"),
            "M3,4.5 H21 V16 H3 Z M8.5,20 H15.5 M12,16 V20",
            () => verbinden?.Invoke(g), g.Online && verbinden is not null));
        menue.Items.Add(new Separator());
        // The favorite entry needs a directory id and a catalog. It shows as a check box holding
        // the row's current value.
        var favorit = Symboleintrag(Sprache.T("Favorit"), "M12,3.5 L14.6,8.8 L20.4,9.6 L16.2,13.7 L17.2,19.5 L12,16.8 L6.8,19.5 L7.8,13.7 L3.6,9.6 L9.4,8.8 Z",
            () => FavoritUmschalten(g), g.HostId.Length > 0 && _katalog is not null);
        favorit.ToggleType = MenuItemToggleType.CheckBox;
        favorit.IsChecked = g.Favorit;
        menue.Items.Add(favorit);
        // On desktop, groups get their own submenu. Elsewhere the entry opens the edit dialog, and
        // its label shows the current group if there is one.
        if (Desktop)
            menue.Items.Add(DesktopGruppenmenue(g));
        else
            menue.Items.Add(Symboleintrag(g.Gruppe.Length > 0 ? Sprache.T("Gruppe") + ": " + g.Gruppe : Sprache.T("Gruppe"), SymGruppe,
                () => GeraetBearbeiten(g, anker), true));
        menue.Items.Add(Symboleintrag(Sprache.T("Umbenennen …"), SymUmbenennen,
            () => GeraetBearbeiten(g, anker)));
        if (Desktop)
            menue.Items.Add(Symboleintrag(Sprache.T("Details"), DesktopSymbole.Pfade["Hinweis"],
                () => DesktopDetailsZeigen(g)));
        menue.Items.Add(new Separator());
        // Removal is enabled for any device that has a directory id.
        menue.Items.Add(Symboleintrag(Sprache.T("Aus meinem Konto entfernen"), SymEntfernen,
            () => GeraetEntfernenFragen(g), g.HostId.Length > 0, true));
        menue.ShowAt(anker, true);
    }

    private static string SymUmbenennen => DesktopSymbole.Pfade["Stift"];
    private static string SymEntfernen => DesktopSymbole.Pfade["Papierkorb"];
    private static string SymGruppe => DesktopSymbole.Pfade["Gruppe"];

    /// <summary>Trägt dem Profileintrag eines Geräts eine Änderung ein.</summary>
    private Task AendereProfilAsync(string hostId, Action<JsonObject> aendern) =>
        AendereProfilAsync(w => aendern(Profileintrag(w, hostId)));

    /// <summary>Findet den Profileintrag einer Verzeichnis-Kennung oder legt ihn an.</summary>
    private JsonObject Profileintrag(JsonObject wurzel, string hostId)
    {
        // The Hosts key is matched ignoring case, so an existing key with other casing is reused.
        // Without any such key, "Hosts" is used.
        var feld = wurzel.Select(p => p.Key).FirstOrDefault(k =>
            string.Equals(k, "Hosts", StringComparison.OrdinalIgnoreCase)) ?? "Hosts";
        // A missing or non-array value is replaced by a new empty array.
        if (wurzel[feld] is not JsonArray hosts) wurzel[feld] = hosts = [];
        // Entries are matched by DirectoryId, ignoring case.
        var eintrag = hosts.OfType<JsonObject>().FirstOrDefault(h =>
            string.Equals(h["DirectoryId"]?.GetValue<string>(), hostId, StringComparison.OrdinalIgnoreCase));
        if (eintrag is null)
        {
            // A new entry takes its URL and default name from the catalog device with the same
            // HostId, when one is known.
            var verzeichnis = _katalogGeraete?.FirstOrDefault(x => x.HostId == hostId);
            // The new Order is the largest existing one plus one, with non-integer values counting
            // as 0. For example, orders 0, 3 and 1 give 4, and an empty list gives -1 + 1 = 0.
            int reihe = hosts.OfType<JsonObject>().Select(h => (h["Order"] as JsonValue)?.TryGetValue<int>(out var t) == true ? t : 0).DefaultIfEmpty(-1).Max() + 1;
            hosts.Add(eintrag = new JsonObject
            {
                ["Url"] = verzeichnis is null ? "" : verzeichnis.SecureUrls.Count > 0 ? verzeichnis.SecureUrls[0] : verzeichnis.Urls.FirstOrDefault() ?? "",
                ["DirectoryId"] = hostId,
                ["CustomName"] = null,
                ["Order"] = reihe,
                ["IsManual"] = false,
                ["DefaultName"] = verzeichnis?.Name ?? "",
                ["Note"] = "",
                ["Gruppe"] = null,
                ["Favorit"] = false,
            });
        }
        return eintrag;
    }

    /// <summary>Speichert eine neue Gerätereihenfolge aus den sichtbaren Geräten
    /// im Profil; nur die Reihenfolge wird geändert.</summary>
    internal async Task SpeichereReihenfolgeAsync(IReadOnlyList<string> sichtbar)
    {
        // The known order sorts by Reihe, then by name ignoring case. Devices without a directory
        // id are left out.
        var bekannt = (_geraete ?? []).OrderBy(g => g.Reihe).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => g.HostId).Where(id => id.Length > 0).ToList();
        var neu = Uebersicht.NeueReihenfolge(bekannt, sichtbar);
        // platz maps each id to its new index. The ids in neu must be distinct ignoring case,
        // since ToDictionary throws on a duplicate key.
        var platz = neu.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i, StringComparer.OrdinalIgnoreCase);
        // Memory is updated before the save, so the list shows the new order even without a
        // catalog. Devices not in neu keep their Reihe.
        _geraete = _geraete?.Select(g => platz.TryGetValue(g.HostId, out var i) ? g with { Reihe = i } : g).ToArray();
        if (Vorschau || _katalog is null) return;
        await AendereProfilAsync(wurzel =>
        {
            // Only Order is written. platz holds every id from neu, so the lookup cannot miss.
            foreach (var hostId in neu)
                Profileintrag(wurzel, hostId)["Order"] = platz[hostId];
        }).ConfigureAwait(true);
    }

    /// <summary>Das Profil neu schreiben, ohne die übrigen Einträge zu verlieren.</summary>
    private async Task AendereProfilWurzelAsync(Action<JsonObject> aendern)
    {
        try
        {
            HostProfileDocument? datei;
            // A 404 means there is no profile yet, and it is treated like an empty one.
            try { datei = await _katalog!.GetProfileAsync(); }
            catch (ProfileException ex) when (ex.Code == 404) { datei = null; }
            // An absent or empty profile starts as an empty object. A document that is not a JSON
            // object fails.
            var wurzel = datei is null || datei.Document.Length == 0 ? [] : JsonNode.Parse(Encoding.UTF8.GetString(datei.Document))?.AsObject()
                ?? throw new InvalidOperationException(Sprache.T("Die Profil-Datei ist nicht lesbar."));
            var feld = wurzel.Select(p => p.Key).FirstOrDefault(k =>
                string.Equals(k, "Hosts", StringComparison.OrdinalIgnoreCase)) ?? "Hosts";
            // A new profile has no list yet; Profileintrag adds it.
            if (wurzel[feld] is not (null or JsonArray))
                throw new InvalidOperationException(Sprache.T("Die Profil-Datei ist nicht lesbar."));
            // The change runs on the whole root, so other keys in the profile are kept when it is
            // written back.
            aendern(wurzel);
            // The ETag from the read goes along with the upload, or null when no profile existed.
            await _katalog.PutProfileAsync(JsonSerializer.SerializeToUtf8Bytes(wurzel), datei?.ETag);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is ProfileException or HttpRequestException or InvalidOperationException or JsonException)
        {
            // The error is logged and rethrown, so callers still see the failure and show it.
            Trace.TraceError("Profil: {0}", ex.Message);
            throw;
        }
    }

    /// <summary>Fügt die Ansichtsknöpfe der Leiste hinzu.</summary>
    private void FuegeAnsichtHinzu(Panel raster, Action<string> melde)
    {
        // On other platforms than desktop, no view buttons are added.
        if (!Desktop) return;
        var ansicht = Leistenknopf(DesktopSymbole.Pfade["Anpassen"], Sprache.T("Ansicht"));
        ansicht.Name = "DarstellungMenue";
        // The view menu: full screen, zoom reset and screenshot.
        ansicht.Click += (_, _) => AnsichtMenueZeigen(ansicht, melde);
        raster.Children.Add(ansicht);
        var voll = Leistenknopf(DesktopSymbole.Pfade["Vollbild"], Sprache.T("Vollbild"));
        voll.Name = "FullscreenButton";
        voll.Click += (_, _) => VollbildWechseln(voll);
        raster.Children.Add(voll);
        var bild = Leistenknopf(DesktopSymbole.Pfade["Foto"], DesktopText("T.Ansicht.Foto"));
        bild.Name = "FotoButton";
        ToolTip.SetTip(bild, Sprache.T(""));
        bild.Click += (_, _) => SpeichereBildschirmfoto(melde);
        raster.Children.Add(bild);
    }

    private void SpeichereBildschirmfoto(Action<string> melde)
    {
        // Without a bitmap in the image there is nothing to save and no message is shown.
        if (_bild.Source is not Bitmap bitmap) return;
        try
        {
            // Der Bilderordner, sonst das Benutzerverzeichnis.
            string? ordner = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (string.IsNullOrEmpty(ordner) || !Directory.Exists(ordner))
                ordner = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Characters that are invalid in file names are removed from the device name, so "a/b"
            // becomes "ab". Without a name, the file starts with "elvavik".
            var geraet = _aktuellesGeraet?.Name is { Length: > 0 } n ? string.Concat(n.Split(Path.GetInvalidFileNameChars())) : "elvavik";
            // The time uses local time with dots instead of colons, since colons are not allowed
            // in Windows file names.
            string pfad = Path.Combine(ordner, $"{geraet} {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
            bitmap.Save(pfad, PngBitmapEncoderOptions.Default);
            melde(Sprache.T("Bildschirmfoto gespeichert: {0}", pfad));
            // Only on desktop is the folder opened, and the launch result is not awaited.
            if (Desktop && TopLevel.GetTopLevel(_bild)?.Launcher is { } l)
                _ = l.LaunchUriAsync(new Uri(ordner));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            melde(Sprache.T("Bildschirmfoto nicht gespeichert: {0}", ex.Message));
        }
    }

    /// <summary>Maße des radförmigen Sprungknopfs, mit dem Textfaktor
    /// mitwachsend.</summary>
    private static double RadMass => Math.Clamp(Barrierefreiheit.Textfaktor, 1.0, 1.6);
    /// <summary>
    /// The text factor is clamped to 1.0 through 1.6. At 1.0 the distance is 84, and at 1.6 it is
    /// 84·1.6 + 0.6·28 = 134.4 + 16.8 = 151.2, so the distance grows faster than the factor.
    /// </summary>
    private static double RadAbstand => 84 * RadMass + (RadMass - 1) * 28;
    /// <summary>
    /// The height scales linearly with the clamped factor: 126 at 1.0 and 201.6 at 1.6.
    /// </summary>
    private static double RadHoehe => 126 * RadMass;
}
