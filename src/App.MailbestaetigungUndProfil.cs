/*
 * Drives four small views nested in App and one profile update helper. The mail confirmation view
 * runs one catalog action at a time, each action limited by a 15-second timeout and by a token
 * that a detach cancels, and turns failures into status text. The own-tools bar loads entries from
 * the current session and throws results away if the session changed meanwhile. The log view reads
 * the end of the log file with a five-second limit and can copy it to the clipboard.
 * AendereProfilAsync reads, changes and saves the profile JSON against a version stamp, retrying
 * once on a conflict.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Codec.OpenH264;
using ElvaVik.Probe.Kern;
using Avalonia.Controls.Primitives;
using Avalonia.Themes.Fluent;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.TextFormatting;
using Avalonia.Styling;
using Avalonia.Threading;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>Mail bestätigen: Code anfordern, Code prüfen, Mailstand neu laden.</summary>
    private sealed partial class Mailbestaetigung
    {
        /// <summary>
        /// Runs one action at a time. Failures become status text: a 429 gives "limit", a 400 or
        /// 409 gives "mailCodeFehler" only when prueft is true, and anything else, timeouts
        /// included, gives "fehler".
        /// </summary>
        internal async System.Threading.Tasks.Task FuehreAusAsync(System.Func<System.Threading.CancellationToken,
                                          System.Threading.Tasks.Task> aktion,
                                          bool prueft = false)
            {
                // The && binds tighter than ||. The call is skipped while another action runs or
                // GiltNoch() is false. It is also skipped when neither preview mode nor a catalog is
                // available.
                if (arbeitet || !GiltNoch() || !Vorschau && katalog is null)
                    return;
                // The flag is set before the first await, so a second click during the action
                // returns at the guard above. KnoepfeAngleichen runs right after each change of
                // arbeitet.
                arbeitet = true;
                KnoepfeAngleichen();
                try
                {
                    // Linking to ende lets BeimAbhaengen stop a running action. The source is
                    // disposed only after the awaited action has finished.
                    using var frist = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
                        ende.Token);
                    frist.CancelAfter(TimeSpan.FromSeconds(15));
                    await aktion(frist.Token);
                }
                catch (Exception caught)
                {
                    // Every exception, including cancellation and timeout, lands here. No status
                    // text is written when GiltNoch() is false, but the finally block still resets the
                    // flag.
                    if (!GiltNoch())
                        return;
                    // Example: a 409 while requesting a code (prueft false) shows "fehler", while
                    // the same 409 during confirmation shows "mailCodeFehler".
                    zustand.Text = F(caught is HttpRequestException
                            {
                                StatusCode: HttpStatusCode.TooManyRequests
                            }
                            ? "limit"
                            : prueft && caught is HttpRequestException
                            {
                                StatusCode: HttpStatusCode.BadRequest or HttpStatusCode.Conflict
                            }
                                ? "mailCodeFehler"
                                : "fehler");
                }
                finally
                {
                    // This also runs after the early return in the catch block, so arbeitet can
                    // never stay true and block later clicks.
                    arbeitet = false;
                    if (GiltNoch())
                        KnoepfeAngleichen();
                }
            }
        internal async System.Threading.Tasks.Task LadeMailstandAsync(System.Threading.CancellationToken ct)
            {
                // In preview a fixed sample state is used instead of a catalog call.
                Mailstand stand = Vorschau
                    ? new Mailstand("alex@example.invalid", false, null, true)
                    : await katalog!.MailstandAsync(ct);
                // After the await the view may be gone; then neither the fields nor the controls
                // are touched.
                if (!GiltNoch()) return;
                fertig = stand.Bestaetigt;
                bereit = stand.VersandBereit;
                adresse.Text = stand.Email;
                // Until the grace period (Frist, UTC) ends the account keeps working unconfirmed.
                var frist = !fertig && stand.Frist > DateTime.UtcNow;
                // Frist is nullable, and a null Frist compares as false, so it selects the
                // Mailpflicht texts. Example: unconfirmed with Frist one hour ahead gives frist
                // true and the Mailfrist texts.
                senden.Content = DesktopText(frist ? "T.Mailfrist.Senden" : "T.Mailpflicht.Senden");
                // Priority: confirmed first, then a missing sendable address ("mailfehlt"), then
                // the hint that depends on the grace period.
                zustand.Text = fertig
                    ? DesktopText("T.Mensch.Bestaetigt") + " ✓"
                    : !bereit
                        ? F("mailfehlt")
                        : DesktopText(frist ? "T.Mailfrist.Zustand" : "T.Mailpflicht.Schritt1.Hinweis");
            }
        /// <summary>
        /// The lambda is built once and kept in codeAnfordern. After a successful request the
        /// step-2 hint is filled with app._konto and focus moves to the code box.
        /// </summary>
        internal async void CodeAnfordernClick(object? a, global::Avalonia.Interactivity.RoutedEventArgs b) => await FuehreAusAsync(codeAnfordern ??= async ct =>
            {
                if (Vorschau)
                    return;
                await katalog!.MailcodeAnfordernAsync(ct);
                if (GiltNoch())
                {
                    zustand.Text = string.Format(Sprache.Kultur,
                        DesktopText("T.Mailpflicht.Schritt2.Hinweis"), app._konto);
                    code.Focus();
                }
            });
        internal async void CodeBestaetigenClick(object? a, global::Avalonia.Interactivity.RoutedEventArgs b)
            {
                string ziffern = code.Text?.Trim() ?? "";
                // Checked locally before any request: the trimmed text must be exactly six
                // characters '0' to '9'. Example: " 12345 " trims to five characters and "12a456"
                // contains a letter, so both show the error without a network call.
                if (ziffern.Length != 6 || ziffern.Any(ch => ch is < '0' or > '9'))
                {
                    zustand.Text = F("mailCodeFehler");
                    return;
                }
                await FuehreAusAsync(async ct =>
                {
                    if (Vorschau)
                        return;
                    // The confirmation and the reload below share one token and so one 15-second
                    // budget.
                    await katalog!.MailcodeBestaetigenAsync(ziffern, ct);
                    if (GiltNoch())
                        code.Text = "";
                    // The reload runs even if the view was detached, because LadeMailstandAsync
                    // checks GiltNoch itself before writing.
                    await LadeMailstandAsync(ct);
                }, prueft: true);
            }
        /// <summary>
        /// A manual refresh uses the same guard, so it is ignored while another action runs.
        /// </summary>
        internal async void AktualisierenClick(object? a, global::Avalonia.Interactivity.RoutedEventArgs b) => await FuehreAusAsync(LadeMailstandAsync);
        internal async void BeimAnhaengen(object? a, global::Avalonia.VisualTreeAttachmentEventArgs b)
            {
                // The first attach loads the state. A later one follows a detach, which cancelled
                // ende, so it takes a fresh ende and loads the state again.
                if (ende.IsCancellationRequested) ende = new System.Threading.CancellationTokenSource();
                else if (gestartet) return;
                // gestartet limits loading to once per attach.
                gestartet = true;
                await FuehreAusAsync(LadeMailstandAsync);
            }
        /// <summary>
        /// Cancels any running action through the linked token; the next attach replaces ende.
        /// </summary>
        internal void BeimAbhaengen(object? a, global::Avalonia.VisualTreeAttachmentEventArgs b)
            => ende.Cancel();
    }

    /// <summary>
    /// Holds the own-tools button, the overflow panel and the "more" button. The app session
    /// identity serves to recognise stale results.
    /// </summary>
    private sealed class EigeneWerkzeugleiste {
        public App app;
        public Button? eigene;
        public Werkzeugueberlauf? panel;
        public Button? mehr;

        /// <summary>
        /// Without a session and outside preview the list is empty. In preview without a session
        /// the ring is built from an empty tool list.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Unterpunkt>>
            LadePunkteAsync()
            {
                var s = app._sitzung;
                if (s is null && !Vorschau)
                    return [];
                System.Collections.Generic.IReadOnlyList<Fernsitzung.Werkzeug> werkzeuge = s is null
                    ? []
                    : await s.HoleWerkzeugeAsync();
                // The session changed during the fetch, so its tools no longer apply.
                if (!ReferenceEquals(s, app._sitzung))
                    return [];
                var seite = app.EigenerWerkzeugring(eigene!, s!, werkzeuge, Melde);
                // A page without entries tells why, like every notice of the own tools.
                if (seite.Punkte.Count == 0 && seite.Hinweis is { } hinweis) Melde(hinweis);
                return seite.Punkte;
            }
        public void Melde(string t)
                => app.ZeigeAusgabe(eigene!, Sprache.T("Eigene Werkzeuge"), t);
        /// <summary>
        /// Disables the button while loading, finds the loader in Untermenues under this button and
        /// shows the entries as a flyout. Entries with Kinder load their submenu when opened. Other
        /// entries run Tun only if the session at click time is still the one that loaded them.
        /// </summary>
        public async void EigeneClick(object? a, global::Avalonia.Interactivity.RoutedEventArgs b)
            {
                var s = app._sitzung;
                eigene!.IsEnabled = false;
                try
                {
                    if (!Untermenues.TryGetValue(eigene, out var laden))
                        return;
                    System.Collections.Generic.IEnumerable<Unterpunkt> punkte = await laden();
                    // A session change during loading means no menu is shown.
                    if (!ReferenceEquals(s, app._sitzung))
                        return;
                    var flyout = new MenuFlyout();
                    foreach (Unterpunkt punkt in punkte)
                    {
                        var eintrag = new MenuItem { Header = punkt.Titel, IsEnabled = punkt.Aktiv };
                        if (punkt.Kinder is { } mitKindern)
                            app.LadeBeimOeffnen(eintrag, mitKindern);
                        else
                            eintrag.Click += (_, _) =>
                                {
                                    if (ReferenceEquals(s, app._sitzung))
                                        punkt.Tun();
                                };
                        flyout.Items.Add(eintrag);
                    }
                    // An empty list still opens a flyout, with one disabled placeholder entry.
                    if (flyout.Items.Count == 0)
                        flyout.Items.Add(new MenuItem { Header = Sprache.T("Keine Auswahl verfügbar."), IsEnabled = false });
                    flyout.ShowAt(WerkzeugAnker(eigene));
                }
                catch (TimeoutException)
                {
                    app.ZeigeAusgabe(eigene!, Sprache.T("Eigene Werkzeuge"),
                        Sprache.T("Werkzeuge konnten nicht geladen werden. Bitte erneut versuchen."));
                }
                catch (OperationCanceledException) when (!ReferenceEquals(s, app._sitzung)) { }
                finally
                {
                    // Re-enabled on every path, including the early returns.
                    eigene.IsEnabled = true;
                }
            }
        /// <summary>
        /// Builds a new flyout from panel.Verborgen on each click.
        /// </summary>
        public void MehrClick(object? a, global::Avalonia.Interactivity.RoutedEventArgs b)
            => app.BaueWerkzeugueberlauf(panel!.Verborgen)
                .ShowAt(mehr!);
    }

    /// <summary>
    /// Mirrors the text block to the button's automation name and tooltip. Only a null text falls
    /// back to "Mehr"; an empty string is used as it stands.
    /// </summary>
    private sealed class MehrBeschriftung {
        public global::Avalonia.Controls.Button knopf;
        public global::Avalonia.Controls.TextBlock text;

        public void
            Beschrifte()
            {
                AutomationProperties.SetName(knopf, text.Text ?? Sprache.T("Mehr"));
                ToolTip.SetTip(knopf, text.Text ?? Sprache.T("Mehr"));
            }
        public void
            BeiEigenschaft(object? a, global::Avalonia.AvaloniaPropertyChangedEventArgs e)
            {
                // Other property changes are ignored.
                if (e.Property == global::Avalonia.Controls.TextBlock.TextProperty)
                    Beschrifte();
            }
    }

    private sealed class Protokollansicht {
        public global::Avalonia.Controls.TextBox text;
        public global::Avalonia.Controls.TextBlock status;
        /// <summary>
        /// Non-null only while a load runs; it serves both as the busy flag and as the handle that
        /// BeimAbhaengen cancels.
        /// </summary>
        public System.Threading.CancellationTokenSource lauf;
        public global::Avalonia.Controls.Button laden;

        public async void
            Kopiere()
            {
                // Without a top level or clipboard nothing happens and the status stays as it was;
                // any failure shows "Nicht möglich".
                try
                {
                    IClipboard? zwischenablage = TopLevel.GetTopLevel(text)?.Clipboard;
                    if (zwischenablage is not null)
                    {
                        await zwischenablage.SetTextAsync(text.Text ?? "");
                        status.Text = Sprache.T("In die Zwischenablage kopiert.");
                    }
                }
                catch (Exception)
                {
                    status.Text = Sprache.T("Nicht möglich");
                }
            }
        public async System.Threading.Tasks.Task
            LadeAsync()
            {
                // A second call during a load returns at once, so repeated attaches or clicks
                // never overlap.
                if (lauf is not null)
                    return;
                using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // The finally block clears lauf before the using disposes frist, so BeimAbhaengen
                // never cancels a disposed source.
                lauf = frist;
                laden.IsEnabled = false;
                try
                {
                    text.Text = Vorschau
                        ? ""
                        : await LiesProtokollendeAsync(DesktopProtokolldatei, frist.Token);
                    // Whitespace-only content counts as empty.
                    status.Text = string.IsNullOrWhiteSpace(text.Text)
                        ? DesktopText("T.Protokoll.Leer")
                        : "";
                }
                catch (OperationCanceledException exc)
                {
                    // A read past the five seconds says so; after a detach the next attach loads again.
                    status.Text = string.Format(Sprache.Kultur,
                        DesktopText("T.Ein.ProtokollFehler"), exc.Message);
                }
                catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
                {
                    // File and access errors show their message; other exceptions are not caught.
                    status.Text = string.Format(Sprache.Kultur,
                        DesktopText("T.Ein.ProtokollFehler"), exc.Message);
                }
                finally
                {
                    lauf = null;
                    laden.IsEnabled = true;
                }
            }
        public async void
            LadenClick(object? a, global::Avalonia.Interactivity.RoutedEventArgs b)
                => await LadeAsync();
        /// <summary>
        /// Every attach reloads the log, unless a load is already running.
        /// </summary>
        public async void
            BeimAnhaengen(object? a, global::Avalonia.VisualTreeAttachmentEventArgs b)
                => await LadeAsync();
        public void
            BeimAbhaengen(object? a, global::Avalonia.VisualTreeAttachmentEventArgs b)
                => lauf?.Cancel();
    }

    /// <summary>
    /// Reads the profile with its version stamp, applies aendern and saves against that stamp.
    /// After one conflict the loop reads again and reapplies the change, so aendern can run twice,
    /// each time on a freshly read object.
    /// </summary>
    private async System.Threading.Tasks.Task AendereProfilAsync(System.Action<System.Text.Json.Nodes.JsonObject> aendern)
        {
            // Without a catalog this throws before any request.
            DirectoryCatalog? katalog = _katalog
                ?? throw new InvalidOperationException(Sprache.T("nicht angemeldet"));
            for (int versuch = 0; ; versuch++)
            {
                (string? roh, long vorstand) = await katalog.GetProfileAsync();
                // Empty text, or JSON that is not an object such as "[]", gives a new object with
                // Version 2. Malformed JSON throws from Parse and is not caught here.
                var profil = string.IsNullOrEmpty(roh)
                    ? null
                    : JsonNode.Parse(roh) as JsonObject;
                profil ??= new JsonObject { ["Version"] = 2 };
                // The device list is refreshed on every attempt, before aendern runs.
                _katalogGeraete = await katalog.FetchAsync();
                aendern(profil);
                try
                {
                    await katalog.SaveProfileAsync(
                        profil.ToJsonString(), vorstand);
                    return;
                }
                catch (ProfilKonfliktException) when (versuch == 0)
                {
                    // ein zweites Gerät hat dazwischengespeichert: neu holen, Änderung
                    // anlegen, einmal wiederholen — nie still überschreiben.
                }
            }
        }
}
