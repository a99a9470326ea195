/*
 * Builds the account screens and the remote-session tools of the Avalonia app: the
 * forgotten-password flow, the mask that demands a verified phone number, the end of one-time
 * help, the toolbar for session actions with their confirmation, and the chat hookup. Handlers
 * capture the catalog or session they were built for and compare it with the current `_katalog` or
 * `_sitzung` after each await. Results that arrive after a sign-out, a new sign-in or a new
 * session are dropped that way. `_telefonFehlt` is set by `TelefonpflichtPruefenAsync` and cleared
 * by the phone mask once verification succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    private Control KennwortVergessenMaske(Action zurueck)
    {
        // Builds a two-step mask: request a code by e-mail, then enter the code and a new
        // password. `zustand` is the single status line that every step and error writes to.
        var zustand = Hinweis(Sprache.T("Wir schicken dir einen Code an deine E-Mail-Adresse."));
        var email = Feld(Sprache.T("E-Mail"));
        var anfordern = Knopf(Sprache.T("Code anfordern"));
        var code = Feld(Sprache.T("Code aus der E-Mail"));
        var neu = Feld(Sprache.T("Neues Kennwort"), '•');
        var wiederholt = Feld(Sprache.T("Kennwort wiederholen"), '•');
        var setzen = Knopf(Sprache.T("Kennwort setzen und anmelden"));
        // MENSCHLICHE PRUEFUNG
        var mensch = new Menschzeile(Vermittlung);
        // Stays hidden until a code request succeeds, so code and password cannot be sent before a
        // code exists.
        var zweiterSchritt = new StackPanel
        {
            Spacing = 12, IsVisible = false, Children = { code, neu, wiederholt, setzen }
        };

        anfordern.Click += async (_, _) =>
        {
            // A null text counts as empty. Blank or whitespace-only input stops here with a prompt
            // and sends no request.
            var adresse = (email.Text ?? "").Trim();
            if (adresse.Length == 0) { zustand.Text = Sprache.T("Bitte die E-Mail-Adresse angeben."); return; }
            if (!mensch.Angehakt)
            {
                zustand.Text = Sprache.T("Bitte „Ich bin ein Mensch“ anhaken."); return;
            }
            anfordern.IsEnabled = false;
            try
            {
                // The catalog is built with an empty password and only lives for this one request.
                // `using` disposes it when the handler leaves.
                using var katalog = new DirectoryCatalog(Vermittlung, adresse, "");
                await katalog.FordereKennwortcodeAnAsync(CancellationToken.None, await mensch.NimmAsync());
                // The same wording is shown whether or not an account exists for the address. The
                // second step opens in both cases.
                zustand.Text = Sprache.T("Falls es zu dieser Adresse ein Konto gibt, ist der Code jetzt unterwegs. Bitte auch im Spam-Ordner nachsehen.");
                zweiterSchritt.IsVisible = true;
            }
            catch (MenschpruefungException ex)
            {
                zustand.Text = Menschzeile.Meldung(ex);
                // After a failed human check the checkbox is reset, so a fresh check is needed
                // before the next try.
                mensch.Zuruecksetzen();
            }
            catch (Exception ex)
            {
                zustand.Text = Sprache.T("Code nicht angefordert: ") + ex.Message;
            }
            anfordern.IsEnabled = true;
        };
        setzen.Click += async (_, _) =>
        {
            // The address is read again at this point, so a changed e-mail field changes which
            // account the new password is set for.
            var adresse = (email.Text ?? "").Trim();
            // Whitespace is trimmed from the code but not from the password. A password of only
            // spaces passes this check.
            if ((code.Text ?? "").Trim().Length == 0 || (neu.Text ?? "").Length == 0)
            {
                zustand.Text = Sprache.T("Bitte Code und neues Kennwort angeben."); return;
            }
            // Compares the raw field texts. A difference in case or spacing counts as a mismatch.
            if (neu.Text != wiederholt.Text)
            {
                zustand.Text = Sprache.T("Die beiden Kennwörter stimmen nicht überein."); return;
            }
            setzen.IsEnabled = false;
            // Declared outside the try so the release step after the catch can reach it on success
            // and on failure.
            DirectoryCatalog? katalog = null;
            try
            {
                zustand.Text = Sprache.T("Setze das neue Kennwort …");
                // The new password goes into the catalog's credentials. On success the same
                // catalog completes the sign-in with method "kennwort".
                katalog = new DirectoryCatalog(Vermittlung, adresse, neu.Text ?? "");
                await katalog.SetzeKennwortMitCodeAsync((code.Text ?? "").Trim(), CancellationToken.None);
                await AnmeldungAbschliessenAsync(katalog, adresse, "kennwort");
            }
            catch (Exception ex)
            {
                zustand.Text = Sprache.T("Kennwort nicht gesetzt: ") + Sprache.T(ex.Message);
            }
            // A catalog the sign-in did not take over is released.
            if (katalog != _katalog) katalog?.Dispose();
            // Both password fields are cleared after every attempt, whether it worked or failed.
            neu.Text = wiederholt.Text = "";
            setzen.IsEnabled = true;
        };

        var zurueckKnopf = Verweis(Sprache.T("Zurück zur Anmeldung"));
        zurueckKnopf.Click += (_, _) => zurueck();

        return new StackPanel
        {
            Spacing = 16, Children =
            {
                Titel(Sprache.T("Kennwort vergessen")),
                Karte(new StackPanel
                {
                    Spacing = 12, Children = { zustand, email, mensch.Element, anfordern, zweiterSchritt }
                }),
                zurueckKnopf
            }
        };
    }

    /// <summary>
    /// Fragt ab, ob das Konto noch eine geprüfte Telefonnummer braucht.
    /// Ohne Token oder bei anderen Fehlern als Ablauf/Widerruf bleibt die Pflicht aus.
    /// </summary>
    private async System.Threading.Tasks.Task TelefonpflichtPruefenAsync(DirectoryCatalog katalog)
    {
        // Reset first, so a result left from an earlier account or run cannot survive an early
        // return or an error.
        _telefonFehlt = false;
        if (Vorschau)
        {
            // Prüfbetrieb ohne Vermittlung (und ohne Konto): das Gitter soll
            // sich ansehen lassen — dafür die eigene Schalterstellung.
            _telefonFehlt = Environment.GetEnvironmentVariable("ELVAVIK_TELEFONPFLICHT") == "1";
            return;
        }
        try
        {
            var token = await katalog.HoleTokenAsync();
            // Without a token the duty stays off.
            if (token is null or { Length: 0 }) return;
            using var pruefung = new Telefonpruefung(Vermittlung, token);
            // A 10-second limit. A timeout lands in the filter below and leaves the duty off.
            using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var stand = await pruefung.HoleStandAsync(frist.Token);
            // The duty applies only when a text can be sent and the number is not yet verified.
            _telefonFehlt = stand.VersandBereit && !stand.Geprueft;
        }
        // Ablauf und Widerruf der Anmeldung laufen weiter nach oben.
        catch (Exception ex) when (ex is not AnmeldungAbgelaufenException and not AnmeldungWiderrufenException) { }
    }

    /// <summary>
    /// Die Sperrmaske »Telefonnummer hinterlegen«: drei Stufen (Nummer → Code →
    /// bestätigt), jeder Schritt mit Warten-Zustand gegen Doppelsubmit.
    /// </summary>
    private Control Telefonpflichtmaske()
    {
        // Captured once. The handlers compare it with `_katalog` so a sign-out triggered here
        // cannot hit a later sign-in.
        var katalog = _katalog;
        var kopfzeile = Hinweis(DesktopText("T.Telefonpflicht.Kopfzeile"));
        var grundliste = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Text("• " + DesktopText("T.Telefonpflicht.Grund1")),
                Text("• " + DesktopText("T.Telefonpflicht.Grund2")),
                Text("• " + DesktopText("T.Telefonpflicht.Grund3")),
            }
        };
        Control Text(string text) => new TextBlock
        {
            Text = text, Foreground = Skin.Ink, FontSize = 15, TextWrapping = TextWrapping.Wrap
        };
        var zustand = Hinweis(DesktopText("T.Ein.Telefon.Nummer.Hinweis"));
        var nummer = Feld(DesktopText("T.Ein.Telefon.Nummer"));
        nummer.Name = "TelefonNummer";
        var senden = Knopf(DesktopText("T.Ein.Telefon.Senden"));
        var codeHinweis = Hinweis(DesktopText("T.Ein.Telefon.Code.Hinweis"));
        var code = Feld(DesktopText("T.Ein.Telefon.Code"));
        code.Name = "TelefonCode";
        // Limits entry to eight characters.
        code.MaxLength = 8;
        var bestaetigen = Knopf(DesktopText("T.Ein.Telefon.Bestaetigen"));
        var abmelden = Verweis(Sprache.T("Abmelden"));
        foreach (var knopf in new[] { senden, bestaetigen })
        {
            knopf.MinHeight = 52;
            knopf.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        AutomationProperties.SetName(nummer, DesktopText("T.Ein.Telefon.Nummer"));
        AutomationProperties.SetName(code, DesktopText("T.Ein.Telefon.Code"));
        var inhalt = new StackPanel
        {
            Spacing = 12,
            Children = { kopfzeile, grundliste, zustand, nummer, senden, codeHinweis, code, bestaetigen }
        };
        // The code step starts hidden and is shown once `HinterlegeNummerAsync` reports that a
        // text is ready to send.
        code.IsVisible = bestaetigen.IsVisible = codeHinweis.IsVisible = false;
        // Shared by both handlers, so a send and a confirm can never run at the same time.
        var arbeitet = false;
        // Fetched on the first click and reused on later clicks.
        string? token = null;
        // Preview has neither broker nor catalog: there the mask's twin Telefonpflichtformular takes the clicks and
        // walks the steps without the network.
        if (Vorschau)
        {
            // Both the twin's handlers and the lambdas below are attached in preview. The lambdas
            // return at once there, so only the twin acts.
            var zwilling = new Telefonpflichtformular { app = this, katalog = katalog!, senden = senden, bestaetigen = bestaetigen, zustand = zustand, nummer = nummer, codeHinweis = codeHinweis, code = code };
            senden.Click += zwilling.CodeSenden_Click;
            bestaetigen.Click += zwilling.CodeBestaetigen_Click;
        }
        senden.Click += async (_, _) =>
        {
            if (arbeitet || Vorschau) return;
            arbeitet = true;
            senden.IsEnabled = false;
            zustand.Text = Sprache.T("Nummer wird eingetragen …");
            try
            {
                // An empty token stops with the controls enabled again. The null check on
                // `katalog` is not repeated here.
                token ??= await katalog!.HoleTokenAsync();
                if (string.IsNullOrEmpty(token)) { arbeitet = false; senden.IsEnabled = true; return; }
                using var pruefung = new Telefonpruefung(Vermittlung, token);
                // A 20-second limit for saving the number. A timeout arrives as an exception and
                // is shown by the last catch.
                using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var stand = await pruefung.HinterlegeNummerAsync((nummer.Text ?? "").Trim(), frist.Token);
                // Three outcomes. A sent code switches to the code step and freezes the number. An
                // already verified number opens the catalog. Anything else means no text could be
                // sent.
                if (stand.VersandBereit && !stand.Geprueft)
                {
                    code.IsVisible = true;
                    codeHinweis.IsVisible = true;
                    bestaetigen.IsVisible = true;
                    nummer.IsEnabled = senden.IsEnabled = false;
                    zustand.Text = DesktopText("T.Ein.Telefon.Code.Hinweis");
                }
                else if (stand.Geprueft)
                {
                    _telefonFehlt = false;
                    zustand.Text = DesktopText("W.Telefonpflicht");
                    await KatalogOeffnenAsync();
                    // Returns without clearing `arbeitet`, so further clicks on this mask do
                    // nothing once the catalog is opening.
                    return;
                }
                else
                {
                    zustand.Text = DesktopText("T.Telefonpflicht.Versand.fehlt");
                }
            }
            // An expired or revoked sign-in leads back to the sign-in mask.
            catch (Exception ex) when (ex is AnmeldungAbgelaufenException or AnmeldungWiderrufenException)
            {
                // Only while this mask's catalog is still the current one.
                if (katalog == _katalog) await MeldeLokalAbAsync();
                return;
            }
            catch (TelefonpruefungProtokollException ex)
            {
                zustand.Text = TelefonpruefungMeldung(ex);
            }
            catch (Exception ex)
            {
                // The error message is added in parentheses after the localized text.
                zustand.Text = DesktopText("T.Telefonpflicht.Versand.fehlt") + " (" + ex.Message + ")";
            }
            arbeitet = false;
            senden.IsEnabled = true;
        };
        bestaetigen.Click += async (_, _) =>
        {
            if (arbeitet || Vorschau) return;
            arbeitet = true;
            // Sending is locked too while a code is checked, so no new code can be requested
            // during the check.
            bestaetigen.IsEnabled = senden.IsEnabled = false;
            zustand.Text = Sprache.T("Code wird geprüft …");
            try
            {
                token ??= await katalog!.HoleTokenAsync();
                if (string.IsNullOrEmpty(token)) { arbeitet = false; bestaetigen.IsEnabled = true; return; }
                using var pruefung = new Telefonpruefung(Vermittlung, token);
                // A 15-second limit for checking the code.
                using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var stand = await pruefung.BestaetigeAsync((code.Text ?? "").Trim(), frist.Token);
                if (stand.Geprueft)
                {
                    _telefonFehlt = false;
                    zustand.Text = DesktopText("W.Telefonkontakt");
                    // The confirmation stays visible for 650 ms before the catalog replaces the
                    // mask.
                    await Task.Delay(650);
                    await KatalogOeffnenAsync();
                    return;
                }
                // A wrong code returns to the number step: the number becomes editable, the code
                // step is hidden and the field is cleared.
                zustand.Text = DesktopText("T.Ein.Telefon.Code.falsch");
                nummer.IsEnabled = senden.IsEnabled = true;
                code.IsVisible = bestaetigen.IsVisible = codeHinweis.IsVisible = false;
                code.Text = "";
            }
            catch (Exception ex) when (ex is AnmeldungAbgelaufenException or AnmeldungWiderrufenException)
            {
                if (katalog == _katalog) await MeldeLokalAbAsync();
                return;
            }
            catch (TelefonpruefungProtokollException ex) when (ex.Fehlercode is "cooldown" or "abgelaufen" or "gesperrt")
            {
                zustand.Text = TelefonpruefungMeldung(ex);
                nummer.IsEnabled = senden.IsEnabled = true;
                code.IsVisible = bestaetigen.IsVisible = codeHinweis.IsVisible = false;
                code.Text = "";
            }
            catch (TelefonpruefungProtokollException ex)
            {
                zustand.Text = TelefonpruefungMeldung(ex);
                // Other protocol errors keep the code step open and only re-enable sending.
                senden.IsEnabled = true;
            }
            catch (Exception ex)
            {
                zustand.Text = Sprache.T("Keine Verbindung: ") + ex.Message;
                senden.IsEnabled = true;
            }
            arbeitet = false;
            bestaetigen.IsEnabled = true;
        };
        // Abmelden ist in dieser Pflichtmaske der einzige Rückweg in die Anmeldung.
        abmelden.Click += (_, _) => TelefonmaskeAbmelden();
        return new StackPanel
        {
            Spacing = 16,
            Name = "Telefonpflicht",
            Children = { Titel(DesktopText("T.Ein.Telefon")), Karte(inhalt), abmelden }
        };
    }

    /// <summary>
    /// Einmal geholfen: nimmt das vorübergehend übernommene Gerät wieder aus dem
    /// Konto und lädt die Geräteliste neu. Fehler landen nur im Protokoll.
    /// </summary>
    private async Task EinmalBeendenAsync()
    {
        // The ID is cleared before the network calls. A second call then finds null and returns,
        // and after a failure the ID is not restored.
        var geraet = _einmalHostId;
        if (geraet is null || _katalog is null) return;
        _einmalHostId = null;
        try
        {
            // The device is removed from the account first and the host list is fetched after
            // that, so the new list no longer contains it.
            await _katalog.UnclaimAsync(geraet);
            // Sofort nachladen, damit die Geräteliste das Gerät nicht mehr zeigt.
            var hosts = await _katalog.FetchAsync();
            _geraete = await GeraetelisteAsync(_katalog, hosts);
            // A session tab's list is the one its owner shows.
            if (_desktopBesitzer is { } besitzer) { besitzer._geraete = _geraete; besitzer.Zeige(besitzer._reiter); }
            Protokoll?.Invoke("Einmal geholfen — Gerät wieder aus dem Konto genommen");
        }
        catch (Exception ex)
        {
            Protokoll?.Invoke("Einmal geholfen: Entfernen fehlgeschlagen — " + ex.Message);
        }
    }

    /// <summary>
    /// Looks up a text by key via `Sprachmanager`, as opposed to `Sprache.T`, which takes the
    /// German source text.
    /// </summary>
    private static string W(string key) => ElvaVik.Console.Wpf.Sprachmanager.Text(key);

    /// <summary>Umbrechende Textzeile im Werkzeug-Flyout.</summary>
    private static TextBlock Werkzeugtext(string text) => new()
        { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Skin.Ink, FontSize = 14 };

    /// <summary>
    /// Die Sitzungswerkzeuge an der Schwebeleiste: das aufklappende Aktionen-Menü,
    /// im Desktop-Client zusätzlich Neustart und Sperren als Direktknöpfe, und
    /// die Chat-Taste.
    /// </summary>
    private void FuegeSitzungswerkzeugeHinzu(Panel raster, Action<string> melde)
    {
        // The `Tag` values set on the toolbar buttons are kept as they are.
        var aktionen = Leistenknopf("M12,3.5 V11.5 M7.2,6.6 A7.2,7.2 0 1 0 16.8,6.6", Sprache.T("System"));
        aktionen.Tag = 2;
        // Sitzungsaktionsmenue fetches the actions, shows them as menu or ring and asks before
        // running one; it also opens the chat.
        var menue = new Sitzungsaktionsmenue { app = this, aktionen = aktionen, melde = melde };
        aktionen.Click += menue.Aktionen_Click;
        ToolTip.SetTip(aktionen, W("T.Weitere.Aktionen.Hinweis"));
        MeldeUnterpunkte(aktionen, menue.HoleUnterpunkteAsync);
        raster.Children.Add(aktionen);

        if (Desktop)
        {
            // Each tuple holds the action id, the localized caption and the control name. The id
            // picks the symbol and the `Tag`.
            foreach (var (id, titel, kennung) in new[]
                {
                    ("neustarten", Sprache.T("Neustart"), "NeustartButton"),
                    ("sperren", Sprache.T("Sperren"), "SperrenButton")
                })
            {
                var direkt = Leistenknopf(SymbolFuer(id, id), titel);
                direkt.Name = kennung;
                direkt.Tag = id == "neustarten" ? 2 : 10;
                // Direktaktion asks for confirmation like the actions menu does.
                direkt.Click += new Direktaktion { auftrag = (id, (this, melde)), direkt = direkt }.AktionAusfuehren;
                raster.Children.Add(direkt);
            }
            // In the desktop client the button is renamed, since restart and lock now also appear
            // as their own buttons.
            aktionen.Name = "SystemExtras";
        }

        _chatKnopf = Leistenknopf("M3,4 H21 V17 H9 L4,21 V17 H3 Z M7,8 H17 M7,12 H14", W("T.Chat.Titel"));
        _chatKnopf.Name = "ChatButton";
        _chatKnopf.Click += menue.Chat_Click;
        raster.Children.Add(_chatKnopf);
    }

    internal static ElvaVik.Probe.Kern.Fernsitzung.Sitzungsaktion LokalisierteAktion(
        ElvaVik.Probe.Kern.Fernsitzung.Sitzungsaktion aktion)
    {
        // Only the five listed ids get localized texts. Any other id keeps the action exactly as
        // it came, title included.
        var beschreibung = aktion.Id switch
        {
            "sperren" => Sprache.T("Sperrt das Gerät. Zum Weiterarbeiten musst du dich wieder anmelden. Laufende Programme bleiben geöffnet."),
            "benutzer-wechseln" => Sprache.T("Öffnet die Benutzeranmeldung. Die bisherigen Programme laufen im Hintergrund weiter."),
            "abmelden" => Sprache.T("Meldet den Benutzer ab und beendet seine Programme. Ungespeicherte Arbeit kann verloren gehen."),
            "neustarten" => Sprache.T("Startet das Gerät neu und beendet die Programme. Ungespeicherte Arbeit kann verloren gehen. Warte, bis das Gerät wieder erreichbar ist."),
            "herunterfahren" => Sprache.T("Schaltet das Gerät aus und beendet die Programme. Ungespeicherte Arbeit kann verloren gehen. Jemand muss es vor Ort wieder einschalten."),
            _ => null
        };
        if (beschreibung is null) return aktion;
        // Example: "sperren" with `Trennt` false gets the short title, the lock description and
        // "Die Verbindung bleibt bestehen.".
        return aktion with
        {
            Titel = Kurztitel(aktion.Id, aktion.Titel),
            Beschreibung = beschreibung,
            Danach = aktion.Trennt
                ? Sprache.T("Die Verbindung wird unterbrochen.")
                : Sprache.T("Die Verbindung bleibt bestehen.")
        };
    }

    private Ringseite Aktionsring(ElvaVik.Probe.Kern.Fernsitzung? s,
        ElvaVik.Probe.Kern.Fernsitzung.Sitzungsaktion aktion, Action<string> melde)
    {
        aktion = LokalisierteAktion(aktion);
        // Set to 1 by the first confirmation tap through `Interlocked.Exchange`, so the action
        // runs at most once per ring even if tapped twice.
        var ausgeloest = 0;
        return new Ringseite(aktion.Titel + "?",
        [
            new Unterpunkt(Sprache.T("Abbrechen"), "M6,6 L18,18 M6,18 L18,6", () => _werkzeugSchliessen?.Invoke()),
            new Unterpunkt(Kurztitel(aktion.Id, aktion.Titel), SymbolFuer(aktion.Id, aktion.Titel), async () =>
            {
                // Also ignored when no session exists, when a different session is now current, or
                // when the session is closed.
                if (Interlocked.Exchange(ref ausgeloest, 1) != 0 || s is null || !ReferenceEquals(s, _sitzung) || !s.IstOffen)
                    return;
                try
                {
                    var ergebnis = await s.FuehreSitzungsaktionAsync(aktion.Id);
                    // A result that comes back after the session has changed is not reported.
                    if (!ReferenceEquals(s, _sitzung)) return;
                    // Only a successful restart triggers the restart handling. Other ids and
                    // failed restarts are just reported.
                    if (aktion.Id == "neustarten" && ergebnis.Gelungen) NeustartAngefordert();
                    melde(ergebnis.Meldung);
                }
                catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
                {
                    // A timeout or cancellation does not prove the action failed, so the message
                    // warns against running it again before the device's state is checked.
                    melde(Sprache.T("Ergebnis unbestätigt. Aktion nicht erneut auslösen, bevor der Zustand des Zielgeräts geprüft wurde."));
                }
            })
        ], string.Join("\n", new[] { aktion.Beschreibung, aktion.Danach }.Where(t => !string.IsNullOrWhiteSpace(t))));
    }

    /// <summary>
    /// Die Bestätigungsfrage zu einer Sitzungsaktion: im Desktop-Client ein
    /// Flyout am auslösenden Knopf, sonst ein eigener Aktionsring mit »Titel?«.
    /// </summary>
    private void BestaetigeAktion(Control bezug, ElvaVik.Probe.Kern.Fernsitzung? s,
        ElvaVik.Probe.Kern.Fernsitzung.Sitzungsaktion aktion, Action<string> melde)
    {
        if (!Desktop)
        {
            // Outside the desktop client the question is passed on as a ring page. Localizing is
            // left to `Aktionsring`.
            _ringFortsetzen?.Invoke(Aktionsring(s, aktion, melde));
            return;
        }
        aktion = LokalisierteAktion(aktion);
        var ausfuehren = new Button { Content = aktion.Titel, MinHeight = 44 };
        var abbrechen = new Button { Content = Sprache.T("Abbrechen"), MinHeight = 44 };
        var maske = new StackPanel
        {
            Spacing = 12,
            MaxWidth = 330,
            Children =
            {
                Werkzeugtext(aktion.Titel + "?"),
                Werkzeugtext(aktion.Beschreibung),
                Werkzeugtext(aktion.Danach),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { abbrechen, ausfuehren }
                }
            }
        };
        var frage = new Flyout { Content = maske };
        abbrechen.Click += (_, _) => frage.Hide();
        ausfuehren.Click += async (_, _) =>
        {
            // If the session changed or closed while the flyout was open, the flyout just closes.
            if (!ReferenceEquals(s, _sitzung) || !s.IstOffen) { frage.Hide(); return; }
            // Disabled after the first click. It is not enabled again because the flyout closes in
            // `finally`.
            ausfuehren.IsEnabled = false;
            try
            {
                var ergebnis = await s.FuehreSitzungsaktionAsync(aktion.Id);
                if (aktion.Id == "neustarten" && ergebnis.Gelungen) NeustartAngefordert();
                melde(ergebnis.Meldung);
            }
            catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
            {
                melde(Sprache.T("Ergebnis unbestätigt. Aktion nicht erneut auslösen, bevor der Zustand des Zielgeräts geprüft wurde."));
            }
            finally
            {
                frage.Hide();
            }
        };
        // The flyout is anchored to the button that triggered the question.
        frage.ShowAt(bezug);
    }

    /// <summary>
    /// Hängt die Chatmeldungen der Sitzung an: neue Nachrichten färben die
    /// Chattaste und erscheinen als Hinweis, solange kein Chatfenster offen ist;
    /// mit dem Ende der Sitzung schließen die Chatfenster.
    /// </summary>
    private void ChatAnschliessen(ElvaVik.Probe.Kern.Fernsitzung s, Action<string> melde)
    {
        // Closes any chat view left from an earlier session before hooking up the new one.
        _chatFlyout?.Hide();
        _chatFlyout = null;
        _chatZeilen = null;
        _chatFenster?.Close();
        _chatFenster = null;
        // Coalesces bursts: only the line that changes it from 0 to 1 posts to the UI thread.
        // Later lines only update `neu` and `letzte` until that post runs.
        var zeichnenWartet = 0;
        var neu = 0;
        string? letzte = null;
        // Example: three lines arrive before the UI thread runs. One post is queued, the chat is
        // redrawn once, and the notice shows the third line.
        s.Chat += zeile =>
        {
            // Only lines from the other side count as unread. Own lines still trigger a redraw.
            if (!zeile.VonMir) { Interlocked.Exchange(ref neu, 1); letzte = zeile.Text; }
            if (Interlocked.Exchange(ref zeichnenWartet, 1) != 0) return;
            Dispatcher.UIThread.Post(() =>
            {
                // Reset before drawing, so a line that arrives during drawing queues a new post
                // instead of being lost.
                Interlocked.Exchange(ref zeichnenWartet, 0);
                if (!ReferenceEquals(s, _sitzung)) return;
                // Malen überspringen, solange die Chatfenster zu sind — die
                // Hinweisleiste nur, solange kein Fenster offen ist. Die Chat-
                // taste färbt sich als Ungelesen-Anzeige.
                if (_chatZeilen is not null) ZeichneChat(s);
                // The flag is read and cleared in one step, so each batch of unread lines colors
                // the button and shows a notice at most once.
                if (Interlocked.Exchange(ref neu, 0) != 0)
                {
                    if (_chatKnopf is not null) _chatKnopf.Background = Skin.Border;
                    if (ChatHinweisAn && _chatZeilen is null && letzte is not null)
                    {
                        var vorschau = letzte;
                        // Example: a 100-character message is shown as its first 80 characters
                        // followed by "…". Shorter messages are shown whole.
                        melde(Sprache.T("Neue Nachricht: {0}",
                            vorschau.Length > 80 ? vorschau[..80] + "…" : vorschau));
                    }
                }
            });
        };
        // Sitzung beendet: die sichtbaren Chatfenster schließen.
        s.Beendet += _ => Dispatcher.UIThread.Post(() =>
        {
            // An end event from a session that is no longer current leaves the chat views of the
            // newer session alone.
            if (!ReferenceEquals(s, _sitzung)) return;
            _chatFlyout?.Hide();
            _chatFenster?.Close();
            _chatFenster = null;
        });
    }
}
