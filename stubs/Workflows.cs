/*
 * Stand-in for Windows Workflow Foundation (System.Activities, which Mono does not ship) and for
 * the Matrix42 workflow engine's contracts: an activity context hands out the extensions its host
 * gave it; the web API client plays the platform's web-service dispatch by calling the HTTP route
 * that the host maps a service id to; the external auth service answers each service
 * connection's Authorization header from the host's settings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace System.Activities
{
    public class ActivityContext
    {
        private readonly object[] extensions;

        /// <summary>
        /// Unlike Windows Workflow Foundation, where only the workflow runtime creates activity
        /// contexts, this stub is built directly from the objects it should hand out as extensions.
        /// </summary>
        public ActivityContext(params object[] extensions)
        {
            this.extensions = extensions;
        }

        public T GetExtension<T>() where T : class => extensions.OfType<T>().FirstOrDefault();
    }

    public class NativeActivityContext : ActivityContext
    {
        public NativeActivityContext(params object[] extensions) : base(extensions)
        {
        }
    }

    public class WorkflowApplicationException : Exception
    {
        public WorkflowApplicationException(string message) : base(message)
        {
        }
    }
}

namespace Matrix42.Workflows.Contracts
{
    public enum WorkflowEngine
    {
        Internal,
        Remote
    }

    public interface IWorkflowContext
    {
    }

    public interface IWorkflowWorkerContext : IWorkflowContext
    {
        WorkflowEngine Engine { get; }
    }

    public interface IWorkflowContextExtention
    {
        IWorkflowContext CurrentContext { get; }
    }

    public interface IExtensionExecutor
    {
        T Get<T>();
    }

    public class WorkflowWorkerContext : IWorkflowWorkerContext
    {
        public WorkflowWorkerContext(WorkflowEngine engine)
        {
            Engine = engine;
        }

        public WorkflowEngine Engine { get; }
    }

    public class WorkflowContextExtention : IWorkflowContextExtention
    {
        public WorkflowContextExtention(IWorkflowContext currentContext)
        {
            CurrentContext = currentContext;
        }

        public IWorkflowContext CurrentContext { get; }
    }

    public class ExtensionExecutor : IExtensionExecutor
    {
        private readonly object[] services;

        public ExtensionExecutor(params object[] services)
        {
            this.services = services;
        }

        public T Get<T>() => services.OfType<T>().First();
    }
}

namespace Matrix42.Http.Client.Contracts
{
    public class Argument
    {
        public Argument(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public interface IWebApiClient
    {
        T Run<T>(Guid serviceId, params Argument[] arguments);
    }

    public interface IProxyContainer
    {
        IWebApiClient GetWebApiClient();
    }

    public interface IHttpClientProxy
    {
        Task<HttpResponseMessage> GetAsync(string requestUri);
    }

    public class HttpClientProxy : IHttpClientProxy
    {
        private readonly HttpClient client;

        public HttpClientProxy(HttpClient client)
        {
            this.client = client;
        }

        public Task<HttpResponseMessage> GetAsync(string requestUri) => client.GetAsync(requestUri);
    }

    /// <summary>
    /// Calls GET baseUrl + the route mapped to the service id, with {name} in the route taken from
    /// the argument of that name and the other arguments in the query string.
    /// </summary>
    public class WebApiClient : IWebApiClient, IProxyContainer
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly Uri baseUrl;
        private readonly IDictionary<Guid, string> routes;

        public WebApiClient(string baseUrl, IDictionary<Guid, string> routes)
        {
            this.baseUrl = new Uri(baseUrl);
            this.routes = routes;
        }

        public IWebApiClient GetWebApiClient() => this;

        public T Run<T>(Guid serviceId, params Argument[] arguments)
        {
            if (!routes.TryGetValue(serviceId, out var route))
                throw new InvalidOperationException("No web service " + serviceId);
            var query = new List<string>();
            foreach (var argument in arguments)
            {
                var value = Uri.EscapeDataString(Convert.ToString(argument.Value));
                var placeholder = "{" + argument.Name + "}";
                if (route.Contains(placeholder))
                    route = route.Replace(placeholder, value);
                else
                    query.Add(argument.Name + "=" + value);
            }
            var uri = new Uri(baseUrl, route + (query.Count > 0 ? "?" + string.Join("&", query) : ""));
            using (var response = Http.GetAsync(uri).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }
    }
}

namespace Matrix42.ServiceConnection.Contracts
{
    public class ServiceConnectionAuthData
    {
        public string AuthHeader { get; set; }
    }

    public interface IExternalAuthService
    {
        ServiceConnectionAuthData GetAuthData(Guid serviceConnectionId);
    }

    /// <summary>Reads the header from the setting ServiceConnection.{id}.</summary>
    public class ExternalAuthService : IExternalAuthService
    {
        public ServiceConnectionAuthData GetAuthData(Guid serviceConnectionId)
        {
            var header = ConfigurationManager.AppSettings["ServiceConnection." + serviceConnectionId]
                ?? throw new InvalidOperationException("No service connection " + serviceConnectionId);
            return new ServiceConnectionAuthData { AuthHeader = header };
        }
    }
}

namespace Matrix42.Workflows.Activities.Components
{
    public static class ComponentLocator
    {
        public static T Get<T>() => Matrix42.Hosting.Contracts.DependencyResolver.ServiceLocator.Current.GetInstance<T>();
    }
}
