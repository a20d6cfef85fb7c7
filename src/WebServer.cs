using System.Drawing.Imaging;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CyneVex.Agent;

/// <summary>
/// The agent's one web server (HttpListener on every address, port setting "port", default 5005):
/// the dashboard page and the API that the page and the paired phone app call.
/// </summary>
public sealed class WebServer : IHostedService, IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpListener _listener = new();
    private readonly ILogger<WebServer> _log;
    private readonly SecurityService _sec;
    private readonly HardwareMonitor _hw;
    private readonly AppCatalog _apps;
    private readonly ScreenRecorder _recorder;
    private readonly int _port;

    public WebServer(ILogger<WebServer> log, IConfiguration config, SecurityService sec, HardwareMonitor hw,
        AppCatalog apps, ScreenRecorder recorder)
    {
        _log = log;
        _sec = sec;
        _hw = hw;
        _apps = apps;
        _recorder = recorder;
        _port = Port(config);
    }

    /// <summary>The port setting: --port on the command line or PORT in the environment.</summary>
    public static int Port(IConfiguration config) => config.GetValue("port", 5005);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _listener.Prefixes.Add($"http://+:{_port}/");
        _listener.Start();
        _log.LogInformation("Serving on port {Port}", _port);
        _ = Task.Run(AcceptLoop);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (_listener.IsListening) _listener.Stop();
        return Task.CompletedTask;
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { break; }   // the listener was stopped
            _ = Task.Run(() => Handle(ctx));
        }
    }

    /// <summary>
    /// The pairing rule: loopback callers (the dashboard opened on this PC) and everything outside
    /// /api/ are let in, as is /api/pair itself; other API calls need a valid bearer token while
    /// pairing is required.
    /// </summary>
    internal static bool Allowed(IPAddress remote, string path, string? authorization, SecurityService sec)
    {
        if (IPAddress.IsLoopback(remote) || !path.StartsWith("/api/") || path == "/api/pair" || !sec.RequirePairing)
            return true;
        const string bearer = "Bearer ";
        return authorization is not null && authorization.StartsWith(bearer, StringComparison.OrdinalIgnoreCase)
               && sec.Validate(authorization.Substring(bearer.Length).Trim());
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            var path = req.Url!.AbsolutePath;
            if (!Allowed(req.RemoteEndPoint!.Address, path, req.Headers["Authorization"], _sec))
                res.StatusCode = 401;
            else
                Route(req, res, path);
        }
        catch (JsonException) { res.StatusCode = 400; }
        catch (Exception ex)
        {
            _log.LogError(ex, "{Method} {Url} failed", req.HttpMethod, req.Url);
            res.StatusCode = 500;
        }
        try { res.Close(); } catch { /* the client went away */ }
    }

    private void Route(HttpListenerRequest req, HttpListenerResponse res, string path)
    {
        switch ($"{req.HttpMethod} {path}")
        {
            case "GET /": Text(res, WebDashboard.Html, "text/html"); break;
            case "GET /favicon.svg": Text(res, WebDashboard.FaviconSvg, "image/svg+xml"); break;
            case "GET /api/metrics": Send(res, _hw.Latest); break;
            case "GET /api/sensors": Send(res, _hw.GetSensors()); break;
            case "GET /api/diagnostics": Text(res, _hw.DiagnosticsText(), "text/plain"); break;

            case "POST /api/pair":
                var token = _sec.ConfirmPin(Body<PairBody>(req).Pin ?? "");
                if (token is null) res.StatusCode = 401;
                else Send(res, new { token });
                break;
            case "POST /api/unpair": _sec.UnpairAll(); res.StatusCode = 204; break;
            case "POST /api/pairing": _sec.SetRequirePairing(Body<PairingBody>(req).Required); res.StatusCode = 204; break;

            case "GET /api/apps": Send(res, _apps.GetAll()); break;
            case "GET /api/apps/installed": Send(res, _apps.GetInstalledApps()); break;
            case "GET /api/apps/icon": Icon(res, req.QueryString["id"]); break;
            case "GET /api/browse": Send(res, _apps.Browse(req.QueryString["path"] ?? "")); break;
            case "POST /api/launch": Send(res, _apps.LaunchTarget(Body<LaunchBody>(req).Target ?? "")); break;

            case "GET /api/record/displays": Send(res, ScreenRecorder.ListDisplays()); break;
            case "GET /api/record/status": Send(res, _recorder.GetStatus()); break;
            case "POST /api/record/start":
                var start = Body<RecordBody>(req);
                Send(res, _recorder.Start(start.Displays, start.Quality));
                break;
            case "POST /api/record/stop":
                if (_recorder.Stop() is { } clip) Send(res, clip);
                else res.StatusCode = 404;
                break;

            default: res.StatusCode = 404; break;
        }
    }

    /// <summary>The item's IconPath as a PNG; 404 when there is no item, no path or no file.</summary>
    private void Icon(HttpListenerResponse res, string? id)
    {
        var file = id is null ? null : _apps.Find(id)?.IconPath;
        using var icon = file is not null && File.Exists(file) ? System.Drawing.Icon.ExtractAssociatedIcon(file) : null;
        if (icon is null) { res.StatusCode = 404; return; }
        using var bmp = icon.ToBitmap();
        using var png = new MemoryStream();
        bmp.Save(png, ImageFormat.Png);
        Bytes(res, png.ToArray(), "image/png");
    }

    private static T Body<T>(HttpListenerRequest req) where T : new() =>
        req.HasEntityBody ? JsonSerializer.Deserialize<T>(req.InputStream, Json) ?? new T() : new T();

    private static void Send(HttpListenerResponse res, object value) =>
        Bytes(res, JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), Json), "application/json");

    private static void Text(HttpListenerResponse res, string text, string type) =>
        Bytes(res, Encoding.UTF8.GetBytes(text), type + "; charset=utf-8");

    private static void Bytes(HttpListenerResponse res, byte[] body, string type)
    {
        res.ContentType = type;
        res.ContentLength64 = body.Length;
        res.OutputStream.Write(body, 0, body.Length);
    }

    private sealed class PairBody { public string? Pin { get; set; } }
    private sealed class PairingBody { public bool Required { get; set; } }
    private sealed class LaunchBody { public string? Target { get; set; } }
    private sealed class RecordBody { public int[]? Displays { get; set; } public string? Quality { get; set; } }
}
