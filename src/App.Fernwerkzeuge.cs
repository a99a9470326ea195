/*
 * Builds the remote-tool menus and rings for the current remote session, and places a close button
 * for the on-screen keyboard. Tool lists are fetched from the session, filtered by category and by
 * whether they take a path, and turned into flyout items or ring entries that call
 * StarteWerkzeugAsync. Custom tools are loaded per account and filtered for the device's system,
 * and each one gets a page to open, edit, reorder or remove it. After each await or save, the
 * handlers check that _sitzung (and for custom tools the account) is unchanged, so results from a
 * replaced session are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using ElvaVik.Probe.Kern;
using QRCoder;
using System.Runtime.InteropServices;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>
    /// The button stays disabled while the list is fetched and is re-enabled in finally, so
    /// repeated clicks cannot start overlapping fetches.
    /// </summary>
    private async void StarteWerkzeugMenuAsync(Button werkzeuge, Action<string> melde)
    {
        // Off the desktop layout there is no session here, so the method returns before touching
        // the button.
        var sitzung = Desktop ? _sitzung : null;
        if (sitzung is null) return;
        werkzeuge.IsEnabled = false;
        try
        {
            IReadOnlyList<Fernsitzung.Werkzeug> angeboten;
            try { angeboten = await sitzung.HoleWerkzeugeAsync(); }
            catch (OperationCanceledException) { return; }
            // While the fetch was pending, the session may have been replaced or closed; its tools
            // are then discarded instead of shown.
            if (!ReferenceEquals(sitzung, _sitzung) || !sitzung.IstOffen) return;
            if (angeboten.Count == 0) { melde(Sprache.T("Dieses Gerät bietet keine Werkzeuge an.")); return; }

            // Nicht alles durcheinander: sortiert nach eigenen Bereichen; das Netzwerk hat einen eigenen Knopf.
            var fly = new MenuFlyout();
            // Each pair is (category key, heading), and array order is menu order. The key
            // "Verknuepfung" is shown under "System", and the key "System" under "Programme".
            var reihe = new[] { ("Netzwerk", Sprache.T("Netzwerk")), ("Verknuepfung", Sprache.T("System")), ("System", Sprache.T("Programme")) };
            foreach (var (kategorie, titel) in reihe)
            {
                // Network tools are left out here; StarteNetzRingAsync shows them from their own
                // button.
                if (kategorie == "Netzwerk") continue;
                // Only tools without a path are listed, with the category matched
                // case-insensitively. Tools whose category is not in reihe never appear in this
                // menu.
                var punkte = angeboten.Where(w => !w.MitPfad && string.Equals(w.Kategorie, kategorie, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (punkte.Length == 0) continue;
                // Separators go only between groups, never before the first one.
                if (fly.Items!.Count > 0) fly.Items.Add(new Separator());
                // A disabled bold item serves as the group heading.
                fly.Items.Add(new MenuItem { Header = titel, FontSize = 12, FontWeight = FontWeight.Bold, IsEnabled = false });
                foreach (var w in punkte)
                    fly.Items.Add(Eintrag(w.Titel, () => StarteWerkzeugAsync(werkzeuge, sitzung, w, melde)));
            }
            fly.ShowAt(WerkzeugAnker(werkzeuge));
        }
        finally
        {
            werkzeuge.IsEnabled = true;
        }
    }

    private async void StarteNetzRingAsync(Button netz, Action<string> melde)
    {
        netz.IsEnabled = false;
        melde(Sprache.T("Läuft: {0}", Sprache.T("Netzwerk")));
        try
        {
            // Without a loader registered in Untermenues for this button, it returns silently, and
            // finally still re-enables the button.
            if (!Untermenues.TryGetValue(netz, out var laden)) return;
            var punkte = await laden();
            var fly = new MenuFlyout();
            foreach (var p in punkte)
                fly.Items.Add(Eintrag(p.Titel, p.Tun));
            // When there are no items, a message is shown instead of the flyout.
            if (punkte.Count == 0) { melde(Sprache.T("Dieses Gerät bietet keine Werkzeuge an.")); return; }
            fly.ShowAt(WerkzeugAnker(netz));
        }
        catch (OperationCanceledException) { }
        finally
        {
            netz.IsEnabled = true;
        }
    }

    /// <summary>
    /// Acts as the loader for the network ring. With no session it yields an empty list, and it
    /// also returns empty if the session changed during the fetch.
    /// </summary>
    private async Task<IReadOnlyList<Unterpunkt>> NetzRingAsync(Button netz, Action<string> melde)
    {
        var sitzung = _sitzung;
        IReadOnlyList<Fernsitzung.Werkzeug> angeboten = sitzung is null ? Array.Empty<Fernsitzung.Werkzeug>() : await sitzung.HoleWerkzeugeAsync();
        if (!ReferenceEquals(sitzung, _sitzung)) return Array.Empty<Unterpunkt>();
        return angeboten
            .Where(w => !w.MitPfad && w.Kategorie.Equals("Netzwerk", StringComparison.OrdinalIgnoreCase))
            .Select(w => new Unterpunkt(Kurztitel(w.Id, w.Titel), SymbolFuer(w.Id, w.Titel, w.Kategorie), () => { if (sitzung is not null) StarteWerkzeugAsync(netz, sitzung, w, melde); }, true, null, null, false))
            .ToArray();
    }

    /// <summary>Rang eines Werkzeugs in der Bereichsreihe; Unbekanntes kommt ans Ende.</summary>
    private static int RingRang(string[] reihe, Fernsitzung.Werkzeug w)
    {
        // FindIndex returns -1 for an unknown category, which maps to 9. For example, with reihe
        // {"Netzwerk","System"}, "system" ranks 1 and "Foo" ranks 9.
        var rang = Array.FindIndex(reihe, k => string.Equals(k, w.Kategorie, StringComparison.OrdinalIgnoreCase));
        return rang >= 0 ? rang : 9;
    }

    /// <summary>
    /// The full title goes in as the hint, and MitAusgabe is passed through as the last flag.
    /// </summary>
    private Unterpunkt RingPunkt(Button werkzeuge, Fernsitzung sitzung, Fernsitzung.Werkzeug w, Action<string> melde)
        => new Unterpunkt(Kurztitel(w.Id, w.Titel), SymbolFuer(w.Id, w.Titel, w.Kategorie), () => StarteWerkzeugAsync(werkzeuge, sitzung, w, melde), true, w.Titel, null, w.MitAusgabe);

    private Task<Ringseite> EigenerWerkzeugringAsync(Button werkzeuge, Fernsitzung sitzung, IReadOnlyList<Fernsitzung.Werkzeug> liste, Action<string> melde)
        => Task.FromResult(EigenerWerkzeugring(werkzeuge, sitzung, liste, melde));

    private void ZeigeVorschauAusgabe(Button werkzeuge, string id)
        => ZeigeAusgabe(werkzeuge, Kurztitel(id, id), "192.0.2.10", null);

    private Ringseite EigenerWerkzeugring(Control bezug, Fernsitzung? sitzung, IReadOnlyList<Fernsitzung.Werkzeug> angeboten, Action<string> melde)
    {
        // The tools hold paths on the device, so they follow the device's system. The preview
        // without a session works on the in-memory list as a Windows target.
        var vorschau = Vorschau && sitzung is null;
        // Outside the account or on a system without path tools, the account ring says why.
        if (!vorschau && (!sitzung!.EigeneWerkzeugeErlaubt || !EigeneWerkzeuge.BekanntesSystem(sitzung.Zielsystem)))
            return EigenerKontoWerkzeugring(bezug, sitzung, angeboten, melde);
        var system = vorschau ? "windows" : sitzung!.Zielsystem;
        var konto = _konto;
        // Checked before every action and save: the same session, still open, the same account,
        // and custom tools still allowed.
        bool NochGueltig() => vorschau || (ReferenceEquals(sitzung, _sitzung) && sitzung?.IstOffen == true && _konto == konto && sitzung.EigeneWerkzeugeErlaubt);
        // One file per account on this device.
        var datei = vorschau ? "" : EigeneWerkzeuge.KontoDatei(Vermittlung, konto);
        // The preview edits the in-memory _eigeneVorschau; otherwise the account's file is read.
        var liste = vorschau ? _eigeneVorschau : EigeneWerkzeuge.Laden(datei);
        // Each visible tool keeps its index in the full list, because edits, swaps and removals
        // write into liste. Example: liste [A(linux), B(windows), C(windows)] on windows gives
        // [(B,1),(C,2)].
        IReadOnlyList<(EigenesWerkzeug w, int idx)> SichtbareMitIndex() => liste.Select((w, n) => (w, n)).Where(x => EigeneWerkzeuge.Passt(x.w, system)).ToArray();
        bool Speichern(IReadOnlyList<EigenesWerkzeug> neu)
        {
            if (!NochGueltig()) return false;
            // Only I/O, access and JSON errors are caught and reported through melde; other
            // exceptions propagate.
            try
            {
              if (vorschau) _eigeneVorschau = neu; else EigeneWerkzeuge.Speichern(datei, liste, neu);
              // The ring is rebuilt by re-running this method, which reloads the list from the
              // file or from _eigeneVorschau.
              _ringAktualisieren?.Invoke(EigenerWerkzeugring(bezug, sitzung, angeboten, melde));
              return true;
            }
            catch (Exception e) when (e is IOException or System.UnauthorizedAccessException or System.Text.Json.JsonException)
            { melde(Sprache.T(EigeneFehler)); return false; }
        }
        var sichtbar = SichtbareMitIndex();
        Ringseite Seite(EigenesWerkzeug w, int index, int platz)
        {
            var punkte = new List<Unterpunkt>();
            // The device must offer a path-taking tool whose Id matches the custom tool's action.
            var aktion = angeboten.FirstOrDefault(x => x.Id == EigeneWerkzeuge.Aktion(w) && x.MitPfad);

            var pfadGueltig = aktion is not null && EigeneWerkzeuge.PfadGueltig(w.Path, system);

            var gerufen = w.Listing;
            // The preview shows the output locally; otherwise the matched tool is started under
            // the custom name, with the stored path.
            punkte.Add(new Unterpunkt(Sprache.T(gerufen ? "Inhalt auflisten" : "Öffnen"), SymbolWerkzeuge, () => { if (!NochGueltig() || aktion is null) return; if (vorschau) ZeigeAusgabe(bezug, w.Name, w.Path, null); else StarteWerkzeugAsync(bezug, sitzung!, aktion with { Titel = w.Name }, melde, w.Path); },
                pfadGueltig, pfadGueltig ? w.Path : Sprache.T(EigeneNichtUnterstuetzt), null, gerufen));
            punkte.Add(new Unterpunkt(Sprache.T("Bearbeiten"), "M5,16 L16,5 L19,8 L8,19 H5 Z", () => EigenesWerkzeugFormular(bezug, system, w, NochGueltig, neu => { var neuListe = liste.ToArray(); neuListe[index] = neu; return Speichern(neuListe); }, melde), true, null, null, true));
            // Moves swap with the neighbour in visible order, not in raw order. Example: with
            // sichtbar [(B,1),(C,3)], moving C up swaps liste[3] and liste[1], skipping the hidden
            // entry at 2.
            Unterpunkt Rutsch(string t, string d, int delta, bool aktiv) => new(Sprache.T(t), d, () =>
            {
                if (!NochGueltig()) return;
                var neu = liste.ToArray(); var anderer = sichtbar[platz + delta].idx;
                (neu[index], neu[anderer]) = (neu[anderer], neu[index]);
                Speichern(neu);
            }, aktiv, null, null, true);
            punkte.Add(Rutsch("Nach oben", "M5,14 L12,7 L19,14", -1, platz > 0));
            punkte.Add(Rutsch("Nach unten", "M5,10 L12,17 L19,10", 1, platz + 1 < sichtbar.Count));
            // This entry only opens a confirmation page; the confirm item removes the tool by its
            // full-list index.
            punkte.Add(new Unterpunkt(Sprache.T("Entfernen"), "M6,6 L18,18 M6,18 L18,6", () => { }, true, null,
                () => Task.FromResult(new Ringseite(Sprache.T("Werkzeug entfernen?"), new[] { new Unterpunkt(Sprache.T("Entfernen"), "M6,6 L18,18 M6,18 L18,6", () => Speichern(liste.Where((_, i) => i != index).ToArray()), true, null, null, true) }, w.Name)), false));
            return new Ringseite(w.Name, punkte, pfadGueltig ? w.Path : w.Path + "\n" + Sprache.T(EigeneNichtUnterstuetzt));
        }
        var eintraege = new List<Unterpunkt>();
        for (var platz = 0; platz < sichtbar.Count; platz++)
        {
            var (w, index) = sichtbar[platz];
            // The copy is needed because a for-loop variable is shared by every closure, so each
            // page would otherwise see the final platz.
            var stelle = platz;
            eintraege.Add(new Unterpunkt(w.Name, SymbolWerkzeuge, () => { }, true, w.Path, () => Task.FromResult(Seite(w, index, stelle)), false));
        }
        // The limit of 80 counts the whole list, including tools hidden for other systems.
        eintraege.Add(new Unterpunkt(Sprache.T("Werkzeug anlegen"), "M12,5 V19 M5,12 H19", () => EigenesWerkzeugFormular(bezug, system, null, NochGueltig, neu => Speichern([.. liste, neu]), melde),
            liste.Count < 80, liste.Count < 80 ? null : Sprache.T("Höchstens 80 eigene Werkzeuge möglich."), null, true));
        return new Ringseite(Sprache.T("Eigene Werkzeuge"), eintraege, null);
    }

    private void TastaturZuGedrueckt(TopLevel top, RoutedEventArgs e)
    {
        // Marking the event handled keeps the press from reaching controls underneath.
        e.Handled = true;
        TastaturSchliessen(top);
    }

    /// <summary>
    /// Placement is posted to the UI thread, so it runs after the current handler returns.
    /// </summary>
    private void TastaturZuSpaeterPlatzieren(TopLevel top)
        => Dispatcher.UIThread.Post(() => TastaturZuPlatzieren(top));

    /// <summary>Knopf zum Schließen der Bildschirmtastatur über deren Oberkante, nur solange ein Textfeld den Fokus hat.</summary>
    private void TastaturZuPlatzieren(TopLevel top)
    {
        if (_tastaturZu is null) return;
        var schicht = OverlayLayer.GetOverlayLayer(top);
        if (schicht is null) return;
        var pane = top.InputPane;
        // The button is shown only while the pane is open and a TextBox has focus.
        var offen = pane is not null && pane.State == InputPaneState.Open && top.FocusManager?.GetFocusedElement() is TextBox;
        // It is added to the overlay once and stays there; later it is hidden through IsVisible.
        if (offen && _tastaturZu.Parent is null) schicht.Children.Add(_tastaturZu);
        // Brushes are reapplied on each call, so skin changes take effect.
        _tastaturZu.Background = Skin.Panel;
        _tastaturZu.BorderBrush = Skin.BorderSoft;
        _tastaturZu.IsVisible = offen;
        if (!offen) return;
        // When the pane reports no occluded height, the window's bottom edge is used instead.
        var unten = pane!.OccludedRect.Height > 0 ? pane.OccludedRect.Top : top.Bounds.Height;
        // The button is pinned 10 px from the right edge and 8 px above the keyboard, and never
        // higher than 8 px from the top. For example, a 400-wide window gives left 344, and a
        // bottom at 600 gives top 554.
        Canvas.SetLeft(_tastaturZu, top.Bounds.Width - 46 - 10);
        Canvas.SetTop(_tastaturZu, Math.Max(8, unten - 38 - 8));
    }
}
