/*
 * Checks that an add link carries a Kennung and code back intact, and that other links and an
 * eight-digit Kennung are rejected.
 */
using ElvaVik.Probe.Avalonia;
using Xunit;

namespace ElvaVik.Probe.Tests;

public sealed class Geraetelink
{
    [Fact]
    public void Link_zum_Hinzufuegen_traegt_Kennung_und_Code_anderes_wird_abgelehnt()
    {
        // Built from "123 456 789" and "pne2-2y24" and then upper-cased whole, the link still
        // reads back as 123456789 and PNE22Y24: spaces and the hyphen are dropped and case is
        // ignored.
        Assert.True(Hinzufuegelink.Lies(Hinzufuegelink.Baue("123 456 789", "pne2-2y24").ToUpperInvariant(), out var kennung, out var code));
        Assert.Equal(("123456789", "PNE22Y24"), (kennung, code));
        Assert.False(Hinzufuegelink.Lies("elvavik://familie", out _, out _));
        Assert.False(Hinzufuegelink.Lies(Hinzufuegelink.Baue("12345678", "PNE22Y24"), out _, out _));
        Assert.False(Hinzufuegelink.Lies("https://hinzufuegen?kennung=123456789&code=PNE22Y24", out _, out _));
    }
}
