using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Web.Http;

using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring;
namespace Evbetix.RENVILIO.CentralAdministration.Services.Monitoring
{
	[RoutePrefix("api/Evbetix/Metrics")]
	public class MetricsController : ApiController
	{
		IMetricsProvider metricsProvider;

		public MetricsController(IMetricsProvider metricsProvider)
		{
			this.metricsProvider = metricsProvider;
		}

		[HttpGet]
		[Route("")]
		[AllowAnonymous]
		public HttpResponseMessage GetMetrics()
		{
			if (!IsLoopbackRequest(Request))
			{
				return new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden)
				{
					Content = new StringContent("Forbidden: local access only.\n", Encoding.UTF8, "text/plain")
				};
			}
			IReadOnlyCollection<string> disabled = ParseDisabledTypes(Request);
			var response = Request.CreateResponse(System.Net.HttpStatusCode.OK);
			string metricsAsPlainText = metricsProvider.BuildMetrics(disabled);
			response.Content = new StringContent(metricsAsPlainText, Encoding.UTF8, "text/plain");
			response.Content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("version", "0.0.4"));
			return response;
		}

		private static IReadOnlyCollection<string> ParseDisabledTypes(HttpRequestMessage request)
		{
			string query = request?.RequestUri?.Query;
			if (string.IsNullOrWhiteSpace(query))
			{
				return null;
			}

			var values = HttpUtility.ParseQueryString(query)?.GetValues("disable");
			if (values == null || values.Length == 0)
			{
				return null;
			}

			var disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var value in values)
			{
				if (string.IsNullOrWhiteSpace(value))
				{
					continue;
				}

				foreach (var part in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
				{
					var normalized = part.Trim();
					if (normalized.Length > 0)
					{
						disabled.Add(normalized);
					}
				}
			}

			return disabled.Count == 0 ? null : disabled;
		}

		private static bool IsLoopbackRequest(HttpRequestMessage request)
		{
			try
			{
				var remoteAddress = HttpContext.Current?.Request?.UserHostAddress;
				if (string.IsNullOrWhiteSpace(remoteAddress))
				{
					return false;
				}

				if (System.Net.IPAddress.TryParse(remoteAddress, out var ip))
				{
					if (System.Net.IPAddress.IsLoopback(ip))
					{
						return true;
					}

					if (ip.IsIPv4MappedToIPv6)
					{
						return System.Net.IPAddress.IsLoopback(ip.MapToIPv4());
					}
				}

				return string.Equals(remoteAddress, "localhost", StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}
	}
}
