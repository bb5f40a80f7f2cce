// A stand-in for the talk server (which can't be had here): it does the server's work in memory.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solneno.TalkServer;

internal static class Program
{
    private static void Main(string[] args)
    {
        Server.Start(int.Parse(args[0]), args[1]);
        Console.WriteLine($"listening on http://127.0.0.1:{args[0]}/ with {args[1]}");
        Console.Out.Flush();
        Thread.Sleep(Timeout.Infinite);
    }
}

internal sealed record Deck(string Org, string App, string Title, JsonArray Slides);

/// <summary>What a bearer token stands for; a null room means the whole org.</summary>
internal sealed record Grant(string Email, string Org, string? Room);

internal sealed record Reply(int Status, JsonObject Body, string Note, string? Cookie = null);

/// <summary>One request as the handlers see it: who sent it (by cookie and by token) and its body.</summary>
internal sealed record Call(string? Email, Grant? Grant, JsonObject Body);

internal sealed class Server
{
    private readonly HttpListener listener = new();
    private readonly object gate = new();
    private readonly JsonObject data;
    private readonly Dictionary<string, string> sessions = new();
    private readonly Dictionary<string, Grant> tokens = new();
    private readonly Dictionary<string, (string Column, byte[] Bytes)> pictures = new();
    private readonly Dictionary<(string Org, string App, string Title), Deck> decks = new();
    private readonly List<JsonObject> reports = new();
    private readonly Dictionary<(string Org, string? Room), JsonObject> places = new();
    private readonly Dictionary<(string Org, string? Room), JsonObject> current = new();
    private readonly List<(string Org, string App, string Title)> ended = new();
    private readonly List<JsonObject> welcomes = new();
    private int nextRef = 1001;

    private Server(JsonObject data) => this.data = data;

    public static Server Start(int port, string dataFile)
    {
        var server = new Server(JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject());
        server.listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.listener.Start();
        server.Next();
        return server;
    }

    public void Stop() => listener.Close();

    // The views copy under the lock so a test never sees a collection mid-change.
    internal IReadOnlyDictionary<string, string> Pictures => Locked(() => pictures.ToDictionary(p => p.Key, p => p.Value.Column));
    internal IReadOnlyList<Deck> Decks => Locked(() => decks.Values.Select(d => d with { Slides = d.Slides.DeepClone().AsArray() }).ToList());
    internal IReadOnlyList<JsonObject> Reports => Locked(() => reports.Select(r => r.DeepClone().AsObject()).ToList());
    internal IReadOnlyDictionary<(string Org, string? Room), JsonObject> Places => Locked(() => places.ToDictionary(p => p.Key, p => p.Value.DeepClone().AsObject()));
    internal IReadOnlyList<(string Org, string App, string Title)> Ended => Locked(() => ended.ToList());
    internal IReadOnlyDictionary<(string Org, string? Room), JsonObject> Current => Locked(() => current.ToDictionary(p => p.Key, p => p.Value.DeepClone().AsObject()));
    internal IReadOnlyList<JsonObject> Welcomes => Locked(() => welcomes.Select(w => w.DeepClone().AsObject()).ToList());
    internal JsonObject? Org(string org) => Locked(() => data["orgs"]![org]?.DeepClone().AsObject());

    private T Locked<T>(Func<T> read)
    {
        lock (gate) return read();
    }

    private void Next()
    {
        try { listener.BeginGetContext(OnContext, null); }
        catch (ObjectDisposedException) { }
        catch (HttpListenerException) { }
    }

    // Runs on the thread pool; asking for the next context first lets calls overlap.
    private void OnContext(IAsyncResult result)
    {
        HttpListenerContext context;
        try { context = listener.EndGetContext(result); }
        catch (Exception) when (!listener.IsListening) { return; }
        Next();
        Answer(context);
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        Reply reply;
        try
        {
            reply = Route(request, path);
        }
        catch (Exception e)
        {
            reply = Fail(500, e.Message);
        }
        if (reply.Status >= 400 && path.EndsWith("/slides-languages"))
            reply.Body["ok"] = false;

        var response = context.Response;
        response.StatusCode = reply.Status;
        response.ContentType = "application/json; charset=utf-8";
        if (reply.Cookie != null)
            response.AppendHeader("Set-Cookie", $"session={reply.Cookie}; Path=/; HttpOnly");
        var bytes = Encoding.UTF8.GetBytes(reply.Body.ToJsonString());
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();

        Console.WriteLine($"{request.HttpMethod} {path} {reply.Status} {reply.Note}");
        Console.Out.Flush();
    }

    private Reply Route(HttpListenerRequest request, string path)
    {
        var method = request.HttpMethod;
        JsonObject body = new();
        if (method is "POST" or "PUT")
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            try
            {
                if (JsonNode.Parse(reader.ReadToEnd()) is not JsonObject parsed)
                    return Fail(400, "The body is not a JSON object.");
                body = parsed;
            }
            catch (JsonException)
            {
                return Fail(400, "The body is not JSON.");
            }
        }

