/*
 * Declares fourteen named colorway values, with Default first at zero.
 */
namespace CylaTix.Core;

public enum Colorway
{
    Default,
    Silver,
    Blush,
    Citrus,
    Indigo,
    Sage,
    OceanBlue,
    Lavender,
    Coral,
    Tangerine,
    Maroon,
    Espresso,
    ChampagneSilver,
    Graphite,
}
