/*
 * Hands control to ServiceBase.Run, which runs WService under the Windows service control manager.
 */
using System.ServiceProcess;

namespace RalleLor.CRIMS.Server
{
    class Program
    {
        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new WService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
