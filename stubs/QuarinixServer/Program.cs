// STAND-IN for the vendor's licence and update server (the website at QuarinixConfig.ServerUrl),
// which cannot be had here. Not part of Quarinix.
//
//   mono QuarinixServer.exe <port> <folder of QuarinixSetup-<version>.exe installers>
//
// Every licence and account call is refused ({ "ok": false, "error": … }): it makes no key and
// signs no token. GET /api/version answers the newest installer in the folder, with its size and
// the SHA-256 of the file, and /download/<name> serves it.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var port = args.Length > 0 ? int.Parse(args[0]) : 8787;
var folder = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Stand-in licence and update server on http://127.0.0.1:{port}/ serving {folder}");

while (true)
{
    var ctx = listener.GetContext();
    var path = ctx.Request.Url!.AbsolutePath;
    Console.WriteLine($"{ctx.Request.HttpMethod} {path}");
    try
    {
        if (path == "/api/version") Json(ctx, 200, Version());
        else if (path.StartsWith("/download/") && Installers().FirstOrDefault(i => i.Name == path["/download/".Length..]) is { } file)
        {
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength64 = file.Length;
            using var s = file.OpenRead();
            s.CopyTo(ctx.Response.OutputStream);
        }
        else if (path is "/api/activate" or "/api/verify" or "/api/account/register" || path.StartsWith("/api/app/"))
            Json(ctx, 200, new { ok = false, error = "This stand-in server activates no licence and signs in no account." });
        else Json(ctx, 404, new { ok = false, error = "Not found" });
    }
    catch (Exception e) { Console.WriteLine(e.Message); }
    finally { ctx.Response.Close(); }
}

// QuarinixSetup-1.2.3.exe → 1.2.3; the newest by version wins.
IEnumerable<FileInfo> Installers() => new DirectoryInfo(folder).EnumerateFiles("QuarinixSetup-*.exe")
    .OrderByDescending(f => System.Version.TryParse(Regex.Match(f.Name, @"QuarinixSetup-([\d.]+)\.exe").Groups[1].Value, out var v) ? v : new System.Version());

object Version()
{
    var newest = Installers().FirstOrDefault();
    if (newest is null) return new { ok = false, error = "No installer has been published." };
    using var s = newest.OpenRead();
    var sha = BitConverter.ToString(SHA256.Create().ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    return new
    {
        ok = true,
        version = Regex.Match(newest.Name, @"QuarinixSetup-([\d.]+)\.exe").Groups[1].Value,
        installer = new { url = "/download/" + newest.Name, name = newest.Name, bytes = newest.Length, sha256 = sha },
    };
}

static void Json(HttpListenerContext ctx, int status, object body)
{
    var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json";
    ctx.Response.ContentLength64 = bytes.Length;
    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
}
