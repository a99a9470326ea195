namespace ElvaVik.Probe.Kern;

/// <summary>Ob die Vermittlung Codes verschicken kann, und ob die Nummer des Kontos geprüft ist.</summary>
public sealed record Telefonstand(bool VersandBereit, bool Geprueft);
