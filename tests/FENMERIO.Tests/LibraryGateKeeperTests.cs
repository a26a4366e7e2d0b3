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
        Assert.StartsWith("?", created.SASToken);
        var list = await gateKeeper.ListWorkspaces(App, Session);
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
        await foreach (var blob in container.GetBlobsAsync())
            await container.DeleteBlobAsync(blob.Name);
        async Task<List<JObject>> Files(string workspaceName)
        {
            var lines = new List<JObject>();
            await foreach (var line in gateKeeper.PostStreamingJsonlAsync("/api/AskMeGateKeeper_Workspaces_Files", new { workspaceName }, App, Session))
                lines.Add(line);
            return lines;
        }

        Assert.Empty(await Files("librarytest-jsonl"));

        await workspace.SaveFile(new MemoryStream("parking rules"u8.ToArray()), "text/plain", "notes/parking.txt", "alice", Session);
        await workspace.SaveFile(new MemoryStream("showers"u8.ToArray()), "text/plain", "notes/showers.txt", "alice", Session);
        var files = await Files("librarytest-jsonl");
        Assert.Equal(new[] { "notes/parking.txt", "notes/showers.txt" }, files.Select(f => (string)f["name"]));
        Assert.Equal(13, (int)files[0]["size"]);

        var ex = await Assert.ThrowsAsync<AskMeXGateKeeperClient.GateKeeperException>(() => Files("someone-elses-workspace"));
        Assert.Contains("no access", ex.ErrorDetail.Message);
    }
}
