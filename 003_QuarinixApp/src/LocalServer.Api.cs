using System.Collections.Specialized;
using System.Text.Json;

namespace Quarinix.App;

/// <summary>One endpoint per job the page offers.</summary>
sealed partial class LocalServer
{
    async Task<(int Status, object? Payload)> ApiAsync(string method, string path, NameValueCollection query, JsonElement args)
    {
        await Task.Yield();
        switch (path)
        {
            case "/api/show": _show(); return (200, new { ok = true });
            case "/api/quit" when method == "POST": _quit(); return (200, new { ok = true });
            case "/api/browse" when method == "POST": _browse(); return (200, new { ok = true });
        }
        return (404, new { error = "No such endpoint: " + method + " " + path });
    }
}
