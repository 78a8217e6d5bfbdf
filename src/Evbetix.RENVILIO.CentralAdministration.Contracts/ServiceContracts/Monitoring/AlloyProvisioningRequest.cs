/*
 * Request type with no members, so the type alone identifies the call.
 */
namespace Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring
{
    public sealed class AlloyProvisioningRequest { }
}
