/*
 * Builds the remote chat view and the quick-tool buttons for the current session. ZeigeChat
 * chooses the presentation: on desktop it reuses or creates an owned Window, and on other
 * platforms it opens a Flyout sheet that Chatblatt refits whenever the frame or the on-screen
 * keyboard changes. ZeichneChat fills the shared _chatZeilen panel from the session's chat
 * history, and both layouts host that panel in a ScrollViewer. FuegeSchnellwerkzeugeHinzu adds the
 * IP, network and tool buttons. StarteWerkzeugAsync runs one tool on the session, counts running
 * jobs in _werkzeugAuftraege and drops the result if the session has changed in the meantime.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Codec.OpenH264;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;
using QRCoder;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    private void ZeigeChat(Action<string> melde)
    {
        // The session is captured once, so every handler built below works on this session even if
        // _sitzung is replaced later.
        var s = _sitzung;
        if (s is null || _chatKnopf is null) return;
        // On desktop, an already open chat window is brought to the front instead of a second one
        // being built.
        if (Desktop && _chatFenster is { } offen)
        {
            offen.Show();
            offen.Activate();
            return;
        }
        // An iOS target is refused here, before any chat state or UI is touched.
        if (s.Zielsystem == "ios")
        {
            melde(Sprache.T("Chat mit diesem Gerät wird noch nicht unterstützt."));
            return;
        }
        // Any previous sheet is hidden first, so only one chat sheet is ever stored in
        // _chatFlyout.
        _chatFlyout?.Hide();
        _chatKnopf.Background = Brushes.Transparent;
        // A fresh panel is made on each open. ZeichneChat writes into whatever _chatZeilen holds,
        // so later redraws go to this view and not to an earlier one.
        _chatZeilen = new StackPanel { Spacing = 8 };
        // ZeichneChat below runs before the panel has its ScrollViewer, so the newest messages are
        // scrolled into view once the panel is shown.
        _chatZeilen.AttachedToVisualTree += (z, _) =>
        {
            // The scroll happens only when the panel's direct parent is a ScrollViewer, which both
            // layouts below provide.
            if (((Control)z!).Parent is ScrollViewer sv)
                Dispatcher.UIThread.Post(() => sv.ScrollToEnd(), DispatcherPriority.Background);
        };
        ZeichneChat(s);
        // MaxLength caps a single message at 4000 characters. MaxHeight lets the box grow with
        // wrapped lines up to 100 before it scrolls.
        var eingabe = new TextBox
        {
            MaxLength = 4000,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 44,
            MaxHeight = 100,
            FontSize = 15,
            Background = Skin.Paper,
            Foreground = Skin.Ink,
            BorderBrush = Skin.ControlBorder,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10),
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = W("T.Chat.Titel") + " …",
        };
        AutomationProperties.SetName(eingabe, W("T.Chat.Fenstertitel"));
        var senden = Knopf(W("T.Chat.Senden"));
        senden.MinHeight = 44; // gleiche Hoehe wie das Eingabefeld
        senden.VerticalContentAlignment = VerticalAlignment.Center;
        senden.CornerRadius = new CornerRadius(10);
        AutomationProperties.SetName(senden, W("T.Chat.Senden"));
        // Chateingabe sends the text of this chat and keeps its window.
        var chat = new Chateingabe { s = s, app = this, eingabe = eingabe, melde = melde, senden = senden };
        senden.Click += chat.SendenGeklickt;
        // Tunnel routing lets this handler see Enter before the TextBox, which accepts returns,
        // inserts a newline. A bare Enter sends and is marked handled. Enter with a modifier, or
        // on a phone while its keyboard is open, passes through and adds a line break.
        eingabe.AddHandler(InputElement.KeyDownEvent, chat.TasteGedrueckt, RoutingStrategies.Tunnel);

        if (!Desktop)
        {
            // TopLevel and its InputPane may be null. With no pane, the keyboard handler is never
            // subscribed.
            var top = TopLevel.GetTopLevel(_rahmen);
            var pane = top?.InputPane;

            var verlauf = new ScrollViewer { Content = _chatZeilen, MinHeight = 0, Margin = new Thickness(0, 8) };
            senden.MinHeight = 52; // bei Fingerbedienung eindeutig treffbar
            senden.HorizontalAlignment = HorizontalAlignment.Stretch;
            senden.Margin = new Thickness(0, 8, 0, 0);

            // On touch layouts the send button sits under the text box at full width rather than
            // beside it.
            var verfassen = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto"), ColumnDefinitions = new ColumnDefinitions("*") };
            verfassen.Children.Add(eingabe);
            Grid.SetRow(senden, 1); verfassen.Children.Add(senden);

            // Header and compose area take their natural height, and the history row (*) gets
            // whatever height is left.
            var mobil = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            // Chatblatt fits the sheet between the frame's top and the keyboard.
            var lage = new Chatblatt { top = top!, pane = pane!, verfassen = verfassen, verlauf = verlauf, mobil = mobil, chat = chat };
            // blattRef is declared before the header is built, so the close action can reach the
            // Flyout that is only created further down.
            Flyout? blattRef = null;
            mobil.Children.Add(ChatKopf(() => blattRef?.Hide()));
            Grid.SetRow(verlauf, 1); mobil.Children.Add(verlauf);
            Grid.SetRow(verfassen, 2); mobil.Children.Add(verfassen);

            var blatt = new Flyout
            {
                Content = mobil,
                Placement = PlacementMode.AnchorAndGravity,
                FlyoutPresenterClasses = { "chat" },
                PlacementAnchor = PopupAnchor.TopLeft,
                PlacementGravity = PopupGravity.BottomRight,
            };
            blattRef = blatt;
            lage.blatt = lage.blattRef = blatt;
            // This flag makes the teardown run only once. It also stops fits already queued by the
            // handlers from running after the sheet has closed.
            bool geschlossen = false;
            // Unsubscribes from the keyboard, frame and Closed events so the closed sheet is no
            // longer kept alive by them. _chatFlyout is cleared only while it still points to this
            // sheet, so a newer sheet stays registered.
            void frei(object? _, EventArgs _2)
            {
                if (geschlossen) return;
                geschlossen = true;
                if (pane is not null) pane.StateChanged -= andereTastatur;
                _rahmen.PropertyChanged -= andererRahmen;
                blatt.Closed -= frei;
                if (_chatFlyout == blatt) _chatFlyout = null;
            }
            // Posting at Background priority runs the fit after pending layout, so
            // Chatblatt.Anordnen sees settled bounds. Several triggers in one layout pass each
            // queue a separate fit.
            void einpassen() => Dispatcher.UIThread.Post(lage.Anordnen, DispatcherPriority.Background);
            // Only size (Bounds) or Margin changes of the frame trigger a refit; all other
            // property changes are ignored.
            void andererRahmen(object? _, AvaloniaPropertyChangedEventArgs args)
            {
                if (geschlossen) return;
                if (args.Property == Visual.BoundsProperty || args.Property == Layoutable.MarginProperty) einpassen();
            }
            void andereTastatur(object? _, InputPaneStateEventArgs _2)
            {
                if (geschlossen) return;
                einpassen();
            }
            if (pane is not null) pane.StateChanged += andereTastatur;
            _rahmen.PropertyChanged += andererRahmen;
            blatt.Closed += frei;
            // Storing the sheet lets the next ZeigeChat call hide it first.
            _chatFlyout = blatt;
            // The queued fit is posted before ShowAt, but at Background priority it runs only
            // after the sheet has been shown and laid out.
            einpassen(); // erste Position einmal einpassen
            blatt.ShowAt(_rahmen);
            eingabe.Focus();
        }
        else
        {
            var inhalt = new StackPanel { Spacing = 10 };
            inhalt.Children.Add(ChatKopf(chat.FensterSchliessen));
            inhalt.Children.Add(new Border
            {
                Background = Skin.Paper, BorderBrush = Skin.BorderSoft,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10),
                Child = new ScrollViewer { Content = _chatZeilen, Height = Math.Max(160, Math.Min(300, _rahmen.Bounds.Height - 260)) },
            });
            // The text box takes the remaining width (*). The send button keeps its own width, at
            // least 96, and stays aligned to the bottom as the box grows.
            var zeile = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
            zeile.Children.Add(eingabe);
            Grid.SetColumn(senden, 1);
            senden.MinWidth = 96; senden.VerticalAlignment = VerticalAlignment.Bottom;
            zeile.Children.Add(senden);
            inhalt.Children.Add(zeile);
            var fenster = new Window
            {
                Title = W("T.Chat.Fenstertitel"),
                Width = 420, SizeToContent = SizeToContent.Height,
                Background = Skin.Panel, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Border { Padding = new Thickness(16, 12, 16, 16), Child = inhalt },
            };
            // Chateingabe gets the window under both of its fields before any of its handlers can
            // run.
            chat.fensterRef = chat.fenster = fenster;
            _chatFenster = fenster;
            // Clearing the references makes the next ZeigeChat build a fresh window and lets new
            // messages show their notice again.
            fenster.Closed += chat.FensterGeschlossen;
            // When the main top level is a Window, the chat opens as its owned window, which
            // CenterOwner needs for centering. Otherwise it opens unowned.
            if (TopLevel.GetTopLevel(_rahmen) is Window eltern) fenster.Show(eltern);
            else fenster.Show();
            eingabe.Focus();
        }
    }

    // Reine Bildwahl, ohne Laufzeitwert: einzeln pruefbar, ohne die ganze Anwendung zu starten.
    internal static Size ChatFlaeche(Size rahmen, double oben, Rect tastatur) => new(
        Math.Clamp(rahmen.Width - 48, 0, 340),
        Math.Clamp((tastatur.Height > 0 ? Math.Clamp(tastatur.Top - oben, 0, rahmen.Height) : rahmen.Height)
                   - (tastatur.Height > 0 ? 40 : 64), 0, 430));

    /// <summary>
    /// Rebuilds every row from scratch on each call. It does nothing while no chat panel exists.
    /// </summary>
    private void ZeichneChat(Fernsitzung s)
    {
        if (_chatZeilen is null) return;
        _chatZeilen.Children.Clear();
        foreach (var z in s.Chatverlauf)
        {
            // Own messages are right-aligned and drawn in the action colour without a border.
            // Incoming ones are left-aligned on the panel colour with a thin border. The small
            // corner marks which side sent the message.
            var blase = new Border
            {
                MaxWidth = 260,
                Background = z.VonMir ? Skin.Action : Skin.Panel,
                BorderBrush = z.VonMir ? null : Skin.BorderSoft,
                BorderThickness = new Thickness(z.VonMir ? 0 : 1),
                Padding = new Thickness(12, 8),
                CornerRadius = z.VonMir ? new CornerRadius(14, 14, 4, 14) : new CornerRadius(14, 14, 14, 4),
                HorizontalAlignment = z.VonMir ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = z.Text, TextWrapping = TextWrapping.Wrap, FontSize = 15,
                    Foreground = z.VonMir ? Skin.OnAction : Skin.Ink,
                },
            };
            // Screen readers hear own messages with a "me" prefix and incoming ones as plain text.
            AutomationProperties.SetName(blase,
                (z.VonMir ? W("T.Chat.Ich") + ": " : "") + z.Text);
            // The wrapper takes the bubble's alignment, so the delivery status below an own
            // message lines up on the right with it.
            var je = new StackPanel { Spacing = 2, HorizontalAlignment = blase.HorizontalAlignment, Children = { blase } };
            if (z.VonMir)
            {
                // Maps the delivery state to a label. Any state not listed, including an empty
                // one, shows "sent, receipt unconfirmed". Only "abgewiesen" is drawn in the danger
                // colour.
                je.Children.Add(new TextBlock
                {
                    Text = z.Stand switch
                    {
                        "empfangen" => Sprache.T("Am Gerät empfangen"),
                        "angezeigt" => Sprache.T("Am Gerät angezeigt"),
                        "abgewiesen" => Sprache.T("Nicht zugestellt"),
                        "wartet" => Sprache.T("Wartet auf Anzeige am Gerät"),
                        _ => Sprache.T("Gesendet – Empfang unbestätigt"),
                    },
                    FontSize = 11, Foreground = z.Stand == "abgewiesen" ? Skin.Danger : Skin.Subtle,
                    HorizontalAlignment = HorizontalAlignment.Right, TextWrapping = TextWrapping.Wrap, MaxWidth = 260,
                    TextAlignment = TextAlignment.Right,
                });
            }
            _chatZeilen.Children.Add(je);
        }
        // An empty history shows a centred hint instead of a blank area.
        if (_chatZeilen.Children.Count == 0)
            _chatZeilen.Children.Add(new TextBlock
            {
                Text = W("T.Chat.Hinweis"), Foreground = Skin.Subtle, FontSize = 13,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(12, 16),
            });
        // Neueste unten zeigen
        if (_chatZeilen.Parent is ScrollViewer sv)
            Dispatcher.UIThread.Post(() => sv.ScrollToEnd(), DispatcherPriority.Background);
    }

    // Kopfzeile mit Chat-Symbol, Ueberschrift und × rechts; am Desktop im Fenster, mobil im Blatt
    private static Control ChatKopf(Action schliessen)
    {
        // The close button gets a 44×44 touch target. The action it runs is passed in by the
        // caller: the desktop layout closes the window, and the sheet layout hides the flyout.
        var x = new Button
        {
            Content = Symbol.Zeichne(DesktopSymbole.Pfade["Schliessen"], Skin.Ink, 20, 1.8),
            Width = 44, Height = 44,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(22),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(x, Sprache.T("Schließen"));
        ToolTip.SetTip(x, Sprache.T("Schließen"));
        x.Click += (_, _) => schliessen();
        // Three columns hold icon, title and close button. The title column takes the leftover
        // width and trims long text with an ellipsis.
        var kopf = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10, Margin = new Thickness(0, 0, 0, 4) };
        kopf.Children.Add(Symbol.Zeichne(DesktopSymbole.Pfade["Chat"], Skin.Action, 22, 1.7));
        var titel = new TextBlock { Text = W("T.Chat.Fenstertitel"), FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Skin.Ink, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(titel, 1); kopf.Children.Add(titel);
        Grid.SetColumn(x, 2); kopf.Children.Add(x);
        return kopf;
    }

    /// <summary>
    /// Puts the short title on the first line and the output on the second. When gelungen is false
    /// the output is ignored, so the result is the short title followed by "\nNicht möglich".
    /// </summary>
    internal static string IpAusgabe(string id, string titel, bool gelungen, string ausgabe) =>
        Kurztitel(id, titel) + "\n" + (gelungen ? ausgabe : Sprache.T("Nicht möglich"));

    /// <summary>
    /// The IP and tools buttons are added on every platform. The network button is added only on
    /// desktop, between them.
    /// </summary>
    private void FuegeSchnellwerkzeugeHinzu(Panel raster, Action<string> melde)
    {
        var ip = Leistenknopf(SymbolIp, Sprache.T("IP-Adresse"));
        ip.Name = "InfoMenue";
        // Schnellwerkzeug reads the IP addresses and lists the device's tools for the ring.
        var werkzeug = new Schnellwerkzeug { app = this, ip = ip, melde = melde };
        ip.Click += werkzeug.IpAnzeigen;
        raster.Children.Add(ip);

        if (Desktop)
        {
            var netz = Leistenknopf(SymbolNetzwerk, Sprache.T("Netzwerk"));
            netz.Name = "NetzwerkMenue";
            // The submenu lists the device's network tools; the button shows them as a menu.
            MeldeUnterpunkte(netz, () => NetzRingAsync(netz, melde));
            netz.Click += (_, _) => StarteNetzRingAsync(netz, melde);
            raster.Children.Add(netz);
        }

        var werkzeuge = Leistenknopf(SymbolWerkzeuge, Sprache.T("Werkzeuge"));
        werkzeuge.Name = "WerkzeugMenues";
        // The same Schnellwerkzeug instance serves both the IP button and the tools button, so
        // both act on one shared state.
        werkzeug.werkzeuge = werkzeuge;
        MeldeUnterpunkte(werkzeuge, werkzeug.Unterpunkte);
        werkzeuge.Click += (_, _) => StarteWerkzeugMenuAsync(werkzeuge, melde);
        raster.Children.Add(werkzeuge);
    }

    /// <summary>
    /// Runs tool w on session s, optionally with a path. Output tools show their result anchored at
    /// bezug; all other tools report only through melde.
    /// </summary>
    private async Task StarteWerkzeugAsync(Control bezug, Fernsitzung s, Fernsitzung.Werkzeug w,
        Action<string> melde, string? pfad = null)
    {
        // Returns without effect if s is no longer the current session or is closed.
        if (!ReferenceEquals(s, _sitzung) || !s.IstOffen) return;
        // The output target is fetched before the await, so the value current at the time of the
        // request is used.
        var ausgabeZeigen = _ringAntwort?.Invoke()!;
        // The counter goes up before the request starts. The finally block lowers it again even
        // when the call is cancelled or throws, so it always settles back.
        Interlocked.Increment(ref _werkzeugAuftraege);
        if (w.MitAusgabe) melde(Sprache.T("Läuft: {0}", w.Titel));
        else melde(Sprache.T("Wird geöffnet: {0}", w.Titel));
        try
        {
            var antwort = await s.FuehreWerkzeugAsync(w.Id, pfad);
            // Once the await completes, a result for a session that has since been replaced is
            // dropped without being shown.
            if (!ReferenceEquals(s, _sitzung)) return;
            if (!antwort.Angenommen) { melde(Sprache.T("Nicht möglich")); return; }
            // Output is shown when the tool succeeded or when it returned any text at all, so a
            // failed run that wrote an error message still shows that message. Only a failure with
            // empty output shows "Nicht möglich".
            if (w.MitAusgabe)
                ZeigeAusgabe(bezug, w.Titel,
                    antwort.Gelungen || antwort.Ausgabe.Length > 0 ? antwort.Ausgabe : Sprache.T("Nicht möglich"),
                    ausgabeZeigen);
            else melde(antwort.Gelungen ? Sprache.T("Geöffnet: {0}", w.Titel) : Sprache.T("Nicht möglich"));
        }
        catch (OperationCanceledException) { }
        finally { Interlocked.Decrement(ref _werkzeugAuftraege); }
    }
}
