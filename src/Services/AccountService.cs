/*
 * Keeps the user's support account in one static Account object, loaded from a JSON file when the
 * class is first used and rewritten after each change. Every request goes through CallAsync, which
 * adds the bearer token once registered and turns both HTTP errors and network failures into a
 * failed ApiResult with a readable message. Registering stores the returned token. Creating a
 * ticket or replying refreshes the ticket list, and reading a ticket clears its unread count
 * locally. Changed fires after registration, after a refresh that altered the list, and after an
 * unread count is cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenneNex.Services;

/// <summary>
/// Registration with the website and the user's support tickets. The account (name, e-mail and
/// the token the server gave) and the last ticket list are kept in %AppData%\FenneNex\account.json.
/// </summary>
public static class AccountService
{
    /// <summary>
    /// This is the only state that is persisted. It is replaced whole on registration, and its
    /// Tickets list is replaced on each successful refresh.
    /// </summary>
    private sealed class Account
    {
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string Token { get; set; } = "";
        public List<TicketSummary> Tickets { get; set; } = new();
    }

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenneNex", "account.json");

    /// <summary>How the website's JSON is read: camelCase names.</summary>
    public static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Loaded in the static initializer, so a bad file only logs and leaves an empty, unregistered
    /// account.
    /// </summary>
    private static Account _account = Load();

    /// <summary>Raised, on any thread, when the registration, the tickets or the unread count change.</summary>
    public static event Action? Changed;

    /// <summary>
    /// An empty token means not registered; there is no separate flag.
    /// </summary>
    public static bool IsRegistered => _account.Token.Length > 0;
    public static string Name => _account.Name;
    public static string Email => _account.Email;
    public static IReadOnlyList<TicketSummary> Tickets => _account.Tickets;
    /// <summary>Answers from support not read yet, over all tickets.</summary>
    public static int Unread => _account.Tickets.Sum(t => t.Unread);

    public static async Task<ApiResult> RegisterAsync(string name, string email)
    {
        name = (name ?? "").Trim();
        email = (email ?? "").Trim();
        // Both fields are trimmed first, so input made only of spaces is refused before any
        // request.
        if (name.Length == 0 || email.Length == 0) return ApiResult.Fail("Please enter your name and your e-mail address.");
        var r = await CallAsync(HttpMethod.Post, "support/register", new { name, email });
        if (!r.Ok) return r;
        // The success body must be an object with a token property, or GetProperty throws.
        // Replacing the whole Account also drops any tickets kept from a previous registration.
        _account = new Account { Name = name, Email = email, Token = r.Body.GetProperty("token").GetString() ?? "" };
        Save();
        Changed?.Invoke();
        return r;
    }

    /// <summary>Fetches the ticket list.</summary>
    public static async Task<ApiResult> RefreshAsync()
    {
        var r = await CallAsync(HttpMethod.Get, "support/tickets");
        if (!r.Ok) return r;
        var tickets = r.Body.Deserialize<List<TicketSummary>>(Json) ?? new();
        // Comparing the serialized forms detects a change in any field without a custom equality.
        // For example, a ticket going from Unread 0 to 1 changes the text, so the list is saved
        // and Changed fires. An unchanged list skips both.
        bool changed = JsonSerializer.Serialize(tickets) != JsonSerializer.Serialize(_account.Tickets);
        _account.Tickets = tickets;
        if (changed) { Save(); Changed?.Invoke(); }
        return r;
    }

    /// <summary>Opens a new ticket. Body: its number.</summary>
    public static async Task<ApiResult> NewTicketAsync(string subject, string message)
    {
        subject = (subject ?? "").Trim();
        message = (message ?? "").Trim();
        if (subject.Length == 0 || message.Length == 0) return ApiResult.Fail("Please write a subject and your question.");
        var r = await CallAsync(HttpMethod.Post, "support/tickets", new { subject, message });
        // The refresh result is ignored, so the ticket's own result is returned even when the
        // refresh fails.
        if (r.Ok) await RefreshAsync();
        return r;
    }

    /// <summary>One ticket's thread (a <see cref="TicketThread"/> in Body); its answers count as read.</summary>
    public static async Task<ApiResult> ReadTicketAsync(int number)
    {
        var r = await CallAsync(HttpMethod.Get, $"support/tickets/{number}");
        // The count is cleared only after a successful read of a ticket that is in the cached list
        // and has unread answers. Otherwise nothing is saved or raised.
        var t = _account.Tickets.FirstOrDefault(x => x.Number == number);
        if (r.Ok && t is { Unread: > 0 })
        {
            t.Unread = 0;
            Save();
            Changed?.Invoke();
        }
        return r;
    }

    public static async Task<ApiResult> ReplyAsync(int number, string message)
    {
        message = (message ?? "").Trim();
        if (message.Length == 0) return ApiResult.Fail("Please write your answer.");
        var r = await CallAsync(HttpMethod.Post, $"support/tickets/{number}/reply", new { message });
        if (r.Ok) await RefreshAsync();
        return r;
    }

    /// <summary>The one place that talks to the website; failures come back as a plain sentence.</summary>
    private static async Task<ApiResult> CallAsync(HttpMethod method, string path, object? body = null)
    {
        try
        {
            // The path is joined to the API base with one slash, so callers pass it without a
            // leading slash.
            using var req = new HttpRequestMessage(method, UpdateService.Api + "/" + path);
            if (IsRegistered) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _account.Token);
            if (body != null) req.Content = JsonContent.Create(body, options: Json);
            // ConfigureAwait(false) means the rest of this method does not resume on the caller's
            // context.
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Clone keeps the element usable after the document is disposed. A body that is empty
            // or not JSON leaves json as default, whose ValueKind is Undefined.
            JsonElement json = default;
            try
            {
                if (text.Length > 0) { using var doc = JsonDocument.Parse(text); json = doc.RootElement.Clone(); }
            }
            catch (JsonException) { }
            if (resp.IsSuccessStatusCode) return new ApiResult { Ok = true, Body = json };
            // The server's message is used only when the body is an object with an error property.
            // Otherwise the status code goes into a generic sentence; a 503 reply, for example,
            // reads "an error (503)".
            var error = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("error", out var e) ? e.GetString() : null;
            return ApiResult.Fail(error ?? $"The support server answered with an error ({(int)resp.StatusCode}). Please try again later.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A timeout from the 30-second client limit arrives as TaskCanceledException and gets
            // the same connection message as a network error.
            Log.Info("Support: " + ex.Message);
            return ApiResult.Fail("Could not reach Pelrivia support. Check your internet connection and try again.");
        }
    }

    private static Account Load()
    {
        try
        {
            // A missing file, a null document or an unreadable file all yield an empty,
            // unregistered account.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Account>(File.ReadAllText(FilePath)) ?? new Account();
        }
        catch (Exception ex) { Log.Error("Account file could not be read", ex); }
        return new Account();
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Saved with default options, so the file uses these property names as written, which
            // Load also expects.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_account));
        }
        catch (Exception ex) { Log.Error("Account file could not be saved", ex); }
    }
}