        lock (gate)
        {
            var email = request.Cookies["session"] is { } cookie && sessions.TryGetValue(cookie.Value, out var e) ? e : null;
            var auth = request.Headers["Authorization"];
            var grant = auth != null && auth.StartsWith("Bearer ") && tokens.TryGetValue(auth.Substring(7).Trim(), out var g) ? g : null;
            var call = new Call(email, grant, body);

            return (method, path.Trim('/').Split('/')) switch
            {
                ("POST", ["svc", "auth", "login"]) => Login(call),
                ("POST", ["svc", "cx", "token"]) => Token(call),
                ("POST", ["svc", "cx", "report"]) => Report(call),
                ("GET", ["svc", "cx", "newest"]) => new Reply(200, data["newest"]!.DeepClone().AsObject(), "newest"),
                ("GET", ["svc", "cx", "offer"]) => grant == null ? Expired() : new Reply(200, OrgOf(grant.Org)["offer"]!.DeepClone().AsObject(), $"offer of {grant.Org}"),
                ("POST", ["svc", "cx", var kind]) when kind is "slide" or "deck" or "figure" or "welcome" or "here" or "end" => grant == null ? Expired() : Send(kind, grant, body),
                ("GET", ["org", var org, "rooms"]) => Rooms(call, org),
                ("GET" or "PUT", ["org", var org, "slides-languages"]) => Languages(call, org, method == "PUT"),
                _ => Fail(404, $"No such call: {method} {path}"),
            };
        }
    }

    private static Reply Fail(int status, string error) => new(status, new JsonObject { ["error"] = error }, error);

    private static Reply Expired() => Fail(401, "The sign-in for sending has expired.");

    private static Reply Ok(string note) => new(200, new JsonObject { ["ok"] = true }, note);

    private static IEnumerable<KeyValuePair<string, JsonNode?>> Pick(JsonNode from, params string[] keys) =>
        keys.Select(k => new KeyValuePair<string, JsonNode?>(k, from[k]?.DeepClone()));

    private JsonObject OrgOf(string org) => data["orgs"]![org]!.AsObject();

    private JsonObject? Account(string email) =>
        data["accounts"]!.AsArray().OfType<JsonObject>().FirstOrDefault(a => (string?)a["email"] == email);

    private static bool Lists(JsonObject account, string key, string org) =>
        account[key]!.AsArray().Any(o => (string?)o == org);

    private Reply Login(Call call)
    {
        var email = (string?)call.Body["email"] ?? "";
        var account = Account(email);
        if (account == null || (string?)account["password"] != (string?)call.Body["password"])
            return Fail(401, "Wrong email or password.");
        var session = Guid.NewGuid().ToString("N");
        sessions[session] = email;
        return Ok($"signed in {email}") with { Cookie = session };
    }

    private Reply Token(Call call)
    {
        if (call.Email == null)
            return Fail(403, "Not signed in.");
        var org = (string?)call.Body["org"] ?? "";
        var room = (string?)call.Body["room"];
        if (data["orgs"]![org] == null || !Lists(Account(call.Email)!, "sends", org))
            return Fail(403, $"{call.Email} may not send slides for {org}.");
        if (room != null && Room(org, room) == null)
            return Fail(403, $"No room {room} in {org}.");
        var token = Guid.NewGuid().ToString("N");
        tokens[token] = new Grant(call.Email, org, room);
        return new Reply(200, new JsonObject { ["token"] = token }, $"token for {call.Email} in {org}/{room ?? "(no room)"}");
    }

    private JsonObject? Room(string org, string? id) =>
        OrgOf(org)["rooms"]!.AsArray().OfType<JsonObject>().FirstOrDefault(r => (string?)r["id"] == id);

    private Reply Report(Call call)
    {
        var report = call.Body.DeepClone().AsObject();
        if (call.Email != null)
            report["from"] = call.Email;
        reports.Add(report);
        var reference = $"R-{nextRef++}";
        return new Reply(200, new JsonObject { ["ref"] = reference }, $"report {reference} from {call.Email ?? "(anonymous)"}");
    }

    private Reply Rooms(Call call, string org)
    {
        if (call.Email == null)
            return Fail(403, "Not signed in.");
        var account = Account(call.Email)!;
        if (data["orgs"]![org] == null || !(Lists(account, "sends", org) || Lists(account, "admin", org)))
            return Fail(403, $"{call.Email} is not a member of {org}.");
        var rooms = new JsonArray(OrgOf(org)["rooms"]!.AsArray().Select(r => (JsonNode)new JsonObject(Pick(r!, "id", "name", "code"))).ToArray());
        return new Reply(200, new JsonObject { ["rooms"] = rooms, ["token"] = OrgOf(org)["token"]!.DeepClone() }, $"rooms of {org}");
    }

    private Reply Languages(Call call, string org, bool put)
    {
        if (call.Email == null || data["orgs"]![org] == null || !Lists(Account(call.Email)!, "admin", org))
            return Fail(403, $"Only an admin of {org} can change this.");
        var o = OrgOf(org);
        var offer = o["offer"]!.AsObject();
        var note = $"languages of {org}";
        if (put)
        {
            // Checked before any change so a bad request leaves the org as it was.
            if (call.Body["langs"] is JsonArray langs)
            {
                var codes = o["choices"]!.AsArray().Select(c => (string?)c!["code"]).ToHashSet();
                var unknown = langs.Select(l => (string?)l).Where(l => !codes.Contains(l)).ToList();
                if (unknown.Count > 0)
                    return Fail(400, $"Not a language to choose in {org}: {string.Join(", ", unknown)}.");
                if (langs.Count > (int)o["max"]!)
                    return Fail(400, $"At most {(int)o["max"]!} languages can be chosen in {org}.");
                o["langs"] = langs.DeepClone();
            }
            foreach (var key in new[] { "pictures", "download", "nearby" })
                if (call.Body[key] is { } value)
                    offer[key] = (bool)value;
            note = $"changed {org}: {offer.ToJsonString()} langs {o["langs"]!.ToJsonString()}";
        }
        var answer = new JsonObject(Pick(offer, "pictures", "download", "nearby").Concat(Pick(o, "langs", "choices", "max"))) { ["ok"] = true };
        return new Reply(200, answer, note);
    }

    // The picture ids a slide names: its page picture and its other images.
    private static IEnumerable<string> Names(JsonNode? slide)
    {
        if ((string?)slide?["page"] is { } page)
            yield return page;
        if (slide?["images"] is JsonArray images)
            foreach (var image in images)
                if ((string?)image is { } id)
                    yield return id;
    }

    private JsonArray Wanted(IEnumerable<string> ids) =>
        new(ids.Distinct().Where(id => !pictures.ContainsKey(id)).Select(id => (JsonNode)id).ToArray());

    private Reply Send(string kind, Grant grant, JsonObject body)
    {
        var org = OrgOf(grant.Org);
        var app = (string?)body["app"] ?? "";
        var title = (string?)body["title"] ?? "";
        var where = $"{grant.Org}/{grant.Room ?? "(no room)"}";
        switch (kind)
        {
            case "slide":
            {
                decks.TryGetValue((grant.Org, app, title), out var deck);
                var index = (int?)body["index"] ?? 0;
                var slide = deck != null && index >= 0 && index < deck.Slides.Count ? deck.Slides[index] : null;
                current[(grant.Org, grant.Room)] = body.DeepClone().AsObject();
                var mode = (string?)(grant.Room != null ? Room(grant.Org, grant.Room)!["mode"] : org["mode"]);
                var wanted = Wanted(Names(slide));
                return new Reply(200, new JsonObject { ["known"] = deck != null, ["mode"] = mode, ["wantImages"] = wanted },
                    $"{where} shows slide {index} of {app}/{title} ({(deck != null ? "known" : "unknown")} deck, wants {wanted.Count})");
            }
            case "deck":
            {
                var slides = body["slides"]?.DeepClone() as JsonArray ?? new JsonArray();
                decks[(grant.Org, app, title)] = new Deck(grant.Org, app, title, slides);
                var wanted = Wanted(slides.SelectMany(Names));
                return new Reply(200, new JsonObject { ["wantImages"] = wanted },
                    $"held deck {app}/{title} of {grant.Org}, {slides.Count} slides, wants {wanted.ToJsonString()}");
            }
            case "figure":
            {
                var id = (string)body["id"]!;
                var column = (string?)body["column"] ?? "";
                pictures[id] = (column, Convert.FromBase64String((string?)body["data"] ?? ""));
                return Ok($"kept picture {id} ({column})");
            }
            case "welcome":
            {
                welcomes.Add(body.DeepClone().AsObject());
                var languages = new JsonArray(org["language"]!.DeepClone());
                foreach (var lang in org["langs"]!.AsArray())
                    languages.Add(lang!.DeepClone());
                var connected = grant.Room != null
                    ? (int)Room(grant.Org, grant.Room)!["phones"]!
                    : org["rooms"]!.AsArray().Sum(r => (int)r!["phones"]!);
                return new Reply(200, new JsonObject { ["connected"] = connected, ["languages"] = languages },
                    $"welcome in {where}, {connected} phones");
            }
            case "here":
                places[(grant.Org, grant.Room)] = body.DeepClone().AsObject();
                return Ok($"place of {where}: {body["where"]?.ToJsonString() ?? "(none)"}");
            default: // "end"
                current.Remove((grant.Org, grant.Room));
                ended.Add((grant.Org, app, title));
                return Ok($"show ended in {where}: {app}/{title}");
        }
    }
}
