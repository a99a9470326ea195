namespace ElvaVik.Probe.Kern.GoogleHandy;

/// <summary>Eine Anmeldung über einen Anbieter: Token der Vermittlung, Konto (E-Mail) und Anzeigename.</summary>
public sealed record Ergebnis(string Token, string Username, string DisplayName);
