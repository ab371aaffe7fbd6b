using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Zenlefen.Logger;

namespace PatcherEngine.LocalPatcher
{
    /// <summary>
    /// The service's IPC server: one object, reached by the helper and the patcher's other
    /// programs, that hands their requests to the running PatchNetworkClient.
    /// </summary>
    public class PatcherGUIClientAccess : MarshalByRefObject
    {
        public const string PORT_NAME = "HiPatchServiceIPC";
        public const string OBJECT_URI = "PatcherGUIClientAccess.rem";
        const string MODULE = "IPC";

        static PatchNetworkClient Client;
        static IpcServerChannel Channel;
        static string AppDataPath;

        public static void SetClient(PatchNetworkClient client)
        {
            Client = client;
        }

        /// <summary>
        /// Opens the IPC channel; false when it can't be opened (the port is taken, say).
        /// </summary>
        public static bool StartRemotingServer(QLogger logger, string appDataPath)
        {
            AppDataPath = appDataPath;
            try
            {
                var properties = new Hashtable { { "portName", PORT_NAME } };
                Channel = new IpcServerChannel(properties, new BinaryServerFormatterSinkProvider());
                ChannelServices.RegisterChannel(Channel, false);
                RemotingServices.Marshal(new PatcherGUIClientAccess(), OBJECT_URI);
                logger.LogInfo(MODULE, "IPC server open on " + PORT_NAME);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogException(MODULE, "StartRemotingServer", ex);
                StopRemotingServer();
                return false;
            }
        }

        public static void StopRemotingServer()
        {
            if (Channel == null)
                return;
            ChannelServices.UnregisterChannel(Channel);
            Channel = null;
        }

        /// <summary>
        /// The one object lives as long as the server.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Asks for an update round now; -1 checks every subscribed product.
        /// </summary>
        public void CheckForUpdatesNow(int productID)
        {
            Client.CheckForUpdatesNow(productID);
        }

        public bool SetSubscribe(int productID, bool subscribe, string logReason, bool checkNow)
        {
            return Client.SetSubscribe(productID, subscribe, logReason, checkNow);
        }

        /// <summary>
        /// Makes the product's folder, its DefaultSubDir under the games folder (the service
        /// config's GamesFolder, else Games under the service's data folder).
        /// </summary>
        public void CreateGameDirectory(int productID)
        {
            Client.CreateGameDirectory(productID, Path.Combine(AppDataPath, "Games"));
        }
    }
}
