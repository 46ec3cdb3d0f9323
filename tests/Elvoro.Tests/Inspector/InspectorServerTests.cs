/*
 * End-to-end tests of the inspector server against a live headless window. Each test starts a
 * fresh served window, connects over the named pipe, and checks one behaviour: that requests are
 * refused before authentication, that unknown methods are rejected, what the tree lists, what the
 * screenshot contains, that the default action fires, and how long the discovery entry lasts.
 */
using Avalonia.VisualTree;
using XamlMcp.Protocol;
using Xunit;

namespace Elvoro.Tests.Inspector;

/// <summary>
/// Joining the collection puts these tests on the shared UI thread, one at a time.
/// </summary>
[Collection(InspectorHeadless.Name)]
public class InspectorServerTests
{
    [Fact]
    public Task AWrongTokenIsRefusedAndNothingIsAnsweredBeforeAuthentication() => InspectorHeadless.Run(async () =>
    {
        await using var served = ServedWindow.Start();
        await using var client = await served.ConnectAsync(authenticate: false);

        // A wrong token gets Unauthenticated, and the connection stays unauthenticated afterwards.
        Assert.Equal((int)InspectorErrorCode.Unauthenticated, (await client.CallAsync(ProtocolMethods.Authenticate, new AuthenticateRequest("wrong"))).Error?.Code);
        // GetTree is refused as well, so nothing is answered until authentication succeeds.
        Assert.Equal((int)InspectorErrorCode.Unauthenticated, (await client.CallAsync(ProtocolMethods.GetTree, new TreeRequest())).Error?.Code);
    });

    [Fact]
    public Task AnUnknownMethodIsAnError() => InspectorHeadless.Run(async () =>
    {
        await using var served = ServedWindow.Start();
        await using var client = await served.ConnectAsync();

        Assert.Equal((int)InspectorErrorCode.MethodNotFound, (await client.CallAsync("getEverything", new { })).Error?.Code);
    });

    [Fact]
    public Task GetTreeListsTheServedWindowsControls() => InspectorHeadless.Run(async () =>
    {
        await using var served = ServedWindow.Start();
        await using var client = await served.ConnectAsync();

        TreeResult tree = await client.ResultAsync<TreeResult>(ProtocolMethods.GetTree, new TreeRequest());

        var nodes = Flatten(Assert.Single(tree.Roots)).ToList();
        Assert.Equal("Window", tree.Roots[0].Type);
        // TotalNodes must equal the number of nodes actually returned, counting the root window.
        Assert.Equal(tree.TotalNodes, nodes.Count);
        // The TextBlock's text is exposed under the "text" key of KeyProps.
        Assert.Contains(nodes, n => n.Type == "TextBlock" && n.KeyProps?["text"] == "Chapter one");
        Assert.Contains(nodes, n => n.Type == "Button" && n.Name == "Save");
    });

    [Fact]
    public Task ScreenshotIsAPngOfTheWindow() => InspectorHeadless.Run(async () =>
    {
        await using var served = ServedWindow.Start();
        await using var client = await served.ConnectAsync();

        ScreenshotResult shot = await client.ResultAsync<ScreenshotResult>(ProtocolMethods.Screenshot, new ScreenshotRequest());

        Assert.Equal("png", shot.Format);
        // The image size matches the window's 300 by 120 size.
        Assert.Equal((300, 120), (shot.PixelWidth, shot.PixelHeight));
        // These four bytes are the start of the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, shot.Data[..4]);
    });

    [Fact]
    public Task AnEmptyActionPatternPerformsTheControlsDefaultGesture() => InspectorHeadless.Run(async () =>
    {
        await using var served = ServedWindow.Start();
        await using var client = await served.ConnectAsync();
        var clicks = 0;
        // Counting clicks shows that the action really raised the button's event.
        served.Window.GetVisualDescendants().OfType<Avalonia.Controls.Button>().Single().Click += (_, _) => clicks++;
        TreeResult tree = await client.ResultAsync<TreeResult>(ProtocolMethods.GetTree, new TreeRequest());
        var save = Flatten(tree.Roots[0]).Single(n => n.Name == "Save");

        ActionResult done = await client.ResultAsync<ActionResult>(ProtocolMethods.InvokeAction,
            new ActionRequest { Ref = new NodeRef(tree.SnapshotId, save.NodeId), Pattern = "" });

        // An empty pattern falls back to the button's default gesture, which is reported as
        // "invoke".
        Assert.Equal("invoke", done.Pattern);
        Assert.Equal(1, clicks);
    });

    [Fact]
    public Task TheDiscoveryFileLastsAsLongAsTheServer() => InspectorHeadless.Run(async () =>
    {
        // There is no await using here, because the test disposes the window itself and then
        // checks the folder.
        var served = ServedWindow.Start();
        Assert.Equal(Environment.ProcessId, served.Discovery.Pid);

        await served.DisposeAsync();

        // After the server is disposed, its discovery entry is gone.
        Assert.Empty(DiscoveryCatalog.Read(served.Directory));
    });

    /// <summary>
    /// Depth-first, parent before children; a null Children list counts as a leaf.
    /// </summary>
    private static IEnumerable<TreeNodeDto> Flatten(TreeNodeDto node) =>
        new[] { node }.Concat((node.Children ?? []).SelectMany(Flatten));
}
