/*
 * Runs as a command-line helper for installing and updating. Each argument is one command,
 * optionally followed by values separated by '=' or '|', and Main runs the commands in order. It
 * returns 0 when all of them finish, and -1 after logging the first exception, which also skips
 * the remaining arguments. Most work goes either through the Windows service HiPatchService,
 * driven by StopService and StartService via ServiceController, or through a remoting client for
 * update and subscribe requests. UpdatePatcher is the longest path: stop the service, refuse while
 * related programs run, back up the install folder, copy new files over it with retries, restore
 * on failure, then start the service again. A separate progress window is driven only through a
 * percentage file and an exit marker file in a temp directory, and every step appends to a shared
 * log in TEMP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using Zenlefen.Utilities;
using Zenlefen.Logger;
using System.Threading;
using System.Security.Permissions;


namespace Zenlefen.Patcher
{
    public static class Program
    {

        public static Boolean Cancelled = false;

        // This main does all of the logic
[STAThread]
        static int Main(string[] args)
        {
            // Writes a blank entry first so each run stands apart in the log, which is only ever
            // appended to.
            Log(" ");
            // Every raw argument is wrapped in parentheses so empty or space-containing ones stay
            // visible, e.g. reportinstall and updatepatcher|a|b log as "INSTALL HELP START:
            // (reportinstall) (updatepatcher|a|b) ".
            String msg = "INSTALL HELP START: ";
            foreach (String s in args)
            {
                msg += "(" + s + ") ";
            }
            Log(msg);

            try
            {
                foreach (String s in args)
                {
                    // Both '=' and '|' split, so "reportosfailure=7" gives [reportosfailure, 7]. A
                    // command that reads tokens[1] with no value after it throws
                    // IndexOutOfRangeException, which the outer catch turns into exit code -1.
                    string[] tokens = s.Split(new char[] { '=', '|' });
                    // Command names match case-insensitively, while their values are passed on
                    // unchanged.
                    switch (tokens[0].ToLower())
                    {
                        case "reportvideocardfailure":
                            // The negative first argument marks the failure kind: -1 for this
                            // command and -2 for reportosfailure. The number after '=' is passed
                            // as the install source.
                            ReportInstallFailure(-1, Convert.ToInt32(tokens[1]));
                            break;
                        case "reportosfailure":
                            ReportInstallFailure(-2, Convert.ToInt32(tokens[1]));
                            break;
                        case "reportinstall":
                            TellDispatcherAboutInstall(true);
                            break;
                        case "reportuninstall":
                            TellDispatcherAboutInstall(false);
                            break;
                          case "updatepatcher":
                            UpdatePatcher(tokens);
                            break;
                        case "restart":
                            RestartService();
                            break;
                        case "bumpservice":
                            BumpService();
                            break;
                        case "multiplesubscribe":
                            MultipleSubscribe(tokens[1]);
                            break;
                        default:
                            // An unknown command ends the loop, but commands before it have
                            // already taken effect and are not undone.
                            throw new ArgumentException("Bad command " + tokens[0]);
                    }//switch

                }//foreach args
            }
            catch (Exception ex)
            {
                // The log entry is the only record of what failed; the caller just sees -1.
                Log(ex.ToString());
                return -1;
            }
            return (0);
        }

        public static void Log(string msg)
        {
            try
            {
                // A missing TEMP variable or a failed write throws inside the try and is
                // swallowed, so logging cannot make a command fail.
                string temp_dir = Environment.GetEnvironmentVariable("TEMP");
                string temp_file = Path.Combine(temp_dir, "ZenleFenUpdateInstallLog.txt");
                // Each entry is prefixed with the local time in the current culture's default
                // format.
                File.AppendAllText(temp_file, DateTime.Now.ToString() + ": " + msg + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Publishes a percentage for the progress window, deleting first so the file holds only
        /// the latest number. Up to 5 attempts, 200 ms apart, ride out a reader holding the file.
        /// If all 5 fail, the update continues without that report.
        /// </summary>
        private static void SetUpdateProgress(string tempDir, int pct)
        {
            string progressFile = Path.Combine(tempDir, "HRUPPROG.TXT");

            for (int i = 0; i < 5; ++i)
            {
                try
                {
                    if (File.Exists(progressFile))
                        File.Delete(progressFile);
                    File.AppendAllText(progressFile, pct.ToString());
                }
                catch
                {
                    Thread.Sleep(200); continue;
                }
                // Reached only when both the delete and the write succeeded, which ends the
                // retries.
                break;
            }
        }

        /// <summary>
        /// Tells the progress window to close by creating an exit marker whose presence, not its
        /// content, matters. An existing marker is left alone, and failures are retried up to 5
        /// times with 200 ms pauses.
        /// </summary>
        private static void KillUpdateProgressWindow(string tempDir)
        {
            string exitFile = Path.Combine(tempDir, "HRUPPROG.EXIT");
            for (int i = 0; i < 5; ++i)
            {
                try
                {
                    if (!File.Exists(exitFile))
                        File.AppendAllText(exitFile, "XXX");
                }
                catch
                {
                    Thread.Sleep(200);
                    continue;
                }
                break;
            }
        }


        /// <summary>
        /// Stops the service, waits, then starts it, with half-second pauses. The results and all
        /// exceptions are discarded, so a failed restart shows only in the log lines written by
        /// StopService and StartService. UpdatePatcher calls this before aborting so the stopped
        /// service comes back.
        /// </summary>
        private static void RestartService()
        {
            try
            {
                StopService();
                Thread.Sleep(500);
                StartService();
                Thread.Sleep(500);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Installs the files in tokens[1] over the folder in tokens[2], using the optional
        /// tokens[3] for the backup folder and progress files. At least three tokens are required.
        /// Progress is reported as 0, 35, 70 and 100, and each abort throws so that Main returns
        /// -1.
        /// </summary>
        private static void UpdatePatcher( string[] tokens )
        {
            Log("Update patcher start (07-23-2015)");

            //
            // INSTALL ARGS
            //
            string copyFrom = tokens[1];
            // Some of the args get passed like file:///C|\\share\\builds\\app\\
            // with doubled separators, so repair them here
            //
            if (copyFrom.Contains(@":\\"))
                copyFrom = copyFrom.Replace(@":\\", @":\");
            if (copyFrom.Contains(@"://"))
                copyFrom = copyFrom.Replace(@"://", @":/");

            // Bare drive letters get a trailing separator, quoted ones are cleaned up
            string LaunchPath = tokens[2];
            // Handled by length: "D:" becomes "D:/", and "D:" followed by a quote also becomes
            // "D:/". A four-character value ending in '\' or '/' loses that character, so "C:\\"
            // becomes "C:\". Any other value is used as given.
            if (LaunchPath.Length == 2 && LaunchPath[1] == ':')
                LaunchPath = LaunchPath + "/";
            else if (LaunchPath.Length == 3 && LaunchPath[2] == '"')
                LaunchPath = LaunchPath.Substring(0, 2) + "/";
            else if (LaunchPath.Length == 4)
            {
                if (LaunchPath[3] == '\\' || LaunchPath[3] == '/')
                    LaunchPath = LaunchPath.Substring(0, 3);
            }

            // With no fourth token, the backup folder and progress files are placed in the
            // process's working directory.
            string tempDir = ".";
            if (tokens.Length >= 4)
                tempDir = tokens[3];
            Log("Temp Dir = " + tempDir);
            SetUpdateProgress(tempDir, 0);

            bool res = false;

            // Makes up to 10 stop attempts, with no pause between them beyond StopService's own
            // 10-second wait. StopService turns its own failures into false, and res keeps the
            // last result. It is checked only after the process checks below, which run whether or
            // not stopping worked.
            int retries = 0;
            while (retries < 10)
            {
                try
                {
                    res = StopService();
                    if (res)
                        break;
                }
                catch
                {
                }
                ++retries;
            }//retries
            SetUpdateProgress(tempDir, 35);

            // If the launcher OR the service is running, do not update; a running launcher, diag
            // or tray program gets the stopped service started again and the progress window closed
            Process[] processes = Process.GetProcessesByName(PatcherConstants.LAUNCHER_EXE.ToLower().Replace(".exe", ""));
            // GetProcessesByName expects a name without extension, hence the lowercase and ".exe"
            // removal. Each of the four checks restarts the just-stopped service, closes the
            // progress window and throws, so an abort leaves the service running.
            if (processes != null && processes.Length >= 1)
            {
                Log("Cannot update EXE still running " + PatcherConstants.LAUNCHER_EXE);
                RestartService();
                KillUpdateProgressWindow(tempDir);
                throw new Exception("Did not successfully update the patcher");
            }

            processes = Process.GetProcessesByName(PatcherConstants.STEAM_LAUNCHER_EXE.ToLower().Replace(".exe", ""));
            if (processes != null && processes.Length >= 1)
            {
                Log("Cannot update EXE still running " + PatcherConstants.STEAM_LAUNCHER_EXE);
                RestartService();
                KillUpdateProgressWindow(tempDir);
                throw new Exception("Did not successfully update the patcher");
            }

            processes = Process.GetProcessesByName(PatcherConstants.DIAG_EXE.ToLower().Replace(".exe", ""));
            if (processes != null && processes.Length >= 1)
            {
                Log("Cannot update EXE still running " + PatcherConstants.DIAG_EXE);
                RestartService();
                KillUpdateProgressWindow(tempDir);
                throw new Exception("Did not successfully update the patcher");
            }

            processes = Process.GetProcessesByName(PatcherConstants.TRAY_EXE.ToLower().Replace(".exe", ""));
            if (processes != null && processes.Length >= 1)
            {
                Log("Cannot update EXE still running " + PatcherConstants.TRAY_EXE);
                RestartService();
                KillUpdateProgressWindow(tempDir);
                throw new Exception("Did not successfully update the patcher");
            }

            int tries = 0;
            // The service process can still exist after its status reads Stopped, so this polls up
            // to 10 times, one second apart. If the process remains, the method throws at once
            // without restarting the service or closing the progress window.
            processes = Process.GetProcessesByName("HiPatchService.exe".ToLower().Replace(".exe", ""));
            while (processes != null && processes.Length >= 1 && tries < 10)
            {
                Log("Still running: HiPatchService.exe wait try " + tries);
                Thread.Sleep(1000);
                ++tries;
                processes = Process.GetProcessesByName("HiPatchService.exe".ToLower().Replace(".exe", ""));
            }

            if (processes != null && processes.Length >= 1)
            {
                Log("Cannot update EXE still running HiPatchService.exe");
                throw new Exception("Did not successfully update the patcher");
            }


            // Even when no service process is left, a false result from the last stop attempt ends
            // the update here.
            if (!res)
            {
                KillUpdateProgressWindow(tempDir);
                throw new Exception("Failed to stop service for update");
            }

            // hasbackup becomes true only if every backup step below succeeds. A partial backup is
            // never restored, but its folder is still deleted afterwards.
            bool hasbackup = false;
            string backupDir = null;
            string sourceDir = null;

            try 
            {
                // backup file parent
                backupDir = Path.Combine(tempDir, Environment.TickCount.ToString());

                Log("Backup directory to " + backupDir);

                // create directory to backup this patcher into
                ZenlefenUtils.CreateDirectoryClean(backupDir);
                // backup files in parent
                ZenlefenUtils.CopyTopLevelFilesOnly(LaunchPath, backupDir);
                // backup skins dir
                sourceDir = Path.Combine(backupDir, "skins");
                // Each subfolder uses the same create-then-copy pair into a folder of the same
                // name under backupDir. An exception in any pair skips the rest and leaves
                // hasbackup false.
                ZenlefenUtils.CreateDirectoryClean(sourceDir);
                ZenlefenUtils.CopyTopLevelFilesOnly(Path.Combine(LaunchPath, "skins"), sourceDir);
                // backup audio dir 
                sourceDir = Path.Combine(backupDir, "audio");
                ZenlefenUtils.CreateDirectoryClean(sourceDir);
                ZenlefenUtils.CopyTopLevelFilesOnly(Path.Combine(LaunchPath, "audio"), sourceDir);
                // backup image format dir 
                sourceDir = Path.Combine(backupDir, "imageformats");
                ZenlefenUtils.CreateDirectoryClean(sourceDir);
                ZenlefenUtils.CopyTopLevelFilesOnly(Path.Combine(LaunchPath, "imageformats"), sourceDir);
                // backup platforms
                sourceDir = Path.Combine(backupDir, "platforms");
                ZenlefenUtils.CreateDirectoryClean(sourceDir);
                ZenlefenUtils.CopyTopLevelFilesOnly(Path.Combine(LaunchPath, "platforms"), sourceDir);
                // backup the userdata
                sourceDir = Path.Combine(backupDir, "userdata");
                ZenlefenUtils.CreateDirectoryClean(sourceDir);
                ZenlefenUtils.CopyTopLevelFilesOnly(Path.Combine(LaunchPath, "userdata"), sourceDir);

                hasbackup = true;
            }
            catch ( Exception ex )
            {
                Log("Error in making backup: " + ex);
                hasbackup = false;
            }

            
            Log("Copy directory from " + copyFrom);

            // Delete the service EXE and Launcher BEFORE loop SO that a flaky 
            // file lock doesn't confuse these when the process killing goes off
            Log("Copy directory to " + LaunchPath);
            // All four deletions share one try, so a failure on one skips those after it. Either
            // way the copy still goes ahead.
            try
            {
                // delete any file that will block test installation
                ZenlefenUtils.DeleteFileIgnoreRO(Path.Combine(LaunchPath, PatcherConstants.LAUNCHER_EXE));
                ZenlefenUtils.DeleteFileIgnoreRO(Path.Combine(LaunchPath, PatcherConstants.STEAM_LAUNCHER_EXE));
                ZenlefenUtils.DeleteFileIgnoreRO(Path.Combine(LaunchPath, PatcherConstants.DIAG_EXE));
                ZenlefenUtils.DeleteFileIgnoreRO(Path.Combine(LaunchPath, "HiPatchService.exe"));

                Log("Deleted service and launcher before starting copy");
            }
            catch (Exception ex)
            {
                Log("FAILED to delete EXEs before start\r\n" + ex.ToString());
            }


            bool copyok = false;
            // Makes up to 10 copy attempts, sleeping i seconds after the i-th failure (1 s, 2 s,
            // up to 10 s). That is at most 55 seconds of waiting, including a sleep after the last
            // failure.
            for (int i = 1; i <= 10; ++i)
            {
                try
                {
                    // This routine does everything from UpdateEmbeddedFiles except uses the "install args" dir 
                    // instead of a specially structured one AND it does not create a clean directory structure (thus
                    // letting the existing directories exist for things like db)
                    ZenlefenUtils.RecursiveDirCopyNotClean(copyFrom, LaunchPath);
                    copyok = true;
                }
                catch (Exception ex)
                {
                    Log("Error in copying: " + ex);
                    Thread.Sleep(i * 1000);
                    continue;
                }
                // Reached only after a successful copy, which ends the retries.
                break;
            }

            // A failed copy can leave old and new files mixed. The backup is copied back over them
            // only when it is complete. With or without a restore, the update then goes on to
            // start the service rather than throwing.
            if ( !copyok && hasbackup )
            {
                Log("Restore backup");
                try
                {
                    ZenlefenUtils.RecursiveDirCopyNoFail( backupDir, LaunchPath);
                }
                catch ( Exception ex )
                {
                    Log("Error in restore backup: " + ex);
                }
            }//not copy ok


            try
            {
                // The backup is removed even after a restore, and all errors are ignored,
                // including when backupDir is still null.
                ZenlefenUtils.DeleteDirectoryTree(backupDir);
            }
            catch
            {
            }
            
            SetUpdateProgress(tempDir, 70 );

            res = false;
            tries = 0;
            // Makes up to 10 start attempts. Exceptions from StartService, such as a timeout, are
            // caught here and count as a failed try.
            while (tries < 10)
            {
                try
                {
                    res = StartService();
                    if (res)
                        break;
                }
                catch
                {
                }
                ++tries;
            }

            if (!res)
            {
                KillUpdateProgressWindow(tempDir);
                throw new Exception("Failed to restart service for update");
            }

            Log("Patcher self-update is complete!");
            SetUpdateProgress(tempDir, 100);
            // Leaves a second between showing 100 and writing the exit marker that makes the
            // progress window close.
            Thread.Sleep(1000);  
            KillUpdateProgressWindow(tempDir);
            ZenlefenUtils.RefreshDesktop();
        }

        private static void Launch(string program)
        {
            program = program.Replace("\"", "");
            Log("Launching " + program);

            ProcessStartInfo pinfo = new ProcessStartInfo(program);
            Process.Start(pinfo);
        }

        /**
         *   StartService
         */
        private static bool StartService()
        {
            // Returns true only if the service reaches Running within 10 seconds. Exceptions from
            // Start or from the wait, such as a timeout, propagate to the caller, while finally
            // still closes the handle.
            Log("Start service");
            ServiceController sc = null;
            sc = new ServiceController("HiPatchService");

            try
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                ServiceControllerStatus sx = sc.Status;
                Log("Service status = " + sx);

                return sx == ServiceControllerStatus.Running;
            }
            finally
            {
                sc.Close();
            }
        }//startservice

        /**
         *   StopService
         */
        private static bool StopService()
        {
            // Unlike StartService, every failure, including a 10-second timeout or a missing
            // service, becomes false here. An already stopped service counts as success without
            // calling Stop.
            ServiceController sc = null;
            try
            {
                Log("Stop service");
                sc = new ServiceController("HiPatchService");
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    Log("Service already stopped");
                    return true;
                }

                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                ServiceControllerStatus sx = sc.Status;

                Log("Service status = " + sx);

                return sx == ServiceControllerStatus.Stopped;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (sc != null)
                    sc.Close();
            }
        }//stop service

        /// <summary>
        /// Reports an install or uninstall to the dispatch server. The first non-null setting among
        /// DispatchURL0 to DispatchURL9 is used, so if only DispatchURL2 exists it is found on the
        /// third read. If none exist, url stays null and is still put in the list.
        /// </summary>
        private static void TellDispatcherAboutInstall(bool newInstall)
        {
            String appConfigPath = HiPatchService.ApplicationConfigFile;

            String url = null;
            try
            {
                int dispatchURLsCount = 0;
                url = null;
                while (url == null && dispatchURLsCount < 10)
                {
                    url = ZenlefenConfigSettings.ReadSetting(appConfigPath, "DispatchURL" + dispatchURLsCount);
                    dispatchURLsCount++;
                }

                String installIDStr = ZenlefenConfigSettings.ReadSetting(appConfigPath, "InstallID");
                Guid installID;
                // A missing InstallID is generated once and written back, so later reports from
                // this machine reuse it. A malformed stored value makes the Guid constructor
                // throw, and nothing is reported, only logged.
                if (installIDStr == null)
                {
                    installID = Guid.NewGuid();
                    ZenlefenConfigSettings.WriteSetting(appConfigPath, "InstallID", installID.ToString());
                }
                else
                {
                    installID = new Guid(installIDStr);
                }

                // A missing or non-numeric InstallSource throws here, which is caught below, so
                // nothing is sent.
                int installsource = Int32.Parse(ZenlefenConfigSettings.ReadSetting(appConfigPath, "InstallSource"));

                PatcherServerAccess server;
                List<String> dispatchURLs = new List<string>();
                dispatchURLs.Add(url);
                // The 5000 offset is the same one ReportInstallFailure adds, e.g. a stored source
                // of 12 is sent as 5012.
                server = new PatcherServerAccess(dispatchURLs, installID, Environment.MachineName, false, Zenlefen.Utilities.OSVersionInfo.FullString, null, null);
                // Shift source to trigger Tracking
                if (newInstall)
                    server.ReportInstall(installsource + 5000);
                else
                    server.ReportUninstall(installsource + 5000);
            }
            catch (System.Exception ex)
            {
                Log("TellDispatcherAboutInstall Fail: " + ex.ToString());
            }
        }

        /**
         *   BumpService
         *   
         */
        private static void BumpService()
        {
            // Asks the running service to check for updates right away. The 5-second sleep and
            // disposal happen whether or not the request got through. Connection failures are
            // logged and absorbed, and the outer catch logs every other exception, so this command
            // never makes Main return -1.
            PatcherGUIRemotingClient client = null;
            try
            {
                try
                {
                    Log("Attempting to connect to ZenleFen Update Service");
                    client = PatcherGUIRemotingClient.Connect();
                    // Tell the service to update us
                    client.API.CheckForUpdatesNow( -1);

                }
                catch (ThreadAbortException)
                {
                    // nothing here
                }
                catch (PatcherGUIRemotingClient.ServiceNotFoundException)
                {
                    Log("Cannot connect to ZenleFen windows service");
                    // nothing here, just show a message that something is wrong
                }

                // The client stays open for 5 seconds after the request before it is disposed.
                Thread.Sleep(5000);

                if (client != null)
                    client.Dispose();

            }
            catch ( Exception ex )
            {
                Log("Bump Service Failed: " + ex.ToString());
                // eat it, the service update thing is fails if it cannot connect

                if (client != null)
                    client.Dispose();
            }
        }//bump service


        /**
         *  ReportInstallFailure
         *   
         */
        private static void ReportInstallFailure(int errorCode, int installSource)
        {
            // Creates a fresh random install ID on each call instead of reading or storing
            // InstallID. The URL search is the same as in TellDispatcherAboutInstall. Failures are
            // only logged, so Main still counts the command as done.
            String appConfigPath = HiPatchService.ApplicationConfigFile;

            try
            {
                int dispatchURLsCount = 0;
                String url = null;
                while (url == null && dispatchURLsCount < 10)
                {
                    url = ZenlefenConfigSettings.ReadSetting(appConfigPath, "DispatchURL" + dispatchURLsCount);
                    dispatchURLsCount++;
                }

                Guid installID = Guid.NewGuid();

                PatcherServerAccess server;
                List<String> dispatchURLs = new List<string>();
                dispatchURLs.Add(url);
                server = new PatcherServerAccess(dispatchURLs, installID, Environment.MachineName, false, Zenlefen.Utilities.OSVersionInfo.FullString, null, null);
                // For example, "reportosfailure=7" sends install source 5007 with error code -2.
                server.ReportInstallFailure(installSource + 5000, errorCode);
            }
            catch (Exception ex)
            {
                Log("ReportFailureOnVideoCard Failed: " + ex.ToString());
            }
        }

        /**
         *  update a series of product
         */

        private static void MultipleSubscribe(string productList)
        {
            // Product ids are separated by '-', so "multiplesubscribe=12-40" handles 12, then 40.
            // An empty piece, as in "12--40", cannot be converted and throws.
            string[] parsedProducts = productList.Split('-');

            PatcherGUIRemotingClient client = null;
            try
            {
                Log("Attempting to connect to ZenleFen Update Service");
                client = PatcherGUIRemotingClient.Connect();

                foreach (string s in parsedProducts)
                {
                    // A non-numeric id throws FormatException, which the last catch logs. The ids
                    // after it are skipped, while those already subscribed stay subscribed.
                    int productid = Convert.ToInt32(s);
                    Console.WriteLine(productid);

                    // Tell the service to subscribe
                    if (client.API.SetSubscribe(productid, true, null, false))
                    {
                        // The game directory is created only after the subscribe call reports
                        // success.
                        Log("Subscribed to product " + productid);

                        // Create the directory
                        client.API.CreateGameDirectory(productid);
                    }
                    else
                    {
                        Log("Failed to subscribe to product " + productid);
                    }
                }//foreach

                client.Dispose();
            }
            catch (ThreadAbortException)
            {
                // nothing here
            }
            catch (PatcherGUIRemotingClient.ServiceNotFoundException)
            {
                Log("Cannot connect to ZenleFen windows service");
                // nothing here, just show a message that something is wrong
            }
            catch (Exception ex)
            {
                Log("Mutiple Subscription failed: " + ex.ToString() );

                if (client != null)
                    client.Dispose();
            }
        }//multipleSubscribe

    }//class program
}//name
