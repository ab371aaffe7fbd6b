/*
 * Runs a background thread that keeps an in-memory product list in step with the dispatch server:
 * each round asks whether the product list (the meta) changed, then asks for newer versions of the
 * subscribed products. The constructor reads the dispatch URLs, install identity, check interval
 * and subscribed ids from the config file and builds the server access. StartClient launches the
 * worker; StopClient, Pause, Continue and CheckForUpdatesNow then steer it through volatile flags,
 * a wake event and a requested product id. The worker and callers such as SetSubscribe share the
 * Products list, and every access to it locks the list itself. Each subscription change writes
 * SubscribedIDs back to the config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Zenlefen.Logger;
using Zenlefen.Patcher;
using Zenlefen.Patcher.Data;
using Zenlefen.Utilities;

namespace PatcherEngine.LocalPatcher
{
    /// <summary>
    /// The service's worker: keeps the product list and the subscribed products up to date with
    /// the dispatch server, one round at start, then one every CheckIntervalSeconds (service
    /// config, 300 when missing) and whenever CheckForUpdatesNow asks.
    /// </summary>
    public class PatchNetworkClient
    {
        const string MODULE = "PatchClient";

        string ConfigFile;
        QLogger Logger;
        PatcherServerAccess Server;
        TimeSpan Interval;
        List<Product> Products = new List<Product>();
        /// <summary>
        /// Ids read from SubscribedProducts; after a new product list arrives, Round uses them to
        /// set Subscribed on each product.
        /// </summary>
        HashSet<int> SubscribedIDs;
        /// <summary>
        /// Starts at MinValue and is sent with every version check, so the server can tell whether
        /// the list changed since.
        /// </summary>
        DateTime MetaTimeGMT = DateTime.MinValue;

        Thread Worker;
        /// <summary>
        /// Set to cut short the worker's wait; being auto-reset, several Sets before one wait wake
        /// it only once.
        /// </summary>
        AutoResetEvent Wake = new AutoResetEvent(false);
        volatile bool Stopping;
        volatile bool Paused;
        /// <summary>
        /// -1 means no single product was asked for.
        /// </summary>
        int RequestedProduct = -1;

        public PatchNetworkClient(string configFile, QLogger logger)
        {
            ConfigFile = configFile;
            // Without a logger, logs go to a Logs folder beside the config file.
            Logger = logger ?? new QLogger(false, Path.Combine(Path.GetDirectoryName(configFile), "Logs"), null);

            var urls = new List<string>();
            // Reads DispatchURL0 through DispatchURL9; missing ones stay in the list as null, and
            // Post skips them.
            for (int idx = 0; idx < 10; idx++)
                urls.Add(ZenlefenConfigSettings.ReadSetting(configFile, "DispatchURL" + idx));
            string installIDStr = ZenlefenConfigSettings.ReadSetting(configFile, "InstallID");
            Guid installID;
            // On the first run the install id is created and saved, so later runs report the same
            // identity.
            if (installIDStr == null)
            {
                installID = Guid.NewGuid();
                ZenlefenConfigSettings.WriteSetting(configFile, "InstallID", installID.ToString());
            }
            else
            {
                installID = new Guid(installIDStr);
            }
            Server = new PatcherServerAccess(urls, installID, Environment.MachineName, false, OSVersionInfo.FullString, Logger, CultureInfo.CurrentUICulture.Name);

            string seconds = ZenlefenConfigSettings.ReadSetting(configFile, "CheckIntervalSeconds");
            // A value that is not a whole number makes int.Parse throw, and the constructor fails.
            Interval = TimeSpan.FromSeconds(seconds == null ? 300 : int.Parse(seconds));
            string subscribed = ZenlefenConfigSettings.ReadSetting(configFile, "SubscribedProducts") ?? "";
            // For example "3,,7" gives {3, 7}: empty entries are dropped and duplicates collapse.
            SubscribedIDs = new HashSet<int>(subscribed.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
        }

        public QLogger GetLogger()
        {
            return Logger;
        }

        public void StartClient()
        {
            Stopping = false;
            // A background thread does not keep the process alive on its own.
            Worker = new Thread(WorkerLoop) { IsBackground = true, Name = MODULE };
            Worker.Start();
            Logger.LogInfo(MODULE, "Client started");
        }

        public void StopClient()
        {
            Stopping = true;
            // Wakes the worker so it sees Stopping without waiting out the interval; a round in
            // progress still finishes, and Join gives up after 30 seconds.
            Wake.Set();
            if (Worker != null)
                Worker.Join(TimeSpan.FromSeconds(30));
            Logger.LogInfo(MODULE, "Client stopped");
        }

        public void Pause()
        {
            // Only skips rounds; the worker still wakes on each interval.
            Paused = true;
            Logger.LogInfo(MODULE, "Paused");
        }

        public void Continue()
        {
            Paused = false;
            Logger.LogInfo(MODULE, "Continued");
        }

        public void CheckForUpdatesNow(int productID)
        {
            // If the worker has not yet taken an earlier request, this one replaces it.
            RequestedProduct = productID;
            Wake.Set();
        }

        /// <summary>
        /// Sets the product's subscription and keeps the subscribed ids in the service config;
        /// false for a product the list does not hold.
        /// </summary>
        /// <param name="logReason">logged with the change; null logs none</param>
        /// <param name="checkNow">when true, the product is checked at once</param>
        public bool SetSubscribe(int productID, bool subscribe, string logReason, bool checkNow)
        {
            Product product;
            // The lookup, the flag change and the config write happen under one lock, so a round
            // that replaces the list cannot interleave with them.
            lock (Products)
            {
                product = Product.FindByID(productID, Products);
                if (product == null)
                    return false;
                product.Subscribed = subscribe;
                if (subscribe)
                    SubscribedIDs.Add(productID);
                else
                    SubscribedIDs.Remove(productID);
                ZenlefenConfigSettings.WriteSetting(ConfigFile, "SubscribedProducts", string.Join(",", SubscribedIDs));
            }
            Logger.LogInfo(MODULE, (subscribe ? "Subscribed " : "Unsubscribed ") + product + (logReason == null ? "" : ": " + logReason));
            if (checkNow)
                CheckForUpdatesNow(productID);
            return true;
        }

        public void CreateGameDirectory(int productID, string defaultGamesFolder)
        {
            Product product;
            lock (Products)
                product = Product.FindByID(productID, Products);
            if (product == null)
                return;
            string games = ZenlefenConfigSettings.ReadSetting(ConfigFile, "GamesFolder") ?? defaultGamesFolder;
            ZenlefenUtils.CreateDirectoryIfDoesntExist(Path.Combine(games, product.DefaultSubDir));
        }

        void WorkerLoop()
        {
            while (!Stopping)
            {
                // Takes the request and resets it to -1 in one step; a request that arrives during
                // the round sets Wake, so the next wait returns at once.
                int productID = Interlocked.Exchange(ref RequestedProduct, -1);
                // A request taken while paused is dropped.
                if (!Paused)
                {
                    try
                    {
                        Round(productID);
                    }
                    catch (Exception ex)
                    {
                        // A failed round is logged and the loop goes on, so one bad reply does not
                        // end the worker.
                        Logger.LogException(MODULE, "Update round", ex);
                    }
                }
                // Returns on Wake or after Interval; the first round runs before any wait.
                Wake.WaitOne(Interval);
            }
        }

        /// <summary>
        /// A meta check, then a version check of each subscribed product, or only productID when
        /// it is not -1.
        /// </summary>
        void Round(int productID)
        {
            // A null product asks only for the meta.
            HPREPLY_DISPATCH reply = Server.VersionCheck(null, MetaTimeGMT);
            Logger.LogInfo(MODULE, reply.ToString());
            if (reply.Action == HPREPLY_DISPATCH.ACTION.META)
            {
                // Only the first meta blob is read, as UTF-8 JSON.
                var db = JsonConvert.DeserializeObject<UnifiedPatcherDB>(Encoding.UTF8.GetString(reply.Meta[0]), PatcherServerAccess.JSON);
                lock (Products)
                {
                    // The list is replaced whole, and subscriptions are then re-applied from
                    // SubscribedIDs.
                    Products.Clear();
                    Products.AddRange(db.Products);
                    foreach (Product p in Products)
                        p.Subscribed = SubscribedIDs.Contains(p.ProductID);
                }
                MetaTimeGMT = reply.MEffectiveGMT;
            }

            List<Product> toCheck;
            lock (Products)
                toCheck = Products.Where(p => productID == -1 ? p.Subscribed : p.ProductID == productID).ToList();
            foreach (Product product in toCheck)
            {
                reply = Server.VersionCheck(product, MetaTimeGMT);
                Logger.LogInfo(MODULE, reply.ToString());
                if (reply.Action != HPREPLY_DISPATCH.ACTION.UPDATE_PRODUCT)
                    continue;
                lock (Products)
                {
                    int idx = Products.FindIndex(p => p.ProductID == product.ProductID);
                    // An id that is no longer in the list is skipped.
                    if (idx < 0)
                        continue;
                    // Copied so that the local subscription survives the replacement.
                    reply.UpdatedProduct.Subscribed = Products[idx].Subscribed;
                    Products[idx] = reply.UpdatedProduct;
                }
            }
        }
    }
}
