/*
 * Checks an ambient scope that defers model-context effects. Outside any scope, captures are
 * refused. Nested scopes hold their effects until the outermost scope ends, and disposing out of
 * order throws without ending the inner scope. A failing effect neither stops the others from
 * publishing nor loses its exception.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Tests.Renderer;

public sealed class RendererModelContextEffectScopeTests
{
    /// <summary>
    /// Appends its name to the shared log before throwing, so the log lists every effect that ran,
    /// including the failing ones.
    /// </summary>
    private sealed class RecordingEffect(List<string> log, string name, bool fail = false) : IRendererModelContextEffect
    {
        public void Publish()
        {
            log.Add(name);
            if (fail)
            {
                throw new InvalidOperationException(name);
            }
        }
    }

    [Fact]
    public void OutsideAnyScopeNothingIsCaptured()
    {
        Assert.False(RendererModelContextEffectScope.TryCapture(new RecordingEffect([], "a")));
    }

    [Fact]
    public void NestedScopePublishesOnlyWhenTheOutermostCompletes()
    {
        var log = new List<string>();
        using (RendererModelContextEffectScope.Begin())
        {
            using (RendererModelContextEffectScope.Begin())
            {
                Assert.True(RendererModelContextEffectScope.TryCapture(new RecordingEffect(log, "inner")));
            }

            Assert.Empty(log);
            RendererModelContextEffectScope.TryCapture(new RecordingEffect(log, "outer"));
        }

        Assert.Equal(["inner", "outer"], log);
    }

    [Fact]
    public void OutOfOrderDisposalThrowsAndLeavesTheInnerScopeCurrent()
    {
        var outer = RendererModelContextEffectScope.Begin();
        var inner = RendererModelContextEffectScope.Begin();

        // Disposing the outer scope while the inner one is open throws; the inner scope stays
        // current, so disposing both in order afterwards works and leaves no scope, as the refused
        // late capture shows.
        Assert.Throws<InvalidOperationException>(outer.Dispose);

        inner.Dispose();
        outer.Dispose();
        Assert.False(RendererModelContextEffectScope.TryCapture(new RecordingEffect([], "late")));
    }

    [Fact]
    public void FailingEffectDoesNotHideTheOthersAndItsExceptionIsRethrown()
    {
        var log = new List<string>();
        var scope = RendererModelContextEffectScope.Begin();
        RendererModelContextEffectScope.TryCapture(new RecordingEffect(log, "first", fail: true));
        RendererModelContextEffectScope.TryCapture(new RecordingEffect(log, "second", fail: true));
        RendererModelContextEffectScope.TryCapture(new RecordingEffect(log, "third"));

        // Both first and second throw, yet the exception rethrown is the first one's, and all
        // three effects were still published in capture order.
        var exception = Assert.Throws<InvalidOperationException>(scope.Dispose);

        Assert.Equal("first", exception.Message);
        Assert.Equal(["first", "second", "third"], log);
    }
}
