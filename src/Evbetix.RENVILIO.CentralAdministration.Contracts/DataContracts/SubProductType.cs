namespace Evbetix.RENVILIO.CentralAdministration.Contracts.DataContracts
{
    /// <summary>
    /// A sub-product is a feature or a component within a product.
    /// </summary>
    public enum SubProductType
    {
        Feature,
        Component
    }
}
