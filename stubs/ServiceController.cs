// STAND-IN for the Windows service control manager, which this host lacks: a ServiceController
// with only what the install helper (002) calls, compiled into it only where the OS is not
// Windows. It controls a service run by mono-service with the lock file /tmp/NAME.lock (where
// mono-service keeps the service's pid): Running while that pid lives, else Stopped. Stop sends
// SIGTERM; Start runs `mono-service -l:/tmp/NAME.lock EXE` in EXE's folder, EXE being the one that
// the service it last stopped was running, else NAME.exe beside the calling program.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        static string LastStoppedExe;

        readonly string Name;
        readonly string LockFile;

        public ServiceController(string name)
        {
            Name = name;
            LockFile = "/tmp/" + name + ".lock";
        }

        int Pid
        {
            get
            {
                int pid;
                if (!File.Exists(LockFile) || !int.TryParse(File.ReadAllText(LockFile).Trim(), out pid))
                    return 0;
                return Directory.Exists("/proc/" + pid) ? pid : 0;
            }
        }

        public ServiceControllerStatus Status
        {
            get { return Pid != 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Start()
        {
            if (Pid != 0)
                throw new InvalidOperationException(Name + " is already running");
            // mono-service refuses to start beside the lock file of one that died.
            File.Delete(LockFile);
            string exe = LastStoppedExe ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Name + ".exe");
            var info = new ProcessStartInfo("mono-service", "-l:" + LockFile + " " + Path.GetFileName(exe)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            Process.Start(info).WaitForExit();
        }

        public void Stop()
        {
            int pid = Pid;
            if (pid == 0)
                throw new InvalidOperationException(Name + " is not running");
            // The command line is mono, mono-service.exe, its options, then the service's EXE,
            // relative to the service's working folder.
            string[] args = File.ReadAllText("/proc/" + pid + "/cmdline").Split('\0');
            string exe = args.Skip(2).First(a => !a.StartsWith("-"));
            var readlink = Process.Start(new ProcessStartInfo("readlink", "/proc/" + pid + "/cwd") { UseShellExecute = false, RedirectStandardOutput = true });
            LastStoppedExe = Path.Combine(readlink.StandardOutput.ReadToEnd().Trim(), exe);
            Process.Start("kill", "-TERM " + pid).WaitForExit();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                    throw new System.ServiceProcess.TimeoutException(Name + " did not reach " + desiredStatus);
                Thread.Sleep(100);
            }
        }

        public void Close()
        {
        }
    }
}
