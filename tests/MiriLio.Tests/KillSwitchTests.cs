/*
 * Drives the kill switch planner and installer against a WFP state file kept in a temporary folder
 * per test. The planner is checked as data: the weights each armed state yields, a catch-all block
 * on each layer, which filter decides a LAN DNS query, and the plan signature. The KillSwitch
 * tests install plans and count the filters recorded in the state file. The constructor points the
 * service log and the state path into the folder before any test runs, and Dispose deletes it.
 */
using System.Net;
using System.Runtime.InteropServices;
using MiriLio.Service;

namespace MiriLio.Tests;

/// <summary>
/// The service tests share process-wide state (the service log path, environment settings), so
/// they run one at a time.
/// </summary>
[CollectionDefinition("service", DisableParallelization = true)]
public sealed class ServiceCollection;

[Collection("service")]
public sealed class KillSwitchTests : IDisposable
{
    /// <summary>
    /// xUnit builds the class once per test, so each test gets a fresh folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mirilio-ks").FullName;
    private readonly string _app;

    public KillSwitchTests()
    {
        ServiceLog.LogPath = Path.Combine(_dir, "service.log");
        UseWfpState(Path.Combine(_dir, "wfp.state"));
        // An empty file gives the trusted app a path that exists; the last test shows that a
        // missing path makes the apply fail.
        File.WriteAllText(_app = Path.Combine(_dir, "MiriLio.exe"), "");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The fwpuclnt stand-in reads MIRILIO_WFP_STATE from the native environment, which
    /// Environment.SetEnvironmentVariable does not change off Windows.
    /// </summary>
    internal static void UseWfpState(string path) => setenv("MIRILIO_WFP_STATE", path, 1);

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// up supplies 7 for the third field and null otherwise; the trusted app and the last path are
    /// fixed.
    /// </summary>
    private static KillSwitchState Armed(bool up, bool lan) =>
        new(true, lan, up ? 7UL : null, ["/opt/mirilio/MiriLio.exe"], "/windows/system32/svchost.exe");

    /// <summary>
    /// Each combination must give exactly this set of distinct weights, heaviest first, so adding,
    /// dropping or reweighting a filter shows up here.
    /// </summary>
    [Theory]
    [InlineData(true, true, new byte[] { 15, 14, 13, 12, 11, 10, 0 })]
    [InlineData(true, false, new byte[] { 15, 14, 13, 12, 11, 0 })]
    [InlineData(false, true, new byte[] { 15, 14, 11, 10, 9, 0 })]
    [InlineData(false, false, new byte[] { 15, 14, 11, 9, 0 })]
    public void ArmedPlansCarryTheDocumentedWeights(bool up, bool lan, byte[] weights)
    {
        var plan = KillSwitchPlanner.Plan(Armed(up, lan));

        Assert.Equal(weights, plan.Select(f => f.Weight).Distinct().OrderDescending());
        // Each layer must get exactly one weight-0 block with no conditions, beneath every other
        // filter.
        var blockAll = plan.Where(f => f is { Action: WfpAction.Block, Weight: 0, Conditions.Count: 0 }).Select(f => f.Layer);
        Assert.Equal(Enum.GetValues<WfpLayer>().Order(), blockAll.Order());
    }

    [Fact]
    public void UnarmedPlansNothing() =>
        Assert.Empty(KillSwitchPlanner.Plan(Armed(up: false, lan: true) with { Armed = false }));

    [Fact]
    public void DnsToALanServerStaysBlockedWhileTheTunnelIsUp()
    {
        // The filters a UDP query to 192.168.1.1:53 matches on the way out; the heaviest decides.
        var matching = KillSwitchPlanner.Plan(Armed(up: true, lan: true)).Where(f => f.Layer == WfpLayer.ConnectV4
            && f.Conditions.All(c => c switch
            {
                RemoteAddressIn r => new IPNetwork(r.Network, r.PrefixLength).Contains(IPAddress.Parse("192.168.1.1")),
                RemotePortIs p => p.Port == 53,
                ProtocolIs p => p.Protocol == KillSwitchPlanner.ProtocolUdp,
                _ => false
            })).ToList();

        // A LAN-weight filter does match, but the heaviest match is a block, so the LAN allowance
        // does not cover DNS while up.
        Assert.Contains(matching, f => f.Weight == KillSwitchPlanner.WeightLan);
        Assert.Equal(WfpAction.Block, matching.MaxBy(f => f.Weight)!.Action);
    }

    [Fact]
    public void TheSameStateGivesTheSameSignatureAndAMovedTrustedAppAnother()
    {
        // Two plans built from equal states get equal signatures.
        Assert.Equal(KillSwitchPlanner.Signature(KillSwitchPlanner.Plan(Armed(up: true, lan: false))),
            KillSwitchPlanner.Signature(KillSwitchPlanner.Plan(Armed(up: true, lan: false))));
        // The same file name in another folder is another program to permit.
        Assert.NotEqual(KillSwitchPlanner.Signature(KillSwitchPlanner.Plan(Armed(up: true, lan: false))),
            KillSwitchPlanner.Signature(KillSwitchPlanner.Plan(Armed(up: true, lan: false) with { TrustedApps = ["/srv/mirilio/MiriLio.exe"] })));
    }

    [Fact]
    public void ArmingWhileDownInstallsThePlanAndReleasingRemovesIt()
    {
        // With nothing for the third field, the installed count must equal the planner's plan for
        // this same down state.
        var killSwitch = new KillSwitch([_app], null);

        Assert.True(killSwitch.Configure(true, false).Active);
        Assert.True(killSwitch.Status.Active);
        Assert.Equal(KillSwitchPlanner.Plan(new KillSwitchState(true, false, null, [_app], null)).Count, Wfp.CountOurFilters());

        // Disarming reports inactive and leaves none of our filters.
        Assert.False(killSwitch.Configure(false, false).Active);
        Assert.Equal(0, Wfp.CountOurFilters());
    }

    [Fact]
    public void RemoveStaleRemovesWhatAnEarlierRunLeft()
    {
        // The first instance is dropped while armed; a new instance's RemoveStale deletes its
        // filters and logs how many.
        new KillSwitch([_app], null).Configure(true, true);
        var left = Wfp.CountOurFilters();

        new KillSwitch([_app], null).RemoveStale();

        Assert.Equal(0, Wfp.CountOurFilters());
        Assert.Contains($"removed {left} filter(s) left by a previous run", File.ReadAllText(ServiceLog.LogPath));
    }

    [Fact]
    public void ClearFromCommandLineEmptiesTheState()
    {
        new KillSwitch([_app], null).Configure(true, true);

        // Returns 0 and truncates the state file to empty.
        Assert.Equal(0, KillSwitch.ClearFromCommandLine());
        Assert.Equal("", File.ReadAllText(Path.Combine(_dir, "wfp.state")));
    }

    [Fact]
    public void AFailedApplyClearsWhatWentInAndReportsTheError()
    {
        // Filters are already installed when the failing apply starts.
        new KillSwitch([_app], null).Configure(true, true);

        // A trusted app that cannot be resolved makes the new filter set fail midway.
        var status = new KillSwitch([Path.Combine(_dir, "gone.exe")], null).Configure(true, true);

        // The failed apply reports inactive with the failing call and file in Error, and leaves no
        // filters at all, old or new.
        Assert.False(status.Active);
        Assert.Contains("FwpmGetAppIdFromFileName0 (gone.exe)", status.Error);
        Assert.Equal(0, Wfp.CountOurFilters());
    }
}
