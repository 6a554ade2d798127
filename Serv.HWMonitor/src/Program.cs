/*
 * Runs Service1 as a Windows service.
 */
using System.ServiceProcess;

namespace Serv.HWMonitor
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new Service1());
        }
    }
}
