/*
 * Checks lenient JSON readers used on renderer payloads. Integers below the minimum, wrong kinds
 * and missing properties become zero, while values above the maximum are clamped. Doubles are
 * clamped at both ends, and wrongly typed booleans, strings and singles return their fallback
 * instead of throwing.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Tests.Renderer;

public sealed class RendererPayloadReaderTests
{
    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// With bounds 1 to 60,000, 0 is below the minimum and gives the sentinel 0, 500 passes
    /// through, 90,000 clamps to 60,000, and the string "500" is not read as a number.
    /// </summary>
    [Theory]
    [InlineData("""{"intervalMs":0}""", 0)]
    [InlineData("""{"intervalMs":500}""", 500)]
    [InlineData("""{"intervalMs":90000}""", 60_000)]
    [InlineData("""{"intervalMs":"500"}""", 0)]
    [InlineData("""{}""", 0)]
    public void BoundedInt32UsesZeroAsSentinelBelowMinimumAndClampsAboveMaximum(string json, int expected)
    {
        Assert.Equal(expected, RendererPayloadReader.GetBoundedInt32(Parse(json), "intervalMs", 1, 60_000));
    }

    [Fact]
    public void BoundedDoubleClampsIntoRange()
    {
        var root = Parse("""{"low":-3,"high":2.5}""");

        Assert.Equal(0d, RendererPayloadReader.GetBoundedDouble(root, "low", 0, 1));
        Assert.Equal(1d, RendererPayloadReader.GetBoundedDouble(root, "high", 0, 1));
    }

    [Fact]
    public void WrongKindsFallBackInsteadOfThrowing()
    {
        var root = Parse("""{"flag":"true","name":7,"weight":"heavy"}""");

        // The string "true" is not a JSON boolean, the number 7 is not a string, and the text
        // "heavy" is not a number, so each call returns false, the given fallback or zero.
        Assert.False(RendererPayloadReader.GetBoolean(root, "flag"));
        Assert.Equal("fallback", root.GetString("name", "fallback"));
        Assert.Equal(0f, root.GetSingleOrDefault("weight"));
    }
}
