/*
 * The start of the platform's web server, as far as this extension sees it: load the platform
 * data, create the dependency container and set the locators, let the extension register its
 * services, and have Web API create controllers through the container on attribute routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.Dependencies;
using Evbetix.RENVILIO.CentralAdministration.Engine;
using Matrix42.Hosting;

namespace Evbetix.Examples.WebHost
{
    public class Global : HttpApplication
    {
        protected void Application_Start()
        {
            var container = PlatformHost.Start();
            var registered = EvbetixServiceLocator.Instance;

            GlobalConfiguration.Configure(config =>
            {
                config.MapHttpAttributeRoutes();
                config.DependencyResolver = new ControllerResolver(container);
            });
        }

        /// <summary>Creates API controllers through the container; Web API's own services keep their defaults.</summary>
        private class ControllerResolver : IDependencyResolver
        {
            private readonly DependencyContainer container;

            public ControllerResolver(DependencyContainer container)
            {
                this.container = container;
            }

            public object GetService(Type serviceType) =>
                typeof(ApiController).IsAssignableFrom(serviceType) ? container.Resolve(serviceType) : null;

            public IEnumerable<object> GetServices(Type serviceType) => Enumerable.Empty<object>();

            public IDependencyScope BeginScope() => this;

            public void Dispose()
            {
            }
        }
    }
}
