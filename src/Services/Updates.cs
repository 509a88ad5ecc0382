using System;
using System.Collections.Generic;
using System.Text.Json;

namespace FenneNex.Services;

public sealed class TicketSummary
{
    public string Subject { get; set; } = "";
    public int Number { get; set; }
    public string Status { get; set; } = "";
    public DateTime? Updated { get; set; }
    public int Unread { get; set; }
    /// <summary>
    /// Any other status, including an empty one, reads as waiting.
    /// </summary>
    public string StatusText => Status switch { "answered" => "Answered", "closed" => "Closed", _ => "Waiting for answer" };
    public string Line => $"#{Number} · {Subject}";
    /// <summary>
    /// The time part is omitted when Updated is null. One unread gives "1 new answer" and three
    /// give "3 new answers". Zero or fewer adds nothing.
    /// </summary>
    public string Detail => $"{StatusText}{(Updated is { } t ? " · " + t.ToLocalTime().ToString("d MMM yyyy HH:mm") : "")}"
        + (Unread > 0 ? $" · {Unread} new answer{(Unread == 1 ? "" : "s")}" : "");
}

public sealed class TicketMessage
{
    public string From { get; set; } = "";
    public bool Mine { get; set; }
    public DateTime At { get; set; }
    public string Body { get; set; } = "";
    public List<string> Files { get; set; } = new();
    /// <summary>
    /// ToLocalTime treats an unspecified DateTime kind as UTC.
    /// </summary>
    public string Header => $"{From} · {At.ToLocalTime():d MMM yyyy HH:mm}" + (Files.Count > 0 ? " · 📎 " + string.Join(", ", Files) : "");
}

public sealed class TicketThread
{
    public int Number { get; set; }
    public string Subject { get; set; } = "";
    public string Status { get; set; } = "";
    public List<TicketMessage> Messages { get; set; } = new();
}

public sealed class ApiResult
{
    public bool Ok { get; set; }
    public JsonElement Body { get; set; }
    public string Error { get; set; } = "";
    /// <summary>
    /// Body stays a default JsonElement, whose ValueKind is Undefined. Reading from it throws.
    /// </summary>
    public static ApiResult Fail(string e) => new() { Ok = false, Error = e };
}
