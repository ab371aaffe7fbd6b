/*
 * Tests the shared library's logging, assembly loading, probability, threading, random-number,
 * remoting, configuration, performance-counter, encryption and statistics helpers, with one xUnit
 * fact per area. The two AppDomain facts create a domain named "second" with the current setup and
 * unwrap MarshalByRefObject types into it, so their calls cross the domain boundary and report
 * that domain's name. Facts that change process-wide state, such as precalculated normal draws or
 * a config folder under app data, undo it in finally blocks. Most facts check exact worked values,
 * while the sampling facts check ranges over a few hundred or thousand draws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Xunit;
using Zenlefen.Logger;
using Zenlefen.Probability;
using Zenlefen.Utilities;

public interface IProbe { string Where(); }

/// <summary>
/// Derives from MarshalByRefObject, so a caller in another domain gets a proxy and Where runs in,
/// and names, the domain that holds the object.
/// </summary>
public class ProbeTarget : MarshalByRefObject, IProbe
{
    public string Where() { return AppDomain.CurrentDomain.FriendlyName; }
}

/// <summary>
/// Created inside the second domain, it sends a warning entry to a logger owned by the first domain
/// and stamps the entry with its own domain's name.
/// </summary>
public class RemoteLogCaller : MarshalByRefObject
{
    public void Log(CrossDomainLogger logger, string message)
    {
        logger.LogCallbackForDLLs(new QLogEntry(message, LOG_LEVEL.L3_WARN, AppDomain.CurrentDomain.FriendlyName));
    }
}

public class SharedLibraryTests
{
    /// <summary>
    /// Passes the current domain's setup so the new domain has the same base directory and can load
    /// the test assembly.
    /// </summary>
    static AppDomain SecondDomain()
    {
        return AppDomain.CreateDomain("second", null, AppDomain.CurrentDomain.SetupInformation);
    }

    /// <summary>
    /// For a MarshalByRefObject type the returned object is a proxy to an instance that lives in
    /// the given domain.
    /// </summary>
    static T CreateIn<T>(AppDomain domain)
    {
        return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
    }

    [Fact]
    public void CrossDomainLogger_EntryFromSecondDomainReachesQLogger()
    {
        var logger = new QLogger(true, null, null);
        var forwarder = new CrossDomainLogger();
        // The forwarder is the object handed across the boundary; the QLogger it wraps stays in
        // this domain and receives the entry.
        forwarder.SetLogger(logger);
        AppDomain domain = SecondDomain();
        try
        {
            CreateIn<RemoteLogCaller>(domain).Log(forwarder, "from afar");
        }
        finally { AppDomain.Unload(domain); }
        // The entry is read after the second domain is unloaded, so it must already be held by the
        // logger in this domain.
        QLogEntry entry = logger.NextMessage;
        Assert.Equal("from afar", entry.Message);
        Assert.Equal("second", entry.Module);
    }

    [Fact]
    public void CrossDomainAssemblyLoader_LoadsAndBindsInSecondDomain()
    {
        AppDomain domain = SecondDomain();
        try
        {
            var loader = CreateIn<CrossDomainAssemblyLoader>(domain);
            Assembly tests = typeof(IProbe).Assembly;
            // The loader runs in the second domain and loads this test assembly from its code base
            // under ID 7.
            loader.Load(tests.GetName(), 7, tests.CodeBase);
            Assert.Equal(7, loader.ID);
            // ProbeTarget is the only IProbe type here, and "second" shows that its instance was
            // created in the loader's domain, not this one.
            Assert.Equal("second", ((IProbe)loader.BindToInterface(typeof(IProbe))).Where());
            // Binding to an interface that the loaded assembly has no type for is expected to
            // throw a plain Exception.
            Assert.Throws<Exception>(() => loader.BindToInterface(typeof(ICloneable)));
        }
        finally { AppDomain.Unload(domain); }
    }

    [Fact]
    public void AssemblyLocator_ResolvesLoadedAssemblyByFullName()
    {
        AssemblyLocator.Init(null);
        // A run-only dynamic assembly has no file on disk, and the GUID keeps its name unique on
        // every run.
        var dynamic = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("LocatorProbe" + Guid.NewGuid().ToString("N")), AssemblyBuilderAccess.Run);
        // After Init, loading by full name is expected to return the same assembly object that is
        // already loaded, not a new one.
        Assert.Same(dynamic, Assembly.Load(dynamic.FullName));
    }

    /// <summary>
    /// Sample always returns 0, which feeds the normal draw a zero uniform value at the edge of its
    /// range.
    /// </summary>
    class ZeroRandom : Random
    {
        protected override double Sample() { return 0; }
    }

    [Fact]
    public void Probability_SamplesMeansDensitiesAndReplays()
    {
        var r = new Random(5);
        // The table covers the integers 0 to 4 inclusive.
        var tab = new TabularIntegerPD(0, 4);
        foreach (int x in new[] { 0, 1, 3 })
            tab.DebugSetPDF(x, 0);
        tab.DebugSetPDF(4, 0.6);
        // With 0, 1 and 3 set to zero, only 2 and 4 may ever be drawn.
        Assert.All(Enumerable.Range(0, 200).Select(i => tab.GetSample(r)), s => Assert.Contains(s, new[] { 2, 4 }));
        // 0.75 and the later 0.25 for value 2 match 0.6 and 0.2 rescaled to sum to one: 0.6 / 0.8
        // = 0.75.
        Assert.Equal(0.75, tab.p(4), 6);
        Assert.Equal(3, tab.Mean);
        var clone = (TabularIntegerPD)tab.Clone();
        clone.DebugSetPDF(2, 0);
        // Changing the clone leaves the original's p(2) at 0.25, so the clone holds its own table.
        Assert.Equal(0.25, tab.p(2), 6);
        // A fresh table over 0..2 or 0..6 has its mean at the middle value, 1 or 3.
        Assert.Equal(1, new TabularIntegerPD(0, 2).Mean);
        Assert.Equal(3, new TabularIntegerPD(0, 6).Mean);

        var normal = new SingleNormalPD(5, 2);
        Assert.InRange(Enumerable.Range(0, 4000).Average(i => normal.GetSample(r)), 4.8, 5.2);
        // The peak density of a normal with SD 2 is 1 / (2·√(2π)) ≈ 0.199471.
        Assert.Equal(0.199471, normal.p(5), 5);
        Assert.Equal(2, ((SingleNormalPD)normal.Clone()).StdDev);
        Assert.False(double.IsInfinity(SingleNormalPD.GetN_0_1_Sample(new ZeroRandom())));

        // Two components are used, at means 0 and 100, with equal weights.
        var mix = new MixtureModelPD(3, 0, 100, 1, 2);
        mix.SetMeanAndSD(new double[] { 0, 100 }, new double[] { 2, 2 }, new double[] { 0.5, 0.5 });
        // Mean is the weighted sum 0.5·0 + 0.5·100 = 50.
        Assert.Equal(50, mix.Mean);
        // At 0 the far component adds almost nothing, so the density is half the single-normal
        // peak for SD 2.
        Assert.Equal(0.5 * 0.199471, mix.p(0), 5);
        // 12 is six SDs of 2, so each sample should lie near one of the two component means.
        Assert.All(Enumerable.Range(0, 200).Select(i => mix.GetSample(r)), s => Assert.True(Math.Abs(s) < 12 || Math.Abs(s - 100) < 12));

        // While precalculated draws are on, GetSample is called with null and still returns
        // values; the finally block turns the mode off for other tests.
        SingleNormalPD.SetToUsePreCalculatedRandomDraws(new Random(9));
        try
        {
            int index = SingleNormalPD.GetSampleIndexForRandom();
            double[] first = Enumerable.Range(0, 3).Select(i => normal.GetSample(null)).ToArray();
            // Rewinding the shared draw index must replay exactly the same three samples.
            SingleNormalPD.SetSampleIndexForRandom(index);
            Assert.Equal(first, Enumerable.Range(0, 3).Select(i => normal.GetSample(null)).ToArray());
        }
        finally { SingleNormalPD.SetToUsePreCalculatedRandomDraws(null); }
    }

    [Fact]
    public void InOrderMutex_AdmitsWaitersInArrivalOrder()
    {
        var mutex = new InOrderMutex();
        var order = new List<int>();
        // The main thread holds the mutex first, so every worker has to queue.
        mutex.WaitOne();
        var threads = new List<Thread>();
        for (int id = 1; id <= 3; id++)
        {
            int me = id;
            var t = new Thread(() => { mutex.WaitOne(); lock (order) order.Add(me); Thread.Sleep(20); mutex.Release(); });
            t.Start();
            threads.Add(t);
            // The 60 ms gap lets each worker block in WaitOne before the next one starts, which
            // fixes the arrival order as 1, 2, 3.
            Thread.Sleep(60);
        }
        // Only now can the workers run; each releases in turn after recording its id.
        mutex.Release();
        threads.ForEach(t => t.Join());
        Assert.Equal(new[] { 1, 2, 3 }, order);
    }

    [Fact]
    public void QRand_RepeatsRestoresJumpsAndBounds()
    {
        QRand a = new QRand(42), b = new QRand(42);
        ulong[] sequence = Enumerable.Range(0, 12).Select(i => a.NextUlong()).ToArray();
        // Two generators with the same seed give the same 12 values.
        Assert.Equal(sequence, Enumerable.Range(0, 12).Select(i => b.NextUlong()));

        ulong[] state = a.GetState().ToArray();
        uint counter = a.Counter;
        ulong next = a.NextUlong();
        // Restoring the saved state and counter makes the next value repeat the one drawn just
        // after the save.
        a.SetState(state, counter);
        Assert.Equal(next, a.NextUlong());
        a.ResetToInitialState();
        Assert.Equal(sequence[0], a.NextUlong());

        var c = new QRand(42);
        // Setting Counter forward jumps ahead, so the next value equals the eleventh value,
        // sequence[10], from a fresh generator.
        c.Counter = 10;
        Assert.Equal(sequence[10], c.NextUlong());
        // Moving Counter back from 11 to 3 is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => c.Counter = 3);

        var bytes = new byte[11];
        new QRand(42).NextBytes(bytes);
        // The bytes of each 64-bit value come most significant first: BitConverter's little-endian
        // bytes reversed.
        Assert.Equal(BitConverter.GetBytes(sequence[0]).Reverse(), bytes.Take(8));
        // The last 3 of the 11 bytes are the top 3 bytes of the second value; the rest of that
        // value goes unused.
        Assert.Equal(BitConverter.GetBytes(sequence[1]).Reverse().Take(3), bytes.Skip(8));
        // Next(5) should return values from 0 to 4.
        Assert.All(Enumerable.Range(0, 500).Select(i => a.Next(5)), v => Assert.InRange(v, 0u, 4u));
    }

    [Fact]
    public void RemotingLeaseSponsor_RenewsUntilMarkedForDisposal()
    {
        var sponsor = new RemotingLeaseSponsor(30);
        Assert.Equal(TimeSpan.FromSeconds(30), sponsor.Renewal(null));
        sponsor.MarkForDisposal();
        // Once marked for disposal the sponsor renews for zero time, which lets the remoting lease
        // expire.
        Assert.Equal(TimeSpan.Zero, sponsor.Renewal(null));
    }

    [Fact]
    public void ZenlefenConfigSettings_ReadsWritesAndRemoves()
    {
        // The GUID gives a folder that no other run uses; the finally block deletes it.
        string program = "ConfigTest" + Guid.NewGuid().ToString("N");
        string path = ZenlefenConfigSettings.GetConfigFilePath(program);
        Directory.CreateDirectory(ZenlefenConfigSettings.GetAppDataPath(program));
        try
        {
            File.WriteAllText(path, "<configuration><appSettings><add key=\"a\" value=\"1\" /></appSettings></configuration>");
            Assert.Equal("1", ZenlefenConfigSettings.ReadSetting(path, "a"));
            Assert.Null(ZenlefenConfigSettings.ReadSetting(path, "b"));
            ZenlefenConfigSettings.WriteSetting(path, "a", "2");
            // A key with an apostrophe and double quotes must survive the write and read back
            // unchanged.
            ZenlefenConfigSettings.WriteSetting(path, "it's \"q\"", "3");
            Assert.Equal("3", ZenlefenConfigSettings.ReadSetting(path, "it's \"q\""));
            var all = ZenlefenConfigSettings.ReadAllSettings(path);
            // Keys come back in file order: the existing key first, then the added one.
            Assert.Equal(new[] { "a", "it's \"q\"" }, all.Keys);
            Assert.Equal("2", all["a"]);
            // RemoveSetting takes the program name, not the file path.
            ZenlefenConfigSettings.RemoveSetting(program, "a");
            Assert.Null(ZenlefenConfigSettings.ReadSetting(path, "a"));
            // Removing a key a second time throws, and the message says it does not exist.
            Assert.Contains("does not exist", Assert.Throws<Exception>(() => ZenlefenConfigSettings.RemoveSetting(program, "a")).Message);
            File.WriteAllText(path, "<configuration />");
            // A file with no appSettings section makes both reading and writing throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => ZenlefenConfigSettings.ReadSetting(path, "a"));
            Assert.Throws<InvalidOperationException>(() => ZenlefenConfigSettings.WriteSetting(path, "a", "1"));
        }
        finally { Directory.Delete(ZenlefenConfigSettings.GetAppDataPath(program), true); }
    }

    [Fact]
    public void PerformanceMonitors_ReadValuesAndCountMisses()
    {
        string pid = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
        var counter = new ZenlefenPerformanceMonitor("Process", "Virtual Bytes", pid);
        Assert.True(counter.NewValue > 0);
        var memory = new ZenlefenVirtualMemoryMonitor();
        Assert.True(memory.NewValue > 0);
        Assert.True(memory.WithinLimits);
        // With a first limit of float.MaxValue the memory reading stays within limits.
        memory.SetLimits(float.MaxValue, 1, 2);
        Assert.True(memory.WithinLimits);
        // With these limits the process's real virtual byte count falls outside them on every
        // read.
        counter.SetLimits(1, 0, 2);
        Assert.False(counter.WithinLimits);
        Assert.False(counter.InError);
        Assert.False(counter.WithinLimits);
        // The first failed check leaves InError false and the second sets it, so misses are
        // counted over successive reads.
        Assert.True(counter.InError);

        bool spin = true;
        // The background busy thread gives the process CPU time to measure, and IsBackground keeps
        // it from holding the process open.
        new System.Threading.Thread(() => { while (System.Threading.Volatile.Read(ref spin)) { } }) { IsBackground = true }.Start();
        ZenlefenPerformanceMonitor cpu = ZenlefenPerformanceMonitor.GetProcessCPUTimeCounter(pid);
        int first = ZenlefenPerformanceMonitor.CurrentCPUusage;
        // The sleep of just over a second gives the CPU counters an interval to sample between
        // readings.
        System.Threading.Thread.Sleep(1100);
        Assert.True(cpu.NewValue > 0);
        Assert.True(ZenlefenPerformanceMonitor.CurrentCPUusage > 0);
        spin = false;
    }

    [Fact]
    public void Encryption_SignsVerifiesAndRoundTrips()
    {
        byte[] pair, pub, data = { 1, 2, 3, 4, 5 };
        ZenlefenPublicKeyEncryption.GenerateKeyPairs(out pair, out pub);
        var signer = new ZenlefenPublicKeyEncryption(pair);
        var verifier = new ZenlefenPublicKeyEncryption(pub);
        byte[] signature = signer.Sign(data);
        Assert.True(verifier.Verify(data, signature));
        // The signature is 256 bytes, the size of a 2048-bit RSA key.
        Assert.Equal(2048 / 8, signature.Length);
        data[0] = 9;
        Assert.False(verifier.Verify(data, signature));
        // Data encrypted with the public key is decrypted with the key pair.
        Assert.Equal(data, signer.Decrypt(verifier.Encrypt(data)));

        byte[] key = ZenlefenSingleKeyEncryption.GenerateKey(), text = new byte[100];
        new Random(3).NextBytes(text);
        var plain = new ZenlefenSingleKeyEncryption(key);
        var withIV = new ZenlefenSingleKeyEncryption(key, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        Assert.Equal(text, plain.Decrypt(plain.Encrypt(text)));
        Assert.Equal(text, withIV.Decrypt(withIV.Encrypt(text)));
        // The same key with a different IV gives different ciphertext for the same text.
        Assert.NotEqual(plain.Encrypt(text), withIV.Encrypt(text));
        // Input one byte over MAX_LEN is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => plain.Encrypt(new byte[ZenlefenSingleKeyEncryption.MAX_LEN + 1]));
    }

    [Fact]
    public void RangeCondenserAndStats()
    {
        var condenser = new ZenlefenRangeCondenser();
        Assert.Equal("", condenser.ToString());
        // Unordered and duplicate input is accepted; sorted and deduplicated it is 0, 1, 2, 3, 7,
        // 9, 10.
        foreach (long x in new long[] { 10, 1, 3, 2, 2, 7, 9, 0 })
            condenser.Add(x);
        Assert.Equal(new[] { 0L, 7, 9 }, condenser.GetRanges().Select(p => p.Start));
        Assert.Equal(new[] { 3L, 7, 10 }, condenser.GetRanges().Select(p => p.End));
        // Runs print as "start-end" and a lone value such as 7 on its own, joined by "; ".
        Assert.Equal("0-3; 7; 9-10", condenser.ToString());

        int max, min;
        ZenlefenStats.Range(new[] { 4, -2, 9 }, out max, out min);
        Assert.Equal(new[] { 9, -2 }, new[] { max, min });
        Assert.Equal(4, ZenlefenStats.Median(new[] { 9, 1, 4 }));
        Assert.Equal(2.5, ZenlefenStats.Average(new[] { 1, 2, 3, 4 }));
        // For this data the mean is 5 and the population variance 4, so the SD is exactly 2.
        Assert.Equal(2, ZenlefenStats.StandardDeviation(new double[] { 2, 4, 4, 4, 5, 5, 7, 9 }), 9);
        // The second series falls by 2 each time the first rises by 1, a perfect negative
        // correlation.
        Assert.Equal(-1, ZenlefenStats.CorrelationCoefficient(new double[] { 1, 2, 3 }, new double[] { 6, 4, 2 }), 9);
    }
}
