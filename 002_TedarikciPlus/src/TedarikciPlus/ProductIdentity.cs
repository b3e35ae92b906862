/*
 * Immutable positional records for product data: a brand-and-code identity, brand prefix rules,
 * verified products with aliases, and a code's original and normalized forms with its resolved
 * identity.
 */
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;

namespace TedarikciPlus;

internal sealed record ProductIdentity(
    string Brand,
    string Code);

internal sealed record BrandPrefixRule(
    string Brand,
    string Prefix,
    PrefixSeparator Separator,
    string Source,
    bool Verified = false,
    bool Active = false,
    string? BaseCodePrefix = null);

/// <summary>
/// Record equality compares Aliases by array reference, not by contents.
/// </summary>
internal sealed record VerifiedProduct(
    string Brand,
    string Code,
    string[] Aliases,
    string Source,
    bool Verified = false,
    bool Active = false);

/// <summary>
/// Prefix and Separator stay null unless supplied.
/// </summary>
internal sealed record CodeAnalysis(
    string Original,
    string Normalized,
    ProductIdentity Product,
    bool Ambiguous,
    string? Prefix = null,
    PrefixSeparator? Separator = null);
