using System.Runtime.InteropServices;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Codec.OpenH264;
using Xunit;

namespace ElvaVik.Probe.Tests;

public class CodecTests
{
    const int B = 64, H = 48;

    // Known pictures: three flat colours and a gradient.
    static readonly Func<int, int, (int R, int G, int B)>[] Bilder =
    [
        (_, _) => (200, 30, 30),
        (_, _) => (30, 180, 60),
        (_, _) => (40, 60, 210),
        (x, y) => (x * 4, y * 5, 128),
    ];

    [Fact]
    public async Task Codec_DekodiertBekannteBilder()
    {
        (string pfad, List<byte[]> pakete) = await Strom();
        await using OpenH264VideoDecoder dekoder = new(pfad);
        await dekoder.InitializeAsync(new() { Width = B, Height = H });
        for (int i = 0; i < pakete.Count; i++)
            await PruefeBild(dekoder, pakete[i], i);
    }

    [Fact]
    public async Task Codec_KaputtesPaketWirdVerworfen()
    {
        (string pfad, List<byte[]> pakete) = await Strom();
        await using OpenH264VideoDecoder dekoder = new(pfad);
        await dekoder.InitializeAsync(new() { Width = B, Height = H });
        await PruefeBild(dekoder, pakete[0], 0);
        // A start code and an IDR slice header followed by noise.
        byte[] kaputt = new byte[300];
        new Random(5).NextBytes(kaputt);
        kaputt[0] = kaputt[1] = kaputt[2] = 0; kaputt[3] = 1; kaputt[4] = 0x65;
        Assert.Null(await dekoder.DecodeAsync(new EncodedFrame(kaputt, 1, 1)));
        await PruefeBild(dekoder, pakete[1], 1);
    }

    static async Task PruefeBild(OpenH264VideoDecoder dekoder, byte[] paket, int i)
    {
        using DecodedFrame? bild = await dekoder.DecodeAsync(new EncodedFrame(paket, i * 33_333, i));
        Assert.NotNull(bild);
        Assert.Equal((B, H), (bild.Width, bild.Height));
        ReadOnlySpan<byte> bgra = bild.Bgra32;
        long abweichung = 0;
        for (int y = 0; y < H; y++)
            for (int x = 0; x < B; x++)
            {
                var (r, g, b) = Bilder[i](x, y);
                int o = y * bild.Stride + x * 4;
                abweichung += Math.Abs(bgra[o] - b) + Math.Abs(bgra[o + 1] - g) + Math.Abs(bgra[o + 2] - r);
                Assert.Equal(255, bgra[o + 3]);
            }
        Assert.True(abweichung / (B * H * 3.0) < 4, $"Bild {i}: mittlere Abweichung {abweichung / (B * H * 3.0):0.0}");
    }

    // Test-only H.264 encoder through the same library (ISVCEncoder, wels/codec_api.h).
    delegate int Erzeuge(out IntPtr kodierer);
    delegate int Starte(IntPtr kodierer, ref Grundparameter p);
    delegate int Kodiere(IntPtr kodierer, ref Quellbild bild, IntPtr ausgabe);
    delegate void Zerstoere(IntPtr kodierer);
    record struct Grundparameter(int Art, int Breite, int Hoehe, int Bitrate, int Regelung, float Bildrate);
    record struct Quellbild(int Format, int Z0, int Z1, int Z2, int Z3, IntPtr E0, IntPtr E1, IntPtr E2, IntPtr E3, int Breite, int Hoehe, long Zeit);

    static async Task<(string, List<byte[]>)> Strom()
    {
        OpenH264Beschaffung.Ergebnis herkunft = await OpenH264Beschaffung.StelleSicherAsync();
        Assert.True(herkunft.Erfolg, herkunft.Meldung);
        IntPtr bib = NativeLibrary.Load(herkunft.Pfad!);
        T Fn<T>(IntPtr p) => Marshal.GetDelegateForFunctionPointer<T>(p);
        Fn<Erzeuge>(NativeLibrary.GetExport(bib, "WelsCreateSVCEncoder"))(out IntPtr kod);
        IntPtr tafel = Marshal.ReadIntPtr(kod);
        var grund = new Grundparameter(0, B, H, 4_000_000, 0, 30);
        Assert.Equal(0, Fn<Starte>(Marshal.ReadIntPtr(tafel, 0))(kod, ref grund));
        IntPtr yuv = Marshal.AllocHGlobal(B * H * 3 / 2), info = Marshal.AllocHGlobal(5144); // SFrameBSInfo
        var pakete = new List<byte[]>();
        for (int i = 0; i < Bilder.Length; i++)
        {
            // RGB to I420, BT.601 limited range; chroma from the top-left pixel of each 2×2 block.
            for (int y = 0; y < H; y++)
                for (int x = 0; x < B; x++)
                {
                    var (r, g, b) = Bilder[i](x, y);
                    Marshal.WriteByte(yuv, y * B + x, (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16));
                    if (x % 2 + y % 2 > 0) continue;
                    int c = B * H + (y / 2) * (B / 2) + x / 2;
                    Marshal.WriteByte(yuv, c, (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128));
                    Marshal.WriteByte(yuv, c + B * H / 4, (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128));
                }
            var quelle = new Quellbild(23 /* videoFormatI420 */, B, B / 2, B / 2, 0,
                yuv, yuv + B * H, yuv + B * H * 5 / 4, 0, B, H, i * 33);
            Assert.Equal(0, Fn<Kodiere>(Marshal.ReadIntPtr(tafel, 4 * 8))(kod, ref quelle, info));
            // Layers follow at offset 8, 40 bytes each: NAL count at 16, NAL lengths at 24, bytes at 32.
            var paket = new List<byte>();
            for (int l = 0; l < Marshal.ReadInt32(info); l++)
            {
                IntPtr schicht = info + 8 + l * 40, laengen = Marshal.ReadIntPtr(schicht, 24);
                int summe = 0;
                for (int n = 0; n < Marshal.ReadInt32(schicht, 16); n++) summe += Marshal.ReadInt32(laengen, n * 4);
                byte[] teil = new byte[summe];
                Marshal.Copy(Marshal.ReadIntPtr(schicht, 32), teil, 0, summe);
                paket.AddRange(teil);
            }
            pakete.Add([.. paket]);
        }
        Fn<Zerstoere>(NativeLibrary.GetExport(bib, "WelsDestroySVCEncoder"))(kod);
        Marshal.FreeHGlobal(yuv); Marshal.FreeHGlobal(info);
        return (herkunft.Pfad!, pakete);
    }
}
