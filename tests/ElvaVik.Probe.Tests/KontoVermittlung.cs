using System.Text.RegularExpressions;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Geraet;
using ElvaVik.Probe.Kern;
using ElvaVik.Vermittlung;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace ElvaVik.Probe.Tests;

/// <summary>The broker stand-in on 127.0.0.1 for the account tests, and what it prints.</summary>
public sealed class KontoVermittlung : IAsyncLifetime
{
    public const string Kennwort = "Erstes-Kennwort-1";
    private readonly StringWriter _druck = new();
    private WebApplication? _app;

    private readonly TimeSpan? _gueltigkeit;

    public KontoVermittlung() { }

    /// <summary>A stand-in whose tokens stay valid only this long.</summary>
    internal KontoVermittlung(TimeSpan gueltigkeit) => _gueltigkeit = gueltigkeit;

    public string Adresse { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = await Vermittlungsdienst.StarteAsync(0, _druck, _gueltigkeit);
        Adresse = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    /// <summary>The last code of this kind the stand-in printed for the address, or null.</summary>
    public string? Code(string art, string an)
    {
        string text;
        lock (_druck) text = _druck.ToString();
        var treffer = Regex.Matches(text, $"{art} für {Regex.Escape(an)}: ([0-9]+)");
        return treffer.Count > 0 ? treffer[^1].Groups[1].Value : null;
    }

    /// <summary>Registers a new account (human check included) and returns its signed-in catalog.</summary>
    public async Task<(DirectoryCatalog Katalog, string Email)> NeuesKontoAsync()
    {
        var email = $"konto-{Guid.NewGuid():N}@example.invalid";
        var katalog = new DirectoryCatalog(Adresse, email, Kennwort);
        await katalog.RegisterAccountAsync("Alex Muster", default, await new Menschpruefer().NimmAsync(Adresse));
        return (katalog, email);
    }

    /// <summary>A running device stand-in, in a new folder unless one is given.</summary>
    public Task<Geraetedienst> StarteGeraetAsync(string name, TextWriter? druck = null, string? ordner = null) =>
        Geraetedienst.StarteAsync(Adresse, ordner ?? Directory.CreateTempSubdirectory("geraet").FullName, null, null, name, druck ?? TextWriter.Null);

    /// <summary>A new account and a running device stand-in, claimed into the account's devices unless imKonto is false.</summary>
    public async Task<(DirectoryCatalog Katalog, string Konto, Geraetedienst Geraet)> KontoMitGeraetAsync(string name = "Testgerät",
        bool imKonto = true, TextWriter? druck = null, string? ordner = null)
    {
        var (katalog, konto) = await NeuesKontoAsync();
        var geraet = await StarteGeraetAsync(name, druck, ordner);
        if (imKonto) await katalog.ClaimAsync(geraet.Kennung, geraet.Identitaet.Kopplungscode);
        return (katalog, konto, geraet);
    }

    /// <summary>Opens a session to the device stand-in as the program does: with this PIN (none by default), its steps
    /// and notices into <paramref name="texte"/>.</summary>
    public Task<Fernsitzung> OeffneAsync(string token, Geraetedienst geraet, string konto = "alex@example.invalid", bool eigenes = true,
        string? pin = null, List<string>? texte = null) =>
        Fernsitzung.OeffneAsync(Adresse, token, geraet.Kennung, geraet.Kennung, konto, t => texte?.Add(t), () => Task.FromResult(pin), eigenes,
            t => texte?.Add(t), CancellationToken.None);
}
