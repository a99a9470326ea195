using System.Buffers;

namespace ElvaVik.Codec.Abstractions;

/// <summary>Ein dekodiertes Bild als BGRA, Zeile für Zeile im Abstand <see cref="Stride"/>.</summary>
public sealed class DecodedFrame : IDisposable
{
    private byte[]? _puffer;

    public DecodedFrame(int width, int height)
    {
        Width = width;
        Height = height;
        Stride = width * 4;
        _puffer = ArrayPool<byte>.Shared.Rent(Stride * height);
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }

    public Span<byte> Bgra32 => _puffer.AsSpan(0, Stride * Height);

    // The buffer is pooled: it goes back once the picture has been copied out.
    public void Dispose()
    {
        if (_puffer is null) return;
        ArrayPool<byte>.Shared.Return(_puffer);
        _puffer = null;
    }
}
