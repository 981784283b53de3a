/*
 * Tests the hub client against a local hub server that listens on loopback, on a port chosen by
 * the system because 0 is passed, with its data kept in a temp directory. The first test points
 * the hub data variable at that directory and restores the old value afterwards; the second gets
 * its directory from NetworkTests.WithAccounts. A session token from SignInAsync is what the
 * listing, chat and presence calls check. The last test covers only the local session file.
 */
using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace codelanguage.Tests;

public class HubTests
{
    [Fact]
    public async Task HubClientAgainstHubStandIn()
    {
        var dir = Directory.CreateTempSubdirectory("crafthub").FullName;
        // The previous value is saved so that finally can restore it, even when it was unset.
        var saved = System.Environment.GetEnvironmentVariable("CRAFTPLUSPLUS_HUB_DATA");
        System.Environment.SetEnvironmentVariable("CRAFTPLUSPLUS_HUB_DATA", dir);
        try
        {
            using var hub = new HubStandIn("http://127.0.0.1:0");
            var tester = hub.Accounts.Register("tester", "secret1");
            Assert.True(tester.Success);
            var client = new HubClient();
            // A wrong password makes SignInAsync throw InvalidOperationException rather than
            // return a failed session.
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.SignInAsync(hub.Url, "tester", "wrong-pw"));
            var session = await client.SignInAsync(hub.Url, "tester", "secret1");
            Assert.Equal("tester", (await client.ValidateSessionAsync(hub.Url, session.SessionToken))?.Username);
            // An unknown token validates to null.
            Assert.Null(await client.ValidateSessionAsync(hub.Url, "bogus"));

            // A listing made in the hub account, then put online by a world through the world-listing calls.
            var path = hub.Entries.Create(session.SessionToken, "Test World").Entry!.HubPath;
            hub.Entries.Update(session.SessionToken, path, "Test World", "", "", "", "1", hidden: false, hubPassword: "hubpass");
            using var http = new HttpClient { BaseAddress = new Uri(hub.Url) };
            // An anonymous object; each with expression below copies it with one member changed.
            var world = new { hubPath = path, hubPassword = "hubpass", serverAddress = "127.0.0.1", serverPort = 6112, playerCount = 1 };
            // A wrong hub password is refused.
            Assert.False((await http.PostAsJsonAsync("api/worlds", world with { hubPassword = "nope" })).IsSuccessStatusCode);
            Assert.True((await http.PostAsJsonAsync("api/worlds", world)).IsSuccessStatusCode);
            // The heartbeat raises the player count from 1 to 3, which the listing then shows.
            Assert.True((await http.PostAsJsonAsync("api/worlds/heartbeat", world with { playerCount = 3 })).IsSuccessStatusCode);
            var game = Assert.Single(await client.ListGamesAsync(hub.Url));
            Assert.Equal((path, "127.0.0.1", 6112, 3), (game.HubPath, game.ServerAddress, game.ServerPort, game.PlayerCount));
            Assert.True((await http.PostAsJsonAsync("api/worlds/offline", world)).IsSuccessStatusCode);
            // Going offline keeps the single listing, but its port reads 0.
            Assert.Equal(0, Assert.Single(await client.ListGamesAsync(hub.Url)).ServerPort);

            // The text is sent with surrounding spaces, and the stored message reads "hello".
            var sent = await client.SendChatAsync(hub.Url, session.SessionToken, " hello ");
            // A bogus token sends nothing and gets null.
            Assert.Null(await client.SendChatAsync(hub.Url, "bogus", "spoof"));
            var message = Assert.Single(await client.GetChatMessagesAsync(hub.Url));
            Assert.Equal(("tester", "hello", sent!.Id), (message.Username, message.Text, message.Id));
            // Passing the last message's id returns nothing, since no message follows it.
            Assert.Empty(await client.GetChatMessagesAsync(hub.Url, sent.Id));
            // A valid token returns the signed-in user's name; an unknown token returns an empty
            // list.
            Assert.Equal(new[] { "tester" }, await client.PingPresenceAsync(hub.Url, session.SessionToken));
            Assert.Empty(await client.PingPresenceAsync(hub.Url, "bogus"));
            Assert.True(hub.Accounts.DisableUser(tester.UserId!.Value)); // a disabled account's sessions end with it
            Assert.Null(await client.ValidateSessionAsync(hub.Url, session.SessionToken));
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("CRAFTPLUSPLUS_HUB_DATA", saved);
            Directory.Delete(dir, true);
        }
    }

    // A listing made through the hub's own calls (create, then set its hub password and show it); a world hosted by
    // WorldHost with that hub path and password, as the Daemon hosts it, registers and the Pager's list shows it live.
    [Fact]
    public Task ListingMadeOnTheHubShowsTheHostedWorldLive() => NetworkTests.WithAccounts(async dir =>
        {
            using var hub = new HubStandIn("http://127.0.0.1:0", dir);
            Assert.True(hub.Accounts.Register("tester", "secret1").Success);
            var client = new HubClient();
            var token = (await client.SignInAsync(hub.Url, "tester", "secret1")).SessionToken;
            using var http = new HttpClient { BaseAddress = new Uri(hub.Url) };
            // Sends the fields as a form-encoded body. The api/games calls take form fields, where
            // the world calls in the first test take JSON.
            Task<HttpResponseMessage> Post(string path, params (string Key, string Value)[] form) =>
                http.PostAsync(path, new FormUrlEncodedContent(form.ToDictionary(field => field.Key, field => field.Value)));
            // A bogus token is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Post("api/games", ("sessionToken", "bogus"), ("title", "Live World"))).StatusCode);
            var made = await (await Post("api/games", ("sessionToken", token), ("title", "Live World"))).Content.ReadFromJsonAsync<HubEntry>();
            // A new listing gets its path from the user name and the lowercased title with the
            // space removed, and it starts hidden.
            Assert.Equal(("tester.liveworld", true), (made!.HubPath, made.Hidden));
            // The update sets the hub password and unhides the listing, which the hosted world's
            // registration needs.
            Assert.True((await Post("api/games/update", ("sessionToken", token), ("hubPath", made.HubPath), ("title", "Live World"),
                ("hubPassword", "hubpass"), ("hidden", "false"))).IsSuccessStatusCode);

            File.WriteAllText(Path.Combine(dir, "game.dm"), "world\n    name = \"Live World\"\n");
            await using var host = new WorldHost();
            var answer = new TaskCompletionSource<string>();
            // The first hub status message completes the task; TrySetResult ignores any later
            // ones.
            host.HubStatusChanged += message => answer.TrySetResult(message);
            await host.LoadAsync(Path.Combine(dir, "game.dm"));
            // Port 0 lets the server pick a free port, which is then compared with the listing's
            // ServerPort.
            await host.StartAsync(0, new WorldHostOptions
            {
                BindAddress = IPAddress.Loopback, PublishToHub = true, HubUrl = hub.Url, HubPath = made.HubPath, HubPassword = "hubpass"
            });
            Assert.Equal($"Hub: listed at {hub.Url}.", await answer.Task.WaitAsync(TimeSpan.FromSeconds(15)));
            var game = Assert.Single(await client.ListGamesAsync(hub.Url));
            // The listing's title comes from the world's name, and the listing shows as live.
            Assert.Equal(("Live World", host.Server!.Port, true), (game.Title, game.ServerPort, game.IsLive));
        });

    [Fact]
    public void SessionStoreSavesLoadsAndClears()
    {
        var dir = Directory.CreateTempSubdirectory("craftsession").FullName;
        var path = Path.Combine(dir, "pager-session.json");
        try
        {
            // The session is saved to an explicit path inside the temp directory.
            CraftSessionStore.Save("https://hub.example", "tester", "token", path);
            var session = CraftSessionStore.Load(path);
            Assert.Equal(("https://hub.example", "tester", "token"), (session?.HubUrl, session?.Username, session?.SessionToken));
            // After Clear, Load returns null.
            CraftSessionStore.Clear(path);
            Assert.Null(CraftSessionStore.Load(path));
            // A session saved with an empty token also loads as null.
            CraftSessionStore.Save("https://hub.example", "tester", "", path);
            Assert.Null(CraftSessionStore.Load(path));
        }
        finally { Directory.Delete(dir, true); }
    }
}
