/*
 * One update request, with its target folder, parent process and signed manifest.
 */
namespace TedarikciPlus.Security;

internal sealed record UpdatePlan(string Id, string Target, string Stage, int ParentPid, SignedEnvelope Release);
