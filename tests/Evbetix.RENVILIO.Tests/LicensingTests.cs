/*
 * Checks the central administration's licensing against the container that TestPlatform.Start
 * returns, mostly with a local licence server that refuses every request. Writing a
 * RegistrationToken into TestPlatform.StoreFile switches the installation to registered.
 * SetOfflineState switches it to offline or clears that choice. The server's recorded requests
 * show which members call out and in what order. IsLicensed is tested by emitting small assemblies
 * whose attributes name the product, because it answers for the calling assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Evbetix.RENVILIO.CentralAdministration.BizLogic;
using Evbetix.RENVILIO.CentralAdministration.BizLogic.Monitoring;
using Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts;
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring;
using Evbetix.RENVILIO.CentralAdministration.Engine;
using Evbetix.RENVILIO.Common.DataContracts;
using Evbetix.RENVILIO.Common.ServiceContracts;
using Matrix42.Engines.Contracts.DataContracts;
using Matrix42.Hosting;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace Evbetix.RENVILIO.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets the container from its own
        /// TestPlatform.Start.
        /// </summary>
        private readonly DependencyContainer container = TestPlatform.Start();

        /// <summary>
        /// The cast throws InvalidCastException if the container registers another class for the
        /// interface.
        /// </summary>
        private OnlineLicensingService Online => (OnlineLicensingService)container.Get<IOnlineLicensingService>();

        [Fact]
        public void The_service_locator_registers_the_project_services_in_the_platform_container()
        {
            Assert.IsType<ProductsService>(container.Get<IProductsService>());
            Assert.IsType<ProductLicensingService>(container.Get<IProductLicensingService>());
            Assert.IsType<OnlineLicensingService>(container.Get<IOnlineLicensingService>());
            Assert.IsType<MetricsProvider>(container.Get<IMetricsProvider>());
            Assert.IsType<MetricsDataRepository>(container.Get<IMetricsDataRepository>());
            Assert.IsType<AlloyProvisioningService>(container.Get<IAlloyProvisioningService>());
            // This one is checked by type name only.
            Assert.Equal("PlatformEventPublisher", container.Get<IPlatformEventPublisher>().GetType().Name);
        }

        [Fact]
        public void A_subscriber_is_called_once_the_data_engine_is_initialized()
        {
            var called = new ManualResetEventSlim();
            // Wait returns true once the callback has set the event, whether it ran during the
            // subscribe call or later. After ten seconds it returns false.
            container.Get<IPlatformEventPublisher>().SubscribeToSPSDataEngineInitialization(called.Set);
            Assert.True(called.Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void Maintenance_asks_the_server_only_when_registered_and_stops_on_its_refusal()
        {
            using (var server = LocalServer.RefusingLicenceServer())
            {
                // With no registration token stored, the maintenance run must send nothing.
                new MaintenanceController().RunWorker(new DTO());
                Assert.Empty(server.Requests);

                File.WriteAllText(TestPlatform.StoreFile, "{\"RegistrationToken\":\"issued-earlier\"}");
                new MaintenanceController().RunWorker(new DTO());
                // Once a token is stored, the run must send exactly one request: the refusal of
                // /GetMyProducts ends it. The token goes out as a Bearer header, and the product
                // id and machine name go in the body.
                var request = Assert.Single(server.Requests);
                Assert.Equal("/GetMyProducts", request.Path);
                Assert.Equal("Bearer issued-earlier", request.Authorization);
                Assert.Contains(TestPlatform.CentralAdministration.ToString(), request.Body);
                Assert.Contains(Environment.MachineName, request.Body);
            }
        }

        [Fact]
        public void IsOnline_is_null_until_chosen_false_when_offline_and_true_when_registered()
        {
            // The sequence traced: null before any choice, false once offline state 1 is set, and
            // true after a token is stored, even though offline state 1 is still set.
            Assert.Null(Online.IsOnline());
            Online.SetOfflineState(1);
            Assert.False(Online.IsOnline());
            File.WriteAllText(TestPlatform.StoreFile, "{\"RegistrationToken\":\"issued-earlier\"}");
            Assert.True(Online.IsOnline());
        }

        [Fact]
        public void FetchProducts_does_not_call_the_server_while_offline_and_reports_the_refusal_as_no_products()
        {
            using (var server = LocalServer.RefusingLicenceServer())
            {
                Online.SetOfflineState(1);
                // While offline, FetchProducts must report Offline without contacting the server.
                Assert.Equal(RegistrationState.Offline, Online.FetchProducts().Result.State);
                Assert.Empty(server.Requests);

                // Clearing the offline state lets FetchProducts call /FetchProducts. The refusal
                // must come back as Unregistered with an empty product list, flagged as neither
                // development nor testing.
                Online.SetOfflineState(null);
                var response = Online.FetchProducts().Result;
                Assert.Equal("/FetchProducts", Assert.Single(server.Requests).Path);
                Assert.Equal(RegistrationState.Unregistered, response.State);
                Assert.Empty(response.Products);
                Assert.False(response.IsDevelopment || response.IsTesting);
            }
        }

        [Fact]
        public void Each_member_turns_the_refusal_into_its_own_result_and_stores_nothing()
        {
            using (var server = LocalServer.RefusingLicenceServer())
            {
                // Each member maps the refusal to its own result. Register gives false.
                // AcceptTerms completes without throwing, since Wait would rethrow.
                // GetOnlineProducts gives Refused with null Products, not an empty list.
                // FetchLicense gives DownloadKeyDownloadError.
                Assert.False(Online.Register(new RegisterRequest { CustomerName = "Example Ltd" }).Result);
                Online.AcceptTerms(4).Wait();
                var onlineProducts = Online.GetOnlineProducts(new ProductsService(new ProductLicensingService()).GetProducts()).Result;
                Assert.Equal(OnlineState.Refused, onlineProducts.State);
                Assert.Null(onlineProducts.Products);
                Assert.Equal(LicensingStatus.DownloadKeyDownloadError, Online.FetchLicense(TestPlatform.CentralAdministration).Result);

                // Exactly one request per member, in call order.
                Assert.Equal(new[] { "/Register", "/AcceptTerms", "/GetMyProducts", "/FetchLicense" }, server.Requests.Select(r => r.Path));
                var store = Online.FetchProducts().Result;
                Assert.Null(store.RegistrationToken);
                Assert.Null(store.AcceptedTermsVersion);
                Assert.Null(container.Get<IProductLicensingService>().GetLicense(TestPlatform.CentralAdministration));
            }
        }

        [Fact]
        public void UserTypes_is_false_once_a_user_has_a_code_that_Usertype_does_not_name()
        {
            Assert.True(Online.CheckUserTypes());
            // Adding a one-value row puts code 4 in the table's first column, which must turn the
            // check false.
            update4u.SPS.DataLayer.SPSDataEngine.Instance().Data.Tables["SPSUserClassBase"].Rows.Add(4);
            Assert.False(Online.CheckUserTypes());
        }

        /// <summary>Compiles a small assembly that asks IsLicensed() for itself.</summary>
        private static bool IsLicensedFrom(string assemblyAttribute, out Assembly assembly)
        {
            // The given assembly attribute line goes above a class whose Check calls IsLicensed.
            // IsLicensed therefore runs with the emitted assembly as its caller.
            var source = assemblyAttribute + @"
                public static class Caller
                {
                    public static bool Check(Evbetix.RENVILIO.Common.ServiceContracts.IProductLicensingService service) => service.IsLicensed();
                }";
            // A fresh Guid in the name gives each emitted assembly its own identity, so several
            // can load in one process.
            var compilation = CSharpCompilation.Create("Caller" + Guid.NewGuid().ToString("N"), new[] { CSharpSyntaxTree.ParseText(source) },
                new[] { typeof(object), typeof(IProductLicensingService) }.Select(t => MetadataReference.CreateFromFile(t.Assembly.Location))
                    .Append(MetadataReference.CreateFromFile(Assembly.Load("netstandard").Location)),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using (var image = new MemoryStream())
            {
                // If the emit fails, the assertion stops here rather than loading an empty image.
                Assert.True(compilation.Emit(image).Success);
                assembly = Assembly.Load(image.ToArray());
            }
            // Check is static, so the target is null and only the service is passed.
            return (bool)assembly.GetType("Caller").GetMethod("Check").Invoke(null, new object[] { new ProductLicensingService() });
        }

        [Fact]
        public void IsLicensed_answers_for_the_product_of_the_calling_assembly()
        {
            // An assembly marked FreeEvbetixProduct must count as licensed, and the attribute must
            // be found on it.
            Assert.True(IsLicensedFrom("[assembly: Evbetix.RENVILIO.Common.Attributes.FreeEvbetixProduct]", out var free));
            Assert.NotNull(Common.Attributes.FreeEvbetixProductAttribute.GetEvbetixProduct(free));

            // An assembly naming CentralAdministration must not count as licensed here. The
            // attribute's ProductID must be that id as a string.
            Assert.False(IsLicensedFrom($"[assembly: Evbetix.RENVILIO.Common.Attributes.EvbetixProduct(\"{TestPlatform.CentralAdministration}\")]", out var product));
            Assert.Equal(TestPlatform.CentralAdministration.ToString(), Common.Attributes.EvbetixProductAttribute.GetEvbetixProduct(product).ProductID);

            // Without any attribute the answer must be false, and no product is found.
            Assert.False(IsLicensedFrom("", out var other));
            Assert.Null(Common.Attributes.EvbetixProductAttribute.GetEvbetixProduct(other));
        }

        [Fact]
        public void The_old_licensing_API_finds_its_own_attributes()
        {
            var api = Assembly.Load("Evbetix.RENVILIO.Licensing.API");
            var productType = api.GetType("Evbetix.RENVILIO.Licensing.API.EvbetixProductAttribute");
            var builder = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("OldApiCaller"), AssemblyBuilderAccess.Run);
            // This takes the first constructor of the old attribute type and passes it two
            // strings. The assertion below shows the second string lands in SubProductID.
            builder.SetCustomAttribute(new CustomAttributeBuilder(productType.GetConstructors()[0], new object[] { "p-1", "s-2" }));

            // GetEvbetixProduct is static and is given the AssemblyBuilder as the assembly to
            // search.
            var found = productType.GetMethod("GetEvbetixProduct").Invoke(null, new object[] { builder });
            Assert.Equal("s-2", productType.GetField("SubProductID").GetValue(found));
        }
    }
}
