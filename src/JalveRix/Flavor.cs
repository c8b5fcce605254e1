/*
 * Selects the app variant; Property leaves location out of duplicate-row keys.
 */
namespace JalveRix
{
    public enum Flavor
    {
        Property,
        Goods,
        None,
    }
}
