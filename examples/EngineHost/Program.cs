/*
 * The start of the platform's engine host, as far as this extension sees it: load the platform
 * data, create the dependency container and set the locators, let the extension register its
 * services, then create MaintenanceController and run its worker once.
 */
using System;
using System.Configuration;
using System.IO;
using Evbetix.RENVILIO.CentralAdministration.Engine;
using Matrix42.Engines.Contracts.DataContracts;
using Matrix42.Hosting;
using update4u.SPS.DataLayer;

namespace Evbetix.Examples.EngineHost
{
    public static class Program
    {
        public static void Main()
        {
            SPSDataEngine.Instance().Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["PlatformDataFile"]));
            var container = new DependencyContainer();
            Matrix42.Hosting.Contracts.DependencyResolver.ServiceLocator.SetLocator(container);
            Microsoft.Practices.ServiceLocation.ServiceLocator.SetLocatorProvider(() => new CommonServiceLocatorAdapter(container));
            var registered = EvbetixServiceLocator.Instance;

            Console.WriteLine("Maintenance run started.");
            new MaintenanceController().RunWorker(new DTO());
            Console.WriteLine("Maintenance run completed.");
        }
    }
}
