/*
 * Feeds a route reply to the streaming parser one chunk at a time. Each call must return only the
 * `spokenText` characters newly decoded by that chunk. A split escape is held back until it is
 * complete, and everything after the closing quote is ignored.
 */
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Tests.Daemon;

public sealed class StreamParserTests
{
    [Fact]
    public void StreamParser_DecodesTheSpokenTextAcrossChunksAndStopsAtItsClosingQuote()
    {
        var parser = new CharacterRouteStreamParser();

        Assert.Equal(string.Empty, parser.Feed("{\"spoken"));
        Assert.Equal("こん", parser.Feed("Text\": \"こん"));
        Assert.Equal("に", parser.Feed("に\\"));
        Assert.Equal("\nち", parser.Feed("nち\\u306"));
        Assert.Equal("は", parser.Feed("f\""));
        Assert.Equal(string.Empty, parser.Feed(",\"title\":\"x\"}"));

        Assert.True(parser.SpokenTextCompleted);
        Assert.Equal("こんに\nちは", parser.SpokenTextSoFar);
    }
}
