namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts
{
    /// <summary>
    /// The state of the client: nothing chosen yet, offline by choice, or registered with the
    /// licence server.
    /// </summary>
    public enum RegistrationState
    {
        Unregistered = 0,
        Offline = 1,
        Registered = 2
    }
}
