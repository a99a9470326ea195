/*
 * Helper classes nested in App that hold the state and event handlers for the editing UI. They
 * handle the on-screen keyboard for text boxes, and a group edit dialog that saves a new, renamed
 * or deleted group either to the profile or, when Vorschau is set, to the in-memory overview data.
 * They also provide an overlay that hosts the dialog and puts the replaced content back on close,
 * tab highlighting, and a host update run that asks online hosts through a SignalR hub, two at a
 * time, and writes each answer into a row. The creating code fills each object's fields before
 * attaching its handlers, and the handlers use those fields without null checks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using ElvaVik.DeviceDirectory.Client;
using QRCoder;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Net.Security;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Collections.Generic;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Converters;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;
using Microsoft.AspNetCore.SignalR;
using System.Net.WebSockets;
using ElvaVik.Codec.OpenH264;
using Avalonia.LogicalTree;
using System.Windows.Input;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    private sealed partial class Tastaturwache
    {
        /// <summary>
        /// These fields must be set before the handlers are attached; schliesseTastatur caches the
        /// delegate created on the first Enter press.
        /// </summary>
        public App app = null!;
        public TopLevel top = null!;
        public Action? schliesseTastatur;

        internal void BeiTasteGedrueckt(object? a, KeyEventArgs e)
        {
            // Enter in a single-line text box that nothing else handled closes the keyboard,
            // posted so it runs after the current key event has finished routing.
            if (e.Key == Key.Return && !e.Handled && e.Source is TextBox t && !t.AcceptsReturn)
            {
                Dispatcher.UIThread.Post(schliesseTastatur ??= SchliesseTastatur);
            }
        }

        internal void SchliesseTastatur()
        {
            app.TastaturSchliessen(top);
        }

        internal void BeiZeigerLosgelassen(object? a, PointerReleasedEventArgs e)
        {
            // Mouse releases are ignored, so only touch and pen taps reach the keyboard logic
            // below.
            if (e.Pointer.Type == PointerType.Mouse)
            {
                return;
            }

            // The search includes the source itself, so a tap directly on a TextBox finds that
            // box.
            TextBox? feld = (e.Source as Visual)?.FindAncestorOfType<TextBox>(true);
            var pane = top.InputPane;
            var sichtbar = pane is not null && pane.State == InputPaneState.Open;
            // A tap on the already focused field while the keyboard is closed releases focus and
            // then refocuses the field on a later dispatcher turn, so it gains focus anew by
            // pointer.
            if (feld is not null && feld.IsFocused && !sichtbar)
            {
                app.FokusLoesen(top);

                Dispatcher.UIThread.Post(() => feld.Focus(NavigationMethod.Pointer));
                return;
            }
            // A tap outside any text box and not on a button closes the open keyboard while a text
            // box holds focus; taps on buttons are left alone so they are not preceded by a
            // keyboard close.
            if (feld is null && sichtbar
                && (e.Source as Visual)?.FindAncestorOfType<Button>(true) is null
                && top.FocusManager?.GetFocusedElement() is TextBox)
            {
                app.TastaturSchliessen(top);
            }
        }
    }

    /// <summary>
    /// Holds one text box so that its pointer focus call can be passed around as a delegate.
    /// </summary>
    private sealed class FeldFokus
    {
        public TextBox feld;

        internal void Fokussieren()
        {
            feld.Focus(NavigationMethod.Pointer);
        }
    }

    /// <summary>
    /// alt is the name of the group being edited and stays null for a new group; symbol is the
    /// current symbol choice that SymboleAuffrischen shows.
    /// </summary>
    private sealed class GruppenBearbeitung
    {
        public CheckBox pin;
        public List<(Button, string)> symbole;
        public string symbol;
        public Button speichern;
        public TextBox name;
        public App app;
        public string? alt;
        public TextBlock fehler;

        internal void PinAngetippt(object? a, PointerPressedEventArgs e)
        {
            if (pin.IsEnabled)
            {
                // The check box is toggled by hand, and marking the event handled stops the
                // default pointer handling from toggling it a second time.
                pin.IsChecked = !pin.IsChecked.GetValueOrDefault();
                pin.Focus();
                e.Handled = true;
            }
        }

        internal void SymboleAuffrischen()
        {
            foreach ((var sb, var s) in symbole)
            {
                // Only buttons whose string equals symbol get the selected look; all others are
                // reset, so a single call repaints the whole row.
                sb.Background = s == symbol ? Skin.Selected : Skin.Panel;
                sb.BorderBrush = s == symbol ? Skin.Action : Skin.BorderSoft;
            }
        }

        internal void NameGeaendert(object? a, TextChangedEventArgs b)
        {
            // Save is enabled only while the name holds non-whitespace text.
            speichern.IsEnabled = !string.IsNullOrWhiteSpace(name.Text);
        }

        /// <summary>
        /// A null neu deletes the group alt, which is how GruppenLoeschung calls this; otherwise
        /// neu is the new or renamed group name.
        /// </summary>
        internal async Task SpeichernAsync(string? neu)
        {
            var aenderung = new GruppenAenderung { bearbeitung = this, neu = neu };
            // The catalog is captured before any await; the ReferenceEquals checks below discard
            // the result if app._katalog was replaced in the meantime.
            var katalog = app._katalog;
            speichern.IsEnabled = false;
            try
            {
                if (!Vorschau)
                {
                    await app.AendereProfilAsync(aenderung.ProfilAnpassen);
                }
                if (katalog is not null && ReferenceEquals(katalog, app._katalog))
                {
                    var hosts = await katalog.FetchAsync();
                    app._geraete = await GeraetelisteAsync(katalog, hosts);
                }
                else if (Vorschau)
                {
                    // In Vorschau without a live catalog, rows of group alt are renamed in memory,
                    // starting from Uebersicht.Beispiel when no list exists yet.
                    app._geraete = (app._geraete ?? Uebersicht.Beispiel).Select(aenderung.ZeileUmbenennen).ToArray();
                    // Example: LeereGruppen ["A","B"], alt "A", neu "C" gives ["B","C"]; on
                    // delete, neu is null and only "A" is removed.
                    Uebersicht.LeereGruppen = Uebersicht.LeereGruppen
                        .Where(IstNichtAlt)
                        .Concat(aenderung.neu == null ? Array.Empty<string>() : new[] { aenderung.neu })
                        .Distinct()
                        .ToArray();
                    // A copy is edited and then assigned, so the previous dictionary object is
                    // never changed.
                    var gruppensymbole = new Dictionary<string, string>(Uebersicht.Gruppensymbole);
                    if (alt != null)
                    {
                        gruppensymbole.Remove(alt);
                    }
                    if (aenderung.neu != null)
                    {
                        gruppensymbole[aenderung.neu] = symbol;
                    }
                    Uebersicht.Gruppensymbole = gruppensymbole;
                }
                // The dialog closes and the overview is shown only when the save still applies;
                // the filter switches to the saved group, or to "alle" after a delete.
                if (Vorschau || ReferenceEquals(katalog, app._katalog))
                {
                    Vibrieren?.Invoke(Spuerbar.Bestaetigung);
                    app._bearbeitungsfensterZu?.Invoke();
                    app._desktopFilter = aenderung.neu == null ? "alle" : "gruppe:" + aenderung.neu;
                    app.Zeige(0);
                }
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open and shows the exception message under the form.
                Vibrieren?.Invoke(Spuerbar.Fehler);
                fehler.Text = Sprache.T("Nicht gespeichert: {0}", ex.Message);
            }
            finally
            {
                // Save is enabled again after every outcome, including success.
                speichern.IsEnabled = true;
            }
        }

        internal bool IstNichtAlt(string g)
        {
            return g != alt;
        }

        internal async void SpeichernGeklickt(object? a, RoutedEventArgs b)
        {
            await SpeichernAsync(name.Text.Trim());
        }

        internal async void NameTasteGedrueckt(object? a, KeyEventArgs e)
        {
            // Enter saves only while Save is enabled, that is, while the name is not blank.
            if (e.Key == Key.Return && speichern.IsEnabled)
            {
                e.Handled = true;
                await SpeichernAsync(name.Text.Trim());
            }
        }
    }

    private sealed class SymbolWahl
    {
        /// <summary>
        /// One instance per symbol button; choosing it updates the shared edit state and repaints
        /// all buttons.
        /// </summary>
        public string sym;
        public GruppenBearbeitung bearbeitung;

        internal void Gewaehlt(object? a, RoutedEventArgs b)
        {
            bearbeitung.symbol = sym;
            bearbeitung.SymboleAuffrischen();
        }
    }

    /// <summary>
    /// Bundles the target name with the edit state so that ProfilAnpassen and ZeileUmbenennen can
    /// be passed as delegates.
    /// </summary>
    private sealed class GruppenAenderung
    {
        public string? neu;
        public GruppenBearbeitung bearbeitung;

        internal void ProfilAnpassen(JsonObject w)
        {
            // An undetermined pin check box state counts as not pinned.
            GruppenprofilAendern(w, bearbeitung.alt, neu, bearbeitung.symbol, bearbeitung.pin.IsChecked.GetValueOrDefault());
        }

        internal Geraetezeile ZeileUmbenennen(Geraetezeile g)
        {
            // Rows in other groups are returned unchanged; on delete (neu null) rows of alt get an
            // empty group.
            if (bearbeitung.alt == null || g.Gruppe != bearbeitung.alt)
            {
                return g;
            }
            return g with { Gruppe = neu ?? "" };
        }
    }

    private sealed class GruppenLoeschung
    {
        public Button ja;
        public StackPanel frage;
        public GruppenBearbeitung bearbeitung;

        internal async void LoeschenGeklickt(object? a, RoutedEventArgs b)
        {
            // The yes button stays disabled while the delete runs, so a second tap cannot start
            // another save.
            ja.IsEnabled = false;
            await bearbeitung.SpeichernAsync(null);
            ja.IsEnabled = true;
        }

        internal void FrageUmschalten(object? a, RoutedEventArgs b)
        {
            frage.IsVisible = !frage.IsVisible;
        }
    }

    /// <summary>
    /// Edits list entries in a profile JSON object, matching group names with TextGleich.
    /// </summary>
    private sealed class ProfilGruppenListe
    {
        public JsonObject wurzel;
        public string? neu;
        public string? alt;

        internal string Schluessel(string n)
        {
            // An existing profile key matched by TextGleich is reused; otherwise n is used as given.
            return wurzel.Select(x => x.Key).FirstOrDefault(k => TextGleich(k, n)) ?? n;
        }

        internal bool PasstZuNeu(string n)
        {
            // A name that matches both neu and alt does not count as matching neu.
            return TextGleich(n, neu) && (alt == null || !TextGleich(n, alt));
        }

        /// <summary>
        /// Example: list ["X","Alt","","Y"], alt "Alt", neu "Neu", adding, max 3 gives
        /// ["X","Y","Neu"]; with max 2 it gives ["X","Y"], so a full list drops the new entry.
        /// </summary>
        internal void ListeAnpassen(string key, bool hinzufuegen, int max)
        {
            var schluessel = Schluessel(key);
            var liste = wurzel[schluessel] as JsonArray ?? new JsonArray();
            // Blank entries and entries matching alt or neu under TextGleich are dropped. neu is then
            // appended at the end when adding.
            var eintraege = liste
                .Select(x => x?.GetValue<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x)
                    && (alt == null || !TextGleich(x, alt))
                    && (neu == null || !TextGleich(x, neu)))
                .Select(x => x!)
                .ToList();
            if (neu != null & hinzufuegen)
            {
                eintraege.Add(neu!);
            }
            // Case-insensitive Distinct keeps the first spelling, and only then is the list cut to
            // max entries.
            wurzel[schluessel] = new JsonArray(eintraege
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(max)
                .Select(x => (JsonNode?)JsonValue.Create(x))
                .ToArray());
        }

        internal bool PasstZuAlt(string k)
        {
            return TextGleich(k, alt);
        }
    }

    /// <summary>
    /// hintergrund is the content the overlay replaced, and hintergrundAktiv is its IsEnabled value
    /// from before, restored on close.
    /// </summary>
    private sealed class Bearbeitungsueberlage
    {
        public Border decke;
        public TopLevel top;
        public App app;
        public Grid lage;
        public Control? hintergrund;
        public bool hintergrundAktiv;

        internal void EingabeflaecheGeaendert(object? a, InputPaneStateEventArgs e)
        {
            if (decke.Child is not Border b)
            {
                return;
            }

            var offen = e.NewState == InputPaneState.Open;
            // With the keyboard open the dialog moves to the top and is limited to the space above
            // the keyboard less 40, at least 240; EndRect.Top 600 gives 560, Top 200 gives 240,
            // and a closed keyboard restores 720.
            b.VerticalAlignment = offen ? VerticalAlignment.Top : VerticalAlignment.Center;
            b.MaxHeight = offen && e.EndRect.Height > 0 ? Math.Max(240, e.EndRect.Top - 40) : 720;
        }

        internal void Schliessen()
        {
            var pane = top?.InputPane;
            if (pane is not null)
            {
                // The handler is detached first so that a removed overlay no longer reacts to
                // keyboard changes.
                pane.StateChanged -= EingabeflaecheGeaendert;
            }
            // Clearing the callback stops a later save from trying to close this overlay again.
            app._bearbeitungsfensterZu = null;
            lage.Children.Clear();
            if (hintergrund is not null)
            {
                hintergrund.IsEnabled = hintergrundAktiv;
            }
            // The background goes back wherever the overlay sits, either as the frame's child or
            // as the saved _vorSperre content; if neither holds the overlay, it is not reinserted.
            if (app._rahmen.Child == lage)
            {
                app._rahmen.Child = hintergrund;
            }
            else if (app._vorSperre == lage)
            {
                app._vorSperre = hintergrund;
            }
        }

        internal void SchliessenGeklickt(object? a, RoutedEventArgs b)
        {
            Schliessen();
        }

        internal void TasteGedrueckt(object? a, KeyEventArgs e)
        {
            // Escape closes the overlay and is marked handled so it does not travel further.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Schliessen();
            }
        }
    }

    private sealed class ReiterFlaeche
    {
        public Border flaeche;
        public TabItem item;

        internal void Auffrischen()
        {
            // The selected tab gets a fresh solid brush on every refresh; unselected tabs are
            // transparent.
            flaeche.Background = item.IsSelected ? new SolidColorBrush(Color.Parse("#163547")) : Brushes.Transparent;
        }

        internal void EigenschaftGeaendert(object? a, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == TabItem.IsSelectedProperty)
            {
                Auffrischen();
            }
        }
    }

    private sealed class Hostupdatelauf
    {
        /// <summary>
        /// lauf is non-null only while a run is active and serves as the guard against a second
        /// start.
        /// </summary>
        public CancellationTokenSource? lauf;
        public App app;
        public Button los;
        public StackPanel ergebnisse;
        public Func<string, Hostupdatezeile>? zeileFuer;

        internal void Abgehaengt(object? a, VisualTreeAttachmentEventArgs b)
        {
            // Removing the view from the visual tree cancels a running check.
            lauf?.Cancel();
        }

        internal async void LosGeklickt(object? a, RoutedEventArgs b)
        {
            var auftrag = new HostupdateAuftrag { ablauf = this, katalog = app._katalog };
            // Nothing starts without a catalog or while a run is in progress.
            if (auftrag.katalog is null || lauf is not null)
            {
                return;
            }

            lauf = new CancellationTokenSource();
            auftrag.ct = lauf.Token;
            los.IsEnabled = false;
            ergebnisse.Children.Clear();
            try
            {
                auftrag.token = await auftrag.katalog.HoleTokenAsync();
                // Without a token the run ends quietly, and the finally block still resets the run
                // state.
                if (string.IsNullOrEmpty(auftrag.token))
                {
                    return;
                }

                var gesamt = await auftrag.katalog.FetchAsync();
                // Only online hosts with a non-empty DienstFassung are checked, but every host
                // gets a row with its starting status.
                var hosts = gesamt.Where(g => g.IsOnline && g.DienstFassung.Length > 0).ToArray();
                auftrag.zeilen = gesamt.ToDictionary(g => g.HostId,
                    g => zeileFuer?.Invoke(g.HostId) ?? new Hostupdatezeile(g.Name));
                foreach (var host in gesamt)
                {
                    var zeile = auftrag.zeilen[host.HostId];
                    zeile.Setze(!host.IsOnline ? "Offline"
                        : host.DienstFassung.Length == 0 ? "Eigener Aktualisierungsweg" : "Wird geprüft …");
                    // Rows supplied by zeileFuer may already be embedded elsewhere and are not
                    // added to the result list again.
                    if (!zeile.Eingebettet)
                    {
                        ergebnisse.Children.Add(zeile.Ansicht);
                    }
                }
                if (hosts.Length == 0)
                {
                    ergebnisse.Children.Add(Werkzeugtext(Sprache.T("Keine erreichbaren Windows-Hosts mit bestätigtem Aktualisierungsweg.")));
                }

                // At most two hosts are checked at once, and all of them stop on the run token.
                await Parallel.ForEachAsync(hosts,
                    new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = auftrag.ct },
                    auftrag.PruefeHostAsync);
            }
            catch (OperationCanceledException) when (auftrag.ct.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // Other failures show the unreachable message unless the run was cancelled.
                if (!auftrag.ct.IsCancellationRequested)
                {
                    ergebnisse.Children.Add(Werkzeugtext(Sprache.T("Die Vermittlung ist nicht erreichbar.")));
                }
            }
            finally
            {
                lauf.Dispose();
                lauf = null;
                // The button comes back only if the catalog is still the one this run used.
                los.IsEnabled = ReferenceEquals(auftrag.katalog, app._katalog);
            }
        }
    }

    /// <summary>
    /// Shared state of one run, read concurrently by the parallel PruefeHostAsync calls.
    /// </summary>
    private sealed class HostupdateAuftrag
    {
        public CancellationToken ct;
        public DirectoryCatalog? katalog;
        public string? token;
        public Dictionary<string, Hostupdatezeile> zeilen;
        public Hostupdatelauf ablauf;

        internal async ValueTask PruefeHostAsync(DirectoryHost g, CancellationToken abbruch)
        {
            var ergebnis = new HostupdateErgebnis { auftrag = this, g = g };
            try
            {
                var empfang = new HostupdateEmpfang();
                using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
                // Each host gets a 150-second deadline linked to run cancellation; hitting only
                // the deadline falls through to the generic catch below.
                frist.CancelAfter(TimeSpan.FromSeconds(150));
                await using var hub = new HubConnectionBuilder()
                    .WithUrl(Vermittlung.TrimEnd('/') + "/hub/signaling", VerbindungEinrichten)
                    .Build();
                // Continuations run asynchronously, so completing the answer from the hub callback
                // does not run the waiting code inline on that callback.
                empfang.antwort = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (hub.On<string, string>("SignalFromHost", empfang.Empfange))
                {
                    await hub.StartAsync(frist.Token);
                    // A false reply from the hub means the host did not accept the request.
                    if (!await hub.InvokeAsync<bool>("SignalToHost", g.HostId, "update-suchen", "{}", frist.Token))
                    {
                        ergebnis.text = Sprache.T("Aktualisierungsauftrag nicht bestätigt.");
                    }
                    else
                    {
                        try
                        {
                            // The wait for the host's answer is limited to two minutes; a timeout
                            // reports that the host is still searching.
                            ergebnis.text = await empfang.antwort.Task.WaitAsync(TimeSpan.FromMinutes(2), frist.Token);
                        }
                        catch (TimeoutException)
                        {
                            ergebnis.text = string.Format(DesktopText("T.Hostupdate.SuchtNoch"), g.Name);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (abbruch.IsCancellationRequested)
            {
                // Cancellation of the whole run leaves the row untouched.
                return;
            }
            catch (Exception)
            {
                ergebnis.text = Sprache.T("Aktualisierungsauftrag nicht bestätigt.");
            }
            // The row is updated on the UI thread through a cached delegate.
            await Dispatcher.UIThread.InvokeAsync(ergebnis.zeileSetzen ??= ergebnis.ZeileSetzen);
        }

        internal void VerbindungEinrichten(HttpConnectionOptions o)
        {
            // Every hub request sends the token fetched at the start of the run.
            o.AccessTokenProvider = TokenLiefern;
        }

        internal Task<string?> TokenLiefern()
        {
            return Task.FromResult(token);
        }
    }

    private sealed partial class HostupdateErgebnis
    {
        public DirectoryHost g;
        public string? text;
        public HostupdateAuftrag auftrag;
        public Action? zeileSetzen;

        /// <summary>
        /// Passes the run token, catalog, row map, host and text (empty if none) to the app, which
        /// writes the row.
        /// </summary>
        internal void ZeileSetzen() => auftrag.ablauf.app.HostupdateZeileSetzen(auftrag.ct, auftrag.katalog!, auftrag.zeilen, g, text ?? "");
    }

    private sealed class HostupdateEmpfang
    {
        public TaskCompletionSource<string> antwort = null!;

        /// <summary>
        /// Each SignalFromHost message goes to HostupdateAntwortLesen together with the pending
        /// answer.
        /// </summary>
        internal void Empfange(string art, string roh) => HostupdateAntwortLesen(antwort, art, roh);
    }
}
