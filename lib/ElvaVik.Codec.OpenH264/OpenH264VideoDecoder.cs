using System.Runtime.InteropServices;
using ElvaVik.Codec.Abstractions;

namespace ElvaVik.Codec.OpenH264;

/// <summary>H.264 (Annex B) zu BGRA über die C-Schnittstelle von libopenh264 (ISVCDecoder).</summary>
public sealed unsafe class OpenH264VideoDecoder : IAsyncDisposable
{
    // Slots of the ISVCDecoder vtable (wels/codec_api.h).
    private const int Initialize = 0, Uninitialize = 1, DecodeFrameNoDelay = 3;

    private IntPtr _bibliothek;
    private IntPtr _dekoder;

    public OpenH264VideoDecoder(string libraryPath) => _bibliothek = NativeLibrary.Load(libraryPath);

    private IntPtr Eintrag(int platz) => (*(IntPtr**)_dekoder)[platz];

    /// <summary>OpenH264 takes the picture size from the stream, so the options need no setting here.</summary>
    public ValueTask InitializeAsync(VideoDecoderOptions options)
    {
        IntPtr dekoder;
        var erzeuge = (delegate* unmanaged<IntPtr*, nint>)NativeLibrary.GetExport(_bibliothek, "WelsCreateDecoder");
        if (erzeuge(&dekoder) != 0 || dekoder == 0)
            throw new InvalidOperationException("OpenH264: Dekoder lässt sich nicht anlegen.");
        _dekoder = dekoder;
        // Error concealment ERROR_CON_SLICE_MV_COPY_CROSS_IDR_FREEZE_RES_CHANGE: after a broken or
        // dropped packet the following pictures still decode, instead of waiting for the next IDR.
        Dekodierparameter parameter = new() { Fehlerverdeckung = 7, GroesseVideoeigenschaft = 8, Stromart = 0 /* AVC */ };
        if (((delegate* unmanaged<IntPtr, Dekodierparameter*, nint>)Eintrag(Initialize))(_dekoder, &parameter) != 0)
            throw new InvalidOperationException("OpenH264: Dekoder lässt sich nicht starten.");
        return ValueTask.CompletedTask;
    }

    /// <summary>Gives the picture the packet completes, or null (parameter sets only, or a broken packet).</summary>
    public ValueTask<DecodedFrame?> DecodeAsync(EncodedFrame frame)
    {
        byte** ebenen = stackalloc byte*[3];
        Pufferinfo info = default;
        var dekodiere = (delegate* unmanaged<IntPtr, byte*, int, byte**, Pufferinfo*, int>)Eintrag(DecodeFrameNoDelay);
        fixed (byte* paket = frame.Payload.Span)
            dekodiere(_dekoder, paket, frame.Payload.Length, ebenen, &info);
        // The decoder reports errors in its return value but stays usable; only a ready buffer counts.
        if (info.Status != 1) return ValueTask.FromResult<DecodedFrame?>(null);

        DecodedFrame bild = new(info.Breite, info.Hoehe);
        Span<byte> ziel = bild.Bgra32;
        for (int y = 0; y < info.Hoehe; y++)
        {
            byte* zy = ebenen[0] + y * info.ZeileY;
            byte* zu = ebenen[1] + (y >> 1) * info.ZeileUV;
            byte* zv = ebenen[2] + (y >> 1) * info.ZeileUV;
            Span<byte> zeile = ziel.Slice(y * bild.Stride, bild.Width * 4);
            for (int x = 0; x < info.Breite; x++)
            {
                // BT.601, limited range.
                int c = 298 * (zy[x] - 16), d = zu[x >> 1] - 128, e = zv[x >> 1] - 128;
                zeile[x * 4] = Begrenze(c + 516 * d + 128);
                zeile[x * 4 + 1] = Begrenze(c - 100 * d - 208 * e + 128);
                zeile[x * 4 + 2] = Begrenze(c + 409 * e + 128);
                zeile[x * 4 + 3] = 255;
            }
        }
        return ValueTask.FromResult<DecodedFrame?>(bild);
    }

    private static byte Begrenze(int wert) => (byte)Math.Clamp(wert >> 8, 0, 255);

    public ValueTask DisposeAsync()
    {
        if (_dekoder != 0)
        {
            ((delegate* unmanaged<IntPtr, nint>)Eintrag(Uninitialize))(_dekoder);
            ((delegate* unmanaged<IntPtr, void>)NativeLibrary.GetExport(_bibliothek, "WelsDestroyDecoder"))(_dekoder);
            _dekoder = 0;
        }
        if (_bibliothek != 0) NativeLibrary.Free(_bibliothek);
        _bibliothek = 0;
        return ValueTask.CompletedTask;
    }

    // SDecodingParam (x64 layout).
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    private struct Dekodierparameter
    {
        [FieldOffset(16)] public int Fehlerverdeckung;
        [FieldOffset(24)] public uint GroesseVideoeigenschaft;
        [FieldOffset(28)] public int Stromart;
    }

    // SBufferInfo with its SSysMEMBuffer (x64 layout).
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    private struct Pufferinfo
    {
        [FieldOffset(0)] public int Status;
        [FieldOffset(24)] public int Breite;
        [FieldOffset(28)] public int Hoehe;
        [FieldOffset(36)] public int ZeileY;
        [FieldOffset(40)] public int ZeileUV;
    }
}
