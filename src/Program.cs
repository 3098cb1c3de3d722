/*
 * Hands one Service1 instance to the Windows service control manager, which runs it until the
 * service stops.
 */
using System.ServiceProcess;

namespace DordaNia
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
			    { 
				    new Service1() 
			    };
                ServiceBase.Run(ServicesToRun);
        }
    }
}
