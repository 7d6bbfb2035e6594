using NortaRel.Core;

namespace NortaRel.Tests;

public class CoreSmokeTests
{
    [Fact]
    public void Placeholder() => Assert.NotNull(BuildInfo.Version);
}
