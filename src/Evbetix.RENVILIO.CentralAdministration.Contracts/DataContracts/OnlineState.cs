namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts
{
    /// <summary>
    /// How the licence server answered: not asked, answered, or refused the request.
    /// </summary>
    public enum OnlineState
    {
        Unknown = 0,
        Connected,
        Refused
    }
}
