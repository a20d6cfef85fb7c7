using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using CyneVex.Agent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyneVex.Agent.Tests;

/// <summary>Runs before any test: the settings folder, the Mono registry and PATH (with the
/// stand-ins in stubs/bin) point at places of the tests' own.</summary>
internal static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "cynevex-tests-" + Guid.NewGuid().ToString("N"));
    public static string Settings => Path.Combine(Root, "config", "CyneVex");
    public static readonly string StubBin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "bin"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        Environment.SetEnvironmentVariable("PATH", StubBin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>A folder of the test's own under the temporary root.</summary>
    public static string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"))).FullName;
}

/// <summary>The agent's host as Program builds it, started on a free port, with an HTTP client
/// for it.</summary>
internal sealed class Agent : IDisposable
{
    public readonly IHost Host;
    public readonly int Port;
    public readonly HttpClient Http;

    public Agent()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Host = Program.BuildHost(new[] { $"--port={Port}" });
        Host.Start();
        Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{Port}/") };
    }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public HttpResponseMessage Post(string path, string json) =>
        Http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;

    public string Text(string path) => Http.GetStringAsync(path).Result;

    public void Dispose()
    {
        Http.Dispose();
        Host.StopAsync().Wait();
        Host.Dispose();
    }
}
