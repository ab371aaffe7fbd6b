/*
 * Starts the StubServer program on a free loopback port, giving it a private data folder and its
 * own copy of products.json, and reads back the dispatch.log it writes. Solution root, service,
 * helper and StubServer folders are all found from where the test binary runs. Static helpers run
 * the service under mono-service with a lock file holding its pid, send it signals with kill, read
 * its logs, and run the helper so that only the log text from that run is returned. Through the
 * "service" collection one instance serves every test in that collection, and disposing it stops
 * the service and kills StubServer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the built programs as their users do: the dispatch stand-in, the service under
/// mono-service and the helper with TEMP=/tmp.
/// </summary>
public class Harness : IDisposable
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The test binary's folder below Root/tests, for example "bin/Debug" when the tests run from
    /// Root/tests/bin/Debug/. Reusing it takes the service, helper and StubServer from the same
    /// build configuration.
    /// </summary>
    static readonly string BinSuffix = AppDomain.CurrentDomain.BaseDirectory.Substring(Path.Combine(Root, "tests").Length).Trim('/');
    public static readonly string ServiceDir = Path.Combine(Root, "001_ZenlefenPatcher", BinSuffix);
    public static readonly string HelperDir = Path.Combine(Root, "002_ZenlefenPatcher", BinSuffix);
    public const string LockFile = "/tmp/HiPatchService.lock";
    public const string HelperLog = "/tmp/ZenleFenUpdateInstallLog.txt";
    /// <summary>
    /// Taken from the service's own static members, so the config written here is at the path those
    /// members give.
    /// </summary>
    public static readonly string ConfigDir = Zenlefen.Patcher.HiPatchService.AppDataPath;
    public static readonly string ConfigFile = Zenlefen.Patcher.HiPatchService.ApplicationConfigFile;

    /// <summary>
    /// A new GUID for each Harness, so dispatch.log and cases from other runs are never mixed in.
    /// </summary>
    public readonly string DataDir = Path.Combine(Path.GetTempPath(), "stub" + Guid.NewGuid().ToString("N"));
    public readonly string ProductsFile;
    public readonly int Port = FreePort();
    Process Stub;

    public Harness()
    {
        Directory.CreateDirectory(DataDir);
        ProductsFile = Path.Combine(DataDir, "products.json");
        // StubServer compares this file's last write time with the client's and reads products
        // from it, so each run works on a copy rather than on the checked-in file.
        File.Copy(Path.Combine(Root, "stubs", "StubServer", "products.json"), ProductsFile);
        // Arguments are port, products file and data folder, the order in which StubServer reads
        // args[0], args[1] and args[2].
        Stub = Start("mono", Path.Combine(Root, "stubs", "StubServer", BinSuffix, "StubServer.exe") + " " + Port + " " + ProductsFile + " " + DataDir, Root);
        // A successful TCP connect means StubServer's listener has started; the probe connection
        // is closed right away.
        Wait(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch { return false; } }, "stand-in up");
    }

    static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Climbs one folder at a time until Zenlefen.sln is found. TrimEnd is needed because
        // BaseDirectory ends in '/', and GetDirectoryName of "a/b/" would return "a/b" again.
        while (!File.Exists(Path.Combine(dir, "Zenlefen.sln")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port. Stopping the listener releases it for the caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static Process Start(string file, string args, string dir)
    {
        var info = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false };
        // Every process started here gets TEMP=/tmp, the folder that LockFile and HelperLog point
        // into.
        info.EnvironmentVariables["TEMP"] = "/tmp";
        return Process.Start(info);
    }

    public static void Wait(Func<bool> condition, string what, int seconds = 30)
    {
        // The condition is checked every 100 ms. The assert fails the test with the message only
        // after the deadline has passed and the condition is still false.
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// A fresh service config pointing at this stand-in; extra is more appSettings XML.
    /// </summary>
    public void WriteConfig(string extra = "")
    {
        // The whole folder is deleted first, so an InstallID or other setting left by an earlier
        // test does not carry over.
        if (Directory.Exists(ConfigDir))
            Directory.Delete(ConfigDir, true);
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(ConfigFile, "<configuration><appSettings><add key=\"DispatchURL0\" value=\"http://127.0.0.1:" + Port +
            "/dispatch\" /><add key=\"InstallSource\" value=\"1\" />" + extra + "</appSettings></configuration>");
    }

    public string[] Dispatched()
    {
        string log = Path.Combine(DataDir, "dispatch.log");
        // Returns an empty array until StubServer has logged its first packet.
        return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
    }

    public void WaitDispatched(string line, int atLeast = 1)
    {
        // Counts lines starting with the prefix. With atLeast = n it waits for the n-th such
        // record, not just any.
        Wait(() => Dispatched().Count(l => l.StartsWith(line)) >= atLeast, line);
    }

    public static int ServicePid()
    {
        int pid; // mono-service makes the lock file before it writes the pid in
        // The /proc check makes a lock left by a dead service count as stopped, giving 0.
        return File.Exists(LockFile) && int.TryParse(File.ReadAllText(LockFile).Trim(), out pid) && Directory.Exists("/proc/" + pid) ? pid : 0;
    }

    public static void StartService(string dir = null)
    {
        // Precondition: no service is running.
        Assert.Equal(0, ServicePid());
        File.Delete(LockFile); // mono-service refuses to start beside the lock of one that died
        // WaitForExit only waits for the mono-service launch command. Readiness is then taken from
        // the pid in the lock file.
        Start("mono-service", "-l:" + LockFile + " HiPatchService.exe", dir ?? ServiceDir).WaitForExit();
        Wait(() => ServicePid() != 0, "service start");
    }

    public static string ServiceLog()
    {
        string logs = Path.Combine(ConfigDir, "Logs");
        // All files in Logs matching "2*.log" are joined into one string, or "" when the folder is
        // missing.
        return Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs, "2*.log").Select(File.ReadAllText)) : "";
    }

    /// <summary>
    /// Starts the service and waits until its first round has loaded the product list.
    /// </summary>
    public static void StartServiceAndWaitForMeta()
    {
        StartService();
        // "Dispatch: META" is how HPREPLY_DISPATCH prints a META reply, so it shows the product
        // list has arrived.
        Wait(() => ServiceLog().Contains("Dispatch: META"), "first round");
    }

    public static void Signal(string signal)
    {
        Process.Start("kill", "-" + signal + " " + ServicePid()).WaitForExit();
    }

    public static void StopService()
    {
        if (ServicePid() == 0)
            return;
        Signal("TERM");
        Wait(() => ServicePid() == 0, "service stop");
    }

    /// <summary>
    /// Runs the helper; gives its exit code and what it added to its log.
    /// </summary>
    public static int RunHelper(string args, out string log)
    {
        // The log's current length marks where this run's text begins; it is 0 when there is no
        // log yet.
        long start = File.Exists(HelperLog) ? new FileInfo(HelperLog).Length : 0;
        Process helper = Start("mono", "ZenlefenPatcher.exe " + args, HelperDir);
        Assert.True(helper.WaitForExit(120000));
        // ReadWrite sharing lets the log open even while another process still holds it for
        // writing. FileMode.Open throws if the helper never created the log.
        using (var stream = new FileStream(HelperLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            stream.Position = start;
            log = new StreamReader(stream).ReadToEnd();
        }
        return helper.ExitCode;
    }

    public void Dispose()
    {
        // The service is stopped before StubServer is killed.
        StopService();
        Stub.Kill();
    }
}

/// <summary>
/// Test classes marked [Collection("service")] share one Harness, and xUnit does not run tests of
/// one collection in parallel.
/// </summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<Harness> { }
