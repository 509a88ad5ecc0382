/*
 * Exercises AccountService against the local site that Site starts, pointing it there through
 * PELRIVIA_API, which the constructor sets and Dispose clears. The tests cover a blank field
 * refused before any request, registration writing the account file, and the unread count and
 * Changed event after the desk answers a ticket. They also check the plain sentence returned when
 * no server listens.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using FenneNex.Services;
using Xunit;

namespace FenneNex.Tests;

/// <summary>Through the website stand-in on 127.0.0.1.</summary>
public class AccountServiceTests : IDisposable
{
    /// <summary>
    /// Site.Api starts the local site lazily on first use, so the first test built here also waits
    /// for that startup.
    /// </summary>
    public AccountServiceTests() => Environment.SetEnvironmentVariable("PELRIVIA_API", Site.Api);

    /// <summary>
    /// Cleared so that neither this address nor a Closed one set inside a test carries over to
    /// other test classes, which run one at a time.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("PELRIVIA_API", null);

    [Fact]
    public async Task Register_WithAnEmptyField_FailsBeforeAnyCall()
    {
        // Nothing listens here, so a call would fail with the network sentence instead.
        Environment.SetEnvironmentVariable("PELRIVIA_API", Site.Closed);
        // A whitespace-only e-mail address is expected to count as empty.
        var r = await AccountService.RegisterAsync("Ann", " ");
        Assert.False(r.Ok);
        Assert.Equal("Please enter your name and your e-mail address.", r.Error);
    }

    [Fact]
    public async Task Register_SetsIsRegistered_AndWritesTheAccountFile()
    {
        // Deleting first makes the file check depend on this registration, not on one left by an
        // earlier test.
        if (File.Exists(AccountService.FilePath)) File.Delete(AccountService.FilePath);
        var r = await AccountService.RegisterAsync("Ann Lee", "ann@example.com");
        Assert.True(r.Ok, r.Error);
        Assert.True(AccountService.IsRegistered);
        Assert.Contains("ann@example.com", File.ReadAllText(AccountService.FilePath));
    }

    [Fact]
    public async Task AnAnswerFromTheDesk_CountsAsUnread_UntilItsThreadIsRead()
    {
        Assert.True((await AccountService.RegisterAsync("Bo", "bo@example.com")).Ok);
        var opened = await AccountService.NewTicketAsync("Sound is missing", "My video has no sound.");
        Assert.True(opened.Ok, opened.Error);
        // The ticket number from the response body addresses the desk endpoint that posts an
        // answer to that ticket.
        int number = opened.Body.GetProperty("number").GetInt32();
        using (var desk = new HttpClient())
            (await desk.PostAsJsonAsync($"{Site.Api}/support/desk/{number}/answer", new { message = "Turn on System audio." })).EnsureSuccessStatusCode();

        // Changed is static, so the handler is removed in finally; otherwise it would keep
        // counting during later tests.
        int changed = 0;
        Action count = () => changed++;
        AccountService.Changed += count;
        try
        {
            Assert.True((await AccountService.RefreshAsync()).Ok);
            Assert.Equal(1, AccountService.Unread);
            Assert.Equal(1, changed);

            var thread = await AccountService.ReadTicketAsync(number);
            Assert.True(thread.Ok, thread.Error);
            // Index 1 is the answer, because the thread's first message is the text the ticket was
            // opened with.
            Assert.Equal("Turn on System audio.", thread.Body.GetProperty("messages")[1].GetProperty("body").GetString());
            // Reading the thread clears the unread count without another refresh.
            Assert.Equal(0, AccountService.Unread);
        }
        finally { AccountService.Changed -= count; }
    }

    [Fact]
    public async Task ACall_WhereNothingListens_GivesAPlainSentence()
    {
        // The Closed port was free a moment ago, so the connection fails, and RegisterAsync
        // reports that as a sentence instead of throwing.
        Environment.SetEnvironmentVariable("PELRIVIA_API", Site.Closed);
        var r = await AccountService.RegisterAsync("Ann", "ann@example.com");
        Assert.False(r.Ok);
        Assert.Equal("Could not reach Pelrivia support. Check your internet connection and try again.", r.Error);
    }
}
