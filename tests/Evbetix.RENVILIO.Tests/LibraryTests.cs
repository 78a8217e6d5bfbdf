/*
 * Exercises the shared workflow library against a local HTTP server at Endpoint, after
 * TestPlatform.Start has prepared the platform. The tests cover four areas. The data-layer
 * analyzer is run on compiled snippets. License checks are made from an internal and a remote
 * engine context. ServiceConnectionHelper is checked for each HTTP verb and body format, including
 * where its Authorization header comes from. HttpClientPurpose is checked for value equality.
 * Engine contexts are built from ActivityContext extensions: a WorkflowContextExtention names the
 * engine, and an ExtensionExecutor carries the WebApiClient that maps service ids to routes on the
 * local server.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evbetix.RENVILIO.Common.Analyzers;
using Evbetix.RENVILIO.Workflows.Common;
using Evbetix.RENVILIO.Workflows.Common.ServiceConnections;
using Matrix42.Http.Client.Contracts;
using Matrix42.Workflows.Contracts;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Xunit;

namespace Evbetix.RENVILIO.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// The address the local server listens on, which the clients also call. Both the
        /// service-connection endpoint and the mapped web-service routes resolve against it.
        /// </summary>
        private const string Endpoint = "http://127.0.0.1:8097/";
        /// <summary>
        /// The service connection every call uses. In the internal engine its requests are expected
        /// to carry the Basic header asserted below.
        /// </summary>
        private static readonly Guid Connection = new Guid("5b0d7c1e-3a2f-4e6d-9b8c-1f2e3d4c5b6a");

        public LibraryTests()
        {
            // xUnit creates a new instance for each test, so this start runs before every test in
            // the class.
            TestPlatform.Start();
        }

        /// <summary>
        /// Splices whereValue in as the right-hand side of request.Where and compiles the snippet.
        /// For example, "\"1=1\"" yields request.Where = "1=1";. It then runs only
        /// DatalayerAnalyzer and returns just its diagnostics, without the compiler's.
        /// </summary>
        private static ImmutableArray<Diagnostic> Analyze(string whereValue)
        {
            var source = @"
                using update4u.SPS.DataLayer;
                public static class Query
                {
                    public static void Run(string name)
                    {
                        var request = new FragmentRequestBase(System.Guid.Empty, ColumnSelectOption.List, ""Name"");
                        request.Where = " + whereValue + @";
                    }
                }";
            // References the assemblies of object, FragmentRequestBase and DataSet, which the
            // snippet's types need in order to bind.
            var compilation = CSharpCompilation.Create("Queries", new[] { CSharpSyntaxTree.ParseText(source) },
                new[] { typeof(object), typeof(update4u.SPS.DataLayer.FragmentRequestBase), typeof(System.Data.DataSet) }.Select(t => MetadataReference.CreateFromFile(t.Assembly.Location)),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            // Failing here keeps a snippet that does not compile from passing as an analyzer
            // verdict in the tests below.
            Assert.Empty(compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
            return compilation.WithAnalyzers(ImmutableArray.Create<DiagnosticAnalyzer>(new DatalayerAnalyzer())).GetAnalyzerDiagnosticsAsync().Result;
        }

        [Fact]
        public void The_analyzer_reports_a_Where_built_from_input_and_passes_a_literal()
        {
            // A literal concatenated with the parameter name must give exactly one diagnostic,
            // with id ASQL001. A constant literal must give none.
            var reported = Assert.Single(Analyze("\"Name = '\" + name + \"'\""));
            Assert.Equal("ASQL001", reported.Id);
            Assert.Empty(Analyze("\"1=1\""));
        }

        [Fact]
        public void IsLicensed_asks_the_licensing_service_in_the_internal_engine_and_the_web_service_in_another()
        {
            var product = TestPlatform.CentralAdministration;
            // Neither context carries a web-api client, and the server only starts below. Both
            // must therefore answer false without any HTTP call.
            Assert.False(new ActivityContext().CheckLicense(product));
            Assert.False(new ActivityContext(new WorkflowContextExtention(new WorkflowWorkerContext(WorkflowEngine.Internal))).CheckLicense(product));

            using (var server = new LocalServer(Endpoint, r => (200, "true")))
            {
                var webServices = new WebApiClient(Endpoint, new Dictionary<Guid, string> { { new Guid("7404d7bd-7726-ce85-9f1c-08d87fdc6155"), "licensed/{productID}" } });
                var remote = new ActivityContext(new WorkflowContextExtention(new WorkflowWorkerContext(WorkflowEngine.Remote)), new ExtensionExecutor(webServices));

                Assert.True(Workflows.Common.Licensing.IsLicensed(remote, product));
                Assert.Equal("/licensed/" + product, Assert.Single(server.Requests).Path);
            }
        }

        [Fact]
        public void Each_service_connection_call_sends_its_verb_with_the_connection_authorization()
        {
            // The server echoes the method, a space and the request body as Name, so each
            // assertion checks both the verb and the serialized body. For example, a GET has no
            // body and yields "GET ".
            using (var server = new LocalServer(Endpoint, r => (200, Newtonsoft.Json.JsonConvert.SerializeObject(new Item { Name = r.Method + " " + r.Body }))))
            {
                var context = new NativeActivityContext();
                var body = new { Name = "x" };
                Assert.Equal("GET ", ServiceConnectionHelper.Get<Item>(context, Connection, Endpoint, "/items/1").Result.Name);
                Assert.Equal("POST {\"Name\":\"x\"}", ServiceConnectionHelper.Post<object, Item>(context, Connection, Endpoint, "items", body).Result.Name);
                Assert.Equal("PUT {\"Name\":\"x\"}", ServiceConnectionHelper.Put<object, Item>(context, Connection, Endpoint, "items/1", body).Result.Name);
                Assert.Equal("DELETE ", ServiceConnectionHelper.Delete<Item>(context, Connection, Endpoint, "items/1").Result.Name);
                Assert.Equal("DELETE {\"Name\":\"x\"}", ServiceConnectionHelper.Delete<object, Item>(context, Connection, Endpoint, "items", body).Result.Name);
                // With HttpContentType.TEXT the string is sent as it is, not as JSON.
                Assert.Equal("POST plain x", ServiceConnectionHelper.Post<string, Item>(context, Connection, Endpoint, "items", "plain x", HttpContentType.TEXT).Result.Name);
                // The regex accepts whatever attributes the XML serializer puts on the root Item
                // element.
                Assert.Matches("^PUT <Item [^>]*><Name>x</Name></Item>$", ServiceConnectionHelper.Put<Item, Item>(context, Connection, Endpoint, "items/1", new Item { Name = "x" }, HttpContentType.XML).Result.Name);
                // Every call here runs in a context without extensions, and all of them must send
                // the same connection header, whatever the verb.
                Assert.All(server.Requests, r => Assert.Equal("Basic dGVzdDpzZWNyZXQ=", r.Authorization));
                // The leading slash in "/items/1" and the bare "items" of the other calls must
                // both resolve under Endpoint.
                Assert.Equal("/items/1", server.Requests[0].Path);

                // The client from GetClient is based at Endpoint, so the relative "items" must
                // arrive as /items.
                ServiceConnectionHelper.GetClient(Endpoint).GetAsync("items").Wait();
                Assert.Equal("/items", server.Requests.Last().Path);
            }
        }

        [Fact]
        public void In_another_engine_the_authorization_comes_from_the_platform_web_service()
        {
            using (var server = new LocalServer(Endpoint, r => (200, r.Path == "/auth" ? "{\"AuthHeader\":\"Bearer remote\"}" : "{\"Name\":\"ok\"}")))
            {
                var webServices = new WebApiClient(Endpoint, new Dictionary<Guid, string> { { new Guid("3c3a5921-d35c-cc98-6726-08d8ce828233"), "auth" } });
                var remote = new NativeActivityContext(new WorkflowContextExtention(new WorkflowWorkerContext(WorkflowEngine.Remote)), new ExtensionExecutor(webServices));

                Assert.Equal("ok", ServiceConnectionHelper.Get<Item>(remote, Connection, Endpoint, "items").Result.Name);
                Assert.Equal("?connectionId=" + Connection, server.Requests[0].Query);
                // The first request fetched the authorization. The second is the GET itself and
                // must carry the header the web service returned.
                Assert.Equal("Bearer remote", server.Requests[1].Authorization);

                // A call in the internal engine that is still building its body while the remote one
                // goes out on the same client keeps its own authorization.
                var slow = new SlowBody();
                // Serializing SlowBody reads Name, which signals Reading and then blocks until
                // Resume. The internal-engine POST therefore pauses mid-body on a worker thread.
                var local = Task.Run(() => ServiceConnectionHelper.Post<SlowBody, Item>(new NativeActivityContext(), Connection, Endpoint, "items", slow));
                // Wait up to five seconds, until the POST has begun serializing its body.
                slow.Reading.Wait(5000);
                // Wait completes the remote GET before the POST resumes, so the POST is the last
                // request the server sees.
                ServiceConnectionHelper.Get<Item>(remote, Connection, Endpoint, "items").Wait();
                slow.Resume.Set();
                // Reading Result waits for the POST and rethrows its failure. ToString also fails
                // if the POST produced null.
                local.Result.ToString();
                // The POST, which was sent last, must keep the internal engine's Basic header and
                // not take the remote "Bearer remote".
                Assert.Equal("Basic dGVzdDpzZWNyZXQ=", server.Requests.Last().Authorization);
            }
        }

        public class SlowBody
        {
            /// <summary>
            /// JsonIgnore keeps the two events out of serialization, so Name is the only member
            /// read.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore] public readonly ManualResetEventSlim Reading = new ManualResetEventSlim(), Resume = new ManualResetEventSlim();
            /// <summary>
            /// The getter has a side effect on purpose. The five-second timeout keeps a broken test
            /// from hanging forever.
            /// </summary>
            public string Name { get { Reading.Set(); Resume.Wait(5000); return "slow"; } }
        }

        [Fact]
        public void Client_purposes_are_equal_for_the_same_address_and_credentials()
        {
            var uri = new Uri(Endpoint);
            // Purposes must compare by value: distinct Uri instances of the same address with the
            // same credentials are equal and hash alike.
            Assert.Equal(new HttpClientPurpose(uri, "u", "p"), new HttpClientPurpose(new Uri(Endpoint), "u", "p"));
            Assert.Equal(new HttpClientPurpose(uri, "u", "p").GetHashCode(), new HttpClientPurpose(new Uri(Endpoint), "u", "p").GetHashCode());
            Assert.NotEqual(new HttpClientPurpose(uri, "u", "p"), new HttpClientPurpose(uri, "u", "other"));
            // A purpose without credentials differs from one with them, but two without
            // credentials are equal.
            Assert.NotEqual(new HttpClientPurpose(uri), new HttpClientPurpose(uri, "u", "p"));
            Assert.Equal(new HttpClientPurpose(uri), new HttpClientPurpose(uri));
        }

        /// <summary>
        /// The response shape: Name carries whatever the server echoed back.
        /// </summary>
        public class Item
        {
            public string Name { get; set; }
        }
    }
}
