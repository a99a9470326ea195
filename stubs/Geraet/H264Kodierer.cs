// Part of the device stand-in (see Program.cs): its H.264 encoder, Debian's libopenh264 through P/Invoke.
using System.Runtime.InteropServices;

namespace ElvaVik.Geraet;

/// <summary>
/// H.264-Kodierer über dieselbe libopenh264 wie der Dekoder (ISVCEncoder, wels/codec_api.h):
/// ein RGBA-Bild hinein, ein Annex-B-Paket hinaus.
/// </summary>
public sealed class H264Kodierer : IDisposable
{
    delegate int Erzeuge(out IntPtr kodierer);
    delegate int Starte(IntPtr kodierer, ref Grundparameter p);
    delegate int Kodierung(IntPtr kodierer, ref Quellbild bild, IntPtr ausgabe);
    delegate int Schluesselbild(IntPtr kodierer, [MarshalAs(UnmanagedType.U1)] bool idr, int schicht);
    delegate void Zerstoere(IntPtr kodierer);
    record struct Grundparameter(int Art, int Breite, int Hoehe, int Bitrate, int Regelung, float Bildrate);
    record struct Quellbild(int Format, int Z0, int Z1, int Z2, int Z3, IntPtr E0, IntPtr E1, IntPtr E2, IntPtr E3, int Breite, int Hoehe, long Zeit);

    readonly int _breite, _hoehe;
    readonly IntPtr _bibliothek, _kodierer, _tafel, _yuv, _info;
    readonly byte[] _ebenen;

    public H264Kodierer(string bibliothek, int breite, int hoehe, int bildrate = 30)
    {
        (_breite, _hoehe) = (breite, hoehe);
        _bibliothek = NativeLibrary.Load(bibliothek);
        Fn<Erzeuge>(NativeLibrary.GetExport(_bibliothek, "WelsCreateSVCEncoder"))(out _kodierer);
        _tafel = Marshal.ReadIntPtr(_kodierer);
        var grund = new Grundparameter(0, breite, hoehe, 4_000_000, 0, bildrate);
        if (Fn<Starte>(Marshal.ReadIntPtr(_tafel, 0))(_kodierer, ref grund) != 0)
            throw new InvalidOperationException("OpenH264: Kodierer lässt sich nicht starten.");
        _ebenen = new byte[breite * hoehe * 3 / 2];
        _yuv = Marshal.AllocHGlobal(_ebenen.Length);
        _info = Marshal.AllocHGlobal(5144); // SFrameBSInfo
    }

    static T Fn<T>(IntPtr p) => Marshal.GetDelegateForFunctionPointer<T>(p);

    /// <summary>Kodiert ein RGBA-Bild; <paramref name="schluesselbild"/> erzwingt ein IDR-Bild, an dem ein Dekoder einsteigen kann. Leer, wenn der Kodierer das Bild auslässt.</summary>
    public byte[] Kodiere(ReadOnlySpan<byte> rgba, long zeitMs, bool schluesselbild = false)
    {
        // RGB to I420, BT.601 limited range; chroma from the top-left pixel of each 2×2 block.
        int b = _breite, h = _hoehe;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < b; x++)
            {
                int o = (y * b + x) * 4, r = rgba[o], g = rgba[o + 1], bl = rgba[o + 2];
                _ebenen[y * b + x] = (byte)(((66 * r + 129 * g + 25 * bl + 128) >> 8) + 16);
                if (x % 2 + y % 2 > 0) continue;
                int c = b * h + (y / 2) * (b / 2) + x / 2;
                _ebenen[c] = (byte)(((-38 * r - 74 * g + 112 * bl + 128) >> 8) + 128);
                _ebenen[c + b * h / 4] = (byte)(((112 * r - 94 * g - 18 * bl + 128) >> 8) + 128);
            }
        Marshal.Copy(_ebenen, 0, _yuv, _ebenen.Length);
        if (schluesselbild) Fn<Schluesselbild>(Marshal.ReadIntPtr(_tafel, 6 * 8))(_kodierer, true, -1);
        var quelle = new Quellbild(23 /* videoFormatI420 */, b, b / 2, b / 2, 0,
            _yuv, _yuv + b * h, _yuv + b * h * 5 / 4, 0, b, h, zeitMs);
        if (Fn<Kodierung>(Marshal.ReadIntPtr(_tafel, 4 * 8))(_kodierer, ref quelle, _info) != 0)
            throw new InvalidOperationException("OpenH264: Bild lässt sich nicht kodieren.");
        // Layers follow at offset 8, 40 bytes each: NAL count at 16, NAL lengths at 24, bytes at 32.
        var paket = new List<byte>();
        for (int l = 0; l < Marshal.ReadInt32(_info); l++)
        {
            IntPtr schicht = _info + 8 + l * 40, laengen = Marshal.ReadIntPtr(schicht, 24);
            int summe = 0;
            for (int n = 0; n < Marshal.ReadInt32(schicht, 16); n++) summe += Marshal.ReadInt32(laengen, n * 4);
            byte[] teil = new byte[summe];
            Marshal.Copy(Marshal.ReadIntPtr(schicht, 32), teil, 0, summe);
            paket.AddRange(teil);
        }
        return [.. paket];
    }

    public void Dispose()
    {
        Fn<Zerstoere>(NativeLibrary.GetExport(_bibliothek, "WelsDestroySVCEncoder"))(_kodierer);
        Marshal.FreeHGlobal(_yuv);
        Marshal.FreeHGlobal(_info);
        NativeLibrary.Free(_bibliothek);
    }
}
