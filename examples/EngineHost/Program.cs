/*
 * The start of the platform's engine host, as far as this extension sees it: load the platform
 * data, create the dependency container and set the locators, let the extension register its
 * services, then create MaintenanceController and run its worker once.
 */
using System;
using Evbetix.RENVILIO.CentralAdministration.Engine;
using Matrix42.Engines.Contracts.DataContracts;
using Matrix42.Hosting;

namespace Evbetix.Examples.EngineHost
{
    public static class Program
    {
        public static void Main()
        {
            PlatformHost.Start();
            var registered = EvbetixServiceLocator.Instance;

            Console.WriteLine("Maintenance run started.");
            new MaintenanceController().RunWorker(new DTO());
            Console.WriteLine("Maintenance run completed.");
        }
    }
}
