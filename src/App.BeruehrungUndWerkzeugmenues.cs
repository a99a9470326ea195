/*
 * Turns touch and mouse input on the remote picture into pointer moves, button presses and wheel
 * steps for the open session, and builds the session's tool menus for keys, displays and files.
 * Gedrueckt, Bewegt and Losgelassen share per-press state (start point, drag flag, held button,
 * stopwatches, finger table, pinch start), so they must run in that order for each press. Touchpad
 * mode steers the remote pointer from its last position by relative finger motion, and direct mode
 * puts it under the finger. Two fingers pinch-zoom the view, and a short two-finger tap is a right
 * click. The menu builders return empty menus when there is no session and no preview.
 */
using Avalonia;using Avalonia.Controls;using Avalonia.Controls.ApplicationLifetimes;using Avalonia.Input;using Avalonia.Media;using Avalonia.Media.Imaging;using Avalonia.Layout;using Avalonia.Themes.Fluent;using Avalonia.Threading;using ElvaVik.Probe.Kern;using System;using System.Collections.Generic;using System.Linq;using System.Threading.Tasks;using System.Diagnostics;using System.IO;using System.Net.Http;using System.Runtime.InteropServices;using System.Text.Json.Nodes;using System.Reflection;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    private sealed partial class Bildansicht { internal void Gedrueckt(object? a, PointerPressedEventArgs e) {
        // Without a session the event is left unhandled and nothing is tracked. With one, every
        // press first counts as activity.
        if (app._sitzung is null) return; e.Handled = true; app.ArbeitBemerkt();
        // A touch on the picture closes an open tool menu through its close action, or else hides
        // the tool overlay.
        if (app._werkzeugSchliessen is { } schliessen) schliessen(); else if (app._werkzeugUeberlage is { } ueberlage) ueberlage.IsVisible = false;
        // Fingers are keyed by pointer id in frame coordinates. The pinch math in Bewegt and the
        // finger count checks all read this table.
        finger[e.Pointer.Id] = e.GetPosition(Rahmen());
        // A second finger turns the press into a pinch gesture. Everything that belonged to a
        // possible click or drag is cancelled first.
        if (finger.Count >= 2) {
            // zweiter Finger während eines Klicks oder einer Ziehentscheidung: der Klick verfällt
            if (gezogen && (!Touchpad || tasteUnten)) app._sitzung.Taste(0, false);
            // Cancelling the hold timer here keeps the long-press hint and vibration from firing
            // during a pinch.
            tasteUnten = zieheMitTaste = false; halteUhr?.Dispose(); app.ZeigeZustand(null);
            // The two-finger stopwatch is what Losgelassen uses to tell a quick two-finger tap
            // (right click) from a pinch.
            zweiFinger.Restart(); start = null; gezogen = false;
            // The gesture start stores finger distance, finger centre, zoom and offset. Bewegt
            // scales and shifts relative to these, not to the previous frame.
            var (abstand, mitte) = Fingergeste(); geste = (abstand, mitte, zoom, versatz); return;
        }
        // Once a pinch is running, or the touch lies outside the picture, no single-finger
        // handling starts.
        if (geste is not null || Relativ(e.GetPosition(app._bild)) is not (var x, var y)) return;
        // Capturing the pointer makes move and release events arrive here even when the finger
        // leaves the picture. start is kept in picture coordinates, and startRahmen and letzte in
        // frame coordinates.
        e.Pointer.Capture(app._bild!); start = e.GetPosition(app._bild); startRahmen = letzte = e.GetPosition(Rahmen()); gezogen = false;
        if (Touchpad)
        {
            // Doppeltipp auf der Stelle: die zweite Berührung wird gehalten (der Klick gehört noch nicht zur Taste)
            zieheMitTaste = (tippUhr.IsRunning && tippUhr.ElapsedMilliseconds < 350 && Math.Abs(start.Value.X - tippOrt.X) + Math.Abs(start.Value.Y - tippOrt.Y) < 40);
            // uhr times this press. Bewegt compares it to 500 ms to decide whether a drag holds
            // the button, and Losgelassen uses it to pick left or right click.
            uhr.Restart();
            // After 500 ms without release, LangGehalten shows the hint. The old timer is disposed
            // first, so only one is ever pending.
            halteUhr?.Dispose(); halteUhr = DispatcherTimer.RunOnce(LangGehalten, TimeSpan.FromMilliseconds(500));
            return;
        }
        // In direct mode the remote pointer jumps to the touched spot at once, with no button
        // pressed yet.
        uhr.Restart(); app._sitzung.Zeiger(x, y); app.SetzeZeiger((x, y));
    } internal void LangGehalten() {
        // The hint only appears while the same single finger is still down and has not started to
        // drag. It tells the user that releasing now gives a right click.
        if (start is not null && !gezogen && finger.Count == 1)
            app.ZeigeZustand(Sprache.T("Loslassen: Rechtsklick · Ziehen: Taste halten"));
        // The vibration runs even when the hint is skipped.
        Vibrieren?.Invoke(Spuerbar.Leicht);
    } internal void Bewegt(object? a, PointerEventArgs e) {
        if (app._sitzung is null) return;
        // Only fingers already seen in Gedrueckt are updated, so a hovering mouse never enters the
        // finger table.
        if (finger.ContainsKey(e.Pointer.Id)) finger[e.Pointer.Id] = e.GetPosition(Rahmen());
        // A pinch needs both a recorded start and at least two fingers still down. After one
        // finger lifts, this branch stops and the single-finger path returns early, because start
        // was cleared.
        if (geste is { } beginn && finger.Count >= 2) {
            var (d, m, zoom0, v0) = beginn;
            e.Handled = true;
            // The zoom scales with the ratio of finger distances and stays between 1 and 5. For
            // example, a start zoom of 1 with the distance growing from 100 to 150 gives 1.5.
            var (abstand, mitte) = Fingergeste(); var z = zoom = Math.Clamp(zoom0 * abstand / d, 1, 5);
            // Zoom um den Mittelpunkt der Finger
            var m0 = (m - v0) / zoom0;
            // Choosing the offset as centre minus m0 times the zoom keeps that same picture point
            // under the moving centre.
            var v = (Vector)mitte - (Vector)m0 * z;
            var frei = app._bild!.Bounds;
            // The offset is held between picture size times (1 − zoom) and 0, so the zoomed
            // picture always covers the frame. For a 400 px wide picture at zoom 1.5, x stays
            // within −200…0.
            versatz = new Vector(Math.Clamp(v.X, frei.Width - frei.Width * z, 0), Math.Clamp(v.Y, frei.Height - frei.Height * z, 0));
            Anwenden();                                                  // die Mitte folgt den Fingern
            return;
        }
        // Moves outside the picture, or with no press started, are ignored.
        if (start is not { } anfang || Relativ(e.GetPosition(app._bild)) is not (var x, var y)) return;
        e.Handled = true; var p = e.GetPosition(app._bild);
        if (Touchpad) {
            var pf = e.GetPosition(Rahmen());                // Fingerweg in Rahmenkoordinaten
            // Motion counts as a drag only after more than 8 px of x-plus-y travel from the touch
            // point.
            if (!gezogen && Math.Abs(pf.X - startRahmen.X) + Math.Abs(pf.Y - startRahmen.Y) > 8)
            {
                gezogen = true; halteUhr?.Dispose();
                // die Taste geht erst runter, wenn die Ziehabsicht klar ist: lange gehalten, oder Doppeltipp
                if (zieheMitTaste || uhr!.ElapsedMilliseconds >= 500) { app._sitzung.Taste(0, true); tasteUnten = true; app.ZeigeZustand(Sprache.T("Taste gedrückt")); Vibrieren?.Invoke(Spuerbar.Leicht); }
                else app.ZeigeZustand(null);                // erst losgelaufen: der Hinweis gehörte zur Berührung, kein Nachhall
            }
            // Ziehen wie auf dem Trackpad: der Zeiger läuft vom letzten Stand aus
            if (gezogen && Bildgroesse() is (var sx, var sy)) {
                // Touchpad motion starts from the last remote pointer position, or from the
                // picture centre when none is known yet.
                var (zsx, zsy) = app._zeigerstelle ?? (0.5, 0.5);
                // Finger travel is divided by the zoom, multiplied by 1.4 and divided by the size
                // from Bildgroesse, then clamped to 0…1. For example, 50 px right at zoom 1 with a
                // width of 700 adds 50·1.4/700 = 0.1.
                var q = (Math.Clamp(zsx + (pf.X - letzte.X) / zoom * 1.4 / sx, 0, 1), Math.Clamp(zsy + (pf.Y - letzte.Y) / zoom * 1.4 / sy, 0, 1));
                app._eigeneBewegungBis = DateTime.UtcNow.AddMilliseconds(600);
                // After moving the remote pointer, HalteImBlick gets the new point and the size,
                // so the view can keep the pointer visible.
                app._sitzung.Zeiger(q.Item1, q.Item2); app.SetzeZeiger(q); HalteImBlick(q, (sx, sy)); }
            // letzte only moves once dragging has started. The first step after the threshold
            // therefore includes the travel made since the touch.
            if (gezogen) letzte = pf;
            return;
        }
        // In direct mode the left button goes down as soon as the finger passes the 8 px
        // threshold, and it stays down until release.
        if (!gezogen && Math.Abs(p.X - anfang.X) + Math.Abs(p.Y - anfang.Y) > 8) { gezogen = true; app._sitzung.Taste(0, true); }
        if (gezogen) { app._sitzung.Zeiger(x, y); app.SetzeZeiger((x, y)); }
    } internal void Losgelassen(object? a, PointerReleasedEventArgs e) {
        // The finger leaves the table before any checks, so the count below is the number of
        // fingers still down.
        finger.Remove(e.Pointer.Id);
        halteUhr?.Dispose();
        // While a pinch is recorded, releasing a finger never produces a click. The gesture only
        // ends when the last finger lifts.
        if (geste is { } beginn) {
            if (finger.Count == 0) {
                geste = null;
                // A two-finger tap means touchpad mode, under 350 ms, a zoom change under 0.03 and
                // less than 6 px of offset shift. It sends a full right click. A real pinch fails
                // these limits and sends nothing.
                if (app._sitzung is { } sitzung && Touchpad && zweiFinger!.ElapsedMilliseconds < 350 && Math.Abs(zoom - beginn.Item3) < 0.03 && (versatz - beginn.Item4).Length < 6) { sitzung.Taste(1, true); sitzung.Taste(1, false); Vibrieren?.Invoke(Spuerbar.Deutlich); }
            }
            e.Pointer.Capture(null);
            return;
        }
        // A release without a recorded start, for example after a pinch or outside the picture,
        // sends nothing.
        if (app._sitzung is null || start is not { } s) return;
        e.Handled = true; start = null; e.Pointer.Capture(null);
        if (Touchpad) {
            // Releasing after a held-button drag only lets the button go. No extra click follows.
            if (tasteUnten) { app._sitzung.Taste(0, false); tasteUnten = false; }     // gehaltene Taste loslassen, aber es gab keinen Klick zu senden
            app.ZeigeZustand(null); zieheMitTaste = false;
            var ende = e.GetPosition(Rahmen()); var weg = Math.Abs(ende.X - startRahmen.X) + Math.Abs(ende.Y - startRahmen.Y);
            Protokoll?.Invoke($"Touchpad: {uhr!.ElapsedMilliseconds} ms, Weg {weg:0} (Abschluss), bewegt {gezogen}");
            // Resetting the tap stopwatch after any movement keeps the next tap from being read as
            // the second half of a double tap.
            if (gezogen || weg > 8) { tippUhr!.Reset(); return; }   // Bewegung ist kein Tipp, auch wenn der Abschluss eng am Start liegt
            // On the touchpad, presses of 500 ms or more give button 1 (right) and shorter ones
            // give button 0 (left). Each is sent as down then up.
            var l = uhr!.ElapsedMilliseconds >= 500 ? 1 : 0;
            if (l == 1) Vibrieren?.Invoke(Spuerbar.Deutlich);                       // bestätigt die Rechtstaste
            app._sitzung.Taste(l, true); app._sitzung.Taste(l, false);
            // The tap spot is stored in picture coordinates, the same space in which Gedrueckt
            // compares the next start for a double tap.
            tippOrt = s; tippUhr.Restart(); return;
        }
        // A direct-mode drag already holds button 0, so releasing only lets it go.
        if (gezogen) { app._sitzung.Taste(0, false); return; }
        // Direct mode uses a 600 ms threshold for the right click, unlike the 500 ms on the
        // touchpad.
        var n = uhr!.ElapsedMilliseconds >= 600 ? 1 : 0;             // lange Berührung = Rechtsklick
        if (n == 1) Vibrieren?.Invoke(Spuerbar.Deutlich);
        app._sitzung.Taste(n, true); app._sitzung.Taste(n, false);
    } internal void ErfassungVerloren(object? a, PointerCaptureLostEventArgs e) => finger.Remove(e.Pointer.Id);
    /// <summary>
    /// Resetting the zoom also drops all tracked fingers and any pinch, then redraws with zoom 1
    /// and no offset.
    /// </summary>
    internal void ZoomAufheben() { zoom = 1; versatz = new Vector(0, 0); finger.Clear(); geste = null; Anwenden(); } internal void Gedreht(object? a, PointerWheelEventArgs e) {
        if (app._sitzung is null) return; e.Handled = true;
        // The wheel delta becomes a whole number of units, rounded. For example, one notch down
        // (Delta.Y −1) sends −120, and a half step sends 60.
        app._sitzung.Rad((int)Math.Round(e.Delta.Y * 120));
    } }   // Rad: 120 = eine Raste
    private sealed partial class Werkzeugmenues { public App app; public Action<string> melde; public Button? dateien, ablage; public Action? touchpadWahl, direktWahl; internal MenuFlyout TastenMenue() { var fly = new MenuFlyout();
        // With no session, a menu is only built in preview. Then the entries just show their
        // message.
        var s = app._sitzung; if (s is null && !Vorschau) return fly;
        // Each entry pairs a label with the key codes that Kombination sends for it. The modifier
        // constants come first in the list.
        var taste = new[] { (Sprache.T("Windows-Taste"), new[] { Win }), ("Esc", new[] { 27 }), ("Tab", new[] { 9 }), (Sprache.T("Alt+Tab (Fenster wechseln)"), new[] { Alt, 9 }), (Sprache.T("Strg+C (Kopieren)"), new[] { Strg, 67 }), (Sprache.T("Strg+V (Einfügen)"), new[] { Strg, 86 }), (Sprache.T(""), new[] { Strg, 88 }), (Sprache.T("Strg+Z (Rückgängig)"), new[] { Strg, 90 }), (Sprache.T("Strg+A (Alles markieren)"), new[] { Strg, 65 }), (Sprache.T("Strg+S (Speichern)"), new[] { Strg, 83 }), (Sprache.T("Entf"), new[] { 46 }), (Sprache.T("F5 (Aktualisieren)"), new[] { 116 }), (Sprache.T("Alt+F4 (Fenster schließen)"), new[] { Alt, 115 }), (Sprache.T("Win+D (Desktop)"), new[] { Win, 68 }), (Sprache.T("Win+E (Explorer)"), new[] { Win, 69 }), (Sprache.T("Win+R (Ausführen)"), new[] { Win, 82 }), (Sprache.T("Strg+Umschalt+Esc (Task-Manager)"), new[] { Strg, Umschalt, 27 }) };
        // The macOS list replaces the default list. Its ⌘ entries use the Strg constant and its
        // ctrl entries use the Win constant.
        if (s?.Zielsystem == "macos") taste = new[] { (Sprache.T("⌘ Leertaste (Spotlight)"), new[] { Strg, 32 }), (Sprache.T("⌘ Tab (Programm wechseln)"), new[] { Strg, 9 }), ("Esc", new[] { 27 }), ("Tab", new[] { 9 }), (Sprache.T("⌘ C (Kopieren)"), new[] { Strg, 67 }), (Sprache.T("⌘ V (Einfügen)"), new[] { Strg, 86 }), (Sprache.T("⌘ X (Ausschneiden)"), new[] { Strg, 88 }), (Sprache.T("⌘ Z (Rückgängig)"), new[] { Strg, 90 }), (Sprache.T("⌘ A (Alles markieren)"), new[] { Strg, 65 }), (Sprache.T("⌘ S (Sichern)"), new[] { Strg, 83 }), (Sprache.T("⌘ W (Fenster schließen)"), new[] { Strg, 87 }), (Sprache.T("⌘ Q (Programm beenden)"), new[] { Strg, 81 }), (Sprache.T("⌘ F (Suchen)"), new[] { Strg, 70 }), (Sprache.T("⌘ N (Neu)"), new[] { Strg, 78 }), (Sprache.T("ctrl ↑ (Mission Control)"), new[] { Win, 38 }), (Sprache.T("ctrl ← (Schreibtisch links)"), new[] { Win, 37 }), (Sprache.T("ctrl → (Schreibtisch rechts)"), new[] { Win, 39 }) };
        // The else binds to this linux check, so only macOS gets the two extra entries appended.
        // Any other target system keeps the default list.
        if (s?.Zielsystem == "linux") taste = new[] { (Sprache.T("Super (Aktivitäten/Menü)"), new[] { Win }), ("Esc", new[] { 27 }), ("Tab", new[] { 9 }), (Sprache.T("Alt+Tab (Fenster wechseln)"), new[] { Alt, 9 }), (Sprache.T("Strg+C (Kopieren)"), new[] { Strg, 67 }), (Sprache.T("Strg+V (Einfügen)"), new[] { Strg, 86 }), (Sprache.T(""), new[] { Strg, 88 }), (Sprache.T("Strg+Z (Rückgängig)"), new[] { Strg, 90 }), (Sprache.T("Strg+A (Alles markieren)"), new[] { Strg, 65 }), (Sprache.T("Strg+S (Speichern)"), new[] { Strg, 83 }), (Sprache.T("Strg+Umschalt+V (Einfügen im Terminal)"), new[] { Strg, Umschalt, 86 }), (Sprache.T("Strg+Alt+T (Terminal)"), new[] { Strg, Alt, 84 }), (Sprache.T("Alt+F2 (Befehl ausführen)"), new[] { Alt, 113 }), (Sprache.T("Alt+F4 (Fenster schließen)"), new[] { Alt, 115 }), (Sprache.T("Strg+Alt+← (Arbeitsfläche links)"), new[] { Strg, Alt, 37 }), (Sprache.T("Strg+Alt+→ (Arbeitsfläche rechts)"), new[] { Strg, Alt, 39 }), (Sprache.T(""), new[] { 44 }) };
        else if (s?.Zielsystem == "macos") taste = [..taste, (Sprache.T("⌥ ⌘ Esc (Sofort beenden)"), new[] { Alt, Strg, 27 }), (Sprache.T("⇧ ⌘ 4 (Bildschirmfoto)"), new[] { Strg, Umschalt, 52 })];
        // Linux and macOS targets get four program buttons above the keys, then a separator.
        if (s?.Zielsystem is "linux" or "macos")
        {
            // Systemknöpfe: Terminal, Einstellungen, Dateien, Systemmonitor — je eine Aktion + Meldung
            bool mac = s?.Zielsystem == "macos";
            foreach (var (beschriftung, name) in new[] {
                (Sprache.T("Terminal öffnen"), "terminal"), (mac ? Sprache.T("Systemeinstellungen öffnen") : Sprache.T("Einstellungen öffnen"), "einstellungen"),
                (mac ? Sprache.T("Finder öffnen") : Sprache.T("Dateimanager öffnen"), "dateien"), (mac ? Sprache.T("Aktivitätsanzeige öffnen") : Sprache.T("Systemmonitor öffnen"), "systemmonitor") }) fly.Items.Add(Eintrag(beschriftung, () => { s?.Aktion(name); melde(beschriftung + " …"); }, true));
            fly.Items.Add(new Separator()); }
        // The message keeps only the text before " (". For example, "Strg+C (Kopieren)" reports
        // "Strg+C" plus the translated " gesendet".
        foreach (var (text, tasten) in taste) fly.Items.Add(Eintrag(text, () => { if (s is not null) Kombination(s, tasten); melde(text.Split(" (", StringSplitOptions.None)[0] + Sprache.T(" gesendet")); }, true));
        return fly; } internal void StrgAltEntfGeklickt(object? a, global::Avalonia.Interactivity.RoutedEventArgs b) {
        var s = app._sitzung; if (s is null) return;
        s.StrgAltEntf();
        // The same StrgAltEntf call is reported as opening the activity monitor on macOS, the
        // system monitor on Linux, and as the key combination elsewhere.
        melde(s.Zielsystem == "macos" ? (Sprache.T("Aktivitätsanzeige öffnen") + " …") : s.Zielsystem == "linux" ? (Sprache.T("Systemmonitor öffnen") + " …") : Sprache.T("Strg+Alt+Entf gesendet"));
    } internal MenuFlyout BildschirmMenue() { var fly = new MenuFlyout();
        var s = app._sitzung; if (s is null && !Vorschau) return fly;
        // In preview without a session, a fixed list stands in: two 1920×1080 displays and index
        // 99 for the combined picture.
        var (liste, aktiv) = app._bildschirme; if (s is null && Vorschau) liste = [new ElvaVik.Probe.Kern.Fernsitzung.Bildschirm(0, "", 1920, 1080, true), new ElvaVik.Probe.Kern.Fernsitzung.Bildschirm(1, "", 1920, 1080, false), new ElvaVik.Probe.Kern.Fernsitzung.Bildschirm(99, "", 3840, 1080, false)];
        // With zero or one display known there is nothing to choose. The user gets a message, a
        // fresh list is requested, and the menu stays empty.
        if (liste.Count <= 1) { melde(liste.Count == 1 ? Sprache.T("Dieses Gerät hat einen Bildschirm") : Sprache.T("Bildschirme werden noch gelesen …")); s?.BildschirmeAnfordern(); return fly; }
        // Sorting by index puts entry 99 last.
        foreach (var b in liste.OrderBy(b => b.Index))
        {
            // Index 99 stands for all displays in one picture, not for a single display.
            bool alle = b.Index == 99;
            // Example label: "✓ Bildschirm 1 (Haupt) · 1920×1080". The size part is left out when
            // the width is 0.
            var text = (b.Index == aktiv ? "✓ " : "") + (alle ? Sprache.T("Alle Bildschirme in einem Bild") : Sprache.T("Bildschirm {0}", b.Index + 1) + (b.Haupt ? Sprache.T(" (Haupt)") : "") + (b.Breite > 0 ? $" · {b.Breite}×{b.Hoehe}" : ""));
            // The active display's entry is disabled. Choosing another one updates the remembered
            // selection at once, without waiting for the session.
            fly.Items.Add(Eintrag(text, () => { s?.BildschirmWaehlen(b.Index); app._bildschirme = (liste, b.Index); melde(alle ? Sprache.T("Alle Bildschirme in einem Bild") : Sprache.T("Wechsle auf Bildschirm {0} …", b.Index + 1)); }, b.Index != aktiv));
        }
        return fly; } internal async Task<IReadOnlyList<Unterpunkt>> BildschirmUnterpunkteAsync() {
        var sitzung = app._sitzung;
        // With a session, the display list is requested again rather than taken from what was
        // remembered.
        var stand = sitzung is not null ? await sitzung.HoleBildschirmeAsync() : app._bildschirme;     // nachgefragt, nicht der zuletzt gemerkte Stand
        if (sitzung is null && Vorschau) stand = ([new ElvaVik.Probe.Kern.Fernsitzung.Bildschirm(0, "", 1920, 1080, true), new ElvaVik.Probe.Kern.Fernsitzung.Bildschirm(1, "", 1920, 1080, false), new ElvaVik.Probe.Kern.Fernsitzung.Bildschirm(99, "", 3840, 1080, false)], 0);
        // The session is compared by reference after the await.
        if (!ReferenceEquals(sitzung, app._sitzung)) return [];       // die Sitzung hat gewechselt, während nachgefragt wurde: der Stand gehört nicht mehr her
        app._bildschirme = stand;
        // The pick callback captures this session and this list, so the check below decides
        // whether a late pick still applies.
        return BildschirmRingpunkte(stand.Item1, stand.Item2, index =>
        {
            // A pick is dropped if the session changed or has closed since the ring was built.
            if (!ReferenceEquals(sitzung, app._sitzung) || sitzung?.IstOffen == false) return;
            sitzung?.BildschirmWaehlen(index);
            app._bildschirme = (stand.Item1, index);
            melde(index == 99 ? Sprache.T("Alle Bildschirme in einem Bild") : Sprache.T("Wechsle auf Bildschirm {0} …", index + 1));
        });
    } internal MenuFlyout DateienMenue() { var hilfe = new Dateimenueaktionen(); hilfe.menues = this; var fly = new MenuFlyout();
        // Dateimenueaktionen receives this menu and the current session. Its handlers run the file
        // entries.
        hilfe.s = app._sitzung; if (hilfe.s is null && !Vorschau) return fly;
        // On desktop the entry reads "Datei senden", otherwise it names sending from the phone.
        var senden = Eintrag(Desktop ? Sprache.T("Datei senden") : Sprache.T("Datei vom Handy senden …"), hilfe.DateiSenden, true);
        // The Tag gives the ring view its label and icon path. Only the "holen" entry also passes
        // a loader (HolenRingAsync).
        senden.Tag = new Ringangabe(Sprache.T("Datei senden"), "M6,3 H14 L19,8 V21 H6 Z M14,3 V8 H19 M9.5,14.5 L12,12 L14.5,14.5 M12,12 V18", null, false); fly.Items.Add(senden);
        hilfe.fotos = FotoAuswahl;
        // The photo entry exists only when FotoAuswahl is set. Its ring label drops the trailing "
        // …".
        if (hilfe.fotos is not null) { var mitFoto = Eintrag(Sprache.T("Foto oder Video senden …"), hilfe.FotoSenden, true); mitFoto.Tag = new Ringangabe(Sprache.T("Foto oder Video senden …").TrimEnd(' ', '…'), "M6,3 H14 L19,8 V21 H6 Z M14,3 V8 H19 M9.5,14.5 L12,12 L14.5,14.5 M12,12 V18", null, false); fly.Items.Add(mitFoto); }
        var holen = Eintrag(Sprache.T("Datei vom Rechner holen …"), hilfe.DateiHolen, true);
        holen.Tag = new Ringangabe(Sprache.T("Datei holen"), "M6,3 H14 L19,8 V21 H6 Z M14,3 V8 H19 M9.5,14.5 L12,12 L14.5,14.5 M12,12 V18", hilfe.HolenRingAsync, false); fly.Items.Add(holen);
        // The exchange folder entry uses the shared "Ordner" icon instead of the file path.
        var ordner = Eintrag(DesktopText("T.Hilfe.Austauschordner"), hilfe.OrdnerOeffnen, true);
        ordner.Tag = new Ringangabe(DesktopText("T.Hilfe.Austauschordner"), DesktopSymbole.Pfade["Ordner"], null, false); fly.Items.Add(ordner);
        return fly; } }
}
