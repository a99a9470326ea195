/*
 * Builds the pop-up menus and the small handler objects that the session toolbar, the sign-in
 * screen and the desktop menu bar attach to their controls. Each nested class holds only the
 * values its handlers need, such as the open remote session, the menu holder with its report
 * callback melde, a text box or a timer. Event handlers and menu delegates are instance methods on
 * these objects. Menu builders read App state when they are called, so a menu reflects the session
 * and touch mode current at that moment. Actions report their outcome as a short text through
 * melde.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElvaVik.Probe.Kern;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ElvaVik.Probe.Avalonia {
public sealed partial class App : global::Avalonia.Application {
    private sealed partial class Werkzeugmenues {
        /// <summary>
        /// Returns an empty flyout when no session is open, unless App.Vorschau is set. Otherwise
        /// it builds the two clipboard entries. The session is read once here, so both entries act
        /// on the session that was open when the menu was built. In preview mode without a session
        /// they only report text.
        /// </summary>
        internal global::Avalonia.Controls.MenuFlyout AblageMenue() {
            global::Avalonia.Controls.MenuFlyout ergebnis;
            Fernsitzung sitzung = this.app._sitzung;
            if (sitzung == null && !App.Vorschau) {
                ergebnis = new global::Avalonia.Controls.MenuFlyout();
            }
            else {
                MenuFlyout flyout = new global::Avalonia.Controls.MenuFlyout();
                MenuItem senden = App.Eintrag(Sprache.T("Zwischenablage zum Rechner senden"), new global::System.Action(async delegate {
                    // The clipboard comes from the top level that hosts the clipboard toolbar
                    // button. If that button is in no window, clip stays null and the entry
                    // reports an empty clipboard instead of sending.
                    global::Avalonia.Input.Platform.IClipboard clip = global::Avalonia.Controls.TopLevel.GetTopLevel(this.ablage)?.Clipboard;
                    string inhalt = clip == null ? null : await global::Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(clip);
                    // Null and empty text both count as empty, so nothing is sent. Only the
                    // wording of the message differs between desktop and phone.
                    if (string.IsNullOrEmpty(inhalt)) {
                        this.melde.Invoke(App.Desktop ? Sprache.T("Zwischenablage ist leer.") : Sprache.T("Zwischenablage am Handy ist leer"));
                    }
                    else {
                        sitzung?.AblageSetzen(inhalt);
                        // The count is the string length in UTF-16 code units; for example "Hallo"
                        // is reported as 5 characters.
                        this.melde.Invoke(Sprache.T("Zwischenablage gesendet ({0} Zeichen)", inhalt.Length));
                    }
                }), true);
                // The Tag carries a Ringangabe with a short label and the same icon geometry as
                // the toolbar's clipboard button.
                senden.Tag = new App.Ringangabe(Sprache.T("Senden"), "M8.5,4 H15.5 V7 H8.5 Z M8.5,5.5 H5.5 V21 H18.5 V5.5 H15.5 M8.5,12 H15.5 M8.5,16 H13", null, true);
                flyout.Items.Add(senden);
                MenuItem holen = App.Eintrag(Sprache.T("Zwischenablage vom Rechner holen"), delegate {
                    // Only the request is sent here. The reply is not awaited, so the report says
                    // the fetch has started, not that it finished.
                    sitzung?.AblageHolen();
                    this.melde.Invoke(Sprache.T("Hole Zwischenablage …"));
                }, true);
                holen.Tag = new App.Ringangabe(Sprache.T("Holen"), "M8.5,4 H15.5 V7 H8.5 Z M8.5,5.5 H5.5 V21 H18.5 V5.5 H15.5 M8.5,12 H15.5 M8.5,16 H13", null, true);
                flyout.Items.Add(holen);
                ergebnis = flyout;
            }
            return ergebnis;
        }

        /// <summary>
        /// The check mark follows App.Touchpad at the moment the menu is built, so exactly one of
        /// the two mode entries carries it.
        /// </summary>
        internal global::Avalonia.Controls.MenuFlyout BedienungMenue() {
            MenuFlyout flyout = new global::Avalonia.Controls.MenuFlyout();
            // The method-group delegates are cached in touchpadWahl and direktWahl on first use,
            // so every rebuild hands the same Action instances to Eintrag.
            flyout.Items.Add(App.Eintrag((App.Touchpad ? "✓ " : "") + Sprache.T("Touchpad"), touchpadWahl ?? (touchpadWahl = TouchpadWaehlen), true));
            flyout.Items.Add(App.Eintrag((App.Touchpad ? "" : "✓ ") + Sprache.T("Direkt tippen"), direktWahl ?? (direktWahl = DirektTippenWaehlen), true));
            flyout.Items.Add(new global::Avalonia.Controls.Separator());
            // Everything after the separator is a hint row. Each row is a disabled item, so it
            // shows text but cannot be clicked.
            string[] hinweise = new string[] { Sprache.T(""), Sprache.T("Zwei Finger tippen: Rechtsklick"), Sprache.T("Halten bis der Ring kommt, loslassen: Rechtsklick"), Sprache.T("Halten bis der Ring kommt, dann ziehen: Taste gedrückt"), Sprache.T("Doppeltippen und ziehen: ebenso"), Sprache.T("Zwei Finger: zoomen und verschieben") };
            int i = 0;
            // Adds one disabled row per hint in array order and returns the flyout once i reaches
            // the array length.
            while (true) {
                if (i < hinweise.Length) {
                    string hinweis = hinweise[i];
                    global::Avalonia.Controls.MenuItem zeile = new MenuItem {
                        Header = hinweis,
                        FontSize = 13.0,
                        IsEnabled = false
                    };
                    flyout.Items.Add(zeile);
                    i++;
                    continue;
                }
                return flyout;
            }
        }

        /// <summary>
        /// Switching modes only sets the static App.Touchpad and reports the new behaviour. The
        /// check marks change the next time BedienungMenue builds the menu.
        /// </summary>
        internal void TouchpadWaehlen() {
            App.Touchpad = true;
            this.melde.Invoke(Sprache.T("Touchpad: Finger schiebt den Zeiger, Tippen klickt"));
        }

        internal void DirektTippenWaehlen() {
            App.Touchpad = false;
            this.melde.Invoke(Sprache.T("Direkt tippen: Finger ist die Maus, Ziehen zieht"));
        }
    }

    /// <summary>
    /// Shared state for key menu entries: every Systemknopfaktion and Tastenaktion reaches the
    /// session and the menu holder through its stand field.
    /// </summary>
    private sealed class Tastenmenuestand {
        public Fernsitzung s;
        public App.Werkzeugmenues menues;
    }

    private sealed class Systemknopfaktion {
        public string name;
        public string text;
        public App.Tastenmenuestand stand;

        /// <summary>
        /// Sends the action name only when a session is set, but always reports the text with an
        /// ellipsis.
        /// </summary>
        internal void Ausfuehren() {
            this.stand.s?.Aktion(this.name);
            this.stand.menues.melde.Invoke(this.text + " …");
        }
    }

    private sealed class Tastenaktion {
        public int[] tasten;
        public string text;
        public App.Tastenmenuestand stand;

        /// <summary>
        /// The keys go through App.Kombination, which releases them in reverse order of pressing.
        /// </summary>
        internal void Senden() {
            if (this.stand.s != null) {
                App.Kombination(this.stand.s, this.tasten);
            }
            // Only the part of the label before the first " (" is reported. For example, a text
            // "Strg+Esc (Start)" is reported as "Strg+Esc" followed by the translated " gesendet".
            this.stand.menues.melde.Invoke(this.text.Split(" (", System.StringSplitOptions.None)[0] + Sprache.T(" gesendet"));
        }
    }

    /// <summary>
    /// Binds the file menu entries to one session and to the image source fotos. Each entry
    /// forwards to an App method, with the menu's dateien button as the anchor and melde for
    /// reports.
    /// </summary>
    private sealed class Dateimenueaktionen {
        public Fernsitzung s;
        public global::System.Func<System.Threading.Tasks.Task<(string Name, global::System.IO.Stream Strom, long Laenge)?>> fotos;
        public App.Werkzeugmenues menues;

        /// <summary>
        /// With no session nothing happens and nothing is reported. DateiSendenAsync catches its
        /// own failures and reports them through melde, which matters because an async void method
        /// has no caller to receive exceptions.
        /// </summary>
        internal async void DateiSenden() {
            if (this.s != null) {
                await this.menues.app.DateiSendenAsync(this.menues.dateien, this.s, this.menues.melde);
            }
        }

        internal async void FotoSenden() {
            if (this.s != null) {
                await this.menues.app.FotoSendenAsync(this.fotos, this.s, this.menues.melde);
            }
        }

        internal async void DateiHolen() {
            if (this.s != null) {
                await this.menues.app.DateiHolenAuswahlAsync(this.menues.dateien, this.s, this.menues.melde);
            }
        }

        /// <summary>
        /// Returns the task itself, so the caller awaits the Ringseite that DateiRingAsync
        /// produces.
        /// </summary>
        internal System.Threading.Tasks.Task<App.Ringseite?> HolenRingAsync() {
            return this.menues.app.DateiRingAsync(this.s, this.menues.melde);
        }

        /// <summary>
        /// Asks the session to open the folder on the remote side. The hint text is reported
        /// whether or not a session is set.
        /// </summary>
        internal void OrdnerOeffnen() {
            this.s?.OrdnerOeffnen();
            this.menues.melde.Invoke(App.DesktopText("T.Dateien.OrdnerDrueben.Hinweis"));
        }
    }

    /// <summary>
    /// Builds the application menu for the desktop: an about entry, settings on Meta+Comma and quit
    /// on Meta+Q. On macOS, Meta is the Command key.
    /// </summary>
    private sealed class MacKurzmenue {
        public App app;
        public global::Avalonia.Controls.Window fenster;

        /// <summary>
        /// Creates a fresh NativeMenu on every call and replaces the one set on the app, so a
        /// repeated call rebuilds all translated labels. FensterGeschlossen removes this method
        /// from Sprache.Gewechselt.
        /// </summary>
        internal void Aufbauen() {
            global::Avalonia.Controls.NativeMenu nativeMenu = new global::Avalonia.Controls.NativeMenu();
            nativeMenu.Items.Add(App.MenuePunktText(App.DesktopText("T.Ein.Ueber") + " elvavik Support", UeberOeffnen, null));
            nativeMenu.Items.Add(App.MenuePunktText(Sprache.T("Einstellungen") + "…", EinstellungenOeffnen, new global::Avalonia.Input.KeyGesture(global::Avalonia.Input.Key.OemComma, global::Avalonia.Input.KeyModifiers.Meta)));
            nativeMenu.Items.Add(new global::Avalonia.Controls.NativeMenuItemSeparator());
            // Quitting prefers App.DesktopBeenden and closes fenster only when no such action is
            // set.
            nativeMenu.Items.Add(App.MenuePunktText(App.DesktopText("T.Tray.Beenden"), delegate {
                global::System.Action desktopBeenden;
                if ((desktopBeenden = App.DesktopBeenden) != null) {
                    desktopBeenden();
                }
                else {
                    fenster.Close();
                }
            }, new global::Avalonia.Input.KeyGesture(global::Avalonia.Input.Key.Q, global::Avalonia.Input.KeyModifiers.Meta)));
            global::Avalonia.Controls.NativeMenu.SetMenu(this.app, nativeMenu);
        }

        internal void UeberOeffnen() {
            // The about entry and the settings entry open the same settings window through
            // DesktopEinstellungenOeffnen. They differ only in the argument passed: 4 here and -1
            // below.
            this.app.DesktopEinstellungenOeffnen(4);
        }

        internal void EinstellungenOeffnen() {
            this.app.DesktopEinstellungenOeffnen(-1);
        }

        /// <summary>
        /// Unhooks Aufbauen from the static language-change event when the window closes. After
        /// that the event no longer rebuilds the menu or keeps this object reachable.
        /// </summary>
        internal void FensterGeschlossen(object sender, global::System.EventArgs e) {
            Sprache.Gewechselt -= Aufbauen;
        }
    }
    /// <summary>
    /// Holds everything one receive needs: the session, the remote entry, its cancellation source,
    /// the progress sink and the local file name. Empfangsstrom and Empfangsziel each refer to an
    /// instance of it.
    /// </summary>
    private sealed class Dateiempfang {
        public Fernsitzung s;
        public Dateiweg.Eintrag e;
        public global::System.Threading.CancellationTokenSource lauf;
        public global::System.IProgress<double> fortschritt;
        public string name;
    }

    private sealed class Empfangsstrom {
        public global::System.IO.FileStream strom;
        public App.Dateiempfang empfang;

        internal System.Threading.Tasks.Task<(global::System.Boolean pruefung, global::System.String datei)> ErhalteAsync() {
            // Receives the entry by its remote name from the session's primary path for
            // Verbindung.Dateien and writes it into strom. It reports progress and stops when lauf
            // is cancelled. The result pairs a flag pruefung with a file name datei.
            return this.empfang.s.PrimaerpfadFuer(Verbindung.Dateien).ErhalteAsync(this.empfang.e.Name, this.strom, this.empfang.fortschritt, this.empfang.lauf.Token);
        }
    }

    /// <summary>
    /// Offers two ways to choose where a received file goes: the systemauswahl delegate or
    /// Avalonia's save dialog. Both use empfang.name as the name.
    /// </summary>
    private sealed class Empfangsziel {
        public global::System.Func<string, System.Threading.Tasks.Task<Empfangsablage.Dokument>> systemauswahl;
        public global::Avalonia.Platform.Storage.IStorageProvider ablage;
        public App.Dateiempfang empfang;

        internal System.Threading.Tasks.Task<Empfangsablage.Dokument> SystemauswahlAsync() {
            return this.systemauswahl(this.empfang.name);
        }

        /// <summary>
        /// The save dialog suggests empfang.name and asks before overwriting an existing file. It
        /// yields null when the user cancels.
        /// </summary>
        internal System.Threading.Tasks.Task<global::Avalonia.Platform.Storage.IStorageFile?> SpeicherdialogAsync() {
            return this.ablage.SaveFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerSaveOptions {
                Title = Sprache.T("Datei speichern"),
                SuggestedFileName = this.empfang.name,
                ShowOverwritePrompt = true
            });
        }
    }

    /// <summary>
    /// Remembers the catalog and the account as they were when a refresh started, so a later
    /// callback can tell whether its result still applies.
    /// </summary>
    private sealed class Geraetebildauffrischung {
        public ElvaVik.DeviceDirectory.Client.DirectoryCatalog katalog;
        public App app;
        public global::System.String konto;

        internal global::System.Boolean GiltNoch() {
            // The catalog is compared by reference and the account by string equality. Once either
            // has changed, the refresh counts as stale.
            return this.katalog == this.app._katalog && this.konto == this.app._konto;
        }

        internal void ListeNeuZeigen() {
            // Redraws view 0 only when the result still applies, that tab is selected, no session
            // is open and no waiting link is pending. A late refresh therefore never replaces a
            // session or another tab.
            if (this.GiltNoch() && this.app._reiter == 0 && this.app._sitzung == null && !this.app._wartenderLink.HasValue) {
                this.app.Zeige(0);
            }
        }
    }

    /// <summary>
    /// Applies the platform's safe-area insets as padding to the header _kopf and the bar _leiste,
    /// in a sides-only variant and an all-round variant.
    /// </summary>
    private sealed class Sicherbereich {
        public global::Avalonia.Controls.Platform.IInsetsManager raender;
        public App app;

        internal void SeitenFreihalten() {
            var safeAreaPadding = this.raender.SafeAreaPadding;
            // The header keeps 16 plus the inset at each side and a fixed 12 at top and bottom.
            // For example, a left inset of 44 gives a left padding of 60.
            this.app._kopf.Padding = new global::Avalonia.Thickness(16 + safeAreaPadding.Left, 12, 16 + safeAreaPadding.Right, 12);
            this.app._leiste.Padding = new global::Avalonia.Thickness(safeAreaPadding.Left, 0, safeAreaPadding.Right, 0);
        }

        /// <summary>
        /// Recomputes the padding whenever the platform reports new insets. RundumGeaendert does
        /// the same for the all-round variant.
        /// </summary>
        internal void SeitenGeaendert(object sender, global::Avalonia.Controls.Platform.SafeAreaChangedArgs e) {
            this.SeitenFreihalten();
        }

        internal void RundumFreihalten() {
            var safeAreaPadding = this.raender.SafeAreaPadding;
            // Also adds the top inset to the header and the bottom inset to the bar. For example,
            // a top inset of 47 gives the header a top padding of 59.
            this.app._kopf.Padding = new global::Avalonia.Thickness(16 + safeAreaPadding.Left, 12 + safeAreaPadding.Top, 16 + safeAreaPadding.Right, 12);
            this.app._leiste.Padding = new global::Avalonia.Thickness(safeAreaPadding.Left, 0, safeAreaPadding.Right, safeAreaPadding.Bottom);
        }

        internal void RundumGeaendert(object sender, global::Avalonia.Controls.Platform.SafeAreaChangedArgs e) {
            this.RundumFreihalten();
        }
    }
    /// <summary>
    /// Drives the reveal toggle of a password box: the eye icon, its brush, and a timer that hides
    /// the password again after 10 seconds.
    /// </summary>
    private sealed class Kennwortsicht {
        public global::Avalonia.Controls.TextBox feld;
        public global::Avalonia.Controls.Shapes.Path zeichen;
        public global::Avalonia.Threading.DispatcherTimer uhr;

        internal void Aufdecken(bool offen) {
            this.feld.RevealPassword = offen;
            // Revealed text shows the AugeZu geometry with the Action brush; hidden text shows
            // AugeOffen with the Subtle brush.
            this.zeichen.Data = global::Avalonia.Media.Geometry.Parse(offen ? AugeZu : AugeOffen);
            this.zeichen.Stroke = offen ? Skin.Action : Skin.Subtle;
            // Any running timer is stopped first. Each reveal then starts a new 10-second timer,
            // and hiding leaves none running.
            this.uhr?.Stop();
            if (offen) {
                this.uhr = new global::Avalonia.Threading.DispatcherTimer {
                    Interval = global::System.TimeSpan.FromSeconds(10)
                };
                // The tick hides the password, and hiding stops this same timer, so it fires at
                // most once.
                this.uhr.Tick += (_, _) => {
                    this.Aufdecken(false);
                };
                this.uhr.Start();
            }
        }

        internal void AugeGeklickt(object sender, global::Avalonia.Interactivity.RoutedEventArgs e) {
            // Focus goes back to the text box, so typing continues after a click on the eye.
            this.Aufdecken(!this.feld.RevealPassword);
            this.feld.Focus(global::Avalonia.Input.NavigationMethod.Unspecified, global::Avalonia.Input.KeyModifiers.None);
        }

        internal void TextGeaendert(object sender, global::Avalonia.Controls.TextChangedEventArgs e) {
            // While the password is revealed, each edit restarts the timer, so the 10 seconds
            // count from the last keystroke. While it is hidden, the timer is left alone.
            if (this.feld.RevealPassword) {
                this.uhr?.Stop();
                this.uhr?.Start();
            }
        }

        internal void Angehaengt(object sender, global::Avalonia.VisualTreeAttachmentEventArgs e) {
            // The box always starts hidden whenever it is attached to the visual tree.
            this.Aufdecken(false);
        }
    }
    /// <summary>
    /// Holds the e-mail sign-in form and swaps huelle's content between it and the forgot-password
    /// and registration forms.
    /// </summary>
    private sealed class Anmeldeformular {
        public global::Avalonia.Controls.Button knopf;
        public global::Avalonia.Controls.TextBlock zustand;
        public global::Avalonia.Controls.TextBox email;
        public global::Avalonia.Controls.TextBox kennwort;
        public App app;
        public global::Avalonia.Controls.ContentControl huelle;
        public global::Avalonia.Controls.StackPanel anmelden;

        internal async void AnmeldenGeklickt(object sender, global::Avalonia.Interactivity.RoutedEventArgs e) {
            // The button stays disabled for the whole attempt. Because every exception is caught,
            // the code after the catch always re-enables it.
            this.knopf.IsEnabled = false;
            ElvaVik.DeviceDirectory.Client.DirectoryCatalog? katalog = null;
            try {
                this.zustand.Text = Sprache.T("Melde an …");
                // The e-mail is trimmed, but the password is passed exactly as typed. Null texts
                // become empty strings.
                katalog = new ElvaVik.DeviceDirectory.Client.DirectoryCatalog(Vermittlung, (this.email.Text ?? "").Trim(), (this.kennwort.Text ?? ""));
                await this.app.AnmeldungAbschliessenAsync(katalog, (this.email.Text ?? "").Trim(), "kennwort");
            }
            catch (Exception ex) {
                this.zustand.Text = Sprache.T("Anmeldung fehlgeschlagen: ") + Sprache.T(ex.Message);
            }
            // A catalog the sign-in did not take over is released.
            if (katalog != this.app._katalog) katalog?.Dispose();
            // The password field is cleared after success and failure alike.
            this.kennwort.Text = "";
            this.knopf.IsEnabled = true;
        }

        /// <summary>
        /// Restores the sign-in form. It is passed as the back action to the forgot-password and
        /// registration forms.
        /// </summary>
        internal void ZurAnmeldung() {
            this.huelle.Content = this.anmelden;
        }

        internal void VergessenGeklickt(object sender, global::Avalonia.Interactivity.RoutedEventArgs e) {
            this.huelle.Content = this.app.KennwortVergessenMaske(ZurAnmeldung);
        }

        internal void AnlegenGeklickt(object sender, global::Avalonia.Interactivity.RoutedEventArgs e) {
            this.huelle.Content = this.app.Registrierungsmaske(ZurAnmeldung);
        }
    }
    private sealed partial class Anbieteranmeldung {
        public global::Avalonia.Controls.Button google;
        public global::System.Func<global::System.Uri, string, System.Threading.Tasks.Task<global::System.Uri?>> browser;
        public global::Avalonia.Controls.Button microsoft;
        public App.Anmeldeformular formular;
        public global::System.Action microsoftZeigen;

        /// <summary>
        /// Tries up to three times to get a client id: immediately, then after 2 more seconds and
        /// after 5 more, about 7 seconds in all. The first non-null id sets the static
        /// _microsoftBereit, shows the button and ends the loop.
        /// </summary>
        internal async System.Threading.Tasks.Task MicrosoftAbwartenAsync() {
            int[] wartezeiten = new int[]
            {
                0,
                2,
                5
            };
            for (int i = 0; i < wartezeiten.Length; i = i + 1) {
                int wait = wartezeiten[i];
                try {
                    if (wait > 0) {
                        await Task.Delay(TimeSpan.FromSeconds(wait));
                    }
                    var clientId = await ElvaVik.Probe.Kern.MicrosoftHandy.ClientIdAsync(Vermittlung);
                    if (clientId != null) {
                        App._microsoftBereit = true;
                        // The show action is cached in microsoftZeigen and posted to the UI
                        // dispatcher, so the visibility change runs on the UI thread.
                        Dispatcher.UIThread.Post(this.microsoftZeigen ?? (this.microsoftZeigen = () => {
                            this.microsoft.IsVisible = true;
                        }));
                        break;
                    }
                }
                catch (Exception ex) {
                    // A failed attempt logs only the exception type name, and the loop moves on to
                    // the next wait. If every attempt fails or returns null, the button stays
                    // hidden.
                    Protokoll?.Invoke("Microsoft-Anmeldung nicht abfragbar: " + ex.GetType().Name);
                }
            }
        }
    }
}
}
