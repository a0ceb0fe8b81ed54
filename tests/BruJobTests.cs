/*
 * Exercises registration, unregistration and sending against a Bru started in-process on the bru0
 * interface's address, chaining CasProvisioningClient, BruExtensionClient, FaxCallAgent and
 * T30AudioBridge in the order MainWindow uses. Each test starts its own Bru through StartBru,
 * whose free extensions decide what provisioning can hand out. RegisterAsync then provisions,
 * builds the client and agent and waits for the registration event. Everything a test creates is
 * added to _owned and disposed in reverse order in Dispose. The xUnit "BRU" collection keeps these
 * tests from running in parallel with one another.
 */
using System.Net;
using BruStandIn;
using HikariDenwa.Shared.Firewall;
using Xunit;

namespace HikariDenwaFaxTester.Tests;

/// <summary>
/// BRUの代役を相手に、登録・解除・送信の各ジョブをMainWindowと同じ順で繋いで試す。
/// </summary>
[Collection("BRU")]
public sealed class BruJobTests : IDisposable
{
    /// <summary>
    /// The single line number the Bru serves: registration tests expect it back as the associated
    /// number, and the send tests dial it.
    /// </summary>
    private const string LineNumber = "0312345678";
    /// <summary>
    /// Upper bound for each event wait, so a test that never gets its event fails with a
    /// TimeoutException from WaitAsync instead of hanging.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    // Tests take the address from the NIC, as MainWindow does with the NIC the user picks.
    private readonly IPAddress _address = NicAddressResolver.ResolveIPv4Address("bru0")
        ?? throw new InvalidOperationException("bru0 is missing: run the tests through tests/run.sh.");
    /// <summary>
    /// Callbacks from clients and agents may arrive on other threads, so Log locks this list;
    /// assertions later search it for failure markers.
    /// </summary>
    private readonly List<string> _log = new();
    /// <summary>
    /// Filled in creation order so Dispose can walk it backwards.
    /// </summary>
    private readonly List<IDisposable> _owned = new();

    private Bru StartBru(params string[] freeExtensions)
    {
        // Each Bru gets a fresh temporary directory and a log callback that drops its output;
        // freeExtensions are the extensions provisioning can assign.
        var bru = new Bru(_address, new[] { LineNumber }, freeExtensions,
            Directory.CreateTempSubdirectory().FullName, _ => { });
        bru.Start();
        _owned.Add(bru);
        return bru;
    }

    /// <summary>
    /// Only the NIC name and the Bru host are set; provisioning fills in the extension number and
    /// the digest password.
    /// </summary>
    private FaxToolConfig NewConfig() => new()
    {
        NetworkInterfaceName = "bru0",
        BruHost = _address.ToString(),
    };

    private void Log(string message)
    {
        lock (_log) _log.Add(message);
    }

    /// <summary>
    /// MainWindow.ConnectAndRegisterAsync's order: local address, provisioning, client, call agent,
    /// registration. Returns once the state event reports the outcome.
    /// </summary>
    private async Task<(BruExtensionClient Client, FaxCallAgent Agent, bool Registered, List<string> Numbers)> RegisterAsync(
        FaxToolConfig config, Action<FaxToolConfig>? afterProvisioning = null)
    {
        var localAddress = BruExtensionClient.ResolveLocalAddress(config);
        // Provisioning writes the extension and password into config, and afterProvisioning runs
        // before the client is built, so a test can spoil the credentials before registration uses
        // them.
        Assert.True(await CasProvisioningClient.TryAutoProvisionAsync(config, localAddress, Log));
        afterProvisioning?.Invoke(config);

        var client = new BruExtensionClient(config, localAddress);
        var agent = new FaxCallAgent(client.Transport, config, client.LocalAddress);
        _owned.Add(agent);
        _owned.Add(client);
        var numbers = new List<string>();
        // RunContinuationsAsynchronously stops the awaiting test from resuming on the thread that
        // raises the event; TrySetResult keeps only the first state reported.
        var state = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.OnLog += Log;
        agent.OnLog += Log;
        // Handlers are attached before StartRegistration so that events it raises reach them.
        client.OnAssociatedNumbersFound += found => numbers.AddRange(found);
        client.OnRegistrationStateChanged += registered => state.TrySetResult(registered);
        client.StartRegistration(config);
        return (client, agent, await state.Task.WaitAsync(Wait), numbers);
    }

    [Fact]
    public async Task Register_ProvisionsAnExtensionAndRegisters()
    {
        StartBru("101", "102");
        var config = NewConfig();

        // With 101 and 102 free, the test expects the first listed, 101, to be assigned.
        var (_, _, registered, numbers) = await RegisterAsync(config);

        Assert.Equal("101", config.ExtensionNumber);
        Assert.NotEmpty(config.DigestPassword);
        Assert.True(registered);
        Assert.Equal(new[] { LineNumber }, numbers);
    }

