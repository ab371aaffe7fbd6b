using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using PatcherEngine.LocalPatcher;

namespace Zenlefen.Patcher
{
    /// <summary>
    /// The helper's end of the IPC channel to the running service.
    /// </summary>
    public class PatcherGUIRemotingClient : IDisposable
    {
        public class ServiceNotFoundException : Exception
        {
            public ServiceNotFoundException(Exception inner) : base("The update service does not answer", inner) { }
        }

        static IpcClientChannel Channel;

        public PatcherGUIClientAccess API { get; private set; }

        /// <summary>
        /// Reaches the service's object and makes one call to it, so a service that is not
        /// running is found here.
        /// </summary>
        public static PatcherGUIRemotingClient Connect()
        {
            if (Channel == null)
            {
                Channel = new IpcClientChannel();
                ChannelServices.RegisterChannel(Channel, false);
            }
            var api = (PatcherGUIClientAccess)Activator.GetObject(typeof(PatcherGUIClientAccess),
                "ipc://" + PatcherGUIClientAccess.PORT_NAME + "/" + PatcherGUIClientAccess.OBJECT_URI);
            try
            {
                api.GetLifetimeService();
            }
            catch (Exception ex)
            {
                throw new ServiceNotFoundException(ex);
            }
            return new PatcherGUIRemotingClient { API = api };
        }

        public void Dispose()
        {
            API = null;
        }
    }
}
