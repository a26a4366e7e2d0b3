/*
 * Exercises AskMeXGateKeeperClient: workspace creation and listing, a JSON GET, and
 * PostStreamingJsonlAsync, which yields one JObject per line of the reply and throws
 * GateKeeperException on an error reply. The last test runs its own HttpListener to show that
 * lines are yielded while the reply is still open.
 */
using System.Net;
using System.Net.Sockets;
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.Workspace;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FENMERIO.Tests;

[Collection("StandIn")]
public class LibraryGateKeeperTests
{
    const string App = "LibraryTest", Session = "library-test-session";

    [Fact]
    public async Task CreatedWorkspaceIsListedBesideGrantedOnes()
    {
        await StandIn.UseClientsAs("alice");
        var gateKeeper = AskMeXGateKeeperClient.Instance;

        var created = await gateKeeper.CreateWorkspace(App, Session, "librarytest-alice");

        Assert.Equal("librarytest-alice", created.ContainerName);
        // The SAS token is returned in query-string form, starting with "?".
        Assert.StartsWith("?", created.SASToken);
        var list = await gateKeeper.ListWorkspaces(App, Session);
        // The list holds both the workspaces granted to the user and the one just created, each
        // with its role.
        Assert.Contains(new WorkspaceInfo("askmex-data-cms", "member"), list);
        Assert.Contains(new WorkspaceInfo("librarytest-alice", "owner"), list);
        var bots = await gateKeeper.GetJToken("/api/askmegatekeeper_botnoy_findbot", App, Session);
        Assert.Equal(JTokenType.Array, bots["bots"].Type);
    }

    [Fact]
    public async Task JsonLinesStreamOneObjectPerLineNoneOn204AndErrorDetailOn400()
    {
        await StandIn.UseClientsAs("alice");
        var gateKeeper = AskMeXGateKeeperClient.Instance;
        var workspace = await gateKeeper.CreateWorkspace(App, Session, "librarytest-jsonl");
        var container = workspace.GetContainerClient();
        // Empties the workspace so the first listing starts with no files.
        await foreach (var blob in container.GetBlobsAsync())
            await container.DeleteBlobAsync(blob.Name);
        async Task<List<JObject>> Files(string workspaceName)
        {
            var lines = new List<JObject>();
            await foreach (var line in gateKeeper.PostStreamingJsonlAsync("/api/AskMeGateKeeper_Workspaces_Files", new { workspaceName }, App, Session))
                lines.Add(line);
            return lines;
        }

        // An empty workspace must give no lines rather than an error.
        Assert.Empty(await Files("librarytest-jsonl"));

        await workspace.SaveFile(new MemoryStream("parking rules"u8.ToArray()), "text/plain", "notes/parking.txt", "alice", Session);
        await workspace.SaveFile(new MemoryStream("showers"u8.ToArray()), "text/plain", "notes/showers.txt", "alice", Session);
        var files = await Files("librarytest-jsonl");
        Assert.Equal(new[] { "notes/parking.txt", "notes/showers.txt" }, files.Select(f => (string)f["name"]));
        // 13 is the byte length of "parking rules".
        Assert.Equal(13, (int)files[0]["size"]);

        // A workspace the user cannot reach must throw, and the server's error detail must be
        // kept.
        var ex = await Assert.ThrowsAsync<AskMeXGateKeeperClient.GateKeeperException>(() => Files("someone-elses-workspace"));
        Assert.Contains("no access", ex.ErrorDetail.Message);
    }

    [Fact]
    public async Task JsonLinesArriveBeforeTheReplyEnds()
    {
        // Binding to port 0 picks a free port, and stopping the listener frees it for
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var firstRead = new TaskCompletionSource();
        var ended = false;
        var server = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            // Chunked sending lets the first line leave before the reply's length is known.
            ctx.Response.SendChunked = true;
            await ctx.Response.OutputStream.WriteAsync("{\"n\":1}\n"u8.ToArray());
            await ctx.Response.OutputStream.FlushAsync();
            // The second line is held back until the first has been read, or 5 s at most.
            await Task.WhenAny(firstRead.Task, Task.Delay(5000));
            // Set before the second line is sent, so every line read earlier sees false.
            ended = true;
            await ctx.Response.OutputStream.WriteAsync("{\"n\":2}\n"u8.ToArray());
            ctx.Response.Close();
        });
        var gateKeeper = new AskMeXGateKeeperClient { BaseAddress = $"http://127.0.0.1:{port}/", AccessToken = "token" };
        var lines = new List<(int n, bool ended)>();

        await foreach (var line in gateKeeper.PostStreamingJsonlAsync("/api/lines", new { }, App, Session))
        {
            lines.Add(((int)line["n"], ended));
            // Releases the server's wait as soon as the first line arrives.
            firstRead.TrySetResult();
        }
        await server;

        // The first line was read before the server finished, which shows that lines are yielded
        // while the reply is still open.
        Assert.Equal(new[] { (1, false), (2, true) }, lines);
    }
}
