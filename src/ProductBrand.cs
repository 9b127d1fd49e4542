/// <summary>
/// Holds the product name, publisher and their combined display label as compile-time constants.
/// </summary>
internal static class ProductBrand
{
    public const string Name = "GCmesh";

    public const string Publisher = "TelroZo";

    public const string Label = Name + " by " + Publisher;
}
