/*
 * Adds an OnlineState to the products response; it has no JsonProperty attribute, so it follows
 * the default null handling.
 */
namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts
{
    public class OnlineProducts : GetMyProductsResponse
    {
        /// <summary>
        /// What is the state of the client.
        /// </summary>
        public OnlineState State { get; set; }

    }
}
