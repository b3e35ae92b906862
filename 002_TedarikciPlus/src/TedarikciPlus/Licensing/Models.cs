/*
 * Immutable records for licensing and release-update messages; only ProofContext adds behavior,
 * turning its fields into one string.
 */
using TedarikciPlus.Security;

namespace TedarikciPlus.Licensing;

public sealed record ProofContext(string Path, string Challenge, string Token, string PublicKey, string Payload)
{
    /// <summary>
    /// Joins the five fields in declared order with a single newline between each, so reordering
    /// the fields changes the produced text.
    /// </summary>
    public override string ToString() => $"{Path}\n{Challenge}\n{Token}\n{PublicKey}\n{Payload}";
}
internal sealed record AvailableUpdate(SignedEnvelope Release);
internal sealed record ReleaseChoice(string Version, string Notes, bool Published, string Sha256);
internal sealed record PublishReleaseRequest(string Version, bool Enabled);
internal sealed record ReleaseChunkRequest(string Version, string Sha256, long Offset);
internal sealed record ReleaseChunk(long Offset, byte[] Bytes, bool Last);
