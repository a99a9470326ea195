namespace ElvaVik.Codec.Abstractions;

/// <summary>Ein H.264-Paket (Annex B) mit seiner Zeitmarke in Mikrosekunden.</summary>
public sealed record EncodedFrame(ReadOnlyMemory<byte> Payload, long TimestampUs, long FrameNumber);
