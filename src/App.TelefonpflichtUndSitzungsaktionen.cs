/*
 * Two nested helpers of App. Telefonpflichtformular sends a phone number and confirms a code, and
 * both buttons go through MitPruefungAsync. MitPruefungAsync blocks a second run, disables the
 * buttons, gets a token and runs the action under a 20-second limit. It turns failures into status
 * text and logs out locally when the token is missing. Sitzungsaktionsmenue loads the actions of
 * the current app._sitzung as a flyout menu or as an Unterpunkt list, and drops the result if the
 * session was replaced or closed during the load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ElvaVik.Probe;
using ElvaVik.Probe.Kern;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : global::Avalonia.Application
{
    private sealed partial class Telefonpflichtformular
    {
        /// <summary>
        /// The action gets null instead of a Telefonpruefung in Vorschau mode, so each caller
        /// checks p before using it and still updates the form.
        /// </summary>
        internal async Task MitPruefungAsync(
            Func<Telefonpruefung?, CancellationToken, Task> aktion)
        {
            // A second click while a check is running is dropped, and nothing runs when
            // GehoertZumKatalog() returns false.
            if (arbeitet || !GehoertZumKatalog()) { return; }
            // Set before the first await, so a click that arrives during the check sees arbeitet
            // and returns. The finally block below resets it.
            arbeitet = true;
            senden.IsEnabled = bestaetigen.IsEnabled = false;
            try
            {
                var abgelaufen = 0;
                try
                {
                    // One deadline covers both the token fetch and the action. When it expires,
                    // the OperationCanceledException is reported as an unreachable Vermittlung.
                    using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    if (Vorschau) { await aktion(null, frist.Token); return; }
                    // The token is kept in the field after the first fetch and is reused by later
                    // calls. A null or empty token counts as an expired login.
                    if (token is null) { token = await katalog.HoleTokenAsync(frist.Token); }
                    if (token is not { Length: > 0 })
                        throw new AnmeldungAbgelaufenException();
                    using var pruef = new Telefonpruefung(Vermittlung, token);
                    await aktion(pruef, frist.Token);
                }
                catch (AnmeldungAbgelaufenException)
                {
                    // Only a flag is set here. The local logout runs after all catch blocks have
                    // finished.
                    abgelaufen = 1;
                }
                catch (OperationCanceledException)
                {
                    // GehoertZumKatalog() is checked again after the await before the status text
                    // is written.
                    if (GehoertZumKatalog()) { zustand.Text = Sprache.T("Die Vermittlung ist nicht erreichbar."); }
                }
                catch (HttpRequestException)
                {
                    if (GehoertZumKatalog()) { zustand.Text = Sprache.T("Die Vermittlung ist nicht erreichbar."); }
                }
                catch (Exception ex)
                {
                    if (GehoertZumKatalog()) { zustand.Text = ex.Message; }
                }

                // The logout also requires GehoertZumKatalog() to still be true, as the error
                // messages do.
                if (abgelaufen == 1 && GehoertZumKatalog())
                    await app.MeldeLokalAbAsync();
            }
            finally
            {
                // Runs on every path, including the early return in Vorschau mode and every caught
                // error, so the buttons never stay disabled.
                arbeitet = false;
                senden.IsEnabled = bestaetigen.IsEnabled = true;
            }
        }

        internal async void CodeSenden_Click(object? a, RoutedEventArgs b)
        {
            // Input that is only whitespace trims to empty and counts as a missing number.
            var eingabe = (nummer.Text ?? "").Trim();
            if (eingabe.Length == 0)
            {
                zustand.Text = DesktopText("T.Ein.Telefon.NummerFehlt");
                return;
            }
            await MitPruefungAsync(async (p, ct) =>
            {
                if (p is not null) { await p.HinterlegeNummerAsync(eingabe, ct); }
                zustand.Text = DesktopText("T.Ein.Telefon.Gesendet");
                // After a successful send, the code field and confirm button appear, and the send
                // button is relabelled for a resend.
                codeHinweis.IsVisible = code.IsVisible = bestaetigen.IsVisible = true;
                senden.Content = DesktopText("T.Telefonpflicht.Nochmal");
                code.Focus();
            });
        }

        internal async void CodeBestaetigen_Click(object? a, RoutedEventArgs b)
        {
            // Only ASCII digits are kept. For example, "12 3-4" becomes "1234", while "abc"
            // becomes empty and is reported as a missing code.
            var ziffern = new string((code.Text ?? "").Where(char.IsAsciiDigit).ToArray());
            if (ziffern.Length == 0)
            {
                zustand.Text = DesktopText("T.Ein.Telefon.CodeFehlt");
                return;
            }
            await MitPruefungAsync(async (p, ct) =>
            {
                // A wrong code comes back as a stand that is not checked.
                if (p is not null && !(await p.BestaetigeAsync(ziffern, ct)).Geprueft) { zustand.Text = DesktopText("T.Ein.Telefon.Code.falsch"); return; }
                zustand.Text = DesktopText("T.Ein.Telefon.Bestaetigt");
                Protokoll?.Invoke("Telefonnummer bestätigt");
                // The flag is cleared before Zeige(0) switches the view.
                app._telefonFehlt = false;
                app.Zeige(0);
            });
        }

        internal async void Abmelden_Click(object? a, RoutedEventArgs b)
        {
            // Logging out also clears the flag, so the phone requirement does not carry over to
            // the next login.
            app._telefonFehlt = false;
            await app.MeldeLokalAbAsync();
        }
    }

    private sealed class Sitzungsaktionsmenue
    {
        /// <summary>
        /// These fields start as null! and must be assigned before any handler runs.
        /// </summary>
        public App app = null!;
        public Button aktionen = null!;
        public Action<string> melde = null!;

        internal async void Aktionen_Click(object? a, RoutedEventArgs b)
        {
            // Runs only on Desktop with an open session. The session is captured in s so it can be
            // compared after the await.
            if (Desktop && app._sitzung is { } s)
            {
                aktionen.IsEnabled = false;
                try
                {
                    var aktionenListe = await s.HoleSitzungsaktionenAsync();
                    // While the list was loading, the session may have been replaced or closed. In
                    // that case nothing is shown.
                    if (ReferenceEquals(s, app._sitzung) && s.IstOffen)
                    {
                        if (aktionenListe.Count == 0)
                        {
                            melde(Sprache.T("Keine Sitzungsaktionen angeboten."));
                            return;
                        }

                        var menu = new MenuFlyout();
                        foreach (var aktion in aktionenListe)
                            menu.Items.Add(Eintrag(
                                Kurztitel(aktion.Id, aktion.Titel),
                                () => app.BestaetigeAktion(aktionen, s, aktion, melde), true));
                        menu.ShowAt(WerkzeugAnker(aktionen));
                    }
                }
                catch (TimeoutException)
                {
                    // A timeout gives the same message as an empty list, and a cancellation passes
                    // silently.
                    melde(Sprache.T("Keine Sitzungsaktionen angeboten."));
                }
                catch (OperationCanceledException) { }
                finally
                {
                    aktionen.IsEnabled = true;
                }
            }
        }

        internal async Task<IReadOnlyList<Unterpunkt>> HoleUnterpunkteAsync()
        {
            // In Vorschau mode without a session there are five fixed sample actions. Only
            // "neustarten" sets that boolean flag, and clicking any of them does nothing.
            if (app._sitzung is null && Vorschau)
                return new[] { "neustarten", "herunterfahren", "sperren", "abmelden", "benutzer-wechseln" }
                    .Select(id =>
                    {
                        var a = new Fernsitzung.Sitzungsaktion(id, Kurztitel(id, id), Kurztitel(id, id), true, true, id == "neustarten", "");
                        return new Unterpunkt(
                            a.Titel, SymbolFuer(id, id), () => { }, true, null,
                            () => Task.FromResult(app.Aktionsring(null, a, melde)));
                    })
                    .ToArray();
            var s = app._sitzung;
            if (s is null)
                return Array.Empty<Unterpunkt>();
            var liste = await s.HoleSitzungsaktionenAsync();
            // This is the same check against a stale or closed session as in Aktionen_Click, and
            // it gives an empty list.
            if (!ReferenceEquals(s, app._sitzung) || !s.IstOffen)
                return Array.Empty<Unterpunkt>();
            return liste
                .Select(a => new Unterpunkt(
                    Kurztitel(a.Id, a.Titel), SymbolFuer(a.Id, a.Titel), () =>
                    { app.BestaetigeAktion(aktionen, s, a, melde); },
                    true, LokalisierteAktion(a).Beschreibung,
                    () => Task.FromResult(app.Aktionsring(s, a, melde))))
                .ToList();
        }

        internal void Chat_Click(object? a, RoutedEventArgs b)
            => app.ZeigeChat(melde);
    }
}
