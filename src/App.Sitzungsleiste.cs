/*
 * Builds the session toolbar and runs file transfers that share a single progress bar.
 * Werkzeugleiste creates the buttons, connects each to a menu builder on Werkzeugmenues and keeps
 * the controls that later code updates. WerkzeugeAnschliessen subscribes to a new session's events
 * and posts every UI change to the dispatcher, ignoring data from a session that is no longer
 * current. A transfer begins with BeginneUebertragung, which cancels the previous one and stores a
 * new source in _uebertragungsabbruch. Fortschritt and BeendeUebertragung act only while their
 * source is still that current one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>
    /// Acts once per successful transfer: it clears the flag that BeendeUebertragung sets for a ✓
    /// result. After 3 seconds it hides the bar, unless a new transfer has started in the meantime.
    /// </summary>
    private void ArbeitBemerkt()
    {
        // Der tatsächliche Arbeit neu beginnt: die Erfolgsleiste verschwindet von selbst.
        if (!_uebertragungAusblendenBeiArbeit) return;
        _uebertragungAusblendenBeiArbeit = false;
        DispatcherTimer.RunOnce(() =>
        {
            if (_uebertragungsabbruch == null && _uebertragungsleiste != null) _uebertragungsleiste.IsVisible = false;
        }, TimeSpan.FromSeconds(3));
    }

    private static Button Leistenknopf(string symbol, string text)
    {
        var knopf = new Button
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 4), HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        knopf.Content = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                Symbol.Zeichne(symbol, Skin.Action, 22, 1.6),
                new TextBlock { Text = text, Foreground = Skin.Muted, FontSize = 10.5, MaxWidth = 58,
                    TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center }
            }
        };
        return knopf;
    }

    private static MenuItem Eintrag(string text, Action tun, bool aktiv = true)
    {
        var punkt = new MenuItem { Header = text, FontSize = 16, IsEnabled = aktiv };
        // Every click runs tun, so Eintrag adds no behaviour of its own beyond enabling or
        // disabling the item.
        punkt.Click += (_, _) => tun();
        return punkt;
    }

    /// <summary>
    /// Kombination eines inhalts: Grunde in Reihenfolge, im Scheitel in umgekehrter — keine Modifierfehler zurücklassen.
    /// </summary>
    private static void Kombination(Fernsitzung s, params int[] tasten)
    {
        // For example, the codes 1, 2, 3 are sent as press 1, 2, 3 and then release 3, 2, 1.
        foreach (var t in tasten) s.Tastencode(t, true);
        foreach (var t in Enumerable.Reverse(tasten)) s.Tastencode(t, false);
    }

    /// <summary>
    /// Returns a wrapping panel whose cell size depends on Desktop. It starts with the keyboard
    /// control passed in, followed by the menu buttons and the groups added by the three Fuege
    /// methods. On desktop, DesktopWerkzeugzeile wraps it once more.
    /// </summary>
    private Control Werkzeugleiste(Control tastatur, Action<string> melde)
    {
        var leiste = Desktop
            ? new WrapPanel { Margin = new Thickness(0), ItemWidth = 62, ItemHeight = 50, VerticalAlignment = VerticalAlignment.Center }
            : new WrapPanel { Margin = new Thickness(4, 0, 4, 4), ItemWidth = 64, ItemHeight = 54 };
        leiste.Children.Add(tastatur);
        // Werkzeugmenues holds the toolbar's menus: keys, screens, files, clipboard and touch mode.
        var menues = new Werkzeugmenues { app = this, melde = melde };

        const string tastenSymbol = "M3.5,6.5 H20.5 V17.5 H3.5 Z M7.5,12 H15.5 M12.5,9 L15.5,12 L12.5,15";
        var tasten = Leistenknopf(tastenSymbol, Sprache.T("Tasten"));
        MeldeRingmenue(tasten, tastenSymbol, menues.TastenMenue);
        leiste.Children.Add(tasten);

        var sae = Leistenknopf("M12,3 L19,6 V11 C19,15.5 16,19 12,21 C8,19 5,15.5 5,11 V6 Z M9.5,12 L11.3,13.8 L14.8,10.2", Sprache.T("Strg+Alt+Entf"));
        sae.Name = "SendCadButton";
        sae.Tag = 0;
        // Children[1] is the caption TextBlock that Leistenknopf places after the icon. It is kept
        // so the label can change when the remote system reports its type.
        _strgAltEntfBeschriftung = ((StackPanel)sae.Content!).Children[1] as TextBlock;
        // The label is set at once from the current session's system. A null system, when no
        // session is open, gives the default label.
        BeschrifteStrgAltEntf(_sitzung?.Zielsystem);
        sae.Click += menues.StrgAltEntfGeklickt;
        leiste.Children.Add(sae);

        const string bildschirmSymbol = "M2.5,4.5 H14 V12.5 H2.5 Z M10,9.5 H21.5 V17.5 H10 Z M13.5,20.5 H18";
        var bildschirm = Leistenknopf(bildschirmSymbol, Sprache.T(""));
        bildschirm.Name = "BildschirmKnoepfe";
        bildschirm.Tag = 4;
        MeldeRingmenue(bildschirm, bildschirmSymbol, menues.BildschirmMenue);
        leiste.Children.Add(bildschirm);
        // Only outside desktop mode does the screens button get submenu entries.
        if (!Desktop)
            MeldeUnterpunkte(bildschirm, menues.BildschirmUnterpunkteAsync);

        const string dateienSymbol = "M6,3 H14 L19,8 V21 H6 Z M14,3 V8 H19 M9.5,14.5 L12,12 L14.5,14.5 M12,12 V18";
        var dateien = Leistenknopf(dateienSymbol, Sprache.T("Dateien"));
        dateien.Name = "FileTransferButton";
        dateien.Tag = 1;
        // The files and clipboard buttons are stored on menues, which uses them as anchors for
        // pickers and for clipboard access.
        menues.dateien = dateien;
        MeldeRingmenue(dateien, dateienSymbol, menues.DateienMenue);
        leiste.Children.Add(dateien);

        const string ablageSymbol = "M8.5,4 H15.5 V7 H8.5 Z M8.5,5.5 H5.5 V21 H18.5 V5.5 H15.5 M8.5,12 H15.5 M8.5,16 H13";
        var ablage = Leistenknopf(ablageSymbol, Sprache.T("Ablage"));
        ablage.Name = "VollbildExtras";
        ablage.Tag = 3;
        menues.ablage = ablage;
        MeldeRingmenue(ablage, ablageSymbol, menues.AblageMenue);
        leiste.Children.Add(ablage);

        const string bedienungSymbol = "M4,4.5 H20 V19.5 H4 Z M4,15 H20 M12,15 V19.5";
        var bedienung = Leistenknopf(bedienungSymbol, Sprache.T("Bedienung"));
        MeldeRingmenue(bedienung, bedienungSymbol, menues.BedienungMenue);
        leiste.Children.Add(bedienung);

        FuegeAnsichtHinzu(leiste, melde);
        FuegeSchnellwerkzeugeHinzu(leiste, melde);
        FuegeSitzungswerkzeugeHinzu(leiste, melde);
        return Desktop ? DesktopWerkzeugzeile(leiste) : leiste;
    }

    // Received files land here until a folder is chosen in the settings; on iOS this is
    // "Dateien › Auf meinem iPhone › elvavik › Empfangen". The documents folder may not exist
    // yet: the fetch creates it.
    public static string Ablageordner { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "Empfangen");

    private Border Uebertragungsleiste()
    {
        // The bar is built once and cached, so the click handler on _uebKnopf is attached only on
        // the first call.
        if (_uebertragungsleiste != null) return _uebertragungsleiste;
        _uebKnopf.Click += (_, _) =>
        {
            // The single button cancels while a transfer runs and closes the bar once it has
            // ended.
            if (_uebertragungsabbruch != null) _uebertragungsabbruch.Cancel(); else _uebertragungsleiste!.IsVisible = false;
        };
        DockPanel.SetDock(_uebKnopf, Dock.Right);
        _uebertragungsleiste = new Border
        {
            Background = Skin.Panel,
            BorderBrush = Skin.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(10),
            VerticalAlignment = VerticalAlignment.Bottom,
            IsVisible = false,
            Child = new DockPanel
            {
                Children =
                {
                    _uebKnopf,
                    new StackPanel { Spacing = 6, Children = { new ScrollViewer { Content = _uebText, MaxHeight = 128, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }, _uebBalken },
                        Margin = new Thickness(0, 0, 10, 0) }
                }
            }
        };
        return _uebertragungsleiste;
    }

    private CancellationTokenSource BeginneUebertragung(string text, Fernsitzung sitzung)
    {
        // A running transfer is cancelled before it is replaced, so only one transfer drives the
        // bar at a time. The new source is linked to Sitzungsende, so it also cancels when the
        // session ends.
        _uebertragungsabbruch?.Cancel();
        _uebertragungsabbruch = CancellationTokenSource.CreateLinkedTokenSource(sitzung.Sitzungsende);
        Uebertragungsleiste().IsVisible = true;
        _uebText.Text = text;
        _uebBalken.Value = 0;
        _uebBalken.IsVisible = true;
        _uebKnopf.Content = Sprache.T("Abbrechen");
        return _uebertragungsabbruch;
    }

    private void BeendeUebertragung(string text, Action<string> melde, CancellationTokenSource? lauf = null)
    {
        // A result from a transfer that has since been replaced is dropped entirely, including its
        // melde report.
        if (lauf != null && !ReferenceEquals(lauf, _uebertragungsabbruch)) return;
        _uebertragungsabbruch = null;
        _uebText.Text = text;
        _uebBalken.IsVisible = false;
        _uebKnopf.Content = Sprache.T("Schließen");
        // Only texts that start with ✓ count as success. For those, ArbeitBemerkt later hides the
        // bar once new work begins.
        _uebertragungAusblendenBeiArbeit = text.StartsWith('✓');
        melde(text);
    }

    private IProgress<double> Fortschritt(string was, long gesamt, CancellationTokenSource lauf)
    {
        var uhr = Stopwatch.StartNew();
        double? anfang = null;
        return new Progress<double>(anteil =>
        {
            // Reports are ignored once lauf has been cancelled or replaced.
            if (!ReferenceEquals(lauf, _uebertragungsabbruch) || lauf.IsCancellationRequested) return;
            anfang ??= anteil;
            _uebBalken.Value = anteil;
            long bisher = (long)(anteil * gesamt);
            // The speed is measured from the first reported share, so a resumed part is not
            // counted, and it stays 0 for the first half second. For example, with 10 MB in total,
            // a first share of 0.4 and 0.6 after 2 s gives 0.2 × 10 MB / 2 = about 1 MB/s.
            double tempo = uhr.Elapsed.TotalSeconds > 0.5
                ? (anteil - anfang.Value) * gesamt / uhr.Elapsed.TotalSeconds
                : 0;
            _uebText.Text = Sprache.T("{0} · {1:0} % · {2} von {3}", was, anteil * 100, Groesse(bisher), Groesse(gesamt))
                + (tempo > 0 ? " · " + Groesse((long)tempo) + "/s" : "");
        });
    }

    /// <summary>
    /// Sizes under 1024 bytes are shown in B, under 1 MiB in whole KB, and above that in MB with
    /// one decimal. For example, 1536 gives "2 KB" and 5,500,000 gives "5.2 MB", with the decimal
    /// separator set by the culture.
    /// </summary>
    private static string Groesse(long bytes) =>
        bytes < 1024 ? $"{bytes} B"
        : bytes < 1024 * 1024 ? $"{bytes / 1024d:0} KB"
        : $"{bytes / 1024d / 1024d:0.0} MB";

    /// <summary>Eine Datei an den Ablageordner des Zielsystems senden.</summary>
    private async Task DateiSendenAsync(Control bezug, Fernsitzung s, Action<string> melde)
    {
        // The picker comes from the top level of bezug. If there is none, or it cannot open files,
        // only a message is shown.
        var speicher = TopLevel.GetTopLevel(bezug)?.StorageProvider;
        if (speicher == null || !speicher.CanOpen)
        {
            melde(Sprache.T("Dateiauswahl ist hier nicht verfügbar"));
            return;
        }
        try
        {
            // Fails before the picker opens if s is no longer the current open session.
            PruefeDateisitzung(s);
            var auswahl = await speicher.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Sprache.T("Datei senden"),
                AllowMultiple = false
            });
            // Cancelling the picker returns without any message.
            if (auswahl.Count == 0) return;
            await SendeEineDateiAsync(auswahl[0], s, melde);
        }
        catch (OperationCanceledException)
        {
            MeldeDateifehler(s, null, Sprache.T("Die Sitzung oder Übertragung wurde beendet. Bitte die Datei erneut auswählen."), melde);
        }
        catch (Exception e)
        {
            MeldeDateifehler(s, null, Sprache.T("Dateiauswahl ist hier nicht verfügbar") + ": " + e.Message, melde);
        }
    }

    private async Task SendeEineDateiAsync(IStorageFile datei, Fernsitzung s, Action<string> melde)
    {
        CancellationTokenSource? lauf = null;
        try
        {
            PruefeDateisitzung(s);
            await using var strom = await datei.OpenReadAsync();
            // The size comes from the file's properties, otherwise from a seekable stream's
            // length, otherwise 0.
            long groesse = (long?)(await datei.GetBasicPropertiesAsync()).Size ?? (strom.CanSeek ? strom.Length : 0);
            // Checked again because the session may have closed or changed during the awaits
            // above.
            PruefeDateisitzung(s);
            // Stops only when the size is zero or unknown and the stream cannot seek. A seekable
            // empty file still goes through with size 0.
            if (groesse <= 0 && !strom.CanSeek)
            {
                melde(Sprache.T("Größe der Datei unbekannt"));
                return;
            }
            lauf = BeginneUebertragung(Sprache.T("Sende {0} ({1}) …", datei.Name, Groesse(groesse)), s);
            var fortschritt = Fortschritt(Sprache.T("Sende {0}", datei.Name), groesse, lauf);
            // The send runs on the thread pool with the token that the bar's button cancels. It
            // returns a success flag and a reason text.
            var (ok, grund) = await Task.Run(() => s.Dateien.SendeAsync(datei.Name, strom, groesse, fortschritt, lauf.Token));
            // Fortgesetzt is read after the send. A value above 0 adds the resume offset to the
            // success text.
            var fortgesetzt = s.Dateien.Fortgesetzt > 0
                ? Sprache.T(" (fortgesetzt ab {0})", Groesse(s.Dateien.Fortgesetzt))
                : "";
            // The exact reason "Abgebrochen." is shown translated and without the resume hint. Any
            // other failure gets the hint that sending again resumes.
            BeendeUebertragung(ok
                ? "✓ " + Sprache.T("Gesendet: {0}", datei.Name) + fortgesetzt + (grund.Length > 0 ? " — " + grund : "")
                : Sprache.T("Nicht gesendet: {0}", grund == "Abgebrochen." ? Sprache.T("Abgebrochen.") : grund)
                  + (grund == "Abgebrochen." ? "" : Sprache.T(" — erneut senden setzt fort")), melde, lauf);
        }
        catch (OperationCanceledException)
        {
            MeldeDateifehler(s, lauf, Sprache.T("Die Sitzung oder Übertragung wurde beendet. Bitte die Datei erneut auswählen."), melde);
        }
        catch (Exception e) { MeldeDateifehler(s, lauf, Sprache.T("Senden fehlgeschlagen: ") + e.Message, melde); }
        finally
        {
            // Both the token source and the picked file are disposed, whatever the outcome.
            lauf?.Dispose();
            datei.Dispose();
        }
    }

    private void PruefeDateisitzung(Fernsitzung s)
    {
        // The check throws OperationCanceledException, so the callers handle a replaced or closed
        // session on their cancellation path.
        if (!ReferenceEquals(s, _sitzung) || !s.IstOffen)
            throw new OperationCanceledException();
    }

    private void MeldeDateifehler(Fernsitzung s, CancellationTokenSource? lauf, string text, Action<string> melde)
    {
        // Errors from a session that is no longer current are dropped. With a transfer running the
        // error goes to the bar; otherwise it goes only to melde.
        if (!ReferenceEquals(s, _sitzung)) return;
        if (lauf != null) BeendeUebertragung(text, melde, lauf);
        else melde(text);
    }

    /// <summary>Aufzählt den Austauschordner des Zielsystems und erlaubt, einzeln zu holen.</summary>
    private async Task DateiHolenAuswahlAsync(Control bezug, Fernsitzung s, Action<string> melde)
    {
        IReadOnlyList<Dateiweg.Eintrag> liste;
        try
        {
            melde(Sprache.T("Lese den Austauschordner …"));
            // Listing runs on the thread pool. Any failure is reported and ends the method.
            liste = await Task.Run(() => s.Dateien.ListeAsync());
        }
        catch (Exception e) { melde(Sprache.T("Austauschordner nicht lesbar: ") + e.Message); return; }
        if (liste.Count == 0) { melde(Sprache.T("Der Austauschordner drüben ist leer")); return; }
        melde(Sprache.T(liste.Count == 1 ? "{0} Datei im Austauschordner" : "{0} Dateien im Austauschordner", liste.Count));
        var menue = new MenuFlyout();
        // Only the first 30 entries get a menu item, while the count reported above includes them
        // all.
        foreach (var e in liste.Take(30))
        {
            var punkt = new MenuItem { Header = e.Name + " · " + Groesse(e.Groesse), FontSize = 16 };
            // Each item captures its own entry e and the session s, so a click fetches exactly
            // that file from that session.
            punkt.Click += async (_, _) => await DateiHolenAsync(s, e, melde);
            menue.Items.Add(punkt);
        }
        menue.ShowAt(bezug);
    }

    // The fetch itself is DateiEmpfangenAsync: partial file, received-files folder, "name (2).ext".
    private Task DateiHolenAsync(Fernsitzung s, Dateiweg.Eintrag e, Action<string> melde)
        => DateiEmpfangenAsync(s, e, melde);

    private static string? LokalerDateiname(string name)
    {
        // Backslashes count as separators and only the last part is kept. For example,
        // "a\\b\\c.txt" gives "c.txt" and "dir/" gives null.
        var teil = Path.GetFileName(name.Replace('\\', '/'));
        return string.IsNullOrEmpty(teil) || teil == "." || teil == ".." ? null : teil;
    }

    private void BeschrifteStrgAltEntf(string system)
    {
        if (_strgAltEntfBeschriftung == null) return;
        // Unknown or null system names fall back to the Strg+Alt+Entf label.
        _strgAltEntfBeschriftung.Text = system switch
        {
            "macos" => Sprache.T("Aktivitäten"),
            "linux" => Sprache.T("Systemmonitor"),
            _       => Sprache.T("Strg+Alt+Entf")
        };
        // Zwei Zeilen in der schmalen Vollbildleiste.
        if (Desktop && system is not "macos" and not "linux")
        {
            // Breaks after the last '+', so "Strg+Alt+Entf" becomes "Strg+Alt+" over "Entf". A
            // translation without '+' stays on one line.
            int nach = _strgAltEntfBeschriftung.Text.LastIndexOf('+');
            if (nach >= 0) _strgAltEntfBeschriftung.Text = _strgAltEntfBeschriftung.Text.Insert(nach + 1, "\n");
        }
    }

    private void WerkzeugeAnschliessen(Fernsitzung sitzung, Action<string> melde)
    {
        // The screen list is reset to empty with 0 until the new session reports its own.
        _bildschirme = ([], 0);
        ChatAnschliessen(sitzung, melde);
        // Each handler posts to Dispatcher.UIThread before it touches controls.
        sitzung.SystemGemeldet += system => Dispatcher.UIThread.Post(() =>
        {
            BeschrifteStrgAltEntf(system);
        });
        sitzung.AktionErgebnis += (_, ok) =>
        {
            // Only failed actions are reported; successful ones stay quiet.
            if (!ok) Dispatcher.UIThread.Post(() => melde(Sprache.T("Das ließ sich auf dem Gerät nicht öffnen")));
        };
        // Bildschirmzahl und -namen aus der Steuerung — das Schaltfeld der Leiste.
        sitzung.Bildschirme += b => Dispatcher.UIThread.Post(() =>
        {
            // A screen list from a session that has since been replaced is dropped.
            if (ReferenceEquals(sitzung, _sitzung)) _bildschirme = b;
        });
        sitzung.Steuermeldung += (art, text) =>
        {
            // Only clip-text control messages are handled here.
            if (art != "clip-text") return;
            Dispatcher.UIThread.Post(async () =>
            {
                // Auch die Zwischenablage gehört zur Sitzung; nach einem Wechsel
                // soll der alte Client den neuen Rechner nicht überschreiben.
                if (!ReferenceEquals(sitzung, _sitzung) || !_rahmen.IsEffectivelyVisible) return;
                var zwischenablage = TopLevel.GetTopLevel(_rahmen)?.Clipboard;
                if (zwischenablage != null)
                {
                    // The received text goes to AblageVomZiel and then to the local clipboard. An
                    // empty text is written as well and is reported as an empty remote clipboard.
                    AblageVomZiel(text);
                    await zwischenablage.SetTextAsync(text);
                    melde(text.Length == 0
                        ? Sprache.T("Zwischenablage drüben ist leer")
                        : Sprache.T("Zwischenablage übernommen ({0} Zeichen)", text.Length));
                }
            });
        };
        // The screen list is requested only after every handler is attached, so the Bildschirme
        // handler is already in place when the reply arrives.
        AblageAutomatisch(sitzung);
        sitzung.BildschirmeAnfordern();
    }
}
