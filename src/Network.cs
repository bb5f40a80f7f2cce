using System.Text;
using System.Text.Json.Nodes;

namespace Solneno;

/// <summary>A room of the org: its id, the name people know it by, and the code the audience
/// follows it with.</summary>
internal sealed record Room(string Id, string Name, string Code);

/// <summary>Everything that goes to the talk server. A failure comes back as the callers read it —
/// null, status 0 or an error text — never as an exception into a form.</summary>
internal sealed class Network
{
    // Cookies are handled here, not by the handler, because the session is kept in Store.Cookie.
    static readonly HttpClient http = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };

    // The token that slides are sent with, for the org and room chosen when it was asked for.
    volatile string token = "";
    // Why the last ask for a token was refused.
    volatile string refused = "";

    // A Server setting that names its own scheme is taken as it is.
    static string Root => Store.Settings.Server.Contains("://") ? Store.Settings.Server : "https://" + Store.Settings.Server;

    static string? Error(int status, JsonNode? json) => status switch
    {
        200 => null,
        0 => "Can't reach " + Store.Settings.Server,
        _ => (string?)json?["error"] ?? Store.Settings.Server + " answered " + status,
    };

    /// <summary>One call, with the session cookie when signed in and the bearer token when given:
    /// its status, 0 when nothing answered, and its JSON answer.</summary>
    static async Task<(int status, JsonNode? json)> Call(HttpMethod method, string path, JsonNode? body = null,
        string? bearer = null, Action<HttpResponseMessage>? seen = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, Root + path);
            var cookie = Store.Cookie; // read from its file, so once a call
            if (cookie != "") request.Headers.Add("Cookie", cookie);
            if (bearer is not null) request.Headers.Authorization = new("Bearer", bearer);
            if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await http.SendAsync(request);
            seen?.Invoke(response);
            var text = await response.Content.ReadAsStringAsync();
            JsonNode? json = null;
            try { json = JsonNode.Parse(text); } catch { } // an answer that is not JSON still has its status
            return ((int)response.StatusCode, json);
        }
        catch { return (0, null); }
    }

    public async Task<(JsonNode? answer, string? error)> Send(string kind, JsonObject body)
    {
        if (!await CanSend()) return (null, refused);
        var (status, json) = await Call(HttpMethod.Post, AppInfo.CxPath + "/" + kind, body, token);
        // A token the server no longer takes is dropped, so the next send asks for a new one.
        if (status == 401) ForgetToken();
        return (json, Error(status, json));
    }

    /// <summary>Whether a token to send slides with is had, asking for one for the org and room
    /// chosen now when there is none.</summary>
    public async Task<bool> CanSend()
    {
        if (token != "") return true;
        var s = Store.Settings;
        var (status, json) = await Call(HttpMethod.Post, AppInfo.CxPath + "/token",
            new JsonObject { ["org"] = s.Org, ["room"] = s.Room });
        token = status == 200 ? (string?)json?["token"] ?? "" : "";
        refused = Error(status, json) ?? "";
        return token != "";
    }

    public void ForgetToken() => token = "";

    public Task<(int status, JsonNode? json)> OrgCall(HttpMethod method, string path, JsonObject? body = null) =>
        Call(method, "/org/" + Uri.EscapeDataString(Store.Settings.Org) + path, body);

    /// <summary>The org's rooms, or null; the org's audience token that comes with them is kept.</summary>
    public async Task<List<Room>?> Rooms()
    {
        var s = Store.Settings;
        var (status, json) = await OrgCall(HttpMethod.Get, "/rooms");
        if (status != 200 || json?["rooms"] is not JsonArray rooms) return null;
        if ((string?)json["token"] is { } orgToken)
        {
            s.OrgTokens[s.Org] = orgToken;
            Store.SaveSettings();
        }
        return rooms.Select(r => new Room((string?)r?["id"] ?? "", (string?)r?["name"] ?? "", (string?)r?["code"] ?? "")).ToList();
    }

    /// <summary>Null when signed in, else the reason.</summary>
    public async Task<string?> SignIn(string email, string password)
    {
        var cookie = "";
        var (status, json) = await Call(HttpMethod.Post, AppInfo.AuthPath + "/login",
            new JsonObject { ["email"] = email, ["password"] = password },
            seen: r => cookie = r.Headers.TryGetValues("Set-Cookie", out var c) ? c.First().Split(';')[0].Trim() : "");
        if (status != 200 || cookie == "") return Error(status, json) ?? "no session came back from " + Store.Settings.Server;
        Store.Cookie = cookie;
        ForgetToken();
        return null;
    }

    /// <summary>What the org offers the audience, as the talk itself is told it.</summary>
    public async Task RefreshOffer()
    {
        if (!await CanSend()) return;
        var (status, json) = await Call(HttpMethod.Get, AppInfo.CxPath + "/offer", bearer: token);
        if (status == 200 && json is not null)
            KeepOffer((bool?)json["pictures"] == true, (bool?)json["download"] == true, (bool?)json["nearby"] == true);
    }

    public static void KeepOffer(bool pictures, bool download, bool nearby)
    {
        var s = Store.Settings;
        s.OrgPictures[s.Org] = pictures;
        s.OrgDownload[s.Org] = download;
        s.OrgNearby[s.Org] = nearby;
        Store.SaveSettings();
    }

    public async Task<(string version, string url)?> Newest()
    {
        var (status, json) = await Call(HttpMethod.Get, AppInfo.CxPath + "/newest?app=windows");
        return status == 200 && (string?)json?["version"] is { } version && (string?)json?["url"] is { } url ? (version, url) : null;
    }

    public Task<(int status, JsonNode? json)> Report(JsonObject body) => Call(HttpMethod.Post, AppInfo.CxPath + "/report", body);
}
