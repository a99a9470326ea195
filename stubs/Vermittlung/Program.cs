// Stand-in for the broker and directory server ("Vermittlung") the program talks to: an ASP.NET
// Core minimal API on 127.0.0.1 that keeps its accounts, tokens, codes, devices and profiles in
// memory and "sends" mail and phone codes by printing them, with the SignalR hub /hub/signaling
// that relays between the program and the devices. Start: Vermittlung <port> (0 picks a free port); it
// prints its address.
using System.Net;

namespace ElvaVik.Vermittlung;

public static partial class Vermittlungsdienst
{
    public static async Task Main(string[] args)
    {
        var app = await StarteAsync(args.Length > 0 ? int.Parse(args[0]) : 0);
        await app.WaitForShutdownAsync();
    }

    /// <summary>
    /// Starts the stand-in on 127.0.0.1. It prints its address and every code it sends to
    /// <paramref name="ausgabe"/> (the console when null); tokens stay valid for
    /// <paramref name="gueltigkeit"/> (30 days when null).
    /// </summary>
    public static async Task<WebApplication> StarteAsync(int port, TextWriter? ausgabe = null, TimeSpan? gueltigkeit = null)
    {
        ausgabe ??= Console.Out;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var buch = new Kontenbuch(ausgabe, gueltigkeit ?? TimeSpan.FromDays(30));
        builder.Services.AddSingleton(buch).AddSignalR();
        var app = builder.Build();
        MapKonto(app, buch);
        MapGeraete(app, buch);
        MapFamilie(app, buch);
        app.MapHub<Signalisierung>("/hub/signaling");
        MapAktualisierung(app);
        await app.StartAsync();
        buch.Drucke("Vermittlung: " + app.Urls.First());
        return app;
    }

    static IResult Fehler(int status, string fehler, string meldung) =>
        Results.Json(new { fehler, meldung }, statusCode: status);

    /// <summary>The bearer token in the request's Authorization header, or null.</summary>
    internal static string? Traeger(HttpRequest anfrage) =>
        anfrage.Headers.Authorization.ToString() is var kopf && kopf.StartsWith("Bearer ", StringComparison.Ordinal) ? kopf[7..] : null;

    /// <summary>Runs <paramref name="tun"/> for the account whose bearer token came along.</summary>
    static IResult Angemeldet(HttpContext anfrage, Kontenbuch buch, Func<Konto, string, IResult> tun)
    {
        lock (buch)
            return buch.Pruefe(Traeger(anfrage.Request), out var konto, out var sitzung) is { } fehler
                ? Fehler(401, fehler, fehler == "anmeldung-widerrufen"
                    ? "Die Anmeldung wurde widerrufen. Bitte neu anmelden." : "Die Anmeldung ist abgelaufen. Bitte neu anmelden.")
                : tun(konto!, sitzung);
    }
}
