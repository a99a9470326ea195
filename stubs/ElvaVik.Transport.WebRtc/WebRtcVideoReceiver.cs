// Stand-in for the WebRTC transport (a peer connection with one H.264 video track and a data
// channel). It has no ICE, DTLS or SRTP: the offer and answer, the H.264 packets and the data
// messages travel as hub messages through the broker stand-in on loopback. The owner hands in the
// function that sends a message and feeds in what the hub delivers.
using System.Text.Json;
using ElvaVik.Codec.Abstractions;
using Microsoft.Extensions.Logging;

namespace ElvaVik.Transport.WebRtc;

public sealed record SessionDescription(string Type, string Sdp)
{
    // No candidate lines: the stand-in reaches the other side only through the broker.
    internal static SessionDescription Neu(string type, string richtung) => new(type,
        $"v=0\r\no=- {Random.Shared.NextInt64(1, long.MaxValue)} 1 IN IP4 localhost\r\ns=-\r\nt=0 0\r\n"
        + $"m=video 9 RTP/AVPF 96\r\na=rtpmap:96 H264/90000\r\na={richtung}\r\nm=application 9 DTLS/SCTP webrtc-datachannel\r\n");

    internal bool HatH264 => Sdp.Contains("H264/90000", StringComparison.Ordinal);
}

/// <summary>One piece of an H.264 frame: packet number, frame number, timestamp, piece number, last piece of its frame, bytes.</summary>
public sealed record Videopaket(long Nummer, long Bild, long ZeitUs, int Teil, bool Letztes, byte[] Daten)
{
    public const string Art = "video";
    // Pieces stay well below the hub's 32 KB message limit once base64 and JSON are added.
    const int Groesse = 12_000;

    public static IEnumerable<Videopaket> Zerlege(long erstesPaket, long bild, long zeitUs, byte[] daten)
    {
        for (int i = 0; i * Groesse < daten.Length || i == 0; i++)
            yield return new(erstesPaket + i, bild, zeitUs, i, (i + 1) * Groesse >= daten.Length,
                daten[(i * Groesse)..Math.Min(daten.Length, (i + 1) * Groesse)]);
    }

    /// <summary>The device's side: the answer to an offer that asks for H.264.</summary>
    public static SessionDescription Antwort(SessionDescription angebot) =>
        angebot.Type == "offer" && angebot.HatH264 ? SessionDescription.Neu("answer", "sendonly")
            : throw new InvalidOperationException("Das Angebot verlangt kein H.264.");
}

public sealed class WebRtcVideoReceiver : IAsyncDisposable
{
    public record struct Empfangsmesswerte(long Pakete, long EmpfangeneBytes, long GelieferteBilder, long FehlendePakete);

    readonly ILogger _protokoll;
    readonly Func<EncodedFrame, Task> _bild;
    readonly Func<string, string, Task>? _senden;
    readonly List<byte> _teile = new();
    long _erwartet = -1;
    bool _verbunden, _ganz;
    Empfangsmesswerte _werte;

    /// <summary><paramref name="senden"/> carries a message (art, JSON) to the other side; without it only an offer can be made.</summary>
    public WebRtcVideoReceiver(ILogger protokoll, Func<EncodedFrame, Task> bild, Func<string, string, Task>? senden)
    {
        _protokoll = protokoll;
        _bild = bild;
        _senden = senden;
    }

    /// <summary>Data channel messages from the other side.</summary>
    public event Action<string, string>? Nachricht;

    public Empfangsmesswerte Messwerte { get { lock (_teile) return _werte; } }

    public Task<SessionDescription> CreateOfferAsync() => Task.FromResult(SessionDescription.Neu("offer", "recvonly"));

    public void SetRemoteDescription(SessionDescription antwort)
    {
        if (antwort.Type != "answer" || !antwort.HatH264)
            throw new InvalidOperationException("Das Gerät sendet kein H.264.");
        _verbunden = true;
        _protokoll.LogDebug("Antwort übernommen, {Zeichen} Zeichen", antwort.Sdp.Length);
    }

    public Task SendeAsync(string art, string json) =>
        _verbunden && _senden is not null ? _senden(art, json) : throw new InvalidOperationException("Nicht verbunden.");

    /// <summary>Takes what the hub delivered: a video packet goes into its frame, everything else to <see cref="Nachricht"/>.</summary>
    public async Task EmpfangeAsync(string art, string json)
    {
        if (!_verbunden) return;
        if (art != Videopaket.Art)
        {
            Nachricht?.Invoke(art, json);
            return;
        }
        var paket = JsonSerializer.Deserialize<Videopaket>(json)!;
        EncodedFrame? fertig = null;
        lock (_teile)
        {
            _werte.Pakete++;
            _werte.EmpfangeneBytes += paket.Daten.Length;
            // A gap loses the frame it falls into; the next frame starts whole again.
            if (_erwartet >= 0 && paket.Nummer != _erwartet)
            {
                _werte.FehlendePakete += Math.Max(0, paket.Nummer - _erwartet);
                _ganz = false;
            }
            _erwartet = paket.Nummer + 1;
            if (paket.Teil == 0)
            {
                _teile.Clear();
                _ganz = true;
            }
            _teile.AddRange(paket.Daten);
            if (paket.Letztes && _ganz)
            {
                fertig = new EncodedFrame(_teile.ToArray(), paket.ZeitUs, paket.Bild);
                _teile.Clear();
                _werte.GelieferteBilder++;
            }
        }
        if (fertig is not null) await _bild(fertig);
    }

    public ValueTask DisposeAsync()
    {
        _verbunden = false;
        return ValueTask.CompletedTask;
    }
}
