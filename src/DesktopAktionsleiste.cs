/*
 * Lays out one row of action buttons plus an overflow button, without wrapping. MeasureOverride
 * sizes every button from its content, decides which actions stay visible and sets IsVisible.
 * ArrangeOverride then places the visible children left to right, using the widths and height that
 * measure stored. Verborgen reads those IsVisible flags to list the actions that moved into the
 * overflow button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Die oberste Leiste: Knöpfe, die bei schmalem Fenster nicht umbrechen – was
/// nicht passt, wandert in den Dreipunkt-Knopf.
/// </summary>
internal sealed class DesktopAktionsleiste : Panel
{
    private readonly Button[] _aktionen;
    /// <summary>Höhe der Leiste – gebildet aus dem größten Knopf, damit alle gleich hoch sind.</summary>
    private double _hoehe;

    internal Button Mehr { get; }

    internal IReadOnlyList<Button> Verborgen => _aktionen.Where(b => !b.IsVisible).ToArray();

    /// <summary>Breite je Knopf, mindestens 44 – das Mindestmaß eines Berührungsziels.</summary>
    private readonly Dictionary<Button, double> _breiten = new();

    internal DesktopAktionsleiste(Button[] aktionen, Button mehr)
    {
        _aktionen = aktionen;
        Mehr = mehr;
        foreach (Button b in aktionen.Append(mehr))
        {
            b.VerticalAlignment = VerticalAlignment.Center;
            Children.Add(b);
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        _hoehe = 44;
        foreach (Button b in _aktionen.Append(Mehr))
        {
            // Each button's Content must be a Control, or the cast fails. Width and height are the
            // content's unconstrained size plus the button padding.
            Control inhalt = (Control)b.Content!;
            inhalt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _breiten[b] = Math.Max(44, inhalt.DesiredSize.Width + b.Padding.Left + b.Padding.Right);
            _hoehe = Math.Max(_hoehe, inhalt.DesiredSize.Height + b.Padding.Top + b.Padding.Bottom);
        }

        // Room for the overflow button is reserved only when all actions together are wider than
        // the space. With infinite width it never appears.
        bool mitDreipunkt = _aktionen.Sum(b => _breiten[b]) > availableSize.Width;
        double verfuegbar = Math.Max(0, availableSize.Width - (mitDreipunkt ? _breiten[Mehr] : 0));

        bool voll = false;
        foreach (Button b in _aktionen)
        {
            // Example: widths 60, 80 and 50 in 150, with an overflow button of 44, leave 106. The
            // 60 fits, the 80 does not, so the 50 is hidden too, although 46 would remain.
            b.IsVisible = !voll && _breiten[b] <= verfuegbar;
            if (b.IsVisible) verfuegbar -= _breiten[b];
            else voll = true; // ab der ersten, die nicht passt, wandern alle weiteren in den Dreipunkt-Knopf
        }
        Mehr.IsVisible = mitDreipunkt;

        foreach (Button b in Children.OfType<Button>().Where(b => b.IsVisible))
            b.Measure(new Size(_breiten[b], _hoehe));

        return new Size(Math.Min(availableSize.Width, Children.OfType<Button>()
            .Where(b => b.IsVisible).Sum(b => _breiten[b])), _hoehe);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        foreach (Button b in Children.OfType<Button>().Where(b => b.IsVisible))
        {
            // The last button is narrowed to the remaining width, down to zero, so nothing extends
            // past finalSize. Each button is centred vertically in the given height.
            double breite = Math.Min(_breiten[b], Math.Max(0, finalSize.Width - x));
            b.Arrange(new Rect(x, (finalSize.Height - _hoehe) / 2, breite, _hoehe));
            x += breite;
        }
        return finalSize;
    }
}
