// Part of the broker stand-in (see Program.cs): the SignalR hub that relays between programs and devices.
using Microsoft.AspNetCore.SignalR;

namespace ElvaVik.Vermittlung;

/// <summary>
/// The signalling hub /hub/signaling: relays messages between a program (signed in with its account
/// token) and a device (with the credential of its registration). A device is online while its
/// connection stands.
/// </summary>
sealed class Signalisierung(Kontenbuch buch) : Hub
{
    public override Task OnConnectedAsync()
    {
        var anfrage = Context.GetHttpContext()!.Request;
        var token = Vermittlungsdienst.Traeger(anfrage) ?? anfrage.Query["access_token"].ToString();
        lock (buch)
        {
            if (buch.GeraetMitAusweis(token) is { } g)
            {
                (g.Verbindung, g.LastHeartbeat) = (Context.ConnectionId, DateTime.UtcNow);
                Context.Items["geraet"] = g;
            }
            else if (buch.Pruefe(token, out var konto, out _) is null)
                buch.Programme[Context.ConnectionId] = (konto!.Email, []);
            else
                Context.Abort();
        }
        return Task.CompletedTask;
    }

    /// <summary>Program to device; false when the device is not online.</summary>
    public async Task<bool> SignalToHost(string hostId, string art, string json)
    {
        string ziel;
        bool imKonto;
        lock (buch)
        {
            if (!buch.Programme.TryGetValue(Context.ConnectionId, out var p) || !buch.Geraete.TryGetValue(hostId, out var g)
                || g.Verbindung is null) return false;
            p.Geraete.Add(hostId);
            (ziel, imKonto) = (g.Verbindung, buch.ImKonto(p.Email, hostId));
        }
        await Clients.Client(ziel).SendAsync("SignalFromClient", Context.ConnectionId, art, json, imKonto);
        return true;
    }

    /// <summary>Device to a program that signalled it; false when that connection is gone.</summary>
    public async Task<bool> SignalToClient(string verbindung, string art, string json)
    {
        lock (buch)
            if (Geraet() is not { } g || !buch.Programme.TryGetValue(verbindung, out var p) || !p.Geraete.Contains(g.HostId))
                return false;
        await Clients.Client(verbindung).SendAsync("SignalFromHost", art, json);
        return true;
    }

    public override async Task OnDisconnectedAsync(Exception? fehler)
    {
        var meldungen = new List<Task>();
        lock (buch)
        {
            if (Geraet() is { } g && g.Verbindung == Context.ConnectionId)
            {
                g.Verbindung = null;
                foreach (var (verbindung, p) in buch.Programme)
                    if (p.Geraete.Contains(g.HostId)) meldungen.Add(Clients.Client(verbindung).SendAsync("SignalFromHost", "getrennt", "{}"));
            }
            else if (Geraet() is null && buch.Programme.Remove(Context.ConnectionId, out var p))
                foreach (var id in p.Geraete)
                    if (buch.Geraete[id].Verbindung is { } ziel)
                        meldungen.Add(Clients.Client(ziel).SendAsync("SignalFromClient", Context.ConnectionId, "getrennt", "{}", buch.ImKonto(p.Email, id)));
        }
        await Task.WhenAll(meldungen);
    }

    private Geraet? Geraet() => Context.Items.TryGetValue("geraet", out var g) ? g as Geraet : null;
}
