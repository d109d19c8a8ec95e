/*
 * Entry point that hands a single ServiceSpy instance to ServiceBase.Run, which blocks while the
 * service control manager drives the service.
 */
using System.ServiceProcess;

namespace SzpiegService
{
    static class Program
    {
        /// <summary>
        /// Główny punkt wejścia dla aplikacji.
        /// </summary>
        static void Main()
        {
            ServiceBase[] servicesToRun;

            servicesToRun = new ServiceBase[] 
			{ 
				new ServiceSpy() 
			};
            ServiceBase.Run(servicesToRun);
        }
    }
}
