using ElvaVik.Codec.Abstractions;
using ElvaVik.Codec.OpenH264;
using ElvaVik.Geraet;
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
        // A broken packet gives null rather than throwing. The next real packet still decodes, so
        // one bad packet does not stop the stream.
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
                // Rows step by Stride, which may be wider than B*4. With a stride of 256, pixel
                // (2, 1) starts at byte 256 + 8 = 264.
                int o = y * bild.Stride + x * 4;
                abweichung += Math.Abs(bgra[o] - b) + Math.Abs(bgra[o + 1] - g) + Math.Abs(bgra[o + 2] - r);
                Assert.Equal(255, bgra[o + 3]);
            }
        // The sum covers 64*48*3 = 9216 channel values. Lossy coding may shift each of them a
        // little, so only the mean has to stay below 4.
        Assert.True(abweichung / (B * H * 3.0) < 4, $"Bild {i}: mittlere Abweichung {abweichung / (B * H * 3.0):0.0}");
    }

    // The known pictures through the device stand-in's encoder (the same library).
    static async Task<(string, List<byte[]>)> Strom()
    {
        OpenH264Beschaffung.Ergebnis herkunft = await OpenH264Beschaffung.StelleSicherAsync();
        Assert.True(herkunft.Erfolg, herkunft.Meldung);
        using var kodierer = new H264Kodierer(herkunft.Pfad!, B, H);
        var pakete = new List<byte[]>();
        for (int i = 0; i < Bilder.Length; i++)
        {
            // The encoder takes RGBA and the alpha byte stays 0 here, while every decoded BGRA
            // alpha is expected to be 255.
            byte[] rgba = new byte[B * H * 4];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < B; x++)
                {
                    var (r, g, b) = Bilder[i](x, y);
                    (rgba[(y * B + x) * 4], rgba[(y * B + x) * 4 + 1], rgba[(y * B + x) * 4 + 2]) = ((byte)r, (byte)g, (byte)b);
                }
            pakete.Add(kodierer.Kodiere(rgba, i * 33));
        }
        return (herkunft.Pfad!, pakete);
    }
}
