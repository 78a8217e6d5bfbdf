/*
 * Carries the customer name and e-mail that Register sends, nested as Registration; both are
 * written to the JSON even when they are null.
 */
using Newtonsoft.Json;

namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts
{
    /// <summary>
    /// Who registers this installation with the licence server.
    /// </summary>
    public class RegisterRequest
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string CustomerName { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string Email { get; set; }
    }
}
