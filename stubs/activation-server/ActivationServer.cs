// Stands in for the vendor's licence server: the `POST {CALVATO_API_BASE}/activate` endpoint that
// CalvaTo's OnlineActivation calls with {"name","email","machine","releaseVersion"}. No licence key
// can be made here, so every activation is refused with a JSON {"error": "..."} body, which is the
// shape OnlineActivation reads whatever the status. Listens on 127.0.0.1 only.
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ActivationServer;

public sealed class Server : IDisposable
{
    readonly HttpListener listener = new();

    /// <summary>The value for CALVATO_API_BASE, e.g. http://127.0.0.1:8765.</summary>
    public string BaseUrl { get; }

    public Server(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        new Thread(Loop) { IsBackground = true, Name = "activation-server" }.Start();
    }

    void Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }   // Dispose stops the listener.
            try { Handle(context); }
            catch (Exception e) { Console.Error.WriteLine($"activation-server: {e.Message}"); }
        }
    }

    static void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var (status, error) = Refusal(request.HttpMethod, request.Url.AbsolutePath,
            new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8).ReadToEnd());
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.AbsolutePath} -> {status} {error}");
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error }));
        var response = context.Response;
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }

    /// <summary>Reads the activation request and says why it is refused; there is no other answer.</summary>
    static (int status, string error) Refusal(string method, string path, string body)
    {
        if (method != "POST" || path.TrimEnd('/') != "/activate") return (404, $"No such endpoint: {method} {path}.");
        string? name, machine;
        try
        {
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            name = root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()!.Trim() : null;
            machine = root.TryGetProperty("machine", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()!.Trim() : null;
        }
        catch (Exception) { return (400, "The activation request is not JSON."); }
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(machine)) return (400, "The activation request needs a name and a machine code.");
        return (403, $"Activation refused for machine {machine}: this server issues no licence keys.");
    }

    public void Dispose() => listener.Close();

    static int Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
        using var server = new Server(port);
        Console.WriteLine($"Activation stand-in on {server.BaseUrl}: POST /activate always refuses.");
        Console.WriteLine($"Start CalvaTo with CALVATO_API_BASE={server.BaseUrl}. Ctrl+C stops.");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
