/*
 * Starts the process as a Windows service by handing one FileInspectorService to ServiceBase.Run,
 * which blocks until the service stops.
 */
namespace FileInspector
{
    using System.Configuration.Install;
    using System.ServiceProcess;
    using Microsoft.VisualBasic.FileIO;

    internal static class Program
    {
        private static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new FileInspectorService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
