/*
 * Runs the built service and helper end to end against the shared Harness and its StubServer.
 * Results are read from StubServer's dispatch.log lines, the service and helper logs, the helper's
 * exit code and the pid in the lock file. xUnit creates the class anew for each test, and both the
 * constructor and Dispose stop the service, so every test starts and ends with none running. The
 * tests cover service start, stop, pause and resume, and the helper's report, subscribe, restart
 * and self-update commands.
 */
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
        // A one-second interval makes rounds follow quickly enough to count within the waits.
        H.WriteConfig("<add key=\"CheckIntervalSeconds\" value=\"1\" />");
        Harness.StartServiceAndWaitForMeta();
        // WriteConfig sets no InstallID, so the running service must have added it.
        Assert.NotNull(ZenlefenConfigSettings.ReadSetting(Harness.ConfigFile, "InstallID"));

        Harness.StopService();
        Assert.Contains("Client stopped", Harness.ServiceLog());
        int rounds = H.Dispatched().Length;
        string helperLog;
        // With the service stopped, the helper still exits 0 but logs that it cannot connect.
        Assert.Equal(0, Harness.RunHelper("multiplesubscribe=12", out helperLog));
        Assert.Contains("Cannot connect", helperLog);
        // 1.5 s is more than the one-second interval, so no new line shows that no round ran after
        // the stop.
        Thread.Sleep(1500);
        Assert.Equal(rounds, H.Dispatched().Length);
    }

    [Fact]
    public void Service_PauseStopsRoundsUntilContinue()
    {
        H.WriteConfig("<add key=\"CheckIntervalSeconds\" value=\"1\" />");
        Harness.StartServiceAndWaitForMeta();
        Harness.Signal("USR1");
        // Letting a round already in progress finish before taking the count.
        Thread.Sleep(1500);
        int rounds = H.Dispatched().Length;
        Thread.Sleep(2500);
        // At one round a second, 2.5 s would add lines if the pause had not held.
        Assert.Equal(rounds, H.Dispatched().Length);
        Harness.Signal("USR2");
        // rounds counts all lines, at least as many as the VERSION_CHECK NULL lines, so reaching
        // rounds + 1 of these needs a round after USR2.
        H.WaitDispatched("VERSION_CHECK NULL", rounds + 1);
    }

    [Fact]
    public void Service_DebugAnswersHello()
    {
        // Debug works on an instance that was never started.
        Assert.Equal("hello x", new HiPatchService().Debug("x"));
    }

    [Fact]
    public void Helper_ReportsInstallAndUninstallWithOneKeptInstallID()
    {
        H.WriteConfig();
        string log;
        Assert.Equal(0, Harness.RunHelper("reportinstall", out log));
        // Read after the first run, since the helper writes InstallID into the config.
        string id = ZenlefenConfigSettings.ReadSetting(Harness.ConfigFile, "InstallID");
        H.WaitDispatched("REPORT_INSTALL " + id + " :: 5001");
        Assert.Equal(0, Harness.RunHelper("reportuninstall", out log));
        // The same id in both reports shows the helper keeps the stored InstallID rather than
        // making a new one.
        H.WaitDispatched("REPORT_UNINSTALL " + id + " :: 5001");
    }

    [Fact]
    public void Helper_ReportsFailuresAndRefusesNonNumberSource()
    {
        H.WriteConfig();
        string log;
        Assert.Equal(0, Harness.RunHelper("reportvideocardfailure=3 reportosfailure=4", out log));
        H.WaitDispatched("REPORT_INSTALL_FAILURE");
        // Both reports come from one run; 3 gives source 5003 with error -1, and 4 gives 5004 with
        // error -2.
        Assert.Contains(H.Dispatched(), l => l.EndsWith(":: 5003 error -1"));
        Assert.Contains(H.Dispatched(), l => l.EndsWith(":: 5004 error -2"));
        // A non-number value makes the helper exit 255 and log the FormatException.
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
        // Gives the first round's line time to reach the log before the count.
        Thread.Sleep(500);
        int rounds = H.Dispatched().Count(l => l == "VERSION_CHECK NULL");
        string log;
        Assert.Equal(0, Harness.RunHelper("bumpservice", out log));
        // No short interval is set here, so the extra line is expected to come from the bump.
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
        // Product 12 is installed under GamesFolder as "Arena"; 99 only produces the failure
        // message.
        Assert.True(Directory.Exists(Path.Combine(games, "Arena")));

        Harness.StopService();
        int before = H.Dispatched().Length;
        Harness.StartService();
        // Only lines after the restart count, so a VERSION_CHECK 12 there shows the subscription
        // was stored and reloaded.
        Harness.Wait(() => H.Dispatched().Skip(before).Contains("VERSION_CHECK 12"), "product 12 checked after restart");
    }

    [Fact]
    public void Helper_RestartRunsServiceAgainUnderNewPid()
    {
        H.WriteConfig();
        Harness.StartService();
        int pid = Harness.ServicePid();
        string log;
        Assert.Equal(0, Harness.RunHelper("restart", out log));
        Harness.Wait(() => Harness.ServicePid() != 0, "service running again");
        // The restarted service must be a new process, not the old one still running.
        Assert.NotEqual(pid, Harness.ServicePid());
    }

    string UpdateFolders(out string from, out string to, out string temp)
    {
        // The folder name contains spaces, so the returned command is quoted to stay one argument.
        string root = Path.Combine(H.DataDir, "install folder " + Guid.NewGuid().ToString("N"));
        from = Path.Combine(root, "from");
        to = Path.Combine(root, "to");
        temp = Path.Combine(root, "temp");
        ZenlefenUtils.RecursiveDirCopyNotClean(Harness.ServiceDir, to);
        ZenlefenUtils.RecursiveDirCopyNotClean(Harness.ServiceDir, from);
        Directory.CreateDirectory(temp);
        // Marks which build is where: "to", the running service folder, holds 1 and "from" holds
        // 2.
        File.WriteAllText(Path.Combine(to, "version.txt"), "1");
        File.WriteAllText(Path.Combine(from, "version.txt"), "2");
        H.WriteConfig();
        Harness.StartService(to);
        // Argument format is from|to|temp.
        return "\"updatepatcher=" + from + "|" + to + "|" + temp + "\"";
    }

    [Fact]
    public void Helper_UpdatePatcherCopiesNewBuildAndRestartsService()
    {
        string from, to, temp, log;
        string command = UpdateFolders(out from, out to, out temp);
        string launcher = Path.Combine(H.DataDir, "ZenlefenLauncher");
        // A copy of /bin/sleep named ZenlefenLauncher, run for 60 s, makes a process by that name
        // the helper finds running.
        File.Copy("/bin/sleep", launcher);
        var open = Harness.Start(launcher, "60", temp);
        // The helper refuses with 255 while it runs, leaving the service up.
        Assert.Equal(255, Harness.RunHelper(command, out log));
        open.Kill();
        open.WaitForExit();
        Assert.Contains("still running ZenlefenLauncher.exe", log);
        Assert.NotEqual(0, Harness.ServicePid());
        Assert.True(File.Exists(Path.Combine(temp, "HRUPPROG.EXIT")));
        // Deleted so that finding it again later shows the second run made it.
        File.Delete(Path.Combine(temp, "HRUPPROG.EXIT"));

        int pid = Harness.ServicePid();
        Assert.Equal(0, Harness.RunHelper(command, out log));
        Assert.Equal("2", File.ReadAllText(Path.Combine(to, "version.txt")));
        Assert.NotEqual(0, Harness.ServicePid());
        Assert.NotEqual(pid, Harness.ServicePid());
        var cwd = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("readlink", "/proc/" + Harness.ServicePid() + "/cwd") { UseShellExecute = false, RedirectStandardOutput = true });
        // The restarted service must run from the updated folder, read through /proc/pid/cwd.
        Assert.Equal(to, cwd.StandardOutput.ReadToEnd().Trim());
        Assert.Equal("100", File.ReadAllText(Path.Combine(temp, "HRUPPROG.TXT")));
        Assert.True(File.Exists(Path.Combine(temp, "HRUPPROG.EXIT")));
        // No working subfolders may be left in temp after a good update.
        Assert.Empty(Directory.GetDirectories(temp));
    }

    [Fact]
    public void Helper_UpdatePatcherRestoresBackupWhenCopyFails()
    {
        string from, to, temp, log;
        string command = UpdateFolders(out from, out to, out temp);
        // Without the source folder the copy fails, so the helper must put the old build back.
        Directory.Delete(from, true);
        Assert.Equal(0, Harness.RunHelper(command, out log));
        Assert.Contains("Restore backup", log);
        // The old version file and service executable are restored, and the service is running
        // again.
        Assert.Equal("1", File.ReadAllText(Path.Combine(to, "version.txt")));
        Assert.True(File.Exists(Path.Combine(to, "HiPatchService.exe")));
        Assert.NotEqual(0, Harness.ServicePid());
    }
}
