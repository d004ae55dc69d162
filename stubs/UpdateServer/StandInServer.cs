// Stand-in for the update server that UpdateService calls: answers check-update from its own
// latest version, prints heartbeats, and serves the installer file.
using System.Net;
using System.Text;
using System.Text.Json;

namespace UpdateServer;

public sealed class StandInServer : IDisposable
{
    private const string BasePath = "/api/front/client/";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HttpListener _listener = new();
    private readonly Version _latestVersion;
    private readonly string _installerPath;
    private readonly bool _isForceUpdate;
    private readonly string _releaseNotes;

    public StandInServer(int port, Version latestVersion, string installerPath, bool isForceUpdate, string releaseNotes)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _latestVersion = latestVersion;
        _installerPath = installerPath;
        _isForceUpdate = isForceUpdate;
        _releaseNotes = releaseNotes;
    }

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) when (!_listener.IsListening) { return; }
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath;
            if (request.HttpMethod == "GET" && path == BasePath + "check-update")
                CheckUpdate(request, response);
            else if (request.HttpMethod == "POST" && path == BasePath + "heartbeat")
                Heartbeat(request, response);
            else if (request.HttpMethod == "GET" && path == BasePath + "download")
                Download(response);
            else
                response.StatusCode = 404;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            response.StatusCode = 500;
        }
        finally
        {
            response.Close();
        }
    }

    private void CheckUpdate(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (!Version.TryParse(request.QueryString["current_version"], out var current))
        {
            response.StatusCode = 400;
            return;
        }
        var info = new
        {
            HasUpdate = _latestVersion > current,
            LatestVersion = _latestVersion.ToString(),
            UpdateUrl = new Uri(request.Url!, "download").ToString(),
            UpdateSize = new FileInfo(_installerPath).Length,
            ReleaseNotes = _releaseNotes,
            IsForceUpdate = _isForceUpdate
        };
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(info, JsonOptions));
        response.ContentType = "application/json; charset=utf-8";
        response.OutputStream.Write(body);
    }

    private static void Heartbeat(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var heartbeat = JsonDocument.Parse(request.InputStream);
        var root = heartbeat.RootElement;
        Console.WriteLine($"heartbeat: client {root.GetProperty("client_id")} version {root.GetProperty("version")} " +
            $"scans {root.GetProperty("total_scans")} cleaned {root.GetProperty("total_cleaned_size")} bytes in {root.GetProperty("total_cleaned_count")} items");
        response.StatusCode = 200;
    }

    private void Download(HttpListenerResponse response)
    {
        using var installer = File.OpenRead(_installerPath);
        response.ContentType = "application/octet-stream";
        response.ContentLength64 = installer.Length;
        installer.CopyTo(response.OutputStream);
    }

    public void Dispose() => _listener.Close();
}
