/*
 * Checks the patcher data types without a server. It covers DriverEnforce text round trips and
 * version rules, and Game icon bytes, lookup, hashing and icon file cleanup. For packets it checks
 * hash checks and names. For Product it checks settings packed into text fields, server status,
 * news marker lines, the web status format and the two list hashes. It also checks the JSON
 * converter for IPAddress and the text forms of a dispatch reply and a WhitelistExecutable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Xunit;
using Zenlefen.Patcher.Data;

public class PatcherDataTests
{
    [Fact]
    public void DriverEnforce_RoundTripsAndMeetsRules()
    {
        var rule = new DriverEnforce { Code = "NV", Name = "GeForce", Type = DriverEnforce.TYPE.GreaterOrEqual, RegistryOrFile = "nv.dll", Version = "10", URL = "http://drivers.example" };
        // Parse of ToString must give a rule whose ToString is identical.
        var back = DriverEnforce.Parse(rule.ToString());
        Assert.Equal(rule.ToString(), back.ToString());
        Assert.Equal(DriverEnforce.TYPE.GreaterOrEqual, back.Type);
        Assert.False(rule.MeetsRule("9"));
        // Versions compare by number: "10.0.0" equals "10", and in the next line text after a
        // space is ignored.
        Assert.True(rule.MeetsRule("10.0.0"));
        Assert.True(rule.MeetsRule("11.0 beta"));
        Assert.False(rule.MeetsRule(null));
        rule.Version = "1.2.9";
        // Parts compare as numbers, not as text: 10 > 9 in the third part, although "1.2.10" sorts
        // before "1.2.9" as a string.
        Assert.True(rule.MeetsRule("1.2.10"));
        // "1.2" is lower than "1.2.9", so it fails GreaterOrEqual.
        Assert.False(rule.MeetsRule("1.2"));
        rule.Type = DriverEnforce.TYPE.Equal;
        // A trailing ".0" part still counts as equal to "1.2.9".
        Assert.True(rule.MeetsRule("1.2.9.0"));
        Assert.False(rule.MeetsRule("1.2.9.1"));
        rule.Type = DriverEnforce.TYPE.NotEqual;
        Assert.False(rule.MeetsRule("1.2.9"));
        Assert.True(rule.MeetsRule("1.3"));
        Assert.Contains("GeForce", rule.ErrorString);
        // For NotEqual the message carries the rule's Name and the banned version.
        Assert.Contains("known bad number v 1.2.9", rule.ErrorString);
    }

    [Fact]
    public void Game_IconBytesFindAndHash()
    {
        var game = new Game { ID = 987654, Name = "Arena" };
        game.Icon = new Bitmap(2, 3);
        // Bytes from one Game's icon must rebuild a bitmap of the same 2 by 3 size.
        var copy = new Game { ID = 987655, Name = "Arena", IconBytes = game.IconBytes };
        Assert.Equal(new Size(2, 3), copy.Icon.Size);
        copy.Icon = new Bitmap(4, 5);
        Assert.Equal(new Size(4, 5), copy.Icon.Size);
        var games = new[] { game, copy };
        Assert.Same(copy, Game.FindByID(987655, games));
        Assert.Null(Game.FindByID(1, games));
        ulong hash = Game.Hash(games);
        copy.Name = "Arena 2";
        // Renaming one game must change the list hash.
        Assert.NotEqual(hash, Game.Hash(games));
        Game.DeleteAllOldIconFiles();
        // After cleanup, no file matching *HRLPICON.png is left in the temp folder.
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "*HRLPICON.png"));
    }

    [Fact]
    public void Packets_HashAndNames()
    {
        var packet = new HPPJ_REPORT_INSTALL { SiteID = Guid.NewGuid(), MachineName = "box", Source = 5001 };
        packet.SetHash();
        Assert.True(packet.HashIsOK);
        packet.MachineName = "other";
        // Changing MachineName after SetHash breaks HashIsOK, so the hash covers that field.
        // StubServer answers 403 to such packets.
        Assert.False(packet.HashIsOK);
        // NAME is the type name without its "HPPJ_" prefix, which StubServer uses to find the
        // packet type again.
        Assert.Equal("REPORT_INSTALL", packet.NAME);
        Assert.Equal("FLUSH_CACHE", new HPPJ_FLUSH_CACHE().ToString());
    }

    [Fact]
    public void Product_PackedSettingsStatusNewsAndHashes()
    {
        var p = new Product { ProductID = 3, Name = "Game", GameID = 8 };
        p.AllowedLanguageCodes = new List<string> { "en", "http://video.example/intro.mp4" };
        p.UseSecurityInjection = true;
        // The security flag and the language list, including a URL entry, are packed into
        // UserWindowURL as "True|en,...".
        Assert.Equal("True|en,http://video.example/intro.mp4", p.UserWindowURL);
        Assert.Equal(new[] { "http://video.example/intro.mp4" }, p.VideoURLs);
        p.AllowedLanguageCodes = new List<string> { "de" };
        // Replacing the language list keeps the packed security flag.
        Assert.True(p.UseSecurityInjection);
        Assert.Equal(new[] { "de" }, p.AllowedLanguageCodes);

        var rule = new DriverEnforce { Code = "A", Name = "n", Type = DriverEnforce.TYPE.Equal, Version = "1", URL = "u" };
        p.DriverRules = new List<DriverEnforce> { rule, rule };
        p.TwitterURL += "|broken";
        // After a malformed "|broken" part is appended to TwitterURL, DriverRules must still give
        // both rules, duplicate included.
        Assert.Equal(new[] { rule.ToString(), rule.ToString() }, p.DriverRules.Select(r => r.ToString()));

        string status, desc; sbyte statusByte; DateTime time;
        p.SetServerStatus((sbyte)1, "fine", DateTime.UtcNow);
        p.GetServerStatus(out status, out desc, out time);
        // Status byte 1 reads back as the text "UP".
        Assert.Equal("UP", status);
        p.SetServerStatus("down", "maintenance", DateTime.UtcNow);
        p.GetServerStatus(out statusByte, out desc, out time);
        // The text "down" reads back as byte 0.
        Assert.Equal(0, statusByte);

        string c1, c2;
        p.SetLatestNews(new[] { "[CM]10.0.0.1", "news", "[CO]-fast" });
        // With only one "[CM]" line there is no pair of connections, so GetConnections returns
        // false.
        Assert.False(p.GetConnections(out c1, out c2));
        p.SetLatestNews(new[] { "[CM]10.0.0.1", "news", "[CM]10.0.0.2", "[CO]-fast" });
        // "[CM]" and "[CO]" lines are kept out of the plain news.
        Assert.Equal(new[] { "news" }, p.GetLatestNews());
        Assert.Equal(new[] { "-fast" }, p.CommandOptions);
        Assert.True(p.GetConnections(out c1, out c2));
        // Connections come in no fixed order, so they are sorted before comparing.
        Assert.Equal(new[] { "10.0.0.1", "10.0.0.2" }, new[] { c1, c2 }.OrderBy(c => c));
        p.SetLatestMultilingualNews("de", new[] { "Neuigkeiten" });
        Assert.Equal(new[] { "Neuigkeiten" }, p.GetLatestMultilingualNews("de"));
        // A language with no news of its own ("fr") falls back to the plain news.
        Assert.Equal(new[] { "news" }, p.GetLatestMultilingualNews("fr"));

        var statuses = new Dictionary<int, Product.LOCAL_STATUS> { { 3, Product.LOCAL_STATUS.INSTALLED_READY }, { 4, Product.LOCAL_STATUS.NOT_INSTALLED } };
        var versions = new Dictionary<int, ulong> { { 3, 42 } };
        Dictionary<int, Product.LOCAL_STATUS> statusBack; Dictionary<int, ulong> versionBack;
        Product.WebDeserialize(Product.WebSerialize(statuses, versions), out statusBack, out versionBack);
        Assert.Equal(statuses, statusBack);
        Assert.Equal(versions, versionBack);
        // Assert.Throws needs the exact type, so malformed text must throw System.Exception
        // itself, not a subclass.
        Assert.Throws<Exception>(() => Product.WebDeserialize("3AxA1A", out statusBack, out versionBack));

        var other = new Product { ProductID = 4, Name = "Other", GameID = 8 };
        var list = new[] { p, other };
        ulong only = Product.HashProductsOnly(list), full = Product.HashFull(list);
        other.Subscribed = true;
        // Subscribed changes HashFull but not HashProductsOnly.
        Assert.Equal(only, Product.HashProductsOnly(list));
        Assert.NotEqual(full, Product.HashFull(list));
        Assert.Same(other, Product.FindByID(4, list));
        // A null list gives null, not an exception.
        Assert.Null(Product.FindByID(4, null));
        Assert.Equal(list, Product.FilterProductsByGameID(8, list));
        Assert.Empty(Product.FilterProductsByGameID(9, list));
    }

    /// <summary>
    /// A public field, so Json.NET writes and reads it without setup.
    /// </summary>
    public class Holder { public IPAddress Address; }

    [Fact]
    public void JsonIPAddressAndReplyTexts()
    {
        var converter = new IPAddressConverter();
        string json = JsonConvert.SerializeObject(new Holder { Address = IPAddress.Parse("10.1.2.3") }, converter);
        // The converter writes the address as a JSON string.
        Assert.Contains("\"10.1.2.3\"", json);
        Assert.Equal(IPAddress.Parse("10.1.2.3"), JsonConvert.DeserializeObject<Holder>(json, converter).Address);

        var reply = new HPREPLY_DISPATCH { Action = HPREPLY_DISPATCH.ACTION.UPDATE_PRODUCT, UpdatedProduct = new Product { ProductID = 3, Name = "Game" } };
        // Harness waits for this same "Dispatch: ACTION" form in the service log.
        Assert.Equal("Dispatch: UPDATE_PRODUCT; 3 - Game", reply.ToString());
        // The name is lowercased, null numbers print as -1, and null or empty text as NULL.
        Assert.Equal("game.exe 1 -1 NULL -1 5", new WhitelistExecutable("Game.EXE", 1, null, "", null, 5).ToString());
        Assert.Equal("NULL -1 -1 1.0 -1 -1", new WhitelistExecutable(null, null, null, "1.0", null, null).ToString());
    }
}
