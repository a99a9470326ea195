// Part of the device stand-in (see Program.cs): the generated screen it sends, drawn with SkiaSharp.
using SkiaSharp;

namespace ElvaVik.Geraet;

/// <summary>
/// Der erzeugte Bildschirm des Geräts: Zeiger, Klicks, Rad, Tasten und getippter Text zeichnen
/// sich ins nächste Bild. Alle Zugriffe laufen unter der Sperre des Objekts.
/// </summary>
public sealed class Geraetebild(string titel, int breite = 640, int hoehe = 400)
{
    public int Breite => breite;
    public int Hoehe => hoehe;
    // The text field; over it the pointer takes the text shape.
    static readonly SKRect Textfeld = new(40, 90, 600, 170);
    readonly List<(SKPoint Ort, SKColor Farbe)> _klicks = new();
    SKPoint _zeiger = new(breite / 2f, hoehe / 2f);
    int _rad;
    string _taste = "";
    // Shift, Ctrl, Alt and the Win keys while held: they show before the next key.
    readonly List<int> _gehalten = new();

    public string Text { get; private set; } = "";
    public bool Geschuetzt { get; set; }
    public bool Gesperrt { get; set; }
    public (double X, double Y) Zeigerstelle => (_zeiger.X / breite, _zeiger.Y / hoehe);
    public string Zeigerform => Textfeld.Contains(_zeiger) ? "text" : "pfeil";

    public void Zeiger(double x, double y) => _zeiger = new((float)(Math.Clamp(x, 0, 1) * breite), (float)(Math.Clamp(y, 0, 1) * hoehe));

    /// <summary>Ein Druck setzt eine Marke an den Zeiger: links rot, rechts blau, Mitte grün.</summary>
    public void Taste(int taste, bool unten)
    {
        if (!unten) return;
        _klicks.Add((_zeiger, taste switch { 0 => SKColors.Red, 1 => SKColors.Blue, _ => SKColors.Lime }));
        if (_klicks.Count > 20) _klicks.RemoveAt(0);
    }

    public void Rad(int schritte) => _rad += schritte / 120;

    public void Tastencode(int code, bool unten)
    {
        if (!unten)
        {
            _gehalten.Remove(code);
            return;
        }
        _taste = "Taste " + string.Join("+", _gehalten.Append(code));
        if (code is >= 16 and <= 18 or 91 or 92 && !_gehalten.Contains(code)) _gehalten.Add(code);
        if (code == 8 && Text.Length > 0) Text = Text[..^1];
    }

    public void Tippe(string text) => Text += text;

    public void StrgAltEntf() => _taste = "Strg+Alt+Entf";

    /// <summary>Zeichnet den Bildschirm als RGBA.</summary>
    public byte[] Zeichne()
    {
        using var bitmap = new SKBitmap(new SKImageInfo(breite, hoehe, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var leinwand = new SKCanvas(bitmap);
        using var stift = new SKPaint { IsAntialias = true };
        using var schrift = new SKFont(SKTypeface.Default, 20);
        leinwand.Clear(Geschuetzt ? SKColors.Black : Gesperrt ? new SKColor(40, 40, 60) : new SKColor(20, 90, 100));
        if (Geschuetzt) return bitmap.Bytes;
        stift.Color = SKColors.White;
        if (Gesperrt)
        {
            leinwand.DrawText("Gesperrt", 40, 60, schrift, stift);
            return bitmap.Bytes;
        }
        leinwand.DrawText($"{titel} · {DateTime.Now:HH:mm:ss}", 40, 60, schrift, stift);
        leinwand.DrawRect(Textfeld, stift);
        stift.Color = SKColors.Black;
        leinwand.DrawText(Text.Length > 40 ? Text[^40..] : Text, Textfeld.Left + 10, Textfeld.MidY + 7, schrift, stift);
        stift.Color = SKColors.White;
        leinwand.DrawText($"Rad {_rad} · {_taste}", 40, 220, schrift, stift);
        foreach (var (ort, farbe) in _klicks)
        {
            stift.Color = farbe;
            leinwand.DrawRect(ort.X - 12, ort.Y - 12, 24, 24, stift);
        }
        stift.Color = SKColors.Yellow;
        leinwand.DrawCircle(_zeiger, 4, stift);
        return bitmap.Bytes;
    }

    /// <summary>Die Zeigerform als "breite;hoehe;hotX;hotY;dpi;png-base64".</summary>
    public static string Formtext(string form)
    {
        using var bitmap = new SKBitmap(16, 16);
        using var leinwand = new SKCanvas(bitmap);
        using var stift = new SKPaint { Color = SKColors.Black, StrokeWidth = 2, IsAntialias = true };
        leinwand.Clear(SKColors.Transparent);
        if (form == "text")
            leinwand.DrawLine(8, 1, 8, 15, stift);
        else
            leinwand.DrawPath(SKPath.ParseSvgPathData("M1,1 L1,14 L5,10 L12,10 Z"), stift);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return form == "text" ? $"16;16;8;8;96;{Convert.ToBase64String(png.ToArray())}" : $"16;16;1;1;96;{Convert.ToBase64String(png.ToArray())}";
    }
}
