/*
 * Sends authenticated HTTP requests from workflow activities and deserializes the JSON responses.
 * Each verb method follows the same sequence: take a shared HttpClient from a process-wide cache
 * keyed by base URI and optional credentials, and fetch the service connection's auth header. It
 * then serializes any body according to HttpContentType, sends the request with that header, and
 * parses the response text as JSON. The auth header is fetched locally or through a web service,
 * depending on the workflow engine. Failures are logged by stack trace and rethrown unchanged.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Matrix42.Common;
using Matrix42.Http.Client.Contracts;
using Matrix42.ServiceConnection.Contracts;
using Matrix42.Workflows.Activities.Components;
using Matrix42.Workflows.Contracts;
using Microsoft.Practices.ServiceLocation;
using Newtonsoft.Json;

namespace Evbetix.RENVILIO.Workflows.Common.ServiceConnections
{
	/// <summary>
	/// Cache key for HttpClientCache: the same URL with different credentials yields separate
	/// clients, because equality requires the URI, username and password to all match.
	/// </summary>
	internal class HttpClientPurpose
	{
		public Uri Uri { get; private set; }
		public string Username { get; private set; }
		public string Password { get; private set; }

		/// <summary>
		/// Anonymous purpose: Username and Password stay null, so the hash depends on the URI
		/// alone.
		/// </summary>
		internal HttpClientPurpose(Uri uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri", "uri may not be null");

			Uri = uri;
		}

		/// <summary>
		/// Rejects a null username or password; HttpClientCache only uses this constructor when
		/// both are present.
		/// </summary>
		internal HttpClientPurpose(Uri uri, string username, string password)
		{
			if (uri == null)
				throw new ArgumentNullException("uri", "Uri may not be null");

			if (username == null)
				throw new ArgumentNullException("username", "username may not be null");

			if (password == null)
				throw new ArgumentNullException("password", "password may not be null");

			Uri = uri;
			Username = username;
			Password = password;
		}

		public override bool Equals(object obj)
		{
			var purpose = obj as HttpClientPurpose;
			if (purpose == null)
				return false;

			// Uri's == compares by value and string == compares ordinally, so two anonymous
			// purposes with equal URIs are equal.
			return this.Uri == purpose.Uri && this.Username == purpose.Username && this.Password == purpose.Password;
		}

		/// <summary>
		/// Combines field hashes with seeds 17 and 23; for example, an anonymous purpose whose URI
		/// hashes to h gives 17*23+h = 391+h. Password is hashed only when Username is set, which
		/// is safe because the constructors set both or neither.
		/// </summary>
		public override int GetHashCode()
		{
			var hashCode = 17;
			hashCode = hashCode * 23 + Uri.GetHashCode();

			if (Username != null)
			{
				hashCode = hashCode * 23 + Username.GetHashCode();
				hashCode = hashCode * 23 + Password.GetHashCode();
			}

			return hashCode;
		}
	}

	/// <summary>
	/// Holds one HttpClient per purpose for the life of the process; entries are never removed.
	/// </summary>
	internal class HttpClientCache
	{
		/// <summary>
		/// Request timeout in seconds for every cached client.
		/// </summary>
		const int GLOBAL_HTTPCLIENT_TIMEOUT = 5;
		readonly Dictionary<HttpClientPurpose, HttpClient> clients;

		internal HttpClientCache()
		{
			clients = new Dictionary<HttpClientPurpose, HttpClient>();
		}

		/// <summary>
		/// If either credential is null, both are dropped; username "a" with a null password maps
		/// to the anonymous purpose. new Uri throws for a relative or malformed string.
		/// </summary>
		internal HttpClient GetClient(string uri, string username = null, string password = null)
		{
			if (uri == null)
				throw new ArgumentNullException("uri", "uri may not be null.");

			if (username == null || password == null)
				return GetClient(new HttpClientPurpose(new Uri(uri)));

			return GetClient(new HttpClientPurpose(new Uri(uri), username, password));
		}

		HttpClient GetClient(HttpClientPurpose purpose)
		{
			// The lock makes concurrent callers reuse one client per key, since Dictionary is not
			// safe for concurrent writes.
			lock (clients)
			{
				if (clients.TryGetValue(purpose, out var httpClient))
				{
					return httpClient;
				}

				// Credentials below go to the system proxy, not to the target server.
				var handler = new HttpClientHandler
				{
					Proxy = System.Net.WebRequest.GetSystemWebProxy()
				};

				if (purpose.Username != null)
				{
					handler.Proxy.Credentials = new NetworkCredential(purpose.Username, purpose.Password);
				}
				else
				{
					// Without explicit credentials, the proxy receives the process's default
					// network credentials.
					handler.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
				}

				var client = new HttpClient(handler);
				// Sets TLS 1.2 process-wide on ServicePointManager each time a new client is
				// created, affecting every connection it governs.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				// Endpoints are resolved relative to this base address.
				client.BaseAddress = purpose.Uri;
				client.Timeout = TimeSpan.FromSeconds(GLOBAL_HTTPCLIENT_TIMEOUT);
				clients.Add(purpose, client);
				return client;
			}
		}
	}

	public enum HttpContentType { JSON, XML, TEXT, HTML, BINARY, ANY }
	internal static class HttpContentTypeExtensions
	{
		internal static string AsString(this HttpContentType type)
		{
			switch (type)
			{
				case HttpContentType.JSON: return "application/json"; // StringContent adds "; charset=utf-8" from its encoding
				case HttpContentType.XML: return "application/xml";
				case HttpContentType.TEXT: return "text/plain";
				case HttpContentType.HTML: return "text/html";
				case HttpContentType.BINARY: return "application/octet-stream";
				case HttpContentType.ANY: return "*/*";
				// Reached only for values cast from integers outside the enum.
				default: throw new Exception("Unknown HttpContentType: " + type.ToString());
			}
		}
	}

	public static class ServiceConnectionHelper
	{
		/// <summary>
		/// Static, so every activity in the process shares the same clients.
		/// </summary>
		private static HttpClientCache clientCache = new HttpClientCache();

		/// <summary>
		/// A new proxy wraps the shared cached client on every call.
		/// </summary>
		public static IHttpClientProxy GetClient(string baseUrl, string username = null, string password = null)
		{
			return new HttpClientProxy(clientCache.GetClient(baseUrl, username, password));
		}
		/// <summary>
		/// The response body is JSON-deserialized whatever its status code or the contentType
		/// passed; contentType only affects how the body is encoded.
		/// </summary>
		public static async Task<ResponseType> Post<RequestType, ResponseType>(NativeActivityContext context, Guid serviceConnectionId, string baseUrl, string endpoint, RequestType requestData, HttpContentType contentType = HttpContentType.JSON, string userName = null, string password = null)
		{
			try
			{
				var client = clientCache.GetClient(baseUrl, userName, password);

				var authData = GetAuthData(context, serviceConnectionId);
				// Parse throws FormatException for text that is not a valid header; "Bearer abc"
				// yields scheme Bearer and parameter abc. The header is set per request rather
				// than on the shared client, so different connections can reuse one client.
				var authorization = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(authData.AuthHeader);

				HttpContent requestContent = GetRequestContent(requestData, contentType);
				endpoint = endpoint.TrimStart('/');
				var postRequestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = requestContent };
				postRequestMessage.Headers.Authorization = authorization;
				var response = await client.SendAsync(postRequestMessage);
				var responseData = await response.Content.ReadAsStringAsync();
				return JsonConvert.DeserializeObject<ResponseType>(responseData);
			}
			catch (Exception e)
			{
				// Only the stack trace is logged, not the message; throw; rethrows the original
				// exception with its stack intact.
				ServiceLocator.Current.GetInstance<ILog>().Error(e.StackTrace);
				throw;
			}
		}

		/// <summary>
		/// Same sequence as Post, using PUT.
		/// </summary>
		public static async Task<ResponseType> Put<RequestType, ResponseType>(NativeActivityContext context, Guid serviceConnectionId, string baseUrl, string endpoint, RequestType requestData, HttpContentType contentType = HttpContentType.JSON, string userName = null, string password = null)
		{
			try
			{
				var client = clientCache.GetClient(baseUrl, userName, password);

				var authData = GetAuthData(context, serviceConnectionId);
				var authorization = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(authData.AuthHeader);

				HttpContent requestContent = GetRequestContent(requestData, contentType);
				endpoint = endpoint.TrimStart('/');
				var putRequestMessage = new HttpRequestMessage(HttpMethod.Put, endpoint) { Content = requestContent };
				putRequestMessage.Headers.Authorization = authorization;
				var response = await client.SendAsync(putRequestMessage);
				var responseData = await response.Content.ReadAsStringAsync();
				return JsonConvert.DeserializeObject<ResponseType>(responseData);
			}
			catch (Exception e)
			{
				ServiceLocator.Current.GetInstance<ILog>().Error(e.StackTrace);
				throw;
			}
		}

		/// <summary>
		/// GET with no body; the response is deserialized as JSON.
		/// </summary>
		public static async Task<ResponseType> Get<ResponseType>(NativeActivityContext context, Guid serviceConnectionId, string baseUrl, string endpoint, HttpContentType contentType = HttpContentType.JSON, string userName = null, string password = null)
		{
			try
			{
				var client = clientCache.GetClient(baseUrl, userName, password);

				var authData = GetAuthData(context, serviceConnectionId);
				var authorization = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(authData.AuthHeader);
				endpoint = endpoint.TrimStart('/');
				var getRequestMessage = new HttpRequestMessage(HttpMethod.Get, endpoint);
				getRequestMessage.Headers.Authorization = authorization;
				var response = await client.SendAsync(getRequestMessage);
				var responseData = await response.Content.ReadAsStringAsync();
				return JsonConvert.DeserializeObject<ResponseType>(responseData);
			}
			catch (Exception e)
			{
				ServiceLocator.Current.GetInstance<ILog>().Error(e.StackTrace);
				throw;
			}
		}

		/// <summary>
		/// DELETE with no body; ResponseType must be a reference type.
		/// </summary>
		public static async Task<ResponseType> Delete<ResponseType>(NativeActivityContext context, Guid serviceConnectionId, string baseUrl, string endpoint, HttpContentType contentType = HttpContentType.JSON, string userName = null, string password = null) where ResponseType : class
		{
			try
			{
				var client = clientCache.GetClient(baseUrl, userName, password);

				var authData = GetAuthData(context, serviceConnectionId);
				var authorization = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(authData.AuthHeader);
				endpoint = endpoint.TrimStart('/');
				var deleteRequestMessage = new HttpRequestMessage(HttpMethod.Delete, endpoint);
				deleteRequestMessage.Headers.Authorization = authorization;
				var response = await client.SendAsync(deleteRequestMessage);
				var responseData = await response.Content.ReadAsStringAsync();
				return JsonConvert.DeserializeObject<ResponseType>(responseData);
			}
			catch (Exception e)
			{
				ServiceLocator.Current.GetInstance<ILog>().Error(e.StackTrace);
				throw;
			}
		}
		/// <summary>
		/// DELETE that also carries a serialized body.
		/// </summary>
		public static async Task<ResponseType> Delete<RequestType, ResponseType>(NativeActivityContext context, Guid serviceConnectionId, string baseUrl, string endpoint, RequestType requestData, HttpContentType contentType = HttpContentType.JSON, string userName = null, string password = null)
		{
			try
			{
				var client = clientCache.GetClient(baseUrl, userName, password);

				var authData = GetAuthData(context, serviceConnectionId);
				var authorization = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(authData.AuthHeader);

				HttpContent requestContent = GetRequestContent(requestData, contentType);
				endpoint = endpoint.TrimStart('/');
				var deleteRequestMessage = new HttpRequestMessage(HttpMethod.Delete, endpoint);
				deleteRequestMessage.Content = requestContent;
				deleteRequestMessage.Headers.Authorization = authorization;

				var response = await client.SendAsync(deleteRequestMessage);
				var responseData = await response.Content.ReadAsStringAsync();
				return JsonConvert.DeserializeObject<ResponseType>(responseData);
			}
			catch (Exception e)
			{
				ServiceLocator.Current.GetInstance<ILog>().Error(e.StackTrace);
				throw;
			}
		}

		/// <summary>
		/// XML with a non-string object is serialized by XmlSerializer; an XML string is sent
		/// as-is. TEXT and HTML use invariant-culture Convert.ToString, which turns null into an
		/// empty string. JSON, BINARY and ANY are JSON-serialized, so null becomes "null".
		/// </summary>
		private static HttpContent GetRequestContent<RequestType>(RequestType requestData, HttpContentType contentType)
		{
			string requestBody;
			if (contentType == HttpContentType.XML && requestData != null && !(requestData is string))
			{
				var xml = new StringBuilder();
				using (var writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
					new XmlSerializer(requestData.GetType()).Serialize(writer, requestData);
				requestBody = xml.ToString();
			}
			else if (contentType == HttpContentType.XML || contentType == HttpContentType.TEXT || contentType == HttpContentType.HTML)
				requestBody = Convert.ToString(requestData, CultureInfo.InvariantCulture);
			else
				requestBody = JsonConvert.SerializeObject(requestData);

			// Always UTF-8 string content; with BINARY, JSON text is sent labeled
			// application/octet-stream.
			return new StringContent(requestBody, Encoding.UTF8, contentType.AsString());
		}

		/// <summary>
		/// Uses the same engine choice as Licensing.IsLicensed: the internal engine resolves
		/// IExternalAuthService locally, and any other engine calls a web service by fixed id with
		/// the connection id.
		/// </summary>
		public static ServiceConnectionAuthData GetAuthData(NativeActivityContext context, Guid serviceConnectionId)
		{
			ServiceConnectionAuthData authData;

			var ctx = context.GetExtension<IWorkflowContextExtention>();
			var wfContext = ctx?.CurrentContext as IWorkflowWorkerContext;
			if ((wfContext?.Engine ?? WorkflowEngine.Internal) == WorkflowEngine.Internal)
			{
				IExternalAuthService authService;
				try
				{
					authService = ComponentLocator.Get<IExternalAuthService>();
				}
				catch
				{
					// Any resolution failure is replaced by this exception, and the original
					// exception is lost.
					throw new WorkflowApplicationException("Service Connections are not supported");
				}

				authData = authService.GetAuthData(serviceConnectionId);
			}
			else
			{
				var executor = context.GetExtension<IExtensionExecutor>();
				var proxyContainer = executor.Get<IProxyContainer>();
				var webApiClient = proxyContainer.GetWebApiClient();

				authData = webApiClient.Run<ServiceConnectionAuthData>(
					new Guid("3c3a5921-d35c-cc98-6726-08d8ce828233"),
					new Argument("connectionId", serviceConnectionId));
			}
			// Callers parse the returned AuthHeader text with AuthenticationHeaderValue.Parse.
			return authData;
		}
	}
}
