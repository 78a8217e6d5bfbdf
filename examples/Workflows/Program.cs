/*
 * Checks a product's licence from a workflow activity's context in the internal engine and in a
 * remote engine (whose web services run on the web host), then calls a service connection's Get
 * and Post against a local endpoint that echoes the verb and the Authorization header it received.
 * Usage: Workflows.exe [productID] (the web host must be running).
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Evbetix.RENVILIO.CentralAdministration.Engine;
using Evbetix.RENVILIO.Workflows.Common;
using Evbetix.RENVILIO.Workflows.Common.ServiceConnections;
using Matrix42.Hosting;
using Matrix42.Http.Client.Contracts;
using Matrix42.Workflows.Contracts;

namespace Evbetix.Examples.Workflows
{
    /// <summary>
    /// Main runs its steps in a fixed order: platform start, both licence checks, then the two
    /// service connection calls against the local listener.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The same service connection is passed to both Get and Post, so both requests are sent
        /// with that connection's settings and Authorization header.
        /// </summary>
        private static readonly Guid ServiceConnectionId = new Guid("5b0d7c1e-3a2f-4e6d-9b8c-1f2e3d4c5b6a");

        /// <summary>
        /// Serve serializes this class and Get and Post deserialize it, so a renamed property
        /// changes the JSON on both sides at once.
        /// </summary>
        public class Echo
        {
            public string Method { get; set; }
            public string Authorization { get; set; }
            public string Body { get; set; }
        }

        public static void Main(string[] args)
        {
            // The first argument, when given, must parse as a GUID, otherwise new Guid throws a
            // FormatException before the platform starts.
            var productId = args.Length > 0 ? new Guid(args[0]) : new Guid("3f1c2b7a-5d4e-4a8b-9c01-2e3f4a5b6c7d");
            PlatformHost.Start();
            var registered = EvbetixServiceLocator.Instance;

            // The base address comes from the WebHostUrl setting. The single entry maps an id to
            // the web host's licence-state route, which the remote engine's check reaches through
            // this client.
            var webServices = new WebApiClient(ConfigurationManager.AppSettings["WebHostUrl"], new Dictionary<Guid, string>
            {
                { new Guid("7404d7bd-7726-ce85-9f1c-08d87fdc6155"), "api/Evbetix/Licensing/Product/{productID}/state" }
            });
            // The internal context has no executor. The remote context gets an ExtensionExecutor
            // over webServices, so its CheckLicense goes to the web host.
            var internalContext = new NativeActivityContext(new WorkflowContextExtention(new WorkflowWorkerContext(WorkflowEngine.Internal)));
            var remoteContext = new NativeActivityContext(
                new WorkflowContextExtention(new WorkflowWorkerContext(WorkflowEngine.Remote)),
                new ExtensionExecutor(webServices));

            Console.WriteLine($"Product {productId} licensed (internal engine): {internalContext.CheckLicense(productId)}");
            Console.WriteLine($"Product {productId} licensed (remote engine):   {remoteContext.CheckLicense(productId)}");

            // The listener must be started before Get runs, otherwise nothing answers on the
            // endpoint.
            var listener = new HttpListener();
            var endpoint = "http://127.0.0.1:8090/";
            listener.Prefixes.Add(endpoint);
            listener.Start();
            // Serve runs on a pool thread, so Main can block on the HTTP calls while requests are
            // answered.
            Task.Run(() => Serve(listener));

            // Result blocks until Serve has replied. The printed Authorization is whatever header
            // the service connection added to the request.
            var got = ServiceConnectionHelper.Get<Echo>(internalContext, ServiceConnectionId, endpoint, "items/1").Result;
            Console.WriteLine($"Get:  {got.Method} with {got.Authorization}");
            var posted = ServiceConnectionHelper.Post<object, Echo>(internalContext, ServiceConnectionId, endpoint, "items", new { Name = "example" }).Result;
            Console.WriteLine($"Post: {posted.Method} with {posted.Authorization}, body {posted.Body}");
            // Stopping clears IsListening, which is the loop condition in Serve.
            listener.Stop();
        }

        /// <summary>Answers every request with its verb, Authorization header and body as JSON.</summary>
        private static void Serve(HttpListener listener)
        {
            // Requests are handled one at a time, because each one is read and answered before
            // GetContext is called again.
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                string body;
                // For the GET the body is empty, so Body comes back as an empty string.
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = reader.ReadToEnd();
                var answer = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new Echo
                {
                    Method = context.Request.HttpMethod,
                    Authorization = context.Request.Headers["Authorization"],
                    Body = body
                }));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                // Close sends the response and ends it. The client's call only completes after
                // this.
                context.Response.Close();
            }
        }
    }
}
