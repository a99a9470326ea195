using System.Reflection;

namespace ElvaVik.Probe.Kern;

/// <summary>Die Fassungsnummer eines Programmteils, wie Info-Seite und Rückmeldung sie zeigen.</summary>
public static class AppFassung
{
    /// <summary>The informational version without its "+commit" tail, else the version's first three
    /// parts; "" when the assembly has neither.</summary>
    public static string Lies(Assembly teil) =>
        teil.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? teil.GetName().Version?.ToString(3) ?? "";
}
