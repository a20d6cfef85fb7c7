using Xunit;
namespace CyneVex.Agent.Tests;
public class WindowTests
{
    [Fact]
    public void Smoke()
    {
        using var agent = new Agent();
        Assert.Contains("/api/metrics", agent.Text("/"));
        Assert.Equal(Path.Combine(TestEnv.Root, "registry"), Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));
        Assert.Equal("/tmp/cynevex-tests-home", Environment.GetEnvironmentVariable("HOME"));
    }
}
