/*
 * Serves metrics text to callers on the same machine only. A GET first checks the caller's address
 * and answers 403 with a short plain-text message for anything not loopback; otherwise it reads
 * the optional disable filters from the query string and passes them to the injected metrics
 * provider, which builds the body. The response is UTF-8 plain text tagged with version 0.0.4, the
 * Prometheus text exposition format. AllowAnonymous lets a scraper call without credentials,
 * leaving the address check as this controller's only gate.
 */
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;

namespace Evbetix.RENVILIO.CentralAdministration.Services.Monitoring
{
    /// <summary>
    /// Prometheus-compatible metrics endpoint for local scraping (for example by Alloy).
    /// </summary>
    [RoutePrefix("api/Evbetix/Metrics")]
    public class MetricsController : ApiController
    {
        private IMetricsProvider metricsProvider;

        /// <summary>
        /// Initializes a new instance of <see cref="MetricsController"/>.
        /// </summary>
        public MetricsController(IMetricsProvider metricsProvider)
        {
            this.metricsProvider = metricsProvider;
        }

        /// <summary>
        /// Returns metrics in Prometheus text format.
        /// Supports optional query filter <c>disable</c>, for example:
        /// <c>/api/Evbetix/Metrics?disable=dn,computer</c> or
        /// <c>/api/Evbetix/Metrics?disable=dn&amp;disable=computer</c>.
        /// </summary>
        [HttpGet]
        [Route("")]
        [AllowAnonymous]
        public HttpResponseMessage GetMetrics()
        {
            // The address check runs before any query parsing or metric building, so a refused
            // caller causes no provider work.
            if (!IsLoopbackRequest(Request))
            {
                return new HttpResponseMessage(HttpStatusCode.Forbidden)
                {
                    Content = new StringContent("Forbidden: local access only.\n", Encoding.UTF8, "text/plain")
                };
            }

            // Null here means no filter was given and is passed to the provider as is.
            IReadOnlyCollection<string> disabledTypes = ParseDisabledTypes(Request);

            HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK);
            string metricsBody = metricsProvider.BuildMetrics(disabledTypes);
            response.Content = new StringContent(
                metricsBody,
                Encoding.UTF8,
                "text/plain");
            // Added after construction because StringContent only takes media type and charset;
            // the header ends up as text/plain; charset=utf-8; version=0.0.4.
            response.Content.Headers.ContentType.Parameters.Add(
                new System.Net.Http.Headers.NameValueHeaderValue("version", "0.0.4"));
            return response;
        }

        private static IReadOnlyCollection<string> ParseDisabledTypes(HttpRequestMessage request)
        {
            // Null-conditional reads let a missing request or URI fall through to the no-filter
            // result.
            string query = request?.RequestUri?.Query;
            if (string.IsNullOrWhiteSpace(query))
                return null;

            var parameters = HttpUtility.ParseQueryString(query);
            string[] values = parameters?.GetValues("disable");
            if (values == null || values.Length == 0)
                return null;

            // The case-insensitive set drops duplicates, so disable=dn,computer&disable=DN yields
            // two entries, dn and computer.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string value in values)
            {
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                // Each value may hold a comma list; empty pieces from input like dn,,computer are
                // dropped and spaces around names are trimmed.
                foreach (string token in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string normalized = token.Trim();
                    if (normalized.Length > 0)
                        set.Add(normalized);
                }
            }

            // Disable values that are all blank or commas leave the set empty, and that is turned
            // back into null so the provider sees a single form for no filter.
            return set.Count > 0 ? set : null;
        }

        private static bool IsLoopbackRequest(HttpRequestMessage request)
        {
            // Primary check: remote endpoint from IIS/.NET.
            try
            {
                // The address comes from the current ASP.NET request; with no current context the
                // value is null and access is denied.
                string raw = HttpContext.Current?.Request?.UserHostAddress;
                if (string.IsNullOrWhiteSpace(raw))
                    return false;

                if (System.Net.IPAddress.TryParse(raw, out var address))
                {
                    if (System.Net.IPAddress.IsLoopback(address))
                        return true;

                    if (address.IsIPv4MappedToIPv6)
                        return System.Net.IPAddress.IsLoopback(address.MapToIPv4());
                }

                // Accept literal moniker as fallback.
                return string.Equals(raw, "localhost", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any exception while reading or parsing the address denies access rather than
                // letting the request through.
                return false;
            }
        }
    }
}
