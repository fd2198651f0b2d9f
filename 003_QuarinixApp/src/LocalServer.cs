using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quarinix.Core.Tools;

namespace Quarinix.App;

/// <summary>
/// The page's backend: serves public/ and assets/ and answers the page's JSON calls on
/// http://localhost:{port}/. Requests are handled off the UI thread.
/// </summary>
sealed partial class LocalServer
{
    static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };
    static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".js"] = "text/javascript; charset=utf-8", [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".svg"] = "image/svg+xml",
        [".ico"] = "image/x-icon", [".woff2"] = "font/woff2",
    };

    readonly string _publicDir, _assetsDir;
    readonly Action _quit, _show, _browse;
    readonly HttpListener _listener = new();

    public LocalServer(string publicDir, string assetsDir, Action quit, Action show, Action browse)
    {
        _publicDir = Path.GetFullPath(publicDir);
        _assetsDir = Path.GetFullPath(assetsDir);
        _quit = quit; _show = show; _browse = browse;
        _autoTune = new AutoTune(_engine);
        _advance = new AdvanceBoost(_engine);
    }

    public void Start(int port)
    {
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        Task.Run(ListenAsync);
        _ = Task.Run(StartAutoIfAskedAsync);
    }

    public void Stop()
    {
        _watchdog?.Stop();
        _session.Stop();
        try { _listener.Stop(); _listener.Close(); } catch { }
    }

    async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    async Task HandleAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        try
        {
            if (path.StartsWith("/api/", StringComparison.Ordinal))
            {
                var body = ctx.Request.HasEntityBody
                    ? await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync() : "";
                JsonElement args;
                try { args = body.Trim().Length == 0 ? default : JsonDocument.Parse(body).RootElement; }
                catch (JsonException) { await JsonAsync(ctx, 400, new { error = "The request body is not valid JSON." }); return; }
                var (status, payload) = await ApiAsync(ctx.Request.HttpMethod, path, ctx.Request.QueryString, args);
                await JsonAsync(ctx, status, payload);
            }
            else await FileAsync(ctx, path);
        }
        catch (ArgumentException e) { await JsonAsync(ctx, 400, new { error = e.Message }); }
        catch (Exception e) { await JsonAsync(ctx, 500, new { error = e.Message }); }
        finally { try { ctx.Response.Close(); } catch { } }
    }

    async Task FileAsync(HttpListenerContext ctx, string path)
    {
        var (root, rel) = path.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase)
            ? (_assetsDir, path["/assets/".Length..])
            : (_publicDir, path == "/" ? "index.html" : path.TrimStart('/'));
        var full = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(rel)));
        // Nothing outside the two folders is served, whatever the path says.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
        {
            await JsonAsync(ctx, 404, new { error = "Not found." });
            return;
        }
        var bytes = File.ReadAllBytes(full);
        ctx.Response.ContentType = Types.TryGetValue(Path.GetExtension(full), out var t) ? t : "application/octet-stream";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    static async Task JsonAsync(HttpListenerContext ctx, int status, object? payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, J);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }
}
