/*
 * Small option sets for prefix separators, profile approval and matching.
 */
namespace TedarikciPlus;

internal enum PrefixSeparator
{
    Space,
    Hyphen,
    Either
}

internal enum ProfileApproval
{
    Manual,
    Learned
}

internal enum ProductMatch
{
    Unverified,
    Possible,
    Verified
}
