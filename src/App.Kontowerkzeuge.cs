/*
 * Provides App helpers for showing command output, managing account-bound custom path tools,
 * mirroring the local clipboard into the remote session, and building the bottom bar. Output is
 * copied to the clipboard at once, then shown in a capped set of desktop windows or handed back as
 * a ring page. The tool ring reads the account's tool file, filters it by target system, and
 * re-reads it before each edit. The edit form is a flyout that writes back through a save callback
 * and tracks open forms in _werkzeugAuftraege. A 500 ms poll timer shares _ablageZuletzt with
 * AblageVomZiel so that text received from the target is not sent back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// ElvaVik Zugriff unter Avalonia UI. Ein Code für Windows, macOS und Linux.
/// </summary>
public sealed partial class App : Application
{
    private void ZeigeAusgabe(Control bezug, string titel, string ausgabe,
        Action<Ringseite>? antwort = null)
    {
        // Runs on every platform before anything is shown; the task is discarded because
        // KopiereStillAsync swallows its own failures.
        _ = KopiereStillAsync(bezug, ausgabe);
        if (!Desktop)
        {
            // Without desktop windows the output becomes a ring page passed to the caller's
            // callback, or to _ringFortsetzen if none was given; if both are null, only the copy
            // happens.
            var weiter = antwort ?? _ringFortsetzen;
            weiter?.Invoke(new Ringseite(titel, [new Unterpunkt(Sprache.T("Kopiert") + " ✓",
                "M8.5,4 H15.5 V7 H8.5 Z M8.5,5.5 H5.5 V21 H18.5 V5.5 H15.5 M8.5,12 H15.5 M8.5,16 H13",
                () => { }, false, null, null, true)], ausgabe));
            return;
        }
        var panel = new StackPanel { Spacing = 10, MaxWidth = 520 };
        panel.Children.Add(new TextBlock
        {
            Text = titel, FontWeight = FontWeight.Bold, FontSize = 15,
            Foreground = Skin.Ink
        });
        panel.Children.Add(new ScrollViewer
        {
            MaxHeight = 360, HorizontalScrollBarVisibility =
                global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new SelectableTextBlock
            {
                Text = ausgabe, FontSize = 13,
                Foreground = Skin.Ink,
                FontFamily = new FontFamily("Menlo, Consolas, DejaVu Sans Mono, monospace")
            }
        });
        var zeile = new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right
        };
        var kopieren = new Button { Content = Sprache.T("Kopiert") + " ✓", MinHeight = 40 };
        var zu = new Button { Content = Sprache.T("Schließen"), MinHeight = 40 };
        zeile.Children.Add(kopieren);
        zeile.Children.Add(zu);
        panel.Children.Add(zeile);
        var fenster = new Window
        {
            Title = titel,
            Content = new Border { Padding = new Thickness(20), Child = panel },
            Width = 560, SizeToContent = SizeToContent.Height, MaxHeight = 620,
            MinWidth = 300, Background = Skin.Paper,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Caps the open output windows at eight: once eight are listed, the oldest is closed
        // first, and its Closed handler below drops it from the list.
        if (_ausgabefenster.Count >= 8)
        {
            _ausgabefenster[0].Close();
        }
        // Das Fenster bis zum Schließen halten.
        _ausgabefenster.Add(fenster);
        // Removing the window on close keeps the list count equal to the open windows, which the
        // cap above relies on.
        fenster.Closed += (_, _) => _ausgabefenster.Remove(fenster);
        // KopiereStillAsync passes over a clipboard that refuses writes (lock screen, kiosk).
        kopieren.Click += async (_, _) =>
        {
            await KopiereStillAsync(bezug, ausgabe);
            kopieren.Content = Sprache.T("Kopiert") + " ✓";
        };
        zu.Click += (_, _) => fenster.Close();
        // When _rahmen sits in a Window, the output is owned by it so CenterOwner can centre it;
        // otherwise it opens unowned.
        if (TopLevel.GetTopLevel(_rahmen) is Window wurzel)
        {
            fenster.Show(owner: wurzel);
        }
        else
        {
            fenster.Show();
        }
    }
    /// <summary>Schreibt den Nutzertext still in die gemeinsame Ablage.</summary>
    private static async System.Threading.Tasks.Task KopiereStillAsync(Control bezug, string text)
    {
        try
        {
            // If bezug is not attached to a top level, there is no clipboard and nothing is
            // copied.
            var zwischenablage = TopLevel.GetTopLevel(bezug)?.Clipboard;
            if (zwischenablage != null)
            {
                await zwischenablage.SetTextAsync(text);
            }
        }
        catch (Exception)
        {
            // Eine Ablage ohne Schreibrecht (Loginschirm, Kiosk) blendet hier still aus.
        }
    }
    // The tool buttons use EigenerWerkzeugring, whose pages also open, move and
    // remove a tool; it hands over to this ring where a device has no own tools, to say why.
    private Ringseite EigenerKontoWerkzeugring(Control bezug, Fernsitzung? s,
        System.Collections.Generic.IReadOnlyList<Fernsitzung.Werkzeug> angeboten,
        Action<string> melde)
    {
        var titel = Sprache.T("Eigene Werkzeuge");
        // Preview mode needs Vorschau set and no session. It skips the session checks, fixes the
        // system to "windows", and reads tools from the in-memory _eigeneVorschau list instead of
        // a file.
        var vorschau = Vorschau && s == null;
        if (!vorschau)
        {
            // A null session outside preview also ends here, because s?.IstOffen is then not true.
            if (s != _sitzung || s?.IstOffen != true)
            {
                return new Ringseite(titel, Array.Empty<Unterpunkt>(),
                    Sprache.T("Nicht möglich"));
            }
            // Refuses when the permission flag is false or null.
            if (s.EigeneWerkzeugeErlaubt != true)
            {
                return new Ringseite(titel, Array.Empty<Unterpunkt>(),
                    Sprache.T(EigeneNurKonto));
            }
        }
        var system = vorschau ? "windows" : s!.Zielsystem;
        if (!EigeneWerkzeuge.BekanntesSystem(system))
        {
            return new Ringseite(titel, Array.Empty<Unterpunkt>(),
                Sprache.T("Das Zielsystem unterstützt keine eigenen Pfadwerkzeuge."));
        }
        try
        {
            var datei = vorschau ? "" : EigeneWerkzeuge.KontoDatei(Vermittlung, _konto);
            var alle = vorschau ? _eigeneVorschau! : EigeneWerkzeuge.Lesen(datei);
            // Each tool keeps its index in the full list, because edits address the stored list by
            // index while the ring shows one system. Example: with [A windows, B linux, C windows]
            // on windows, A (index 0) and C (index 2) are shown.
            var sichtbar = alle
                .Select((w, i) => (w, i))
                .Where(x => x.w.Zielsystem == system)
                .ToArray();
            // Adding stays enabled only while fewer than 80 tools are stored in total, across all
            // target systems.
            var punkte = new System.Collections.Generic.List<Unterpunkt>
            {
                new(Sprache.T("Hinzufügen"), "M12,4 V20 M4,12 H20",
                    () => EigenesWerkzeugFormular(bezug, system, null,
                        () => vorschau || s == _sitzung && s?.IstOffen == true,
                        werkzeug =>
                        {
                            // Preview adds to the in-memory list, as EigenerWerkzeugring does.
                            if (!vorschau) return EigeneWerkzeuge.Anhaengen(datei, werkzeug);
                            // Preview builds a new array with the tool appended rather than
                            // changing the old one.
                            _eigeneVorschau = [.. _eigeneVorschau, werkzeug];
                            return true;
                        },
                        melde),
                    alle.Count < 80,
                    alle.Count >= 80
                        ? Sprache.T("Höchstens 80 eigene Werkzeuge möglich.")
                        : Sprache.T("Werkzeug hinzufügen"),
                    null, true)
            };
            for (var n = 0; n < sichtbar.Length; n++)
            {
                // Copies n because the lambdas below run later, and a C# for loop shares one
                // variable across all iterations.
                var platz = n;
                var (w, index) = sichtbar[n];
                punkte.Add(new Unterpunkt(w.Name, SymbolWerkzeuge, () => { }, true, w.Path,
                    async () =>
                    {
                        // Re-reads the list when the entry is chosen, because the file may have
                        // changed since this ring was built.
                        var frisch = vorschau
                            ? _eigeneVorschau!
                            : await EigeneWerkzeuge.LesenAsync(datei);
                        // An edit goes ahead only if the tool at the stored index still equals the
                        // shown one and still holds the same visible position. Example: if another
                        // windows tool was inserted before it, frischSichtbar[platz].i no longer
                        // matches, the user gets "Nicht möglich", and the ring is rebuilt.
                        var unveraendert = frisch.Count > index
                            && EigeneWerkzeuge.Gleich(frisch[index], w);
                        var frischSichtbar = frisch
                            .Select((x, i) => (x, i))
                            .Where(p => p.x.Zielsystem == system)
                            .ToArray();
                        if (platz >= frischSichtbar.Length
                            || frischSichtbar[platz].i != index
                            || !unveraendert)
                        {
                            melde(Sprache.T("Nicht möglich"));
                            return EigenerKontoWerkzeugring(bezug, s, angeboten, melde);
                        }
                        EigenesWerkzeugFormular(bezug, system, frisch[index],
                            () => vorschau
                                || s == _sitzung && s?.IstOffen == true,
                            neu =>
                            {
                                // Ersetzen receives the old tool w together with the index; a
                                // false result keeps the form open with the error text.
                                if (!EigeneWerkzeuge.Ersetzen(
                                    datei, index, w, neu))
                                {
                                    return false;
                                }
                                // After a successful save, an open session that allows own tools
                                // refreshes its tool list. A failure there is ignored because the
                                // save itself already succeeded.
                                if (s is { IstOffen: true,
                                    EigeneWerkzeugeErlaubt: true })
                                {
                                    try
                                    {
                                        s.WerkzeugeAuffrischen();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                return true;
                            },
                            melde);
                        // The form is a flyout and returns at once, so this rebuilt ring reflects
                        // the file before the user saves.
                        return EigenerKontoWerkzeugring(bezug, s, angeboten, melde);
                    }, false));
            }
            // Shows the system in the title and adds a hint line when no tool matches it.
            return new Ringseite(
                titel + " · " + system, punkte,
                Sprache.T(EigeneLokal) +
                    (sichtbar.Length == 0
                        ? "\n" + Sprache.T("Noch keine eigenen Werkzeuge für dieses "
                            + "Zielsystem.")
                        : ""));
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            // Only file-access and JSON errors become an empty page with the error text; other
            // exceptions propagate to the caller.
            return new Ringseite(titel, Array.Empty<Unterpunkt>(),
                Sprache.T(EigeneFehler));
        }
    }
    /// <summary>
    /// Name, Pfad und Inhalt auflisten.
    /// </summary>
    private void EigenesWerkzeugFormular(Control bezug, string system,
        EigenesWerkzeug? alt, Func<bool> gueltig,
        Func<EigenesWerkzeug, bool> speichern, Action<string> melde)
    {
        static TextBlock Text(string t) => new()
        {
            Text = t, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            Foreground = Skin.Ink
        };
        // Validity is checked when the form opens and again on save, since the session can close
        // while the form is open.
        if (!gueltig())
        {
            return;
        }
        var name = new TextBox { Text = alt?.Name ?? "", MaxLength = 80,
            MinHeight = 48 };
        var pfad = new TextBox { Text = alt?.Path ?? "",
            MaxLength = 260, MinHeight = 48,
            PlaceholderText = system == "windows" ? "C:\\Users\\Public" : "/home" };
        var listing = new CheckBox { Content = Sprache.T("Inhalt auflisten"),
            IsChecked = alt?.Listing == true, MinHeight = 48 };
        global::Avalonia.Automation.AutomationProperties.SetName(
            name, Sprache.T("Name"));
        global::Avalonia.Automation.AutomationProperties.SetName(
            pfad, Sprache.T("Pfad"));
        var fehler = new TextBlock
        {
            Foreground = Skin.Danger, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
        };
        // Clamps the width to 220–360: if the frame width minus the margin is 300, the panel is
        // 300 wide; a very narrow frame still gets 220.
        var panel = new StackPanel
        {
            Width = Math.Max(220, Math.Min(360, _rahmen.Bounds.Width
                - App.DesktopVerbindenRand)),
            Spacing = 10
        };
        panel.Children.Add(Text(Sprache.T(alt == null
            ? "Werkzeug hinzufügen" : "Werkzeug bearbeiten")));
        panel.Children.Add(Text(Sprache.T("Name")));
        panel.Children.Add(name);
        panel.Children.Add(Text(Sprache.T("Pfad")));
        panel.Children.Add(pfad);
        panel.Children.Add(listing);
        panel.Children.Add(Text(Sprache.T(EigeneLokal)));
        panel.Children.Add(fehler);
        var speichernKnopf = new Button { Content = Sprache.T("Speichern"), MinHeight = 48,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch };
        var abbruchKnopf = new Button { Content = Sprache.T("Abbrechen"), MinHeight = 48,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch };
        panel.Children.Add(speichernKnopf);
        panel.Children.Add(abbruchKnopf);
        var blatt = new Flyout
        {
            Content = new ScrollViewer
            {
                Content = panel,
                MaxHeight = Math.Max(180, _rahmen.Bounds.Height - 96)
            }
        };
        // Counts open tool forms. The offen flag makes the decrement happen only on the first
        // Closed event, so the counter cannot fall below the number of increments.
        Interlocked.Increment(ref _werkzeugAuftraege);
        var offen = true;
        blatt.Closed += (_, _) =>
        {
            if (offen)
            {
                offen = false;
                Interlocked.Decrement(ref _werkzeugAuftraege);
            }
        };
        speichernKnopf.Click += (_, _) =>
        {
            if (!gueltig())
            {
                blatt.Hide();
                melde(Sprache.T("Nicht möglich"));
                return;
            }
            // Trimmed fields make up the candidate. An invalid candidate keeps the flyout open and
            // shows the path error instead of saving.
            var werkzeug = new EigenesWerkzeug(name.Text?.Trim() ?? "",
                pfad.Text?.Trim() ?? "", listing.IsChecked == true, system);
            if (!EigeneWerkzeuge.Gueltig(werkzeug))
            {
                fehler.Text = Sprache.T(EigenePfadfehler);
                return;
            }
            // A failed save leaves the form open with the general error, so the input is not lost.
            if (speichern(werkzeug))
            {
                blatt.Hide();
            }
            else
            {
                fehler.Text = Sprache.T(EigeneFehler);
            }
        };
        abbruchKnopf.Click += (_, _) => blatt.Hide();
        // On a phone the toolbar's buttons live in the wheel, out of the visual tree.
        blatt.ShowAt(Desktop ? bezug : _rahmen);
        name.Focus();
    }
    private void AblageAutomatisch(Fernsitzung sitzung)
    {
        // Stops any earlier timer so only one polls at a time; on non-desktop platforms no polling
        // starts at all.
        _ablageTakt?.Stop();
        _ablageTakt = null;
        if (!Desktop)
        {
            return;
        }
        // Clearing the last text lets the first read set a fresh baseline for this session.
        _ablageZuletzt = null;
        var erstes = true;
        var liest = false;
        var takt = new global::Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        takt.Tick += async (_, _) =>
        {
            // The timer stops itself once the session is replaced or closed.
            if (sitzung != _sitzung || !sitzung.IstOffen)
            {
                takt.Stop();
                return;
            }
            if (!(AblageAbgleichAn && _rahmen.IsEffectivelyVisible))
            {
                return;
            }
            // The liest flag stops overlapping reads: if a read takes longer than 500 ms, the next
            // tick gets no clipboard and skips.
            var zwischenablage = liest ? null : TopLevel.GetTopLevel(_rahmen)?.Clipboard;
            if (zwischenablage == null)
            {
                return;
            }
            liest = true;
            try
            {
                var text = await zwischenablage.TryGetTextAsync();
                // Skips empty, over-long or unchanged text. Unchanged includes text stored by
                // AblageVomZiel, so content received from the target is not echoed back.
                if (string.IsNullOrEmpty(text) || text.Length > AblageHoechstens
                    || text == _ablageZuletzt)
                {
                    return;
                }
                _ablageZuletzt = text;
                // Der erste Ausleseschritt übernimmt den vorhandenen Inhalt nur als
                // Ausgangspunkt.
                if (erstes)
                {
                    return;
                }
                sitzung.AblageSetzen(text);
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or NotSupportedException
                or TimeoutException)
            {
                // Eine Ablage ohne Leserecht (Loginschirm, Kiosk) bleibt still; der
                // Inhalt bleibt beim Nutzer.
            }
            finally
            {
                // Runs even after an early return or a swallowed failure, so only the very first
                // tick acts as the baseline and later reads may be sent.
                erstes = false;
                liest = false;
            }
        };
        _ablageTakt = takt;
        takt.Start();
    }
    // Vom Ziel übernommener Text wird nicht zurückgeschickt.
    private void AblageVomZiel(string text)
    {
        // Works through the poll timer's equality test: when the local clipboard then shows this
        // text, the next tick treats it as unchanged.
        _ablageZuletzt = text;
    }
    /// <summary>
    /// Die untere Leiste der Seiten.
    /// </summary>
    private Control UntereLeiste()
    {
        if (!Desktop)
        {
            // On non-desktop platforms the page gains bottom padding equal to the bar's overhang,
            // so content is not hidden beneath it.
            _seite.Padding = new Thickness(16, 18, 16,
                24 + Uebersicht.UntereLeisteUeberstand);
        }
        // A raised ZIndex and disabled clipping let the overhanging bar draw above neighbouring
        // content.
        _leiste.ZIndex = 1;
        _leiste.ClipToBounds = false;
        // The third argument is true when HostStarten is set or on non-desktop platforms; the
        // sphere tap handler is passed only on non-desktop platforms.
        return Uebersicht.Leiste(_reiter, ReiterGewaehlt, HostStarten != null || !Desktop,
            Desktop ? null : KugelGetippt, NavigationFreigegeben);
    }
    private void KugelGetippt(Control anker)
    {
        // Tapping the sphere selects tab index 1; the anker control is not used.
        ReiterGewaehlt(1);
    }
}
