/*
 * Entry point that hands a single HiPatchService instance to ServiceBase.Run, so the process runs
 * under the service control manager and never calls StartFromEXE.
 */
using PatcherEngine.LocalPatcher;
using Zenlefen.Logger;

namespace Zenlefen.Patcher
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;

            ServicesToRun = new System.ServiceProcess.ServiceBase[] 
			{ 
				new HiPatchService() 
			};
            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }
    }
}
