/*
 * Registers the service with the installer framework so that it runs as LocalSystem, starts
 * automatically and is named HiPatchService. After install it starts the service, waiting up to 20
 * seconds per attempt for Running, and records the outcome in the Application event log. Before
 * uninstall it asks the service to stop if it is not already stopped. Errors during the start
 * attempts are logged, and errors while stopping are ignored.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System;
using System.Diagnostics;
using System.Threading;

namespace Zenlefen.Patcher
{
	[RunInstaller(true)]
	public class HiPatchServiceInstaller : Installer
	{
		public HiPatchServiceInstaller()
		{
            var serviceProcessInstaller = new ServiceProcessInstaller();
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            var serviceInstaller = new ServiceInstaller();
            
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.ServiceName = "HiPatchService";
            serviceInstaller.DisplayName = "Hi-Rez Studios Authenticate and Update Service";
            serviceInstaller.AfterInstall += new InstallEventHandler(serviceAdmin_AfterInstall);
            serviceInstaller.BeforeUninstall += new InstallEventHandler(serviceAdmin_BeforeUninstall);
            
            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
		}


        /// <summary>
        /// Stop is only requested, with no wait for Stopped. Any failure, such as a service that
        /// does not exist, is ignored so the uninstall carries on.
        /// </summary>
        void serviceAdmin_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                var sc = new ServiceController("HiPatchService");
                if (sc != null)
                {
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                    }
                }
                sc.Close();
            }
            catch
            {
            }
        }
        void serviceAdmin_AfterInstall(object sender, InstallEventArgs e)
        {
            var sc = new ServiceController("HiPatchService");

            // Nothing is attempted when the service is already running.
            if (sc.Status != ServiceControllerStatus.Running)
            {
                try
                { 
                    // Each pass starts the service and waits up to 20 seconds. If the service is
                    // not Running, the pass closes the controller, sleeps 2 seconds and opens a
                    // fresh one, so the status is read anew. Two failed passes take about 44
                    // seconds before the final log entry.
                    for (int i = 0; i < 2; i++)
                    {
                        sc.Start();
                        // A wait that runs out leaves the status check below to fail this attempt.
                        try
                        {
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                        }
                        catch (System.ServiceProcess.TimeoutException)
                        {
                        }
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        WriteLog("HiPatchServiceinstalled and started", false);
                        sc.Close();
                        return;
                    }
                    WriteLog("HiPatchService failed to start in 20 seconds", true);
                        // failed try again
                        sc.Close();
                        Thread.Sleep(2000);
                        sc = new ServiceController("HiPatchService");
                    }
                    WriteLog("HiPatchService did not start after 2 retries", true);
                }
                catch (Exception eek)
                {
                    // Any other exception from starting or waiting ends the attempts. It is logged
                    // and not rethrown, so the install itself is not rolled back.
                    WriteLog("HiPatchServiceExeception starting " + eek.ToString(), true);
                    sc.Close();
                }
            }
        }
        /// <summary>
        /// Writes under its own source in the Application log and creates that source on first use.
        /// Any failure is swallowed, so logging cannot interrupt the install handlers.
        /// </summary>
        static void WriteLog(string msg, bool error)
        {
            try
            {
                String sSource = "ZenlefenServiceInstall";

                if (!EventLog.SourceExists(sSource))
                    EventLog.CreateEventSource(sSource, "Application");

                using (EventLog eLog = new EventLog("Application"))
                {
                    eLog.Source = sSource;
                    eLog.WriteEntry(msg, error ? EventLogEntryType.Error : EventLogEntryType.Information);
                }
            }
            catch
            {
            }
        }
    }
}
