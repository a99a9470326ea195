/*
 * Builds and drives the guardian-angel page of the family assistant inside App. Ausfuehren runs
 * one background action at a time with a 15-second deadline. On success it reloads the state and
 * can report invitations that were refused or never appeared. Uebersicht rebuilds the whole page
 * from the loaded state `stand` and assigns it to `seite`, and Kontaktkarte renders each contact
 * inside it. The field `schritt` records which screen is showing: 0 is the overview, 1 is the
 * invitation, 4 is a confirmation and 5 is mail confirmation. UebersichtAuffrischen redraws only
 * while `schritt` is 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App
{
    private sealed partial class Familienassistent
    {
        /// <summary>Eine Schutzengelaktion: einzeln im Hintergrund, 15 s Frist, Fehler zeigt die Oberfläche an.
        /// Danach wird der Stand neu geladen; mit Nachweis werden abgelehnte oder fehlende Einladungen gemeldet.</summary>
        internal async Task Ausfuehren(
            Func<CancellationToken, Task> aktion,
            bool einladung = false,
            string? erfolg = null,
            (string[] Ziele, string Einladung,
                Func<Familieneinladungsantwort> Antwort)?
                nachweis = null)
        {
            // The method returns silently while another action runs, in preview, after shutdown,
            // or when the captured catalog is missing or no longer the app's current one, so a
            // second click while busy is dropped rather than queued.
            if (arbeitet || Vorschau || ende.IsCancellationRequested ||
                katalog is null || katalog != app._katalog) return;
            // Setting `arbeitet` and disabling the page together block re-entry from the UI, and
            // the finally block always undoes both.
            arbeitet = true;
            seite.IsEnabled = false;
            try
            {
                using CancellationTokenSource frist = CancellationTokenSource.CreateLinkedTokenSource(ende.Token);
                frist.CancelAfter(TimeSpan.FromSeconds(15));
                await aktion(frist.Token);
                // Shutdown or a catalog switch may have happened during the await, so both are
                // checked again; returning here still runs finally but skips the reload.
                if (ende.IsCancellationRequested) return;
                if (katalog != app._katalog) return;
                // An invitation always shows the "versandAuftrag" text; otherwise the `erfolg` key
                // is translated, or an empty message is shown when it is null.
                ZeigeMeldung(einladung ? F("versandAuftrag") : erfolg is null ? "" : F(erfolg));
                schritt = 0;
                if (einladung)
                {
                    // The invitation form is cleared only after an invitation action succeeded, so
                    // a failed send keeps the user's input.
                    gewaehlt = null;
                    email = nameEingabe = "";
                }
            }
            catch (Exception e)
            {
                // Errors are ignored once the assistant is ending; a timeout from the 15-second
                // deadline is not an ending, so it is shown as an error.
                if (!ende.IsCancellationRequested)
                {
                    ZeigeFehler(e);
                    // The overview is redrawn only if it is the current screen, which leaves other
                    // steps and their input in place.
                    if (schritt == 0) Uebersicht();
                }
                // A failed action skips the reload and the invitation check below.
                return;
            }
            finally
            {
                arbeitet = false;
                seite.IsEnabled = true;
            }
            // Remembering `standNr` lets the check below tell whether the reload actually produced
            // a newer state.
            int vorher = standNr;
            await Neuladen();
            if (nachweis is { } n && !ende.IsCancellationRequested)
            {
                // The response yields a map from target host to a reason key, which is the
                // starting list of refused invitations.
                Dictionary<string, string> verweigert = Schutzengelliste.Einladungsfehler(n.Antwort(), n.Ziele);
                // Targets missing from the state are compared only against a fresh state, and
                // `TryAdd` keeps any reason the response already gave for that host.
                if (standNr > vorher)
                    foreach (string fehlend in Schutzengelliste.FehlendeEinladungen(stand, n.Ziele, n.Einladung))
                        verweigert.TryAdd(fehlend, "fehler");
                if (verweigert.Count > 0)
                {
                    // For an unknown host, `FirstOrDefault` returns a default tuple whose `Item2`
                    // is null, so the raw host name is shown instead.
                    string name(string host) => geraete.FirstOrDefault(g => g.Item1 == host).Item2 ?? host;
                    string grund(string zeichen) => F(zeichen);
                    // Produces one line per host, e.g. two refused hosts give "A: reason" and "B:
                    // reason" joined by a newline.
                    string liste = string.Join("\n", verweigert.Select(e => name(e.Key) + ": " + grund(e.Value)));
                    ZeigeMeldung(F("einladungTeilweise", liste));
                }
            }
        }

        internal void Nachfragen(string text, Action ja)
        {
            // Step 4 marks the confirmation screen, so UebersichtAuffrischen will not overwrite it
            // while it is open.
            schritt = 4;
            ContentControl aktuell = seite;
            StackPanel k = new() { Spacing = 16 };
            k.Children.Add(Kartentext(text, true));
            // The Weiter button calls `ja` unchanged; only the cancel button resets the step and
            // redraws the overview.
            k.Children.Add(Schaltflaeche(F("weiter"), ja, true));
            k.Children.Add(Schaltflaeche(F("abbrechen"), () => { schritt = 0; Uebersicht(); }, false));
            aktuell.Content = k;
            NachObenScrollen();
        }

        /// <summary>Karte eines anderen Schutzengels. Vom Gegenüber beendet: nur der Hinweis, keine Knöpfe.
        /// Bestätigt heißt "aktiv", sonst "wartet".</summary>
        internal Control Kontaktkarte(Vertrauenskontakt k)
        {
            StackPanel s = new() { Spacing = 10 };
            string name = Schutzengelliste.Anzeigename(k);
            Border kreis = new()
            {
                Width = 52,
                Height = 52,
                CornerRadius = new CornerRadius(26),
                Background = Skin.Selected,
                Child = new TextBlock
                {
                    Text = name.Length > 0 ? name.Substring(0, 1).ToUpper(Sprache.Kultur) : "?",
                    Foreground = Skin.Ink,
                    FontSize = 21,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
            // The 64-pixel first column holds the 52-pixel circle and leaves a 12-pixel gap before
            // the name.
            Grid kopf = new() { ColumnDefinitions = new ColumnDefinitions("64,*"), MinHeight = 52 };
            kopf.Children.Add(kreis);
            TextBlock beschriftung = Kartentext(name, false);
            Grid.SetColumn(beschriftung, 1);
            kopf.Children.Add(beschriftung);
            s.Children.Add(kopf);
            // A contact ended by the other side gets only a status badge and no buttons, so
            // nothing can be done from this card.
            if (k.VomGegenueberBeendet) s.Children.Add(Statusmarke(F("beendetAndere"), Skin.Subtle));
            else
            {
                s.Children.Add(Statusmarke(F(k.Bestaetigt ? "aktiv" : "wartet"), k.Bestaetigt ? Skin.Success : Skin.Subtle));
                // The start date is shown as a local short date; a confirmed contact without a
                // date gets the "seitUnbekannt" text instead.
                if (k.Bestaetigt && k.SeitUtc is { } seit) s.Children.Add(Kartentext(F("seit", seit.ToLocalTime().ToString("d", Sprache.Kultur)), false));
                if (k.Bestaetigt && k.SeitUtc is null) s.Children.Add(Kartentext(F("seitUnbekannt"), false));
                if (!k.Bestaetigt)
                {
                    // A mail badge appears only for "gesendet" or "fehler"; any other value shows
                    // no badge, and "fehler" also uses the danger colour and adds a reason text.
                    if (k.Einladungsmail is "gesendet" or "fehler")
                        s.Children.Add(Statusmarke(F(k.Einladungsmail is "gesendet" ? "mailOk" : "mailFehler"), k.Einladungsmail is "fehler" ? gefahr : Skin.Subtle));
                    if (k.Einladungsmail is "fehler") s.Children.Add(Kartentext(F("versandGrund"), false));
                    s.Children.Add(Kartentext(F("keinAlarm"), false));
                    // Incoming invitations get a highlighted accept button, while outgoing ones
                    // get a re-invite button.
                    if (k.Eingehend)
                    {
                        Button annehmen = Schaltflaeche(F("annehmen"), () => Annehmen(k), true);
                        annehmen.Background = Skin.Success;
                        ((TextBlock)annehmen.Content!).Foreground = Skin.IstDunkel ? Skin.Brand : new SolidColorBrush(Color.Parse("#FBFDFF"));
                        s.Children.Add(annehmen);
                    }
                    else s.Children.Add(Schaltflaeche(F("erneut"), () => ErneutEinladen(k), false));
                }
                // The label depends on the state (unconfirmed incoming "ablehnen", unconfirmed
                // outgoing "zurueckziehen", confirmed "entfernen"), but all three call Entfernen.
                s.Children.Add(Schaltflaeche(F(!k.Bestaetigt ? k.Eingehend ? "ablehnen" : "zurueckziehen" : "entfernen"), () => Entfernen(k), false));
            }
            return s;
        }

        /// <summary>
        /// Every call builds a new control tree from `stand` and does not change `schritt`.
        /// </summary>
        internal void Uebersicht()
        {
            StackPanel k = new() { Spacing = 24 };
            StackPanel box = new() { Spacing = 12 };
            Grid zeile = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            Control zeichen = SchutzengelZeichen.Erzeuge(40);
            zeichen.Margin = new Thickness(0, 0, 16, 0);
            zeichen.VerticalAlignment = VerticalAlignment.Top;
            zeile.Children.Add(zeichen);
            StackPanel koerper = new() { Spacing = 6 };
            string[] hinweise = [Sprache.T("**Online-Banking** in der **Fernsitzung** erkannt: Dein Schutzengel wird gewarnt und kann trennen."),
                                 Sprache.T("Betrugsverdacht? Trennen und die **Polizei** selbst kontaktieren.")];
            foreach (string hinweis in hinweise)
            {
                TextBlock t = Kartentext("", false);
                // Splitting on "**" puts marked text at odd indexes, e.g. "**Online-Banking** in
                // der" gives "", "Online-Banking", " in der", and only index 1 is bold.
                string[] abschnitte = hinweis.Split("**");
                for (int i = 0; i < abschnitte.Length; i++)
                    t.Inlines!.Add(new Run(abschnitte[i]) { FontWeight = i % 2 == 1 ? FontWeight.Bold : FontWeight.Normal });
                koerper.Children.Add(t);
            }
            Grid.SetColumn(koerper, 1);
            zeile.Children.Add(koerper);
            box.Children.Add(zeile);
            k.Children.Add(Einstellungskarte(box));
            // The permission card appears only when the callback exists and returns false, and
            // only if a release delegate is also set.
            if (MeldungenErlaubt?.Invoke() == false)
            {
                if (MeldungenFreigeben is { } freigeben)
                {
                    StackPanel erlauben = new() { Spacing = 12 };
                    erlauben.Children.Add(Statusmarke(F("meldungenErlauben"), Skin.Warning));
                    erlauben.Children.Add(Kartentext(F("meldungenAus"), false));
                    erlauben.Children.Add(Schaltflaeche(F("meldungenErlauben"), new Familienseitenbezug { freigeben = freigeben, assistent = this }.FreigebenUndAuffrischen, true));
                    k.Children.Add(Einstellungskarte(erlauben));
                }
            }
            // The mail-requirement button is offered only while the mail is not ready.
            if (!stand.MailBereit)
                k.Children.Add(Schaltflaeche(DesktopText("T.Mailpflicht.Titel"), MailbestaetigungZeigen, false));
            StackPanel alarme = Kartenspalte(F("alarme7"));
            // Alarms are kept if they are newer than a cutoff seven days back, and the result is
            // copied into an array so its length can be checked afterwards.
            DateTime grenze = DateTime.UtcNow.AddDays(-7);
            Familienmeldung[] gezeigt = [.. stand.Alarme.Where(new Familienseitenbezug { grenze = grenze }.IstNeu)];
            foreach (Familienmeldung meldung in gezeigt)
            {
                StackPanel z = Kartenspalte(meldung.Geraet);
                z.Children.Add(Kartentext(meldung.ZeitpunktUtc.ToLocalTime().ToString("g", Sprache.Kultur), false));
                z.Children.Add(Statusmarke(F(meldung.Beendet ? "beendet" : meldung.TrennenAngefordert ? "angefordert" : "alarm"), meldung.Beendet ? Skin.Subtle : Skin.Warning));
                Button trennen = Schaltflaeche(F("trennen"), () => Trennen(meldung), false);
                // Whether Disconnect is enabled is decided at render time and stays fixed until
                // the page is rebuilt.
                trennen.IsEnabled = Familienaktionen.DarfTrennen(meldung, DateTime.UtcNow);
                z.Children.Add(trennen);
                alarme.Children.Add(Einstellungskarte(z));
            }
            if (gezeigt.Length == 0) alarme.Children.Add(Kartentext(F("leerAlarme"), false));
            // The reload is started without awaiting it, so the click returns at once.
            Button aktualisieren = Schaltflaeche(F("aktualisieren"), () => _ = Neuladen(), false);
            aktualisieren.HorizontalAlignment = HorizontalAlignment.Center;
            aktualisieren.MinWidth = 180;
            alarme.Children.Add(aktualisieren);
            k.Children.Add(alarme);
            Vertrauenskontakt[] offen = Schutzengelliste.OffeneEinladungen(stand);
            if (offen.Length != 0)
            {
                StackPanel offeneKarte = Kartenspalte(F("offeneEinladungen"));
                foreach (Vertrauenskontakt kontakt in offen)
                {
                    StackPanel t = Kartenspalte(kontakt.Geraet);
                    t.Children.Add(Kontaktkarte(kontakt));
                    offeneKarte.Children.Add(Einstellungskarte(t));
                }
                k.Children.Add(offeneKarte);
            }
            StackPanel betreuung = Kartenspalte(F("betreue"));
            Vertrauenskontakt[] betreut = Schutzengelliste.Betreut(stand);
            // The delivery choice is shown only if at least one cared-for contact allows delivery.
            if (betreut.Any(ZustellungMoeglich))
            {
                betreuung.Children.Add(Kartentext(F("zustellung"), false));
                ComboBox zustellung = new()
                {
                    Name = "FamilienZustellung",
                    MinHeight = 52,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    ItemsSource = Schutzengelliste.Zustellungen.Select(z => Kartentext(z.Name, false)).ToArray(),
                    SelectedIndex = Schutzengelliste.ZustellungsIndex(Schutzengelliste.AktuelleZustellung(stand)),
                };
                AutomationProperties.SetName(zustellung, F("zustellung"));
                AutomationProperties.SetHelpText(zustellung, F("zustellung"));
                // Each rebuild creates a new ComboBox, so a new handler object is attached to it
                // along with a back reference to the assistant.
                zustellung.SelectionChanged += new Zustellungswahl { wahl = zustellung, bezug = new Familienseitenbezug { assistent = this } }.ZustellungGewaehlt;
                betreuung.Children.Add(zustellung);
                if (!Desktop) betreuung.Children.Add(Kartentext(F("mitteilungenLaufend"), false));
            }
            foreach (Vertrauenskontakt kontakt in betreut)
            {
                StackPanel karte = Kartenspalte(kontakt.Geraet);
                karte.Children.Add(Kontaktkarte(kontakt));
                betreuung.Children.Add(Einstellungskarte(karte));
            }
            if (betreut.Length == 0) betreuung.Children.Add(Kartentext(F("leerAufpassen"), false));
            k.Children.Add(betreuung);
            // Nur Geräte, zu denen ein eigener ausgehender Kontakt besteht.
            (string, string)[] ziele = [.. geraete.Where(g => stand.Kontakte.Any(new Geraetekontaktfilter { g = g }.IstEigenerKontakt))];
            StackPanel vertraeger = Kartenspalte(F("meine"));
            foreach ((string, string) g in ziele)
            {
                StackPanel gast = Kartenspalte(g.Item2);
                foreach (Vertrauenskontakt kontakt in stand.Kontakte.Where(new Geraetekontaktfilter { g = g }.IstEigenerKontakt))
                    gast.Children.Add(Kontaktkarte(kontakt));
                vertraeger.Children.Add(Einstellungskarte(gast));
            }
            // Step 1 is set before the invitation screen opens, which keeps refreshes from
            // redrawing the overview over it.
            vertraeger.Children.Add(Schaltflaeche(F("hinzufuegen"), () => { schritt = 1; EinladungZeigen(); }, true));
            vertraeger.Children.Add(Kartentext(F("nurAmGeraet"), false));
            k.Children.Add(vertraeger);
            // The content is assigned last, so the user never sees a half-built page.
            seite.Content = k;
        }

        internal void UebersichtAuffrischen()
        {
            // A refresh never leaves the invitation, confirmation or mail screens, because it
            // redraws only while the overview is showing.
            if (schritt == 0) Uebersicht();
        }

        internal void MailbestaetigungZeigen()
        {
            // Step 5 marks the mail confirmation screen; only its back button returns to step 0
            // and the overview.
            schritt = 5;
            ContentControl aktuell = seite;
            StackPanel k = new() { Spacing = 16 };
            k.Children.Add(app.Mailbestaetigungsbereich(true));
            k.Children.Add(Schaltflaeche(F("zurueck"), () => { schritt = 0; Uebersicht(); }, false));
            aktuell.Content = k;
            NachObenScrollen();
        }
    }
}