    [Fact]
    public async Task Register_FailsWithNoFreeExtensionOrAWrongPassword()
    {
        StartBru("101");
        var config = NewConfig();

        // Appending "x" to the provisioned password makes the REGISTER fail, and the log must
        // carry the registration failure marker together with status 403.
        var (_, _, registered, _) = await RegisterAsync(config, c => c.DigestPassword += "x");
        Assert.False(registered);
        Assert.Contains(_log, line => line.Contains("[失敗箇所: 登録]") && line.Contains("403"));

        // The only extension is now taken.
        var secondConfig = NewConfig();
        // Provisioning now fails because the first config already holds 101, and the extension
        // number stays empty.
        Assert.False(await CasProvisioningClient.TryAutoProvisionAsync(
            secondConfig, BruExtensionClient.ResolveLocalAddress(secondConfig), Log));
        Assert.Contains(_log, line => line.Contains("空いている内線番号がありません"));
        Assert.Equal("", secondConfig.ExtensionNumber);
    }

    [Fact]
    public async Task Unregister_IsConfirmedByTheBru()
    {
        StartBru("101");
        var (client, _, registered, _) = await RegisterAsync(NewConfig());
        Assert.True(registered);
        var state = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Attached only after registration, so the first value this handler sees comes from the
        // unregistration and must be false.
        client.OnRegistrationStateChanged += value => state.TrySetResult(value);

        Assert.True(await client.UnregisterAsync());
        Assert.False(await state.Task.WaitAsync(Wait));
    }

    private T30AudioBridge NewBridge(FaxToolConfig config)
    {
        // Each bridge sends TestPage.tif from the assets folder under the test binaries'
        // directory.
        var bridge = new T30AudioBridge(Path.Combine(AppContext.BaseDirectory, "assets", "TestPage.tif"), config.ExtensionNumber);
        _owned.Add(bridge);
        return bridge;
    }

    [Fact]
    public async Task Send_DeliversTheTestPage()
    {
        StartBru("101");
        var config = NewConfig();
        var (_, agent, registered, _) = await RegisterAsync(config);
        Assert.True(registered);
        var bridge = NewBridge(config);
        // The tuple holds success, completion code, pages and bit rate in the order OnFaxCompleted
        // passes them.
        var completed = new TaskCompletionSource<(bool, int, int, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
        bridge.OnFaxCompleted += (success, code, pages, bitRate) => completed.TrySetResult((success, code, pages, bitRate));

        Assert.True(await agent.PlaceCallAsync(LineNumber, bridge, bridge));
        // The fax exchange gets three minutes, against the ten seconds used for registration
        // events.
        var (ok, completionCode, pagesSent, bitsPerSecond) = await completed.Task.WaitAsync(TimeSpan.FromMinutes(3));
        agent.Hangup();

        Assert.True(ok);
        Assert.Equal(0, completionCode);
        Assert.Equal(1, pagesSent);
        Assert.True(bitsPerSecond > 0);
    }

    [Fact]
    public async Task Send_GetsBusyWhileTheLineIsTakenAndCallsAgainAfterHangup()
    {
        StartBru("101");
        var config = NewConfig();
        var (client, first, registered, _) = await RegisterAsync(config);
        Assert.True(registered);
        // The first agent holds the line with its own pair of bridges, so the second agent's call
        // meets a taken line.
        Assert.True(await first.PlaceCallAsync(LineNumber, NewBridge(config), NewBridge(config)));

        var second = new FaxCallAgent(client.Transport, config, client.LocalAddress);
        _owned.Add(second);
        var busy = false;
        second.OnBusy += () => busy = true;
        var secondBridge = NewBridge(config);
        // The refused call returns false and must also have raised OnBusy.
        Assert.False(await second.PlaceCallAsync(LineNumber, secondBridge, secondBridge));
        Assert.True(busy);

        first.Hangup();
        // Pause before checking that the first call is over and the line can be dialled again.
        await Task.Delay(500);
        Assert.False(first.IsCallActive);
        // Full-width digits and hyphens, as a user may type the number.
        Assert.True(await second.PlaceCallAsync("０３－１２３４－５６７８", secondBridge, secondBridge));
        second.Hangup();
    }

    [Fact]
    public async Task FirewallInspector_GivesUnknownWhereTheFirewallCannotBeRead()
    {
        // An unknown process path falls back to an empty string; in this environment the verdict
        // must be Unknown.
        var inspection = await FirewallInspector.InspectAsync(Environment.ProcessPath ?? "", "bru0");
        Assert.Equal(FirewallVerdict.Unknown, inspection.Verdict);
    }

    public void Dispose()
    {
        // Reverse order disposes later objects, such as agents and bridges, before the clients and
        // Bru they were built on.
        for (var i = _owned.Count - 1; i >= 0; i--) _owned[i].Dispose();
    }
}
