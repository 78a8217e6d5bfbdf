/*
 * Gives tests one in-process platform and a scriptable HTTP endpoint. TestPlatform.Start boots the
 * platform through PlatformHost on the first call and keeps the container in a static field. Later
 * calls only reload the data. Every call removes the licensing store file, so each test begins
 * with no stored licensing state. LocalServer listens on a prefix and runs one background loop
 * that records each request. A caller-supplied handler then picks the status and JSON body, and
 * the loop ends when the server is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Evbetix.RENVILIO.CentralAdministration.Engine;
using Matrix42.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evbetix.RENVILIO.Tests
{
    /// <summary>The platform as a host starts it, once per test run, in this process.</summary>
    public static class TestPlatform
    {
        /// <summary>
        /// Five levels up from the test output folder. With the usual
        /// tests/&lt;project&gt;/bin/&lt;configuration&gt;/&lt;framework&gt; layout, this is the
        /// repository root, which the web host fixture uses to find the examples and stubs folders.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public static readonly Guid CentralAdministration = new Guid("3f1c2b7a-5d4e-4a8b-9c01-2e3f4a5b6c7d");
        /// <summary>
        /// Shared by every test and set without locking, so Start relies on the assembly-wide
        /// setting that turns off parallel test runs.
        /// </summary>
        private static DependencyContainer container;

        public static DependencyContainer Start()
        {
            if (container == null)
            {
                container = PlatformHost.Start();
                var registered = EvbetixServiceLocator.Instance;
            }
            else
            {
                // Loads the data file afresh, undoing what an earlier test changed.
                PlatformHost.LoadData();
            }
            // File.Delete does not throw when the file is absent, so both the first call and any
            // later one end with no store file.
            File.Delete(StoreFile);
            return container;
        }

        public static string StoreFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "licensing.json");
    }

    /// <summary>A local HTTP server that records each request and answers it through a handler.</summary>
    public sealed class LocalServer : IDisposable
    {
        public class Request
        {
            public string Method, Path, Query, Authorization, Body;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Func<Request, (int Status, string Body)> handler;
        public readonly List<Request> Requests = new List<Request>();

        public LocalServer(string prefix, Func<Request, (int Status, string Body)> handler)
        {
            this.handler = handler;
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>A licence server that refuses everything, as the stand-in does.</summary>
        public static LocalServer RefusingLicenceServer() => new LocalServer("http://127.0.0.1:8096/", r => (403, ""));

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Dispose closes the listener, which makes the blocked GetContext throw one of
                // these exceptions; returning then ends the loop.
                try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                var request = new Request
                {
                    Method = context.Request.HttpMethod,
                    Path = context.Request.Url.AbsolutePath,
                    Query = context.Request.Url.Query,
                    Authorization = context.Request.Headers["Authorization"],
                    Body = new StreamReader(context.Request.InputStream).ReadToEnd()
                };
                lock (Requests) Requests.Add(request);
                var (status, body) = handler(request);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
