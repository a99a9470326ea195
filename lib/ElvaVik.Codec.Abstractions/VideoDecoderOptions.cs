namespace ElvaVik.Codec.Abstractions;

/// <summary>Startgröße für einen Dekoder; die Bilder bringen ihre eigene Größe mit.</summary>
public sealed record VideoDecoderOptions
{
    public int Width { get; init; }
    public int Height { get; init; }
}
