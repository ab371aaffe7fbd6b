using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zenlefen.Patcher;
using Zenlefen.Utilities;

[Collection("service")]
public class ServiceAndHelperTests : IDisposable
{
    readonly Harness H;

    public ServiceAndHelperTests(Harness harness)
    {
        H = harness;
        Harness.StopService();
    }

    public void Dispose()
    {
        Harness.StopService();
    }

    [Fact]
    public void Service_StartReachesDispatchAndStopClosesEverything()
    {
        H.WriteConfig("<add key=\"CheckIntervalSeconds\" value=\"1\" />");
        Harness.StartServiceAndWaitForMeta();
        Assert.NotNull(ZenlefenConfigSettings.ReadSetting(Harness.ConfigFile, "InstallID"));

        Harness.StopService();
        Assert.Contains("Client stopped", Harness.ServiceLog());
        int rounds = H.Dispatched().Length;
        string helperLog;
        Assert.Equal(0, Harness.RunHelper("multiplesubscribe=12", out helperLog));
        Assert.Contains("Cannot connect", helperLog);
        Thread.Sleep(1500);
        Assert.Equal(rounds, H.Dispatched().Length);
    }

    [Fact]
    public void Service_PauseStopsRoundsUntilContinue()
    {
        H.WriteConfig("<add key=\"CheckIntervalSeconds\" value=\"1\" />");
        Harness.StartServiceAndWaitForMeta();
        Harness.Signal("USR1");
        Thread.Sleep(1500);
        int rounds = H.Dispatched().Length;
        Thread.Sleep(2500);
        Assert.Equal(rounds, H.Dispatched().Length);
        Harness.Signal("USR2");
        H.WaitDispatched("VERSION_CHECK NULL", rounds + 1);
    }

    [Fact]
    public void Service_DebugAnswersHello()
    {
        Assert.Equal("hello x", new HiPatchService().Debug("x"));
    }

    [Fact]
    public void Helper_ReportsInstallAndUninstallWithOneKeptInstallID()
    {
        H.WriteConfig();
        string log;
        Assert.Equal(0, Harness.RunHelper("reportinstall", out log));
        string id = ZenlefenConfigSettings.ReadSetting(Harness.ConfigFile, "InstallID");
        H.WaitDispatched("REPORT_INSTALL " + id + " :: 5001");
        Assert.Equal(0, Harness.RunHelper("reportuninstall", out log));
        H.WaitDispatched("REPORT_UNINSTALL " + id + " :: 5001");
    }

    [Fact]
    public void Helper_ReportsFailuresAndRefusesNonNumberSource()
    {
        H.WriteConfig();
        string log;
        Assert.Equal(0, Harness.RunHelper("reportvideocardfailure=3 reportosfailure=4", out log));
        H.WaitDispatched("REPORT_INSTALL_FAILURE");
        Assert.Contains(H.Dispatched(), l => l.EndsWith(":: 5003 error -1"));
        Assert.Contains(H.Dispatched(), l => l.EndsWith(":: 5004 error -2"));
        Assert.Equal(255, Harness.RunHelper("reportosfailure=x", out log));
        Assert.Contains("FormatException", log);
    }

    [Fact]
    public void Helper_UnknownCommandFails()
    {
        string log;
        Assert.Equal(255, Harness.RunHelper("frobnicate", out log));
        Assert.Contains("Bad command frobnicate", log);
    }

    [Fact]
    public void Helper_BumpServiceStartsARound()
    {
        H.WriteConfig();
        Harness.StartServiceAndWaitForMeta();
        Thread.Sleep(500);
        int rounds = H.Dispatched().Count(l => l == "VERSION_CHECK NULL");
        string log;
        Assert.Equal(0, Harness.RunHelper("bumpservice", out log));
        H.WaitDispatched("VERSION_CHECK NULL", rounds + 1);
    }

    [Fact]
    public void Helper_MultipleSubscribeKeepsSubscriptionAcrossRestart()
    {
        string games = Path.Combine(H.DataDir, "games");
        H.WriteConfig("<add key=\"GamesFolder\" value=\"" + games + "\" />");
        Harness.StartServiceAndWaitForMeta();
        string log;
        Assert.Equal(0, Harness.RunHelper("multiplesubscribe=12-99", out log));
        Assert.Contains("Subscribed to product 12", log);
        Assert.Contains("Failed to subscribe to product 99", log);
        Assert.True(Directory.Exists(Path.Combine(games, "Arena")));

        Harness.StopService();
        int before = H.Dispatched().Length;
        Harness.StartService();
        Harness.Wait(() => H.Dispatched().Skip(before).Contains("VERSION_CHECK 12"), "product 12 checked after restart");
    }
}
