/*
 * Holds one product's catalogue data and its local install state: serialized settings and a
 * version list, plus [NonSerialized] runtime state such as server status, news and connection
 * entries. Two string fields carry packed data. UserWindowURL holds '<bool>|<comma list>' and is
 * read by UseSecurityInjection, AllowedLanguageCodes and VideoURLs; TwitterURL holds '|'-joined
 * DriverEnforce rules. Versions are added through AddVersion, which keeps the list sorted, and
 * GetVersion scans that list with flag filters. Static helpers find and filter products, pack
 * per-product status and version numbers into a string, and hash product lists so that changes
 * show up as a different value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using Zenlefen.Utilities;
using Zenlefen.Utilities.Win32;

namespace Zenlefen.Patcher.Data
{
    [Serializable]
    public class Product
    {
        /// <summary>
        /// WebSerialize sends these values as plain integers and WebDeserialize casts them back, so
        /// renumbering a member changes how stored or sent data is read.
        /// </summary>
        public enum LOCAL_STATUS
        {
            UNKNOWN = 0, //Should never be the case because it won't do any actions...
            NOT_INSTALLED = 1, //Nothing in folder. User wants to install and gets to download/install immediatly
            WAITING_OTHER_PRODUCT = 2, //This product is waiting on another one to update and then will itself update
            INSTALLED_NOT_READY = 3, //This means the product is in the folder, but does not match the latest version
            INSTALLED_WORK_IN_PROGRESS = 4, //The product is currently acting on an operation normally (installing, verifying, downloading, idle, pretty much anything else)
            INSTALLED_READY = 5, //Product matches latest version, ready to go
            INSTALLED_DAMAGED = 6, //Like not ready, but needs an active repair based on issues like timestamp differences in certain files
            INSTALLED_PLAYING = 7, //Working, but the game is active right now
            INSTALLED_PRELOADED = 8, //Product is ready for client to use, but can preload the next version
            INSTALLED_RUNNING_PREREQS = 9, //An exec needs to run before a possible patch will occur. execs must return zero
            INSTALLED_WAIT_STEAM_PATCH = 10,// Before a patch (newer than the current version) is applied, steam must reset the app.  Steam must be run based on the current version number to do this
            INSTALLED_PAUSED_BY_USER = 11, // User paused a download operation
            REINSTALL_REQUIRED = 12, //Some embedded secret data was different than the repository. User needs to re-install completly
            DECOMPRESS = 13,
        }

        /// <summary>
        /// Uses the same numbers as the sbyte overloads of SetServerStatus and GetServerStatus.
        /// </summary>
        public enum SERVER_STATUS { UNKNOWN = -1, DOWN = 0, UP = 1 }

        /// <summary>
        /// Zero marks the patcher itself; see IsPatcher.
        /// </summary>
        public int ProductID;
        public string Name;
        public string DefaultSubDir;
        /// <summary>
        /// Read and written as '|'-joined rule strings through DriverRules, and mixed into Hash.
        /// </summary>
        public string TwitterURL; // this is not twitter anymore, it's DriverRules
        /// <summary>
        /// Packed as '&lt;True|False&gt;|&lt;comma list&gt;'; see UseSecurityInjection and
        /// AllowedLanguageCodes.
        /// </summary>
        public string UserWindowURL;
        public bool RequiresKey;
        public string AccessCode = null;
        public string DiscoverEXE = null;
        public string PreserveFiles = null;
        public bool IsVisibleOnWeb = false;
        public string Password = null;
        /// <summary>
        /// Matched by FilterProductsByGameID.
        /// </summary>
        public int GameID;

        /// <summary>
        /// Fields marked [NonSerialized] are not kept by binary serialization, and their
        /// initializers don't run on deserialization, so they come back null, false or default. The
        /// sbyte GetServerStatus maps a null status to -1.
        /// </summary>
        [NonSerialized]
        private string ServerStatus = "??";
        [NonSerialized]
        private string ServerStatusDescription = "The server status is unknown";
        [NonSerialized]
        public DateTime ServerStatusTime = DateTime.MinValue;

        [NonSerialized]
        public bool LauncherIsUp = false;

        [NonSerialized]
        public bool RecheckImportAndDelete = false;

        [NonSerialized]
        public bool CheckDispatchForNews = false;

        [NonSerialized]
        public bool OverrideAsSteam = false;

        [NonSerialized]
        public bool LaunchedAsSteamAtLeastOnce = false;

        /// <summary>
        /// Filled from '[CM]' lines by SetLatestNews and read by GetConnections.
        /// </summary>
        [NonSerialized]
        public List<string> ConnectionIPs = new List<string>();

        /// <summary>
        /// Filled from '[CO]' lines by SetLatestNews.
        /// </summary>
        [NonSerialized]
        public List<string> CommandOptions = new List<string>();

        /// <summary>
        /// Reads the part before '|' in UserWindowURL, so "True|en,de" gives true. Anything other
        /// than exactly two '|'-parts, or a first part that bool.Parse rejects, gives false.
        /// </summary>
        public bool UseSecurityInjection
        {
            get
            {
                if (UserWindowURL == null)
                    return false;
                try
                {
                    string[] bits = UserWindowURL.Split('|');
                    if (bits.Length != 2)
                        return false;
                    return bool.Parse(bits[0]);
                }
                catch { }
                return false;
            }
            set
            {
                // Rebuilds the whole field from the new flag and the current language list, so the
                // list survives the change. With no languages the result is, for example, "True|".
                StringBuilder sb = new StringBuilder();
                sb.Append(value);
                sb.Append("|");
                foreach (string code in AllowedLanguageCodes)
                {
                    sb.Append(code);
                    sb.Append(",");
                }
                if (sb[sb.Length - 1] == ',')
                    sb.Length -= 1;
                UserWindowURL = sb.ToString();
            }
        }

        /// <summary>
        /// Returns a new list on each read, so adding to it does not change the product; assign the
        /// property to store a change. Empty items, as in "True|en,,de", are skipped.
        /// </summary>
        public List<string> AllowedLanguageCodes
        {
            get
            {
                List<string> list = new List<string>();
                if (UserWindowURL == null)
                    return list;
                try
                {
                    string[] bits = UserWindowURL.Split('|');
                    if (bits.Length != 2)
                        return list;
                    string[] langs = bits[1].Split(',');
                    for (int idx = 0; idx < langs.Length; idx++)
                    {
                        string s = langs[idx];
                        if (!string.IsNullOrEmpty(s))
                            list.Add(s);
                    }
                }
                catch { }
                return list;
            }
            set
            {
                StringBuilder sb = new StringBuilder();
                // Keeps the current flag, which is read from UserWindowURL before that field is
                // replaced. Setting languages while the field is null therefore stores
                // "False|...".
                sb.Append(UseSecurityInjection);
                sb.Append("|");
                for (int idx = 0; idx < value.Count; idx++)
                {
                    sb.Append(value[idx]);
                    if (idx != value.Count - 1)
                        sb.Append(",");
                }
                UserWindowURL = sb.ToString();
            }
        }



        /// <summary>
        /// Shares the second part of UserWindowURL with AllowedLanguageCodes and keeps only items
        /// longer than 10 characters. A null UserWindowURL gives an empty list through the catch.
        /// </summary>
        public List<string> VideoURLs
        {
            get
            {
                List<string> list = new List<string>();
                try
                {
                    string[] bits = UserWindowURL.Split('|');
                    if (bits.Length == 2)
                    {
                        string[] split = bits[1].Split(',');
                        foreach (string s in split)
                            if (s.Length > 10)
                                list.Add(s);
                    }
                }
                catch { }
                return list;
            }
        }

        /// <summary>
        /// Each '|'-separated part of TwitterURL is parsed on its own, so a rule that fails to
        /// parse is skipped without losing the others. The result is a fresh list, so assign the
        /// property to store changes.
        /// </summary>
        public List<DriverEnforce> DriverRules
        {
            get
            {
                List<DriverEnforce> list = new List<DriverEnforce>();
                if (string.IsNullOrEmpty(TwitterURL)) //originally used as Twitter
                    return list;
                try
                {
                    string[] bits = TwitterURL.Split('|');
                    foreach (string s in bits)
                    {
                        try
                        {
                            list.Add(DriverEnforce.Parse(s));
                        }
                        catch { }
                    }
                }
                catch { }
                return list;
            }
            set
            {
                // Joins the rule strings with '|'. Rule fields must therefore contain neither '|'
                // nor '^'. An empty list stores "", which reads back as no rules.
                string val = "";
                for (int idx = 0; idx < value.Count; idx++)
                {
                    val += value[idx].ToString();
                    if (idx != value.Count - 1)
                        val += "|";
                }
                TwitterURL = val;
            }
        }

        [NonSerialized]
        private string[] LatestNews = new string[0];

        [NonSerialized]
        private Dictionary<string, string[]> LatestMultiLingualNews = new Dictionary<string, string[]>();
        

        public bool Subscribed = false;
        public List<string> DamagedFiles = new List<string>();
        public VersionInfo InstalledVersion = null;
        public VersionInfo OnDeckVersion = null;
        public string OptionalCommandLine = null;
        public int ConsecutiveBadPatches = 0;
        /// <summary>
        /// False when no version is installed; otherwise the installed version decides.
        /// </summary>
        public bool IsRunnable
        {
            get
            {
                if (InstalledVersion == null)
                    return false;
                return InstalledVersion.IsRunnable;
            }
        }

        public bool IsSteam
        {
            get
            {
                // OverrideAsSteam takes precedence over the installed version's own flag.
                if (OverrideAsSteam)
                    return true;
                if (InstalledVersion == null)
                    return false;
                return InstalledVersion.IsSteamBased;
            }
        }

        public bool IsPatcher
        {
            get
            {
                return ProductID == 0;
            }
        }

        public void SetServerStatus(string status, string desc, DateTime time)
        {
            ServerStatus = status;
            ServerStatusDescription = desc;
            ServerStatusTime = time;
        }

        /// <summary>
        /// 1 maps to "UP", 0 to "DOWN", and any other value to "??".
        /// </summary>
        public void SetServerStatus(sbyte statusByte, string desc, DateTime time)
        {
            if (statusByte == 1)
                ServerStatus = "UP";
            else if (statusByte == 0)
                ServerStatus = "DOWN";
            else
                ServerStatus = "??";
            ServerStatusDescription = desc;
            ServerStatusTime = time;
        }

        public void GetServerStatus(out string status, out string desc, out DateTime time)
        {
            status = ServerStatus;
            desc = ServerStatusDescription;
            time = ServerStatusTime;
        }

        public void GetServerStatus(out sbyte statusByte, out string desc, out DateTime time)
        {
            // The reverse mapping ignores case, so "up" gives 1. "??", null and any other text
            // give -1, the value of SERVER_STATUS.UNKNOWN.
            if (ServerStatus == null)
                statusByte = -1;
            else if (ServerStatus.ToUpper() == "UP")
                statusByte = 1;
            else if (ServerStatus.ToUpper() == "DOWN")
                statusByte = 0;
            else
                statusByte = -1;
            desc = ServerStatusDescription;
            time = ServerStatusTime;
        }

        public string[] GetLatestNews()
        {
            return LatestNews;
        }

        /// <summary>
        /// Falls back to the plain news when the language has no entry or its entry is null or
        /// empty.
        /// </summary>
        public string[] GetLatestMultilingualNews(string langCode)
        {
            string[] news=null;
            if (LatestMultiLingualNews.TryGetValue(langCode, out news))
            {
                if (news != null && news.Length > 0)
                    return news;
            }
            return LatestNews;
        }

        public void SetLatestNews(string[] news)
        {
            // Both lists are replaced on every call, so entries from earlier news are dropped. A
            // line "[CO]abc" adds "abc" to CommandOptions, with the four-character tag cut off.
            List<string> news2 = new List<string>();
            ConnectionIPs = new List<string>();
            CommandOptions = new List<string>();
            foreach (string s in news)
            {
                if (s.StartsWith("[CM]"))
                {
                    ConnectionIPs.Add(s.Substring(4));
                }
                else if (s.StartsWith("[CO]"))
                {
                    CommandOptions.Add(s.Substring(4));
                }
                else
                {
                    news2.Add(s);
                }
            }
            LatestNews = news2.ToArray();
        }

        public bool GetConnections(out string c1, out string c2)
        {
            // Returns false, leaving both outputs null, unless there are at least two entries. The
            // second index is redrawn until it differs from the first, so c1 and c2 come from
            // different positions; equal strings are still possible if the list repeats an entry.
            c1 = c2 = null;
            if (ConnectionIPs != null)
            {
                if (ConnectionIPs.Count >= 2)
                {
                    System.Random rand = new System.Random();

                    int c1Idx = rand.Next(ConnectionIPs.Count);
                    c1 = ConnectionIPs[c1Idx];

                    int c2Idx;
                    do
                    {
                        c2Idx = rand.Next(ConnectionIPs.Count);
                    }
                    while (c2Idx == c1Idx);
                    c2 = ConnectionIPs[c2Idx];

                    return true;
                }
            }
            return false;
        }

        public void SetLatestMultilingualNews(string langCode, string[] news)
        {
            LatestMultiLingualNews[langCode] = news;
        }

        /// <summary>
        /// Null until the first AddVersion, and every lookup below treats null as empty.
        /// </summary>
        public List<VersionInfo> Versions;

        public void AddVersion(VersionInfo info)
        {
            if (Versions == null)
                Versions = new List<VersionInfo>();
            Versions.Add(info);
            // Re-sorted after each add using VersionInfo's own ordering, which the scan direction
            // in GetVersion relies on.
            Versions.Sort();
        }

        public static string WebSerialize(Dictionary<int, LOCAL_STATUS> statusDict, Dictionary<int, UInt64> verDict)
        {
            // Each product becomes 'id A status A version A', with the status as an integer and 0
            // for a missing version. For example, {5: INSTALLED_READY} with version 1234 gives
            // "5A5A1234A".
            string val = "";
            foreach (int k in statusDict.Keys)
                val +=
                    k +
                    "A" +
                    ((int)statusDict[k]).ToString() +
                    "A" +
                    (verDict.ContainsKey(k) ? verDict[k].ToString() : "0") +
                    "A";
            return val;
        }

        public static void WebDeserialize(string val, out Dictionary<int, LOCAL_STATUS> statusDict, out Dictionary<int, UInt64> verDict)
        {
            statusDict = new Dictionary<int, LOCAL_STATUS>();
            verDict = new Dictionary<int, UInt64>();
            // The trailing 'A' leaves an empty last item, so "5A5A1234A" splits into four parts
            // and the loop, which takes three parts per entry, runs once. A version of 0 is
            // removed, so a product that had no version when serialized still has none.
            string[] keyVals = val.Split('A');
            int idx = 0;
            try
            {
                for (idx = 0; idx < keyVals.Length - 2; idx += 3)
                {
                    int num = int.Parse(keyVals[idx]);
                    statusDict[num] = (LOCAL_STATUS)int.Parse(keyVals[idx + 1]);
                    verDict[num] = UInt64.Parse(keyVals[idx + 2]);
                    if (verDict[num] == 0)
                        verDict.Remove(num);
                }
            }
            catch (Exception ex)
            {
                // A parse error is rethrown with the index reached and the whole input, keeping
                // only the message of the inner exception.
                throw new Exception("WebDeserialize n=" + idx + ", (" + val + ") " + ex.Message);
            }
        }

        public static UInt64 HashProductsOnly(IEnumerable<Product> products)
        {
            // Covers product IDs, names and the two packed string fields only.
            return Hash(products, false);
        }

        public static UInt64 HashFull(IEnumerable<Product> products)
        {
            // Also mixes in subscription and version state, so the value changes as install
            // progress changes.
            return Hash(products, true);
        }

        private static UInt64 Hash(IEnumerable<Product> products, bool extraStuff)
        {
            ulong hash = 1;
            // A null list hashes to 0, and an empty one to 1.
            if (products == null) return 0;
            foreach (Product p in products)
            {
                int rot = 1;
                if (extraStuff) rot = p.Subscribed ? 17 : 12;
                // The result depends on order. The running value is forced odd and multiplied by
                // (ProductID << rot) - 1; for example, ID 3 with rot 1 gives 5, and overflow
                // wraps. HashFull shifts by 17 or 12 depending on Subscribed, so toggling that
                // flag changes the hash.
                hash = (hash | 1ul) * (ulong)((p.ProductID << rot) - 1);

                ulong subhash = 1;
                for (int idx = 0; idx < p.Name.Length; idx++)
                    subhash *= (ulong)(p.Name[idx] + idx) | 1ul;
                hash ^= subhash;

                if (p.TwitterURL != null)
                {
                    subhash = 1;
                    for (int idx = 0; idx < p.TwitterURL.Length; idx++)
                        subhash *= (ulong)(p.TwitterURL[idx] + idx) | 1ul;
                    hash ^= subhash;
                }
                if (p.UserWindowURL != null)
                {
                    subhash = 1;
                    for (int idx = 0; idx < p.UserWindowURL.Length; idx++)
                        subhash *= (ulong)(p.UserWindowURL[idx] + idx) | 1ul;
                    hash ^= subhash;
                }

                // Each listed version, the installed version and the on-deck version add terms
                // from their number, status and out-of-date flag. The installed and on-deck
                // versions also add their pre-requisite count.
                if (extraStuff && p.Versions != null)
                {
                    foreach (VersionInfo v in p.Versions)
                    {
                        hash ^= 0xda51UL * ((v.VersionNumber << (int)v.Status) - 1);
                        hash ^= 0xf4243UL * ((v.VersionNumber << (v.OutOfDate ? 1 : 0)) - 1);
                    }
                    VersionInfo ver = p.InstalledVersion;
                    if (ver != null)
                    {
                        hash ^= 0xda51UL * ((ver.VersionNumber << (int)ver.Status) - 1);
                        hash ^= 0xf4243UL * ((ver.VersionNumber << (ver.OutOfDate ? 1 : 0)) - 1);
                        if (ver.PreReqsToRun != null)
                            hash ^= 0x387dc95UL * (uint)ver.PreReqsToRun.Count;
                    }
                    ver = p.OnDeckVersion;
                    if (ver != null)
                    {
                        hash ^= 0xda51UL * ((ver.VersionNumber << (int)ver.Status) - 1);
                        hash ^= 0xf4243UL * ((ver.VersionNumber << (ver.OutOfDate ? 1 : 0)) - 1);
                        if (ver.PreReqsToRun != null)
                            hash ^= 0x387dc95UL * (uint)ver.PreReqsToRun.Count;
                    }
                }
            }
            return hash;
        }

        public bool SteamBlockExistsAfter(ulong versionNumber)
        {
            // True if any version with a strictly higher number requires steam to patch. List
            // order does not matter here.
            if (Versions == null || Versions.Count == 0) return false;
            foreach (VersionInfo v in Versions)
                if (v.VersionNumber > versionNumber && v.GetDBRequireSteamToPatch())
                    return true;
            return false;
        }

        public VersionInfo GetVersion(ulong versionNumber)
        {
            if (Versions == null || Versions.Count == 0) return null;
            foreach (VersionInfo v in Versions)
                if (v.VersionNumber == versionNumber)
                    return v;
            return null;
        }

        public VersionInfo GetVersion(VERSIONTYPE type)
        {
            return GetVersion(type, 0UL, 0UL);
        }

        public VersionInfo GetVersion(VERSIONTYPE type, ulong patchFromVersionNumber)
        {
            return GetVersion(type, patchFromVersionNumber, 0UL);
        }

        /// <summary>
        /// Scans from the last sorted entry back to the first, or from the first forward when
        /// OLDEST is set, and returns the first version that passes every filter. Each flag adds
        /// one requirement, and a 0 for patchFromVersionNumber or targetFinalVersionNummber means
        /// no requirement. For example, LIVE|PATCH skips versions that are not live or that are new
        /// installs.
        /// </summary>
        public VersionInfo GetVersion(VERSIONTYPE type, ulong patchFromVersionNumber, ulong targetFinalVersionNummber)
        {
            if (Versions == null || Versions.Count == 0) return null;
            int startIdx = Versions.Count - 1;
            int endIdx = -1;
            int move = -1;
            if ((type & VERSIONTYPE.OLDEST) != 0)
            {
                startIdx = 0;
                endIdx = Versions.Count;
                move = 1;
            }

            bool live = (type & VERSIONTYPE.LIVE) != 0;
            bool inst = (type & VERSIONTYPE.NEW_INSTALL) != 0;
            bool onDeck = (type & VERSIONTYPE.ON_DECK) != 0;
            bool patch = (type & VERSIONTYPE.PATCH) != 0;
            bool runnable = (type & VERSIONTYPE.RUNNABLE) != 0;
            bool imported = (type & VERSIONTYPE.IMPORTED) != 0;
            bool effective = (type & VERSIONTYPE.EFFECTIVE_NOW) != 0;
            bool testing = (type & VERSIONTYPE.NON_TEST_ENABLED) != 0;
            for (int idx = startIdx; idx != endIdx; idx += move)
            {
                VersionInfo v = Versions[idx];
                if (live && !v.IsLive) continue;
                if (patch && v.NewInstall) continue; //Patch and Install should be mutually exclusive
                if (inst && !v.NewInstall) continue;
                if (onDeck && !v.OnDeck) continue;
                if (patchFromVersionNumber != 0UL && patchFromVersionNumber != v.PatchFromVersionNumber) continue;
                if (targetFinalVersionNummber != 0UL && targetFinalVersionNummber != v.VersionNumber) continue;
                if (runnable && !v.IsRunnable) continue;
                if (imported && v.Status != VersionInfo.STATUS.IMPORTED) continue;
                // The effective date is compared with the current time in UTC.
                if (effective && v.EffectiveDateGMT > DateTime.Now.ToUniversalTime()) continue;
                if (effective && v.IsObsolete) continue;
                // NON_TEST_ENABLED keeps only versions whose EnableMode value is 2 or more.
                if (testing && (int)v.EnableMode < 2) continue;
                return v;
            }
            return null;
        }

        public UInt64 LiveVersionNumber(VERSIONTYPE filter)
        {
            // LIVE and RUNNABLE are always added to the caller's flags. A result of 0 means no
            // version matched.
            VersionInfo ver = GetVersion(VERSIONTYPE.LIVE | VERSIONTYPE.RUNNABLE | filter, 0UL);
            if (ver == null)
                return 0;
            return ver.VersionNumber;
        }

        public static Product FindByID(int ID, IEnumerable<Product> products)
        {
            // Linear scan in which the first product with the ID wins; a null list yields null.
            if (products == null)
                return null;
            foreach (Product p in products)
                if (p.ProductID == ID)
                    return p;
            return null;
        }

        public static List<Product> FilterProductsByGameID(int gameID, IEnumerable<Product> products)
        {
            // Keeps the input order, and the result may be empty but is never null.
            List<Product> gameProducts = new List<Product>();
            foreach (Product product in products)
                if (product.GameID == gameID)
                    gameProducts.Add(product);
            return gameProducts;
        }

        public override string ToString()
        {
            return ProductID + " - " + Name;
        }
    }
}
