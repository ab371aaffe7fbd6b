/*
 * Runs the patch client as a Windows service, started either by the service control manager
 * through OnStart or directly through StartFromEXE, both of which reach InternalStart.
 * InternalStart builds a PatchNetworkClient from the service's config file and hands it to
 * PatcherGUIClientAccess. It then tries to start the remoting server and starts the client only
 * once that succeeds. Stop, pause and continue are passed on to the stored client, which is null
 * until a start has run.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;
using Zenlefen.Logger;
using Zenlefen.Patcher;
using Zenlefen.Utilities;
using PatcherEngine.LocalPatcher;

namespace Zenlefen.Patcher
{
    public partial class HiPatchService : ServiceBase
    {
        #region Members
        /// <summary>
        /// Stays null until InternalStart runs, which is why the stop, pause and continue handlers
        /// check it first.
        /// </summary>
        private PatchNetworkClient           Client;

        public static string AppDataPath
        {
            get { return ZenlefenConfigSettings.GetAppDataPath("HiPatchService"); }
        }
        public static string ApplicationConfigFile
        {
            get { return ZenlefenConfigSettings.GetConfigFilePath("HiPatchService"); }
        }
        #endregion

        public HiPatchService()
        {
            InitializeComponent();
        }

        public void StartFromEXE()
        {
            InternalStart();
        }

        public string Debug(string xyz)
        {
            return "hello " + xyz;
        }

        private void  InternalStart()
        {
            Client = new PatchNetworkClient(ApplicationConfigFile, null);
            PatcherGUIClientAccess.SetClient(Client);
             // Four attempts with a half-second sleep after each failure, so about two seconds
             // pass before the exception below is thrown.
             const int RetryCount = 4;
            for (int attempt = 0; attempt < RetryCount; attempt++)
            {
                if (PatcherGUIClientAccess.StartRemotingServer(Client.GetLogger(), AppDataPath))
                {
                    // start the client
                    Client.StartClient();
                    return;
                }
                Thread.Sleep(500);
            }
            throw new InvalidOperationException("Could not start IPC server");
        }
      
        protected override void OnStart(string[] badDontWorkMicrosoftBugArgs)
        {
            // If InternalStart throws, base.OnStart is not reached and the exception leaves
            // OnStart.
            InternalStart();
            base.OnStart(badDontWorkMicrosoftBugArgs);
        }

        protected override void OnStop()
        {
            // Failures while stopping are swallowed so that base.OnStop still runs.
            try
            {
            PatcherGUIClientAccess.StopRemotingServer();
                if (Client != null)
                    Client.StopClient();
            }
            catch
            {
            }
            base.OnStop();
        }
        protected override void OnPause()
        {
            if (Client != null)
            Client.Pause();
            base.OnPause();
        }
        protected override void OnContinue()
        {
            if (Client != null)
            Client.Continue();
            base.OnContinue();
        }

        #region Component Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "ZenleFenSoftwareManagerSvc";
        }
        #endregion
    }
}
