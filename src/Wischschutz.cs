using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Unterscheidet ein Tippen von einem Wischen: wer den Finger mehr als 8 Punkte vom Aufsetzen
/// wegbewegt, wischt.
/// </summary>
internal sealed class Wischgeste
{
    private global::Avalonia.Point _start;
    private bool _wischt;

    internal void Beginne(global::Avalonia.Point punkt)
    {
        _start = punkt;
        _wischt = false;
    }

    /// <summary>
    /// Squared distance is compared with 8·8, so no root is needed. A move of (6, 6) gives 72 &gt;
    /// 64 and counts as a swipe, although neither axis reaches 8. Once set, the swipe flag stays
    /// set until Beginne, even if the finger returns.
    /// </summary>
    internal bool Bewege(global::Avalonia.Point punkt)
        => _wischt |= Math.Pow(punkt.X - _start.X, 2) + Math.Pow(punkt.Y - _start.Y, 2) > 8 * 8;

    /// <summary>
    /// The release point also counts as a movement, so a jump between the last move and the release
    /// still counts.
    /// </summary>
    internal bool Tippen(global::Avalonia.Point punkt) => !Bewege(punkt);
}

/// <summary>Ein Knopf, der mit dem Finger nur auf ein Tippen auslöst, nicht auf ein Wischen; mit der Maus
/// verhält er sich wie jeder andere Knopf.</summary>
internal sealed class Wischknopf : Button
{
    /// <summary>Wie lange ein Finger höchstens liegen darf, damit es noch als Tippen gilt.</summary>
    internal static readonly TimeSpan HoechstensTippdauer = TimeSpan.FromMilliseconds(900);

    private readonly Wischgeste _geste = new();
    private int? _finger;
    private DateTime _aufgesetzt;

    /// <summary>Sieht aus wie ein gewöhnlicher <see cref="Button"/>.</summary>
    protected override Type StyleKeyOverride => typeof(Button);

    /// <summary>
    /// For a finger the base handling is skipped, so pressing alone never triggers a click. Only
    /// the release checks below can do that.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (e.Pointer.Type != PointerType.Touch)
        {
            base.OnPointerPressed(e);
            return;
        }
        // Only one finger is tracked; a second finger pressing overwrites the first.
        _finger = e.Pointer.Id;
        _aufgesetzt = DateTime.UtcNow;
        // Positions are taken relative to the top level. A button that scrolls along with the
        // finger barely moves in its own coordinates, and would otherwise look like a tap.
        _geste.Beginne(e.GetPosition(TopLevel.GetTopLevel(this)));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (e.Pointer.Type != PointerType.Touch)
        {
            base.OnPointerMoved(e);
            return;
        }
        if (_finger == e.Pointer.Id) _geste.Bewege(e.GetPosition(TopLevel.GetTopLevel(this)));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (e.Pointer.Type != PointerType.Touch)
        {
            base.OnPointerReleased(e);
            return;
        }
        // Der Finger löst nur aus, wenn er kurz lag, sich kaum bewegt hat und über dem Knopf losgelassen wird.
        bool tippen = _finger == e.Pointer.Id
            && _geste.Tippen(e.GetPosition(TopLevel.GetTopLevel(this)))
            && DateTime.UtcNow - _aufgesetzt <= HoechstensTippdauer
            && new Rect(Bounds.Size).Contains(e.GetPosition(this));
        // The state is reset on every finger release, tap or not.
        _finger = null;
        PseudoClasses.Set(":pressed", false);
        if (tippen)
        {
            OnClick();
            e.Handled = true;
        }
    }

    /// <summary>
    /// After the capture is lost, the finger is forgotten, so a later release cannot click.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        _finger = null;
        PseudoClasses.Set(":pressed", false);
        base.OnPointerCaptureLost(e);
    }
}

internal static class Wischschutz
{
    /// <summary>Ein Wischen mit dem Finger über die Fläche löst keinen Knopf darin aus: die Fläche sieht das
    /// Loslassen im Tunnel zuerst und behandelt es, wenn es ein Wischen war.</summary>
    internal static T Schuetze<T>(T flaeche) where T : global::Avalonia.Controls.Control
    {
        var geste = new Wischgeste();
        int? finger = null;
        // A release without a preceding press fails the finger check and is ignored.
        var aufgesetzt = DateTime.MinValue;
        // Tunnel handlers with handledEventsToo see the touch before the child controls, even if a
        // child has already handled it.
        flaeche.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (e.Pointer.Type != PointerType.Touch) return;
            finger = e.Pointer.Id;
            aufgesetzt = DateTime.UtcNow;
            geste.Beginne(e.GetPosition(flaeche));
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        flaeche.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            if (finger == e.Pointer.Id) geste.Bewege(e.GetPosition(flaeche));
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        flaeche.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (e.Pointer.Type != PointerType.Touch || finger != e.Pointer.Id) return;
            finger = null;
            // Marking the release handled in the tunnel keeps the child button from reacting to
            // it.
            if (IstWischen(geste, e.GetPosition(flaeche), DateTime.UtcNow - aufgesetzt)) e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        return flaeche;
    }


    // Die Dauer zählt neben der Bewegung: ein sehr langsames Streichen wäre sonst ein Tippen.
    internal static bool IstWischen(Wischgeste geste, global::Avalonia.Point loslassen, TimeSpan dauer)
        => !geste.Tippen(loslassen) || dauer > Wischknopf.HoechstensTippdauer;

}
