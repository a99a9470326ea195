/*
 * Nested helper classes of App that carry the state and handlers of the remote-session and
 * device-ID screens. Sitzungsrahmen holds the controls and callbacks shared by one connection and
 * closes it, either through the desktop owner or by disconnecting and returning to the main view.
 * Sitzungsbegleiter receives callbacks from the open Fernsitzung, often off the UI thread, and
 * posts UI updates that take effect only while app._sitzung still refers to its own session.
 * Kennungsformular checks a nine-digit ID and an eight-character pairing code before connecting or
 * claiming a device. The remaining classes run the test-picture check, rebuild a window menu when
 * the language changes, and cancel a pending link.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : global::Avalonia.Application
{
    /// <summary>
    /// Gemeinsamer Stand einer Zuschaltung: Gerät, Trennen-Knopf, Wartefeld und Bänder.
    /// </summary>
    private sealed partial class Sitzungsrahmen
    {
        public App app = null!;
        public Button trennen = null!;
        public Geraetezeile g = null!;
        /// <summary>
        /// Passed to Fernsitzung.OeffneAsync as its cancellation token.
        /// </summary>
        public CancellationToken abbruch;
        /// <summary>
        /// Advanced by Sitzungsbegleiter.Fortschritt, first to 55 and then to 75.
        /// </summary>
        public Ringwartefeld wartefeld = null!;
        public Border schutzband = null!;
        public Border sperrband = null!;
        // The view's status line (from any thread), end panel, first-picture step and the broker's
        // hints while connecting.
        public Action<string> ZeigeStand = null!;
        public Action<string> ZeigeEnde = null!;
        public Action<string> Verbindungshinweis = null!;
        public Action ErstesBild = null!;

        /// <summary>
        /// With a desktop owner, closing is handed over entirely and the local steps are skipped.
        /// Otherwise reconnecting is cancelled first, then the disconnect is awaited, and only then
        /// is the main view shown with index 0.
        /// </summary>
        internal async Task SchliessenAsync()
        {
            if (app._desktopBesitzer is { } besitzer)
            {
                await besitzer.DesktopSitzungSchliessen(app);
                return;
            }
            app.WiederverbindenAbbrechen();
            await app.TrenneAsync();
            app.ZeigeRahmen(app._hauptansicht);
            app.Zeige(0);
        }

        /// <summary>
        /// This is async void because it is an event handler. The button is disabled first, so
        /// repeated clicks during the close have no effect. Unlike SchliessenAsync, the switch back
        /// to the main view sits in finally, so it still happens when TrenneAsync throws.
        /// </summary>
        internal async void TrennenGeklickt(object? sender, RoutedEventArgs e)
        {
            trennen.IsEnabled = false;
            if (app._desktopBesitzer is { } besitzer)
            {
                await besitzer.DesktopSitzungSchliessen(app);
                return;
            }
            app.WiederverbindenAbbrechen();
            try
            {
                await app.TrenneAsync();
            }
            finally
            {
                app.ZeigeRahmen(app._hauptansicht);
                app.Zeige(0);
            }
        }
    }

    /// <summary>
    /// Begleitet eine geöffnete Fernsitzung: Bildeingang, Schutz- und Sperrmeldungen,
    /// Bildwache und Sitzungsende.
    /// </summary>
    private sealed class Sitzungsbegleiter
    {
        /// <summary>
        /// Gets a tick stamp at Eingang when a frame arrives and at Ausgang when a picture is
        /// shown, and is handed to app.Bildwache on every timer tick.
        /// </summary>
        public Bildwachenstand bildfortschritt = null!;
        public int zwischenschritte;
        public string token = "";
        public bool eigenesGeraet;
        public Fernsitzung sitzung = null!;
        public IDisposable? begleitung;
        /// <summary>
        /// Stays 0 until Ende first passes its checks. Interlocked.Exchange then sets it to 1, so
        /// the end is reported at most once even when threads race.
        /// </summary>
        public int endeGemeldet;
        public ILiveDekoder dekoder = null!;
        public System.Threading.Timer wache = null!;
        /// <summary>
        /// Counts frames passed to the decoder for the current session, which drives the status
        /// line and the first-picture steps.
        /// </summary>
        public int bilder;
        public Stopwatch uhr = null!;
        public Sitzungsrahmen rahmen = null!;

        /// <summary>
        /// The output time is stamped before the picture is handed on, so Bildwache sees each shown
        /// frame.
        /// </summary>
        internal void ZeigeBild(byte[] bild, int breite, int hoehe)
        {
            bildfortschritt.Ausgang(Environment.TickCount64);
            rahmen.app.ZeigeBild(bild, breite, hoehe);
        }

        /// <summary>
        /// The status text goes through ZeigeStand directly, while the wait-field step is posted to
        /// the UI thread. The counter is incremented inside the posted lambda, so the first message
        /// moves the field to 55 and every later one to 75.
        /// </summary>
        internal void Fortschritt(string t)
        {
            rahmen.ZeigeStand(Sprache.T(t));
            Dispatcher.UIThread.Post(() =>
            {
                rahmen.wartefeld.Schritt(++zwischenschritte == 1 ? 55 : 75);
            });
        }

        /// <summary>
        /// Wires the session's progress, PIN prompt and broker hints to this object and the frame,
        /// and uses the frame's cancellation token.
        /// </summary>
        internal Task<Fernsitzung> OeffneAsync() =>
            Fernsitzung.OeffneAsync(Vermittlung, token, rahmen.g.HostId, rahmen.g.Kennung, rahmen.app._konto,
                Fortschritt, rahmen.app.FrageSitzungspinAsync, eigenesGeraet, rahmen.Verbindungshinweis, rahmen.abbruch);

        internal void GetrenntMelden()
        {
            // The check runs on the UI thread. If a newer session has replaced this one in the
            // meantime, nothing is disconnected or reported.
            Dispatcher.UIThread.Post(async () =>
            {
                if (rahmen.app._sitzung != sitzung) return;
                rahmen.app.WiederverbindenAbbrechen();
                await rahmen.app.TrenneAsync();
                rahmen.ZeigeEnde(Sprache.T("Getrennt"));
            });
        }

        internal void BegleitungBeenden()
        {
            begleitung?.Dispose();
        }

        /// <summary>
        /// While a protection message says locked, the remote picture is made fully transparent and
        /// stops taking pointer input. An unlocking message restores both.
        /// </summary>
        internal void SchutzAnzeigen(Schutzmeldung s)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (rahmen.app._sitzung == sitzung)
                {
                    SchutzengelAnzeigen(rahmen.schutzband, s);
                    rahmen.app._bild.Opacity = s.Gesperrt ? 0 : 1;
                    rahmen.app._bild.IsHitTestVisible = !s.Gesperrt;
                }
            });
        }

        internal void SperreAnzeigen(bool gesperrt)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (rahmen.app._sitzung != sitzung) return;
                rahmen.sperrband.IsVisible = gesperrt;
                // After the band changes, the target pointer is requested again, unless the
                // session end has already been cancelled.
                if (!sitzung.Sitzungsende.IsCancellationRequested)
                    sitzung.ZielzeigerAnfordern();
            });
        }

        internal void SperreAufgehoben(string _)
        {
            SperreAnzeigen(false);
        }

        internal void SchutzAufgehoben(string _)
        {
            // Builds an unlocked message stamped with the current UTC time, so clearing goes
            // through the same display path as a real protection message.
            SchutzAnzeigen(new Schutzmeldung("frei", false, DateTime.UtcNow));
        }

        internal void Ende(string grund)
        {
            // Both checks run on the calling thread. A later call for the same session, or any
            // call after a newer session has started, returns here.
            if (rahmen.app._sitzung != sitzung || Interlocked.Exchange(ref endeGemeldet, 1) != 0) return;
            Protokoll?.Invoke("Sitzungsende: " + grund);
            Dispatcher.UIThread.Post(() =>
            {
                // Checked again on the UI thread, because a new session may have started between
                // posting and running.
                if (rahmen.app._sitzung != sitzung) return;
                rahmen.ZeigeEnde(Sprache.T(grund));
                rahmen.app.SitzungEndete(rahmen.g, sitzung, rahmen.app._meldeVerbindungsstand);
            });
            // Runs on the calling thread after the post, not inside it.
            BildschirmWach?.Invoke(false);
        }

        internal bool Laeuft() =>
            rahmen.app._sitzung == sitzung && !sitzung.Sitzungsende.IsCancellationRequested;

        internal void Zeigerform(string text)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (rahmen.app._sitzung == sitzung && !sitzung.Sitzungsende.IsCancellationRequested)
                    rahmen.app.UebernimmZeigerform(text);
            });
        }

        /// <summary>
        /// Matches the TimerCallback signature of the wache timer. It does nothing once another
        /// session is current.
        /// </summary>
        internal void WacheTick(object? _)
        {
            if (rahmen.app._sitzung == sitzung)
                rahmen.app.Bildwache(sitzung, dekoder, bildfortschritt);
        }

        /// <summary>
        /// The argument is ignored. Only the watch timer is disposed.
        /// </summary>
        internal void WacheBeenden(string _)
        {
            wache.Dispose();
        }

        /// <summary>
        /// Frames for a session that is no longer current are dropped before anything is stamped or
        /// decoded.
        /// </summary>
        internal void BildEingang(EncodedFrame f)
        {
            if (rahmen.app._sitzung != sitzung) return;
            bildfortschritt.Eingang(Environment.TickCount64);
            // The payload is copied into a new array with ToArray before decoding.
            dekoder.Dekodiere(f.Payload.ToArray(), f.TimestampUs);
            bilder++;
            // The status is updated on frame 1 and then on every 50th frame (50, 100, …). Only
            // frame 1 uses the singular wording.
            if (bilder == 1 || bilder % 50 == 0)
                rahmen.ZeigeStand(Sprache.T(bilder == 1 ? "Verbunden · {0} · {1} Bild in {2:0} s" : "Verbunden · {0} · {1} Bilder in {2:0} s",
                                            Sprache.T(sitzung.Netzweg), bilder, uhr.Elapsed.TotalSeconds));
            if (bilder == 1)
                Dispatcher.UIThread.Post(rahmen.ErstesBild);
            // When ELVAVIK_AUTOBEDIENEN is exactly "1", the pointer tour starts on the thread pool
            // and is not awaited.
            if (bilder == 1 && Environment.GetEnvironmentVariable("ELVAVIK_AUTOBEDIENEN") == "1")
                Task.Run(() => ZeigerRundgangAsync(sitzung));
        }
    }

    /// <summary>
    /// Verbinden über die neunstellige Kennung oder Aufnehmen ins Konto mit Kopplungscode.
    /// </summary>
    private sealed class Kennungsformular
    {
        public StackPanel codebereich = null!;
        public TextBox kopplung = null!;
        /// <summary>
        /// True only while the shown message is the nine-digit error, so KennungGeaendert clears
        /// that message and no other.
        /// </summary>
        public bool laengenfehler;
        public TextBlock meldung = null!;
        public TextBox kennung = null!;
        public App app = null!;
        public Button einmal = null!;
        public Button aufnehmen = null!;
        public Button mitCode = null!;

        internal void CodebereichUmschalten(object? sender, RoutedEventArgs e)
        {
            codebereich.IsVisible = !codebereich.IsVisible;
            if (codebereich.IsVisible)
                kopplung.Focus();
        }

        internal void Melde(string t)
        {
            // Every new message resets the flag, which is why GepruefteKennung sets it again after
            // calling Melde.
            laengenfehler = false;
            meldung.Text = t;
            meldung.IsVisible = true;
        }

        internal void KennungGeaendert(object? sender, TextChangedEventArgs e)
        {
            // Only ASCII digits are counted, so "123 456 789" clears the error just as "123456789"
            // does.
            if (laengenfehler && (kennung.Text ?? "").Count(char.IsAsciiDigit) == 9)
            {
                laengenfehler = false;
                meldung.Text = "";
                meldung.IsVisible = false;
            }
        }

        internal string? GepruefteKennung()
        {
            // All non-digits are dropped: "123-456-789" becomes "123456789". Eight or ten digits
            // fail with the length message.
            string id = new string((kennung.Text ?? "").Where(char.IsAsciiDigit).ToArray());
            if (id.Length != 9)
            {
                Melde(Sprache.T("Die Kennung hat neun Ziffern."));
                laengenfehler = true;
                return null;
            }
            // A nine-digit ID still needs a catalog, which means being signed in.
            if (app._katalog is null)
            {
                Melde(Sprache.T("Bitte zuerst anmelden."));
                return null;
            }
            return id;
        }

        internal void Verbinden()
        {
            // AufnehmenAsync disables this button while a claim runs, so connecting by Enter is
            // blocked during that time too.
            if (!einmal.IsEnabled) return;
            string? id = GepruefteKennung();
            if (id is null) return;
            // Stored IDs are compared with their spaces removed, because the typed ID has already
            // been reduced to digits.
            var treffer = app._geraete?.FirstOrDefault(g => g.Kennung.Replace(" ", "") == id);
            if (treffer is not null)
            {
                if (treffer.Online)
                {
                    app.Verbinde(treffer);
                    return;
                }
                Melde(Sprache.T("{0} ist gerade nicht erreichbar.", treffer.Name));
                return;
            }
            Melde(Sprache.T("Warte auf Bestätigung am Gerät …"));
            // An ID not in the device list is connected through a Geraetezeile built from the bare
            // ID alone.
            app.Verbinde(new Geraetezeile(id, id, id, "", "online", true, false, "", false, false, id, "", "", int.MaxValue));
        }

        internal void VerbindenGeklickt(object? sender, RoutedEventArgs e)
        {
            Verbinden();
        }

        internal void KennungTaste(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Verbinden();
            }
        }

        internal async Task AufnehmenAsync(bool nurEinmal)
        {
            if (!aufnehmen.IsEnabled) return;
            string? id = GepruefteKennung();
            if (id is null) return;
            // Only letters and digits are kept, then uppercased: "ab12-cd34" becomes "AB12CD34",
            // which has eight characters and passes.
            string code = new string((kopplung.Text ?? "").Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
            if (code.Length != 8)
            {
                Melde(Sprache.T("Der Kopplungscode hat {0} Zeichen.", 8));
                return;
            }
            // All three buttons are disabled so no connect or second claim can start while this
            // one is running. The outer finally re-enables them after any outcome.
            aufnehmen.IsEnabled = mitCode.IsEnabled = einmal.IsEnabled = false;
            try
            {
                try
                {
                    // Recorded before the claim, so a one-time mark is set only for a device that
                    // was not already in the list.
                    bool bekannt = app._geraete?.Any(g => g.Kennung.Replace(" ", "") == id) ?? false;
                    Melde(Sprache.T("Nehme das Gerät ins Konto auf …"));
                    await app._katalog!.ClaimAsync(id, code);
                    // After a successful claim, the device list is fetched again and replaces
                    // app._geraete.
                    app._geraete = await GeraetelisteAsync(app._katalog, await app._katalog.FetchAsync());
                    kopplung.Text = "";
                    // The desktop list beside the field shows the new device and its state.
                    if (Desktop) app.Zeige(app._reiter);
                    // If the claimed device is missing from the new list, the "Nehme das Gerät ins
                    // Konto auf …" message stays as it is.
                    var geraet = app._geraete.FirstOrDefault(g => g.Kennung.Replace(" ", "") == id);
                    if (geraet is not null)
                    {
                        if (nurEinmal && !bekannt)
                            app._einmalHostId = geraet.HostId;
                        if (geraet.Online)
                            app.Verbinde(geraet);
                        else
                            Melde(Sprache.T("Aufgenommen. Das Gerät ist gerade nicht erreichbar."));
                    }
                }
                catch (Exception ex)
                {
                    // Any failure from the claim or the refetch is shown with the exception's
                    // message. The buttons are still re-enabled by the finally below.
                    Melde(Sprache.T("Nicht aufgenommen: ") + ex.Message);
                }
            }
            finally
            {
                aufnehmen.IsEnabled = mitCode.IsEnabled = einmal.IsEnabled = true;
            }
        }

        internal async void AufnehmenGeklickt(object? sender, RoutedEventArgs e)
        {
            await AufnehmenAsync(false);
        }

        internal async void EinmalAufnehmenGeklickt(object? sender, RoutedEventArgs e)
        {
            await AufnehmenAsync(true);
        }

        internal async void KopplungTaste(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await AufnehmenAsync(false);
            }
        }

        internal void CodelinkGeklickt(object? sender, RoutedEventArgs e)
        {
            codebereich.IsVisible = !codebereich.IsVisible;
            if (codebereich.IsVisible)
                kopplung.Focus();
        }
    }

    /// <summary>
    /// Prüft das Probebild und schreibt das Ergebnis in den Bericht.
    /// </summary>
    private sealed class Probebildpruefung
    {
        public Button knopf = null!;
        public TextBlock bericht = null!;
        public App app = null!;

        internal async Task PruefeAsync()
        {
            knopf.IsEnabled = false;
            try
            {
                // Probebild runs on the thread pool with app.ZeigeBild as its output, and the
                // report text it returns is set back on this context.
                bericht.Text = await Task.Run(() => Probebild(app.ZeigeBild));
            }
            catch (Exception ex)
            {
                // The exception type name is included, so failures whose message is empty can
                // still be told apart.
                bericht.Text = Sprache.T("Fehler: ") + ex.GetType().Name + " " + ex.Message;
            }
            // Reached after either branch, because the catch handles every exception.
            knopf.IsEnabled = true;
        }

        internal async void PruefenGeklickt(object? sender, RoutedEventArgs e)
        {
            await PruefeAsync();
        }

        /// <summary>
        /// Fire-and-forget entry point: callers cannot await the check.
        /// </summary>
        internal async void Pruefen()
        {
            await PruefeAsync();
        }
    }

    /// <summary>
    /// Baut das Menü eines Fensters nach einem Sprachwechsel neu auf.
    /// </summary>
    private sealed class Menuebindung
    {
        public App app = null!;
        public Window fenster = null!;

        internal void MenueAufbauen()
        {
            // The fenster is passed again on each rebuild.
            app.MacMenueAufbauen(fenster);
        }

        internal void FensterGeschlossen(object? sender, EventArgs e)
        {
            // Removes this handler from Sprache.Gewechselt, so a closed window's menu is no longer
            // rebuilt on later language changes.
            Sprache.Gewechselt -= MenueAufbauen;
        }
    }

    /// <summary>
    /// Bestätigung eines wartenden Links für ein Gerät.
    /// </summary>
    private sealed partial class Linkbestaetigung
    {
        public App app = null!;
        public string kennung = "";
        public TextBlock meldung = null!;
        public StackPanel knoepfe = null!;
        public Button ja = null!;
        public string code = "";

        internal void Abbrechen(object? sender, RoutedEventArgs e)
        {
            // Clears the pending link before returning to the current tab.
            app._wartenderLink = null;
            app.Zeige(app._reiter);
        }

        /// <summary>
        /// kennung must be free of spaces, because only the stored ID has its spaces removed before
        /// the comparison.
        /// </summary>
        internal bool PasstZurKennung(Geraetezeile g) => g.Kennung.Replace(" ", "") == kennung;
    }
}
