// STAND-IN for the Pelrivia website's API, for running FenneNex and its tests on one machine; it is
// not the real site. It answers the calls the app makes, from the small data files in data/ (or in
// the folder given as --data):
//   GET  /api/update                         the latest version, from update.json
//   GET  /api/files/{name}                   a file of the data folder (update downloads, ad media)
//   GET  /api/app-ads                        the ad feed, from ads.json
//   POST /api/support/register               {name, email} -> {token}
//   GET  /api/support/tickets                the caller's tickets (Authorization: Bearer token)
//   POST /api/support/tickets                {subject, message} -> {number}
//   GET  /api/support/tickets/{n}            one ticket's thread; its answers count as read
//   POST /api/support/tickets/{n}/reply      {message}
//   POST /api/support/desk/{n}/answer        {message}: the support desk answers (the app never calls it)
// Accounts (token -> name) and tickets, with their messages and read marks, are kept in support.json
// of the data folder: read at start and written after each change. Start it with
//   dotnet run --project stubs/PelriviaSite -- --urls http://127.0.0.1:5080
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
var storePath = Path.Combine(data, "support.json");
var store = File.Exists(storePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(storePath))! : new Store();
var users = store.Users;   // token -> name
var tickets = store.Tickets;
var gate = new object();
void Save() => File.WriteAllText(storePath, JsonSerializer.Serialize(store));   // called under gate

string FileUrl(HttpRequest r, string name) => $"{r.Scheme}://{r.Host}/api/files/{Uri.EscapeDataString(name)}";
JsonNode ReadData(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(data, name)))!;

app.MapGet("/api/update", (HttpRequest r, bool installed) =>
{
    var u = ReadData("update.json");
    // This stand-in has one download: it is offered as the installer to an installed copy.
    return Results.Json(new
    {
        version = (string?)u["version"],
        notes = (string?)u["notes"],
        page = (string?)u["page"],
        url = FileUrl(r, (string)u["file"]!),
        isSetup = installed,
    });
});

app.MapGet("/api/files/{name}", (string name) =>
{
    var path = Path.Combine(data, Path.GetFileName(name));
    if (!new FileExtensionContentTypeProvider().TryGetContentType(path, out var type)) type = "application/octet-stream";
    return File.Exists(path) ? Results.File(path, type) : Results.NotFound();
});

app.MapGet("/api/app-ads", (HttpRequest r) =>
{
    // Media named by a plain file name is served from the data folder.
    var feed = ReadData("ads.json");
    string? Absolute(JsonNode? n) => n is null ? null : ((string)n!).Contains("://") ? (string)n! : FileUrl(r, (string)n!);
    foreach (var ad in feed["ads"]!.AsArray())
    {
        if (ad!["media"] != null) ad["media"] = Absolute(ad["media"]);
        foreach (var slide in ad["slides"]?.AsArray() ?? new JsonArray())
            slide!["url"] = Absolute(slide["url"]);
    }
    return Results.Text(feed.ToJsonString(), "application/json");
});

string? Caller(HttpRequest r)
{
    var auth = r.Headers.Authorization.ToString();
    var token = auth.StartsWith("Bearer ") ? auth[7..] : "";
    lock (gate) return users.ContainsKey(token) ? token : null;
}

IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

app.MapPost("/api/support/register", (Register body) =>
{
    if (string.IsNullOrWhiteSpace(body.Name) || string.IsNullOrWhiteSpace(body.Email))
        return Error(400, "Please enter your name and your e-mail address.");
    var token = Guid.NewGuid().ToString("N");
    lock (gate) { users[token] = body.Name.Trim(); Save(); }
    return Results.Json(new { token });
});

app.MapGet("/api/support/tickets", (HttpRequest r) =>
{
    if (Caller(r) is not { } token) return Error(401, "Please register again.");
    lock (gate)
        return Results.Json(tickets.Where(t => t.Token == token).Select(t => new
        {
            number = t.Number, subject = t.Subject, status = t.Status, updated = t.Updated,
            unread = t.Messages.Count(m => !m.Mine && !m.Read),
        }).ToList());
});

app.MapPost("/api/support/tickets", (HttpRequest r, NewTicket body) =>
{
    if (Caller(r) is not { } token) return Error(401, "Please register again.");
    if (string.IsNullOrWhiteSpace(body.Subject) || string.IsNullOrWhiteSpace(body.Message))
        return Error(400, "Please write a subject and your question.");
    lock (gate)
    {
        var t = new Ticket(tickets.Count + 1, token, body.Subject.Trim());
        t.Messages.Add(new Message(users[token], true, DateTime.UtcNow, body.Message.Trim()));
        tickets.Add(t);
        Save();
        return Results.Json(new { number = t.Number });
    }
});

Ticket? Find(int n, string? token) => tickets.FirstOrDefault(t => t.Number == n && (token == null || t.Token == token));

app.MapGet("/api/support/tickets/{n:int}", (HttpRequest r, int n) =>
{
    if (Caller(r) is not { } token) return Error(401, "Please register again.");
    lock (gate)
    {
        if (Find(n, token) is not { } t) return Error(404, "There is no such question.");
        var thread = new
        {
            number = t.Number, subject = t.Subject, status = t.Status,
            messages = t.Messages.Select(m => new { from = m.From, mine = m.Mine, at = m.At, body = m.Body, files = Array.Empty<string>() }).ToList(),
        };
        foreach (var m in t.Messages) m.Read = true;
        Save();
        return Results.Json(thread);
    }
});

app.MapPost("/api/support/tickets/{n:int}/reply", (HttpRequest r, int n, Reply body) =>
{
    if (Caller(r) is not { } token) return Error(401, "Please register again.");
    if (string.IsNullOrWhiteSpace(body.Message)) return Error(400, "Please write your answer.");
    lock (gate)
    {
        if (Find(n, token) is not { } t) return Error(404, "There is no such question.");
        t.Messages.Add(new Message(users[token], true, DateTime.UtcNow, body.Message.Trim()));
        t.Status = "open";
        t.Updated = DateTime.UtcNow;
        Save();
        return Results.Json(new { number = n });
    }
});

app.MapPost("/api/support/desk/{n:int}/answer", (int n, Reply body) =>
{
    lock (gate)
    {
        if (Find(n, null) is not { } t) return Error(404, "There is no such question.");
        t.Messages.Add(new Message("Pelrivia support", false, DateTime.UtcNow, body.Message ?? ""));
        t.Status = "answered";
        t.Updated = DateTime.UtcNow;
        Save();
        return Results.Json(new { number = n });
    }
});

app.Run();

record Register(string? Name, string? Email);
record NewTicket(string? Subject, string? Message);
record Reply(string? Message);

class Message(string from, bool mine, DateTime at, string body)
{
    public string From { get; } = from;
    public bool Mine { get; } = mine;
    public DateTime At { get; } = at;
    public string Body { get; } = body;
    public bool Read { get; set; }
}

class Ticket(int number, string token, string subject)
{
    public int Number { get; } = number;
    public string Token { get; } = token;
    public string Subject { get; } = subject;
    public string Status { get; set; } = "open";
    public DateTime Updated { get; set; } = DateTime.UtcNow;
    public List<Message> Messages { get; init; } = new();
}

class Store
{
    public Dictionary<string, string> Users { get; init; } = new();
    public List<Ticket> Tickets { get; init; } = new();
}
