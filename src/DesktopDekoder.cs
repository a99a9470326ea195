/*
 * Decodes H.264 packets on one background task and passes each picture as packed BGRA to the
 * constructor's callback. Dekodiere only enqueues into a channel of 120 packets that drops the
 * oldest when full. The task first obtains the OpenH264 library, then reads the channel until
 * Dispose completes it.
 */
using System.Threading.Channels;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Codec.OpenH264;

namespace ElvaVik.Probe.Avalonia;

/// <summary>H.264-Dekodierung hinter der Sitzungsoberfläche.</summary>
public sealed class DesktopDekoder : ILiveDekoder, IDisposable
{
    private readonly System.Threading.Tasks.Task _arbeit;
    private readonly Channel<(byte[] Paket, long ZeitUs)> _schlange =
        Channel.CreateBounded<(byte[], long)>(new BoundedChannelOptions(120)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropOldest,
        });

    public DesktopDekoder(Action<byte[], int, int> bild)
    {
        _arbeit = Task.Run(async () =>
        {
            OpenH264Beschaffung.Ergebnis herkunft = await OpenH264Beschaffung.StelleSicherAsync()
                .ConfigureAwait(false);
            App.Protokoll?.Invoke("OpenH264: " + herkunft.Meldung);
            // Without a library path the task ends and queued packets are never decoded.
            if (!herkunft.Erfolg || herkunft.Pfad is null) return;

            await using OpenH264VideoDecoder dekoder = new(herkunft.Pfad);
            await dekoder.InitializeAsync(new() { Width = 1920, Height = 1080 }).ConfigureAwait(false);
            // Sequence number per packet, counted also when a packet yields no picture.
            long nummer = 0;
            await foreach ((byte[] Paket, long ZeitUs) in _schlange.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    using DecodedFrame? dekodiert = await dekoder.DecodeAsync(new EncodedFrame(
                        Paket, ZeitUs, nummer++)).ConfigureAwait(false);
                    if (dekodiert is null) continue;
                    // Rows can be padded: with Width 1280 a row holds 5120 bytes while Stride may
                    // be larger, so each row is copied alone to give exactly Width × 4 × Height
                    // bytes.
                    int zeile = dekodiert.Width * 4;
                    byte[] flach = new byte[zeile * dekodiert.Height];
                    ReadOnlySpan<byte> quelle = dekodiert.Bgra32;
                    for (int y = 0; y < dekodiert.Height; y++)
                        quelle.Slice(y * dekodiert.Stride, zeile)
                            .CopyTo(flach.AsSpan(y * zeile, zeile));
                    // The callback runs on the background task, not the UI thread.
                    bild(flach, dekodiert.Width, dekodiert.Height);
                }
                catch (Exception ex)
                {
                    App.Protokoll?.Invoke($"Dekoder: {ex.Message}");
                }
            }
        });
    }

    public void Dekodiere(byte[] paket, long zeitUs) => _schlange.Writer.TryWrite((paket, zeitUs));

    /// <summary>
    /// Completing the writer ends the read loop, which disposes the decoder; Dispose does not wait
    /// for that.
    /// </summary>
    public void Dispose() => _schlange.Writer.TryComplete();
}
