/*
 * Entry point that hands a ServiceUpdate to the service runtime until it stops.
 */
using System.ServiceProcess;

namespace WelviFen
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceUpdate());
        }
    }
}
