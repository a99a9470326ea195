/*
 * Sends a picked file to the remote side, sends keystrokes and typed text together with held
 * modifier keys, keeps a session history, and adopts the remote pointer shape. The file is
 * obtained through the host-set FotoAuswahl delegate and streamed by s.Dateien.SendeAsync on a
 * worker thread. The outcome is reported through BeendeUebertragung or MeldeDateifehler. The
 * history is cached in memory and saved as JSON; VerlaufBeginnen must run before VerlaufBeenden
 * can record an entry. The pointer text is parsed by LiesZeigerform, applied by
 * UebernimmZeigerform, and then used by PlatziereZeiger.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using ElvaVik.Probe.Kern;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using QRCoder;
namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>Öffnet im Träger die Dateiauswahl und liefert Name, Inhalt-Strom
    /// und Größe.</summary>
    public static Func<Task<(string Name, Stream Inhalt, long Groesse)?>>? FotoAuswahl { get; set; }

    /// <summary>
    /// Sendet eine Datei an die Gegenseite (Auswahl im Träger; Fortschritt als Leiste in der
    /// Fortschrittsanzeige, Abbrechen dort). Liegt eine abgebrochene Übertragung derselben Datei
    /// vor, setzt sie der Empfänger von dort fort.
    /// </summary>
    private async Task FotoSendenAsync(
        Func<Task<(string Name, Stream Inhalt, long Groesse)?>> auswahl, Fernsitzung s, Action<string> melde)
    {
        (string Name, Stream Inhalt, long Groesse) datei;
        // lauf stays null until the transfer begins, so errors before that point report without a
        // transfer and finally skips disposal.
        CancellationTokenSource? lauf = null;
        IProgress<double> fortschritt;
        try
        {
            // A cancellation here or in the picker is reported as an ended session; any other
            // exception means the picker is unavailable.
            PruefeDateisitzung(s);
            var auswahlErgebnis = await auswahl();
            // A null result means nothing was chosen, so the method returns silently and there is
            // no stream to close.
            if (auswahlErgebnis == null) return;
            datei = auswahlErgebnis.Value;
        }
        catch (OperationCanceledException)
        {
            MeldeDateifehler(s, null, Sprache.T("Die Sitzung oder Übertragung wurde beendet. Bitte die Datei erneut auswählen."), melde);
            return;
        }
        catch (Exception ex) { melde(Sprache.T("Fotoauswahl nicht verfügbar: ") + ex.Message); return; }

        // The try statement is the body of await using, so the chosen stream is disposed on
        // success, failure and cancellation, after finally has disposed lauf.
        await using (datei.Inhalt)
            try
            {
                // The session is checked again because the picker was awaited in between.
                PruefeDateisitzung(s);
                lauf = BeginneUebertragung(Sprache.T("Sende {0} ({1}) …", datei.Name, Groesse(datei.Groesse)), s);
                fortschritt = Fortschritt(Sprache.T("Sende {0}", datei.Name), datei.Groesse, lauf);
                // Task.Run keeps the send off the UI thread, and lauf.Token lets the cancel
                // control in the progress display stop it.
                var (ok, ausgang) = await Task.Run(() => s.Dateien.SendeAsync(datei.Name, datei.Inhalt, datei.Groesse, fortschritt, lauf.Token));
                // A nonzero Fortgesetzt means the receiver resumed from that byte count, which is
                // added to the message in Groesse's format.
                var fort = s.Dateien.Fortgesetzt > 0 ? Sprache.T(" (fortgesetzt ab {0})", Groesse(s.Dateien.Fortgesetzt)) : "";
                // The untranslated "Abgebrochen." is compared before translating. A cancel shows
                // only that text, while other failures get the hint that sending again resumes.
                BeendeUebertragung(ok
                    ? "✓ " + Sprache.T("Gesendet: {0}", datei.Name) + fort + (ausgang.Length > 0 ? $" — {ausgang}" : "")
                    : Sprache.T("Nicht gesendet: {0}", ausgang == "Abgebrochen." ? Sprache.T("Abgebrochen.") : ausgang) + (ausgang == "Abgebrochen." ? "" : Sprache.T(" — erneut senden setzt fort")), melde, lauf);
            }
            catch (OperationCanceledException)
            {
                MeldeDateifehler(s, lauf, Sprache.T("Die Sitzung oder Übertragung wurde beendet. Bitte die Datei erneut auswählen."), melde);
            }
            catch (Exception ex) { MeldeDateifehler(s, lauf, Sprache.T("Senden fehlgeschlagen: ") + ex.Message, melde); }
            finally { lauf?.Dispose(); }
    }

    /// <summary>
    /// Yields the key codes of every modifier whose state is anything other than Aus, so one-shot
    /// and permanent holds both count.
    /// </summary>
    private int[] AktiveHaltetasten() => _haltetasten
        .Where(p => p.Value != Haltezustand.Aus).Select(p => p.Key).ToArray();

    /// <summary>Löst vollzogene Einmalige los; Dauer-Halten bleibt bis Lösen oder Schluss.</summary>
    private void LoeseEinmalHaltetasten()
    {
        // Only Einmal entries drop to Aus, and the keys are iterated as a copied list while values
        // are written back.
        foreach (var k in _haltetasten.Keys.ToList())
            if (_haltetasten[k] == Haltezustand.Einmal) _haltetasten[k] = Haltezustand.Aus;
        ZeichneHaltetasten();
    }

    /// <summary>Sendet einen Tastendruck mit gewählten Haltetasten voran und löst Einmaliges.</summary>
    private void SendeTasteMitHaltetasten(int vk)
    {
        if (_sitzung == null) return;
        var sitzung = _sitzung;
        // Sends one combination whose list is all active modifiers followed by vk.
        Kombination(sitzung, [.. AktiveHaltetasten(), vk]);
        LoeseEinmalHaltetasten();
    }

    /// <summary>Tippt Text über die Gegenseite bei gewählten Haltetasten: Buchstaben, Ziffern und
    /// Leerzeichen als Kombination mit den Haltetasten, alle übrigen Zeichen ohne sie. Ohne
    /// Haltetasten oder Sitzung geschieht nichts (false).</summary>
    private bool TippeMitHaltetasten(string text)
    {
        var aktive = AktiveHaltetasten();
        // Without active modifiers or a session, nothing is sent and false is returned.
        if (aktive.Length == 0 || _sitzung is not { } sitzung) return false;
        foreach (var zeichen in text)
        {
            // The uppercase character code serves directly as the key code, so 'a' is sent as 65.
            var c = char.ToUpperInvariant(zeichen);
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9')
                Kombination(sitzung, [.. aktive, c]);
            else if (zeichen == ' ')
                Kombination(sitzung, [.. aktive, 0x20]);
            else sitzung.Tippe(zeichen.ToString());
        }
        // One-shot modifiers are released only after the whole text, so they apply to every
        // character in it.
        LoeseEinmalHaltetasten();
        return true;
    }

    private void SondertastenAnschliessen(TextBox feld)
    {
        // The special-keys row shows while the field has the focus, just above the on-screen
        // keyboard.
        var leiste = new Sondertastenleiste { app = this, feld = feld };
        feld.GotFocus += leiste.FokusErhalten;
        feld.LostFocus += leiste.FokusVerloren;
        feld.AttachedToVisualTree += leiste.Angehaengt;
        feld.DetachedFromVisualTree += leiste.Abgehaengt;
        // The focused field becomes the keyboard target and Hosts.Wrapped is switched on.
        feld.GotFocus += (_, _) => { _tastatur = feld; Hosts.Wrapped = true; };
        // The state is cleared only if this field is still the recorded target, so another field's
        // later claim is not undone.
        feld.LostFocus += (_, _) => { if (_tastatur == feld) { _tastatur = null; Hosts.Wrapped = false; } };
        // Sondertasten is added at the top level as a tunnelling handler that also receives
        // handled events, so it sees keys before the field does.
        feld.AttachedToVisualTree += (_, _) => TopLevel.GetTopLevel(feld)?.AddHandler(
            InputElement.KeyDownEvent, Sondertasten, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /* ---------------- Verlauf ---------------- */

    private List<Sitzungseintrag> Verlauf()
    {
        // The history is read from disk once and then served from memory. A session tab uses its
        // owner's list, so every tab records into the one the overview shows.
        if (_desktopBesitzer is { } besitzer) return besitzer.Verlauf();
        // After the first load, the cached list is returned; all later changes go to this same
        // instance.
        if (_verlauf != null) return _verlauf;
        try
        {
            var pfad = Einstellungsdatei("elvavik-verlauf.json");
            // A missing file or a JSON null both give an empty list.
            _verlauf = File.Exists(pfad)
                ? JsonSerializer.Deserialize<List<Sitzungseintrag>>(File.ReadAllText(pfad)) ?? []
                : [];
        }
        catch (Exception e)
        {
            // A read or parse error is logged and the history starts empty; the file is rewritten
            // at the next VerlaufBeenden.
            Protokoll?.Invoke($"Verlauf nicht lesbar: {e.Message}");
            _verlauf = [];
        }
        return _verlauf;
    }

    /// <summary>
    /// Stores the device row and UTC start; a second call before VerlaufBeenden overwrites the
    /// earlier start.
    /// </summary>
    private void VerlaufBeginnen(Geraetezeile g) => _laufendeSitzung = (g, DateTime.UtcNow);

    private void VerlaufBeenden()
    {
        // Clearing the field means a repeated call records nothing.
        if (_laufendeSitzung is not { } laufend) return;
        var (ziel, beginnUtc) = laufend;
        _laufendeSitzung = null;
        var verlauf = Verlauf();
        // New entries go first. The duration is rounded to a tenth of a minute, so 95 seconds
        // gives 1.6.
        verlauf.Insert(0, new Sitzungseintrag(ziel.HostId, ziel.Name, ziel.Kennung, beginnUtc,
            Math.Round((DateTime.UtcNow - beginnUtc).TotalMinutes, 1)));
        // Entries beyond VerlaufHoechstens are cut from the end, which holds the oldest.
        if (verlauf.Count > VerlaufHoechstens)
            verlauf.RemoveRange(VerlaufHoechstens, verlauf.Count - VerlaufHoechstens);
        try
        {
            // The whole list is written each time; only IOException is caught here.
            File.WriteAllText(Einstellungsdatei("elvavik-verlauf.json"), JsonSerializer.Serialize(verlauf));
        }
        catch (IOException e) { Protokoll?.Invoke($"Verlauf nicht gespeichert: {e.Message}"); }
        // The overview's History page, when shown, is drawn again with the entry.
        if (_desktopBesitzer is { _reiter: 2 } besitzer) besitzer.Zeige(2);
    }

    private Control Verlaufseite()
    {
        var eintraege = Verlauf();
        var seite = new StackPanel { Spacing = 12 };
        seite.Children.Add(Titel(Sprache.T("Verlauf")));
        if (eintraege.Count == 0)
        {
            seite.Children.Add(Karte(new TextBlock
            {
                Text = Sprache.T("Noch keine Sitzungen von diesem Handy. Jede Verbindung erscheint hier mit Zeit und Dauer."),
                Foreground = Skin.Subtle,
                FontSize = 14.5,
                TextWrapping = TextWrapping.Wrap,
            }));
            return seite;
        }

        // Entries are newest first, so consecutive entries from the same day share one heading
        // tracked by letzterTag.
        string? letzterTag = null;
        foreach (var e in eintraege)
        {
            var beginn = e.BeginnUtc.ToLocalTime();
            var heute = DateTime.Today;
            // Today and yesterday get words; other days get weekday and date in Sprache.Kultur.
            var tag = beginn.Date == heute ? Sprache.T("Heute")
                : beginn.Date == heute.AddDays(-1) ? Sprache.T("Gestern")
                : beginn.ToString("dddd, d. MMMM", Sprache.Kultur);
            if (tag != letzterTag)
            {
                letzterTag = tag;
                seite.Children.Add(new TextBlock
                {
                    Text = tag,
                    Foreground = Skin.Muted,
                    FontSize = 13.5,
                    FontWeight = FontWeight.SemiBold,
                    Margin = new Thickness(2, 6, 0, 0),
                });
            }

            // The current device list supplies the online state and present name; the stored name
            // is used when no device matches.
            var geraet = _geraete?.FirstOrDefault(g => g.HostId == e.HostId);
            // 0.5 gives "< 1 min", 42.3 gives "42 min", and 95 gives 95/60 = 1.58, shown as "1.6
            // h".
            var dauer = e.Minuten < 1 ? "< 1 min" : e.Minuten < 60 ? $"{e.Minuten:0} min" : $"{e.Minuten / 60:0.#} h";
            var punkt = new Border
            {
                Width = 9,
                Height = 9,
                CornerRadius = new CornerRadius(5),
                VerticalAlignment = VerticalAlignment.Center,
                Background = geraet != null && geraet.Online ? Skin.Success : Skin.BorderSoft,
                Margin = new Thickness(0, 0, 12, 0),
            };
            var angaben = new StackPanel { Spacing = 2 };
            angaben.Children.Add(new TextBlock
            {
                Text = geraet?.Name ?? e.Name,
                Foreground = Skin.Ink,
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Spaces are stripped from the stored id before Uebersicht.Gruppiert regroups it.
            angaben.Children.Add(Verlaufsangaben(beginn.ToString("HH:mm"), dauer, Uebersicht.Gruppiert(e.Kennung.Replace(" ", ""))));
            var zeile = new DockPanel();
            zeile.Children.Add(punkt);
            zeile.Children.Add(angaben);
            // The dot docks left, and the details panel, as the last child, fills the rest.
            DockPanel.SetDock(punkt, Dock.Left);

            var karte = Karte(zeile);
            karte.Padding = new Thickness(14, 10);
            if (geraet != null && geraet.Online)
            {
                // The device is captured per card so each button connects to its own row.
                var ziel = geraet;
                var verbinden = Knopf(Sprache.T("Verbinden"));
                verbinden.HorizontalAlignment = HorizontalAlignment.Right;
                verbinden.Padding = new Thickness(14, 8);
                verbinden.Margin = new Thickness(10, 0, 0, 0);
                // The button stays hidden until its card is tapped. It is inserted at index 1 so
                // the details panel stays the last, filling child.
                verbinden.IsVisible = false;
                verbinden.Click += (_, ereignis) => { ereignis.Handled = true; Verbinde(ziel); };
                DockPanel.SetDock(verbinden, Dock.Right);
                zeile.Children.Insert(1, verbinden);
                karte.Tapped += (_, _) =>
                {
                    // Every card on the page is reset and this one alone is highlighted with its
                    // button shown; headings are not Borders and are skipped.
                    foreach (var andere in seite.Children.OfType<Border>())
                    {
                        andere.BorderBrush = Skin.BorderSoft;
                        if (andere.Child is DockPanel inhalt)
                            foreach (var knopf in inhalt.Children.OfType<Button>())
                                knopf.IsVisible = false;
                    }
                    karte.BorderBrush = Skin.Action;
                    verbinden.IsVisible = true;
                };
            }
            seite.Children.Add(karte);
        }
        return seite;
    }

    private static Control Verlaufsangaben(string zeit, string dauer, string kennung)
    {
        // The star column gives the time the free width; duration and id take their natural width
        // on the right.
        var raster = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 14 };
        foreach (var (text, spalte) in new[] { (zeit, 0), (dauer, 1), (kennung, 2) })
        {
            var erste = spalte == 0;
            var angabe = new TextBlock
            {
                Text = text,
                HorizontalAlignment = erste ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                Foreground = erste ? Skin.Muted : Skin.Subtle,
                FontSize = erste ? 13.5 : 13,
                FontWeight = erste ? FontWeight.SemiBold : FontWeight.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // The tooltip keeps the full text reachable when it is trimmed with an ellipsis.
            ToolTip.SetTip(angabe, text);
            Grid.SetColumn(angabe, spalte);
            raster.Children.Add(angabe);
        }
        return raster;
    }

    /// <summary>Übernimmt die von der Gegenseite gemeldete Zeigerform; eine leere Form schaltet
    /// auf den eigenen Zeiger zurück.</summary>
    private void UebernimmZeigerform(string? text)
    {
        var form = LiesZeigerform(text);
        // Invalid text leaves the current pointer as it is.
        if (form == null) return;
        if (form.Png.Length == 0) { _zeigerformAktiv = false; ZeichneZeiger?.Invoke(); return; }
        try
        {
            using var strom = new MemoryStream(form.Png);
            var bild = new Bitmap(strom);
            // Scales to 96 dpi and then to 80 percent; a 32-pixel shape at 192 dpi becomes 32 ×
            // 0.5 × 0.8 = 12.8.
            var skala = 96.0 / form.Dpi * 0.8;
            // The shape it replaces is released, so the session does not gather old bitmaps.
            var alt = _zeigerform.Source as IDisposable;
            _zeigerform.Source = bild;
            alt?.Dispose();
            _zeigerform.Width = form.Breite * skala;
            _zeigerform.Height = form.Hoehe * skala;
            // The hot spot is scaled like the image so it stays on the same pixel.
            _zeigerformHot = new Point(form.HotX * skala, form.HotY * skala);
            _zeigerformAktiv = true;
        }
        catch (Exception e) { Protokoll?.Invoke($"Zeigerform nicht lesbar: {e.Message}"); _zeigerformAktiv = false; }
        ZeichneZeiger?.Invoke();
    }

    private void PlatziereZeiger(double links, double oben)
    {
        // The shape is shifted by its hot spot so that point lands on (links, oben); only one of
        // the two pointers is visible.
        if (_zeigerformAktiv && _zeigerform.Source != null)
        {
            Canvas.SetLeft(_zeigerform, links - _zeigerformHot.X);
            Canvas.SetTop(_zeigerform, oben - _zeigerformHot.Y);
            _zeigerform.IsVisible = true;
            _zeiger.IsVisible = false;
            return;
        }
        Canvas.SetLeft(_zeiger, links);
        Canvas.SetTop(_zeiger, oben);
        _zeiger.IsVisible = true;
        _zeigerform.IsVisible = false;
    }

    private void VerbergeZeiger()
    {
        _zeiger.IsVisible = false;
        _zeigerform.IsVisible = false;
    }

    /// <summary>Liest eine Zeigerform "Breite;Höhe;HotX;HotY;Dpi;PNG als Base64" — null bei
    /// ungültigem Text.</summary>
    private static Zeigerformdaten? LiesZeigerform(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var teile = text.Split(';');
        if (teile.Length != 6
            || !int.TryParse(teile[0], out var breite) || !int.TryParse(teile[1], out var hoehe)
            || !int.TryParse(teile[2], out var hotX) || !int.TryParse(teile[3], out var hotY)
            || !int.TryParse(teile[4], out var dpi)
            || breite < 0 || hoehe < 0 || breite > ZeigerformHoechstens || hoehe > ZeigerformHoechstens)
            return null;
        // A dpi outside 48–960 is replaced by 96 rather than rejecting the text.
        if (dpi is < 48 or > 960) dpi = 96;
        // A width of 0 means removal whatever the other fields hold, and yields an empty Png.
        if (breite == 0) return new Zeigerformdaten(0, 0, 0, 0, dpi, []); // Wegnahme der Zeigerform
        // The hot spot must lie inside the image, e.g. 0–31 for a width of 32.
        if (hoehe == 0 || hotX < 0 || hotY < 0 || hotX >= breite || hotY >= hoehe) return null;
        // Invalid Base64 makes the whole shape invalid.
        try { return new Zeigerformdaten(breite, hoehe, hotX, hotY, dpi, Convert.FromBase64String(teile[5])); }
        catch (FormatException) { return null; }
    }

    public static Func<string>? Entsperrart { get; set; }

    private void ZeigeSperrfehler()
    {
        // Without the error label there is nothing to show.
        if (_sperrfehler == null) return;
        _sperrfehler.Text = Sprache.T("Nicht entsperrt. Bitte erneut versuchen oder den Gerätecode verwenden.");
        _sperrfehler.IsVisible = true;
    }
}
