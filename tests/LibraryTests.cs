/*
 * Exercises library classes directly, without any process. QLogger is checked for level and module
 * filtering, reading a written log file back (also after a restart line), its exception log,
 * concurrent reading while logging and clearing, and trimming a log folder to a size.
 * IPRangeLocation is saved, loaded into its static table and queried. RuntimeDLL is checked to
 * verify an MD5 before loading. The test also checks how Product orders and selects versions, and
 * that every resource in a resources class can be loaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Xunit;
using Zenlefen.Logger;
using Zenlefen.Patcher.Data;
using Zenlefen.Utilities;

public class LibraryTests
{
    /// <summary>
    /// Each call gives a new empty folder, so tests never share log files.
    /// </summary>
    static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "zt" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void QLogger_FiltersWritesAndReadsBackMultiLineEntries()
    {
        string dir = NewTempDir();
        var file = new QLogger(true, dir, null);
        // This debug entry stays in memory but is not written to the file: the read-back below
        // finds only the info and error entries.
        file.LogDebug0("net", "hidden from file");
        file.LogInfo("net", "first");
        file.LogError("disk", "two" + Environment.NewLine + "lines");
        file.FilterModule = "net";
        // The list comes newest first, hence Reverse to compare in the order of logging.
        Assert.Equal(new[] { "hidden from file", "first" }, file.GetLogEntriesFiltered(0, LOG_LEVEL.L0_DEBUG, null).Where(e => e.Module == "net").Reverse().Select(e => e.Message));
        // Two entries remain once FilterModule is "net": the debug and the info entry.
        Assert.Equal(2, file.MessageCount);
        file.FilterText = "first";
        Assert.Equal("first", file.NextMessage.Message);
        // Exactly one entry comes back at level L3_WARN; the error is the only entry logged at
        // that level or higher.
        Assert.Single(file.GetLogEntriesFiltered(5, LOG_LEVEL.L3_WARN, null));

        string logFile = QLogger.GetNewestLogFile(dir);
        var back = QLogger.NewReadOnlyListLoggerFromFile(logFile);
        var entries = back.GetLogEntriesFiltered(0, LOG_LEVEL.L0_DEBUG, null);
        Assert.Equal(2, entries.Count);
        // Entries read back newest first, so [0] is the error, with its line break kept inside one
        // message.
        Assert.Equal("two" + Environment.NewLine + "lines", entries[0].Message);
        Assert.Equal(LOG_LEVEL.L4_ERROR, entries[0].Level);
        // "lines" alone, the continuation line of that message, is not a parseable entry line.
        Assert.Throws<FormatException>(() => new QLogEntry("lines"));
        string rolled = Path.Combine(NewTempDir(), "rolled.log");
        // A rolled file begins with the restart line, which the reader must skip. [1] is still
        // "first" because [0] is the newer error.
        File.WriteAllText(rolled, "Restart log file due to size constraints" + Environment.NewLine + File.ReadAllText(logFile));
        Assert.Equal("first", QLogger.NewReadOnlyListLoggerFromFile(rolled).GetLogEntriesFiltered(0, LOG_LEVEL.L0_DEBUG, null)[1].Message);

        file.LogException("disk", "write", new IOException("full"));
        // Exceptions go to a separate Exceptions.log in the same folder.
        Assert.Contains("full", File.ReadAllText(Path.Combine(dir, "Exceptions.log")));

        var list = new QLogger(true, null, null);
        Exception drainError = null;
        // Reads for two seconds, keeping any exception for the main thread to assert on.
        var drainer = new System.Threading.Thread(() => { try { for (DateTime until = DateTime.UtcNow.AddSeconds(2); DateTime.UtcNow < until; ) list.GetLogEntriesAsStrings(); } catch (Exception e) { drainError = e; } });
        drainer.Start();
        // Logs and clears in a loop until the reader thread ends, racing with
        // GetLogEntriesAsStrings.
        while (drainer.IsAlive) { for (int i = 0; i < 50; i++) list.LogInfo("m", "x"); list.Clear(); }
        Assert.Null(drainError);

        File.WriteAllText(Path.Combine(dir, "2000_old.log"), new string('x', 100));
        File.SetLastWriteTimeUtc(Path.Combine(dir, "2000_old.log"), DateTime.UtcNow.AddDays(-1));
        // The size limit equals the current log's size, so the older file dated a day back must be
        // deleted and only the current log kept.
        QLogger.TrimLogDirectoryToMaxSize(dir, new FileInfo(logFile).Length);
        // GetFullPath puts the found names in the same form as logFile.
        Assert.Equal(new[] { logFile }, Directory.GetFiles(dir, "2*.*").Select(Path.GetFullPath));
    }

    [Fact]
    public void IPRangeLocation_SavesLoadsAndLooksUp()
    {
        string file = Path.Combine(NewTempDir(), "ip.bin");
        IPRangeLocation.SerializeToFile(file, new[] {
            new IPRangeLocation(0x01000000, 0x01FFFFFF, "AU", "OC"),
            new IPRangeLocation(0x0A000000, 0x0AFFFFFF, "US", "NA"),
            new IPRangeLocation(0x50000000, 0x5000FFFF, "DE", "EU") });
        // InitDB loads the ranges into static state that the lookups below read.
        IPRangeLocation.InitDB(file);
        string country, continent;
        Assert.True(IPRangeLocation.LookupCountryAndContinentFromIP(IPAddress.Parse("80.0.1.2"), out country, out continent));
        Assert.Equal("DE", country);
        Assert.Equal("EU", continent);
        Assert.True(IPRangeLocation.LookupCountryAndContinentFromIP(IPAddress.Parse("1.2.3.4"), out country, out continent));
        Assert.Equal("AU", country);
        Assert.False(IPRangeLocation.LookupCountryAndContinentFromIP(IPAddress.Parse("9.9.9.9"), out country, out continent));
        Assert.Null(country);
    }

    [Fact]
    public void RuntimeDLL_ChecksHashBeforeLoading()
    {
        string path = typeof(QLogger).Assembly.Location;
        string dir = Path.GetDirectoryName(path), name = Path.GetFileName(path);
        byte[] hash;
        using (var md5 = System.Security.Cryptography.MD5.Create())
            hash = md5.ComputeHash(File.ReadAllBytes(path));
        RuntimeDLL dll = RuntimeDLL.NewFromFile(dir, name, hash);
        dll.WeakLoad();
        // The assembly is already loaded in this process, and WeakLoad gives back that same
        // instance.
        Assert.Same(typeof(QLogger).Assembly, dll.LoadedAssembly);
        hash[0] ^= 1;
        // One flipped bit in the expected MD5 makes NewFromFile itself throw, before any load is
        // attempted.
        Assert.Throws<InvalidDataException>(() => RuntimeDLL.NewFromFile(dir, name, hash));
    }

    [Fact]
    public void Product_AddVersionKeepsOrderAndGetVersionFilters()
    {
        var p = new Product { ProductID = 3, Name = "Game" };
        p.AddVersion(new VersionInfo { VersionNumber = 30, IsLive = true, IsRunnable = true, NewInstall = true });
        p.AddVersion(new VersionInfo { VersionNumber = 10, IsLive = true, IsRunnable = true, PatchFromVersionNumber = 5 });
        p.AddVersion(new VersionInfo { VersionNumber = 20, OnDeck = true, Status = VersionInfo.STATUS.IMPORTED, EnableMode = VersionInfo.ENABLE_MODE.ENABLED });
        // Versions added as 30, 10, 20 are kept in ascending order.
        Assert.Equal(new ulong[] { 10, 20, 30 }, p.Versions.Select(v => v.VersionNumber));
        // Of the two live versions, 10 and 30, LIVE selects 30.
        Assert.Equal(30ul, p.GetVersion(VERSIONTYPE.LIVE).VersionNumber);
        // Adding PATCH selects 10, the only live version with a PatchFromVersionNumber.
        Assert.Equal(10ul, p.GetVersion(VERSIONTYPE.LIVE | VERSIONTYPE.PATCH).VersionNumber);
        Assert.Equal(10ul, p.GetVersion(VERSIONTYPE.OLDEST).VersionNumber);
        // Only version 20 is on deck, imported and enabled.
        Assert.Equal(20ul, p.GetVersion(VERSIONTYPE.ON_DECK | VERSIONTYPE.IMPORTED | VERSIONTYPE.NON_TEST_ENABLED).VersionNumber);
        Assert.Null(p.GetVersion(VERSIONTYPE.LIVE, 7));
        Assert.Equal(30ul, p.LiveVersionNumber(VERSIONTYPE.NEW_INSTALL));
    }

    [Fact]
    public void LorroTecResources_EveryBitmapAndSoundResolves()
    {
        Type res = Type.GetType("LorroTec.Properties.Resources, LorroTecProperties");
        var props = res.GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
            .Where(p => p.PropertyType != typeof(System.Resources.ResourceManager) && p.PropertyType != typeof(System.Globalization.CultureInfo)).ToList();
        Assert.Equal(18, props.Count);
        foreach (var prop in props)
            Assert.NotNull(prop.GetValue(null));
        var bmp = (System.Drawing.Bitmap)res.GetProperty("Image300", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        // The shown check on the bitmap's contents is that Image300 is one pixel wide.
        Assert.Equal(1, bmp.Width);
    }
}
