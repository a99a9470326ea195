/*
 * Keeps the app running in the system tray. The lifetime ends only on explicit shutdown, a tray
 * icon with open and quit entries joins the application's icons, and window closing is
 * intercepted. The _beendet flag separates a real end from hiding: once Beenden, a system shutdown
 * or Dispose sets it, closing passes through and Zeigen does nothing. When the window closes for
 * real, Closed calls Beenden, and the lifetime's Exit calls Dispose, which unhooks every handler
 * and removes the icon.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Desktop-Hälfte: das Fenster versteckt sich statt zu schließen und das Programm läuft
/// im Infobereich. "Beenden" tut das Ende; das Schließkreuz nur, wenn die Einstellung es sagt.
/// </summary>
public sealed class DesktopHintergrund : IDisposable
{
    private readonly Window _fenster;
    private readonly IClassicDesktopStyleApplicationLifetime _leben;
    private readonly IDesktopStartEinstellungen _einstellungen;
    private readonly Action _schutzengel;
    private readonly IActivatableLifetime? _aktivierung;
    private readonly TrayIcon _symbol;
    private readonly TrayIcons _symbole;
    private bool _beendet;
    private bool _entsorgt;

    public DesktopHintergrund(
        Window fenster,
        IClassicDesktopStyleApplicationLifetime leben,
        IDesktopStartEinstellungen einstellungen,
        Action schutzengel,
        bool verborgen,
        IActivatableLifetime? aktivierung = null)
    {
        _fenster = fenster;
        _leben = leben;
        _einstellungen = einstellungen;
        _schutzengel = schutzengel;
        _aktivierung = aktivierung;
        // Nur ein ausdrückliches Beenden beendet das Programm.
        leben.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // With no MainWindow the lifetime shows no window at startup; Zeigen assigns it again.
        if (verborgen) leben.MainWindow = null;

        _symbol = new TrayIcon { ToolTipText = "elvavik Support", IsVisible = true };
        using (Stream foto = AssetLoader.Open(
            new Uri("avares://" + typeof(App).Assembly.GetName().Name + "/Assets/zeichen.png")))
            _symbol.Icon = new WindowIcon(foto);

        // _oeffnen and _beenden are field initializers, so they already exist here although
        // declared below the constructor.
        _oeffnen.Command = new Menueaktion(() => Zeigen());
        _beenden.Command = new Menueaktion(Beenden);
        _symbol.Clicked += (_, _) => Zeigen();
        _symbol.Menu = new NativeMenu
        {
            Items = { _oeffnen, new NativeMenuItemSeparator(), _beenden },
        };
        SpracheGewechselt();

        // An existing icon collection of the application is reused, so icons added elsewhere stay.
        _symbole = TrayIcon.GetIcons(Application.Current!) ?? new TrayIcons();
        _symbole.Add(_symbol);
        TrayIcon.SetIcons(Application.Current!, _symbole);

        Sprache.Gewechselt += SpracheGewechselt;
        fenster.Closing += BeimSchliessen;
        fenster.Closed += BeimGeschlossen;
        leben.Exit += BeimEnde;
        if (aktivierung is not null) aktivierung.Activated += BeimAktivieren;
    }

    private readonly NativeMenuItem _oeffnen = new();
    private readonly NativeMenuItem _beenden = new();
    private void SpracheGewechselt()
    {
        _oeffnen.Header = Sprache.T("elvavik öffnen");
        _beenden.Header = Sprache.T("Beenden");
    }

    /// <summary>
    /// Das Schließkreuz versteckt das Fenster, wenn die Einstellung das Weiterlaufen im
    /// Hintergrund verlangt. Beim Beenden der Anwendung oder des Systems schließt es wirklich.
    /// </summary>
    private void BeimSchliessen(object? sender, WindowClosingEventArgs e)
    {
        if (_beendet) return;
        // Shutdown-driven closes set _beendet so that Closed does not call Beenden a second time.
        if (e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
        { _beendet = true; return; }
        // With the setting off, the close proceeds and BeimGeschlossen ends the app.
        if (_einstellungen.ImHintergrundWeiterlaufen)
        {
            e.Cancel = true;
            _fenster.Hide();
        }
    }

    private void BeimGeschlossen(object? sender, EventArgs e)
    {
        if (!_beendet) Beenden();
    }

    private void BeimEnde(object? sender, ControlledApplicationLifetimeExitEventArgs e) => Dispose();

    /// <summary>
    /// Ein erneutes Öffnen über das System holt das Fenster wieder nach vorn.
    /// </summary>
    private void BeimAktivieren(object? sender, ActivatedEventArgs e)
    {
        if (e.Kind == ActivationKind.Reopen) Zeigen();
    }

    public void Zeigen(bool alarm = false)
    {
        if (_beendet) return;
        // With alarm, _schutzengel is called before the window is shown.
        if (alarm) _schutzengel();
        // Restores the main window in case a hidden start had cleared it.
        _leben.MainWindow = _fenster;
        _aktivierung?.TryLeaveBackground();
        if (_fenster.WindowState == WindowState.Minimized)
            _fenster.WindowState = WindowState.Normal;
        _fenster.Show();
        _fenster.Activate();
        // Kurz nach vorn zwingen: Windows hält den Vordergrund sonst fest.
        _fenster.Topmost = true;
        _fenster.Topmost = false;
    }

    public void Beenden()
    {
        if (_beendet) return;
        _beendet = true;
        // _beendet is set first, so the Closing and Closed handlers return early instead of hiding
        // or calling Beenden again.
        _fenster.Close();
        _leben.Shutdown();
    }

    /// <summary>
    /// Menueaktion is always executable, so CanExecuteChanged is never raised and its accessors are
    /// empty.
    /// </summary>
    internal sealed class Menueaktion(Action aktion) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => aktion();
    }

    public void Dispose()
    {
        if (_entsorgt) return;
        _entsorgt = true;
        // Setting _beendet here makes later Zeigen calls do nothing.
        _beendet = true;
        _fenster.Closing -= BeimSchliessen;
        _fenster.Closed -= BeimGeschlossen;
        _leben.Exit -= BeimEnde;
        Sprache.Gewechselt -= SpracheGewechselt;
        if (_aktivierung is not null) _aktivierung.Activated -= BeimAktivieren;
        // Only this icon leaves the shared collection.
        _symbole.Remove(_symbol);
        _symbol.Dispose();
    }
}
