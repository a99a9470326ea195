using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Die Verbindungsringe: drei Ringe um eine Mitte. Der äußere füllt sich mit dem Fortschritt, auf
/// dem mittleren läuft ein Bogen um und ein Puls geht nach außen, bis 100 % erreicht sind.
/// </summary>
public sealed class Verbindungsringe : Control
{
    private double _ziel, _stand, _drehung, _puls = -1;
    private bool _gescheitert;
    private DispatcherTimer? _takt;

    public Verbindungsringe() => Width = Height = 132;

    /// <summary>Runs towards the given percentage.</summary>
    public void Fortschritt(double prozent)
    {
        _ziel = prozent;
        _gescheitert = false;
        _takt ??= new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) => Takt());
        _takt.Start();
    }

    /// <summary>Stops the animation where it is; the next <see cref="Fortschritt"/> goes on from there.</summary>
    public void Anhalten() => _takt?.Stop();

    /// <summary>A still picture: progress in percent, the running arc's turn (1 = once round) and
    /// the pulse's radius (0..1; outside that range no pulse).</summary>
    public void Standbild(double prozent, double drehung, double puls)
    {
        _takt?.Stop();
        _ziel = _stand = prozent;
        _drehung = drehung;
        _puls = puls;
        InvalidateVisual();
    }

    /// <summary>Stops where it is and shows the rings in the danger colour.</summary>
    public void Gescheitert()
    {
        _takt?.Stop();
        _gescheitert = true;
        InvalidateVisual();
    }

    private void Takt()
    {
        _stand += (_ziel - _stand) * 0.08;
        _drehung += 0.012;
        _puls = _puls is < 0 or >= 1 ? 0 : _puls + 0.015;
        // At 100 % arc and pulse stop and the full ring stays.
        if (_ziel >= 100 && _stand > 99.5)
        {
            _stand = 100;
            _puls = -1;
            _takt!.Stop();
        }
        InvalidateVisual();
    }

    public override void Render(DrawingContext dc)
    {
        var mitte = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var r = Math.Min(Bounds.Width, Bounds.Height) / 2 - 4;
        IBrush farbe = _gescheitert ? Skin.Danger : Skin.Action;
        var leise = new Pen(Skin.BorderSoft, 2);
        for (var i = 1; i <= 3; i++) dc.DrawEllipse(null, leise, mitte, r * i / 3, r * i / 3);
        if (_puls is >= 0 and <= 1)
            using (dc.PushOpacity(1 - _puls))
                dc.DrawEllipse(null, new Pen(farbe, 2), mitte, r * _puls, r * _puls);
        if (_stand > 0) dc.DrawGeometry(null, new Pen(farbe, 5, lineCap: PenLineCap.Round), Bogen(mitte, r, 0, _stand / 100));
        if (_stand < 100 && !_gescheitert)
            dc.DrawGeometry(null, new Pen(farbe, 3, lineCap: PenLineCap.Round), Bogen(mitte, r * 2 / 3, _drehung, 0.2));
    }

    /// <summary>A clockwise arc from the top; start and length in turns.</summary>
    private static Geometry Bogen(Point mitte, double r, double anfang, double anteil)
    {
        anteil = Math.Clamp(anteil, 0, 0.9999);
        Point Stelle(double t) => new(mitte.X + r * Math.Sin(t * 2 * Math.PI), mitte.Y - r * Math.Cos(t * 2 * Math.PI));
        var bogen = new StreamGeometry();
        using (var zeichner = bogen.Open())
        {
            zeichner.BeginFigure(Stelle(anfang), false);
            zeichner.ArcTo(Stelle(anfang + anteil), new Size(r, r), 0, anteil > 0.5, SweepDirection.Clockwise);
            zeichner.EndFigure(false);
        }
        return bogen;
    }
}

/// <summary>Das Wartefeld beim Verbinden: die Ringe mit dem Gerätenamen über dem noch leeren Bild.</summary>
public sealed class Ringwartefeld
{
    private readonly Verbindungsringe _ringe = new();

    public Control Ansicht { get; }

    public Ringwartefeld(string name) => Ansicht = new StackPanel
    {
        Spacing = 14,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
        Children =
        {
            _ringe,
            new TextBlock
            {
                Text = name, Foreground = Brushes.White, FontSize = 16, MaxWidth = 320,
                HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            },
        },
    };

    public void Schritt(double prozent)
    {
        Ansicht.IsVisible = true;
        _ringe.Fortschritt(prozent);
    }

    public void Standbild(double prozent, double drehung, double puls) => _ringe.Standbild(prozent, drehung, puls);

    public void Gescheitert() => _ringe.Gescheitert();

    /// <summary>The first picture is there: the ring fills up and the field goes shortly after.</summary>
    public void Fertig()
    {
        _ringe.Fortschritt(100);
        DispatcherTimer.RunOnce(Verbergen, TimeSpan.FromMilliseconds(500));
    }

    public void Verbergen()
    {
        Ansicht.IsVisible = false;
        _ringe.Anhalten();
    }
}
