/*
 * Checks that the private static Maustaste, called by reflection, gives the same number for
 * pressing and releasing a button: left 0, right 1, middle 2.
 */
using System.Reflection;
using Avalonia.Input;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;

namespace ElvaVik.Probe.Tests;

/// <summary>
/// Tests in the same xUnit collection run one after another, not in parallel.
/// </summary>
[Collection("Sprache")]
public sealed class SitzungApp
{
    [Fact]
    public void Maustaste_meldet_dieselbe_Taste_beim_Druecken_und_Loslassen()
    {
        var maustaste = typeof(App).GetMethod("Maustaste", BindingFlags.NonPublic | BindingFlags.Static)!;
        int Taste(PointerUpdateKind art) => (int)maustaste.Invoke(null, [art])!;
        Assert.Equal(new[] { 0, 0, 1, 1, 2, 2 }, new[]
        {
            PointerUpdateKind.LeftButtonPressed, PointerUpdateKind.LeftButtonReleased,
            PointerUpdateKind.RightButtonPressed, PointerUpdateKind.RightButtonReleased,
            PointerUpdateKind.MiddleButtonPressed, PointerUpdateKind.MiddleButtonReleased,
        }.Select(Taste).ToArray());
    }
}
