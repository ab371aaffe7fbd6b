using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Zenlefen.Logger;
using Zenlefen.Patcher.Data;

namespace Zenlefen.Patcher
{
    /// <summary>
    /// Talks to the dispatch server: each packet is filled with this install's identity, hashed,
    /// and posted as JSON to the dispatch URLs in turn until one answers.
    /// </summary>
    public class PatcherServerAccess
    {
        const string MODULE = "ServerAccess";

        /// <summary>
        /// The dispatch JSON holds the [Serializable] data classes' fields, as binary
        /// serialization would, and none of their derived properties.
        /// </summary>
        public static readonly JsonSerializerSettings JSON = new JsonSerializerSettings { ContractResolver = new DefaultContractResolver { IgnoreSerializableAttribute = false } };

        List<string> DispatchURLs;
        Guid InstallID;
        string MachineName;
        bool Steam;
        string WinVer;
        QLogger Logger;
        string Lang;

        /// <param name="logger">gets a line for each post that fails; null logs nothing</param>
        /// <param name="lang">the language sent with version checks; null sends none</param>
        public PatcherServerAccess(List<string> dispatchURLs, Guid installID, string machineName, bool steam, string winVer, QLogger logger, string lang)
        {
            DispatchURLs = dispatchURLs;
            InstallID = installID;
            MachineName = machineName;
            Steam = steam;
            WinVer = winVer;
            Logger = logger;
            Lang = lang;
        }

        public void ReportInstall(int source)
        {
            Post(new HPPJ_REPORT_INSTALL { Source = source }, null);
        }

        /// <summary>
        /// The uninstall packet has no source field, so the source travels beside it in the JSON,
        /// as the packet's NAME does for every packet.
        /// </summary>
        public void ReportUninstall(int source)
        {
            Post(new HPPJ_REPORT_UNINSTALL(), source);
        }

        public void ReportInstallFailure(int source, int errorCode)
        {
            Post(new HPPJ_REPORT_INSTALL_FAILURE { Source = source, errorCode = errorCode }, null);
        }

        /// <summary>
        /// A null product asks only whether the meta (the product list) changed since metaTimeGMT.
        /// </summary>
        public HPREPLY_DISPATCH VersionCheck(Product product, DateTime metaTimeGMT)
        {
            var packet = new HPPJ_VERSION_CHECK { ProductToCheck = product, MetaModifedTimeGMT = metaTimeGMT, Lang = Lang };
            return JsonConvert.DeserializeObject<HPREPLY_DISPATCH>(Post(packet, null), JSON);
        }

        string Post(HPPJ_BASE packet, int? source)
        {
            packet.SiteID = InstallID;
            packet.MachineName = MachineName;
            packet.Steam = Steam;
            packet.WinVer = WinVer;
            packet.SetHash();
            JObject json = JObject.FromObject(packet, JsonSerializer.Create(JSON));
            json["NAME"] = packet.NAME;
            if (source.HasValue)
                json["Source"] = source.Value;
            Exception last = new InvalidOperationException("No dispatch URL configured");
            foreach (string url in DispatchURLs)
            {
                if (string.IsNullOrEmpty(url))
                    continue;
                try
                {
                    using (WebClient web = new WebClient())
                    {
                        web.Headers[HttpRequestHeader.ContentType] = "application/json";
                        return web.UploadString(url, json.ToString(Formatting.None));
                    }
                }
                catch (WebException ex)
                {
                    last = ex;
                    if (Logger != null)
                        Logger.LogWarning(MODULE, packet.NAME + " to " + url + " failed: " + ex.Message);
                }
            }
            throw new InvalidOperationException("No dispatch server answered " + packet.NAME, last);
        }
    }
}
