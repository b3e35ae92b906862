/*
 * Pairs a file name with a HAR capture held as JSON.
 */
namespace TedarikciPlus;
using System.Text.Json;

internal sealed record SupplierCaptureDownload(string FileName, JsonElement Har);
