/*
 * Checks that Program.RunStartupInitializers runs its first delegate and then its second, and that
 * a null second delegate makes it throw ArgumentNullException before either one runs.
 */
using Taldevan.Desktop;

namespace Taldevan.Tests.Shell;

public sealed class StartTests
{
    [Fact]
    public void StartupInitializers_RunVelopackBeforeDiagnostics()
    {
        var order = new List<string>();

        Program.RunStartupInitializers(() => order.Add("velopack"), () => order.Add("diagnostics"));

        Assert.Equal(["velopack", "diagnostics"], order);
    }

    [Fact]
    public void StartupInitializers_WithAMissingStep_RunNeither()
    {
        var ran = false;

        // The argument check comes first, so the first delegate never runs.
        Assert.Throws<ArgumentNullException>(() => Program.RunStartupInitializers(() => ran = true, null!));
        Assert.False(ran);
    }
}
